/*
 * Covers loading through the panel. Rows come in comparer order, ItemCountChanged reports the
 * total, and the menu and content hooks get the loaded parent. Disabled records appear only where
 * DisplaySort allows their type, and a failing loader ends in a "Warning" message box.
 */
using System;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class LoadTests
{
    [Fact]
    public void LoadListsRecordsInComparerOrderAndTellsTheHooks()
    {
        using var host = new Host(new Record("Cedar"), new Record("apple"), new Record("Birch"));
        var parent = new Record("Parent");
        var total = -1;
        // Keeps the last Total the list reports.
        host.List.ItemCountChanged += (_, e) => total = e.Total;

        host.Panel.LoadItems(parent, EntityRelationType.System);

        // The ignore-case comparer puts lower-case "apple" first.
        Assert.Equal(new[] { "apple", "Birch", "Cedar" }, host.Rows());
        Assert.Equal(3, total);
        Assert.Same(parent, host.Panel.MenusParent);
        Assert.Same(parent, host.Panel.ContentParent);
    }

    [Fact]
    public void DisabledRecordsShowOnlyWhereTheirTypeShowsThem()
    {
        using var host = new Host(new Record("A", disabled: true), new Record("B", EntityType.Contact, disabled: true),
            new Record("C"));
        // This is a shared static, so it is reset in finally.
        DisplaySort.ShowDisabledOptions[EntityType.Company] = true;
        try
        {
            host.LoadRecords();
        }
        finally
        {
            DisplaySort.ShowDisabledOptions[EntityType.Company] = false;
        }

        // A is a disabled Company and is shown; B is a disabled Contact and is hidden.
        Assert.Equal(new[] { "A", "C" }, host.Rows());
    }

    [Fact]
    public void LoaderThatThrowsEndsInWarning()
    {
        using var host = new Host();
        host.Panel.Loader = () => throw new InvalidOperationException("offline");

        var caption = Host.CloseMessageBox(host.LoadRecords);

        Assert.Equal("Warning", caption);
    }
}
