/*
 * Checks that the panel's list keeps its rows sorted and its selection on the same records while
 * records are added, renamed, removed, hidden as disabled and resorted. Each test loads a Host of
 * named records and selects one, then edits through the list's own methods. It then compares the
 * row names, the selected names or indices, and sometimes the totals that ItemCountChanged
 * reports.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class EditTests
{
    /// <summary>
    /// Gives each new row the panel's comparer, so the list orders it the same way as the loaded
    /// rows.
    /// </summary>
    private static BindItem Bind(Host host, IEntityItem record) => new() { EntityItem = record, EntityComparer = host.Panel.Comparer };

    [Fact]
    public void AddItemPutsRecordsInTheirSortedPlaceOnce()
    {
        var b = new Record("B");
        using var host = new Host(b, new Record("D"));
        host.LoadRecords();
        host.Panel.SelectItems(new IEntityItem[] { b });
        var totals = new List<int>();
        host.List.ItemCountChanged += (_, e) => totals.Add(e.Total);
        var c = new Record("C");

        // C is added twice; starting from two rows the totals go 3, 4, 5, and the second C adds
        // neither a row nor a total.
        foreach (var record in new[] { new Record("E"), c, new Record("A"), c })
        {
            host.List.AddItem(Bind(host, record));
        }

        Assert.Equal(new[] { "A", "B", "C", "D", "E" }, host.Rows());
        // B stays selected even though A is inserted above it and moves it from index 0 to 1.
        Assert.Equal(new[] { "B" }, host.Selected());
        Assert.Equal(new[] { 3, 4, 5 }, totals);
    }

    [Fact]
    public void UpdateItemMovesRenamedRecordAndKeepsItSelected()
    {
        var d = new Record("D");
        using var host = new Host(new Record("B"), d, new Record("F"), new Record("H"), new Record("K"));
        host.LoadRecords();
        host.Panel.SelectItems(new IEntityItem[] { d });

        // A renamed record equal to another lands beside it on the side it came from.
        foreach (var (name, rows, index) in new[]
                 {
                     ("M", "B F H K M", 4), ("A", "A B F H K", 0), ("G", "B F G H K", 2), ("Fz", "B F Fz H K", 2),
                     ("Z", "B F H K Z", 4), ("F", "B F F H K", 2)
                 })
        {
            // A clone keeps d's Id, so each round renames the same row; from Z at index 4,
            // renaming to F lands after the existing F, at index 2.
            var renamed = (Record)d.Clone();
            renamed.Name = name;
            host.List.UpdateItem(Bind(host, renamed));

            Assert.Equal(rows, string.Join(" ", host.Rows()));
            Assert.Equal(new[] { index }, host.List.SelectedIndices.Cast<int>());
        }
    }

    [Fact]
    public void RemovingARowKeepsTheSelectionOrSelectsTheNewLast()
    {
        var b = new Record("B");
        var c = new Record("C");
        using var host = new Host(new Record("A"), b, c);
        host.LoadRecords();
        host.Panel.SelectItems(new IEntityItem[] { b });
        var total = -1;
        host.List.ItemCountChanged += (_, e) => total = e.Total;

        // Removing C, below the selection, leaves B selected; removing B then leaves A as the new
        // last row, selected, with a total of 1.
        Assert.True(host.List.RemoveItem(c.Id));
        Assert.Equal(new[] { "B" }, host.Selected());

        Assert.True(host.List.RemoveItem(b.Id));
        Assert.Equal(new[] { "A" }, host.Rows());
        Assert.Equal(new[] { "A" }, host.Selected());
        Assert.Equal(1, total);
        // C is no longer in the list, so removing it again returns false.
        Assert.False(host.List.RemoveItem(c.Id));
    }

    [Fact]
    public void ShowDisabledDropsAndBringsBackDisabledRowsKeepingTheSelection()
    {
        var a = new Record("A");
        using var host = new Host(a, new Record("B", disabled: true), new Record("D"));
        // The options dictionary is static and shared, so Company's setting is put back in
        // finally.
        DisplaySort.ShowDisabledOptions[EntityType.Company] = true;
        try
        {
            host.LoadRecords();
            host.Panel.SelectItems(new IEntityItem[] { a });

            host.List.ShowDisabled(false);
            Assert.Equal(new[] { "A", "D" }, host.Rows());
            Assert.Equal(new[] { "A" }, host.Selected());

            host.List.ShowDisabled(true);
            Assert.Equal(new[] { "A", "B", "D" }, host.Rows());
            Assert.Equal(new[] { "A" }, host.Selected());
        }
        finally
        {
            DisplaySort.ShowDisabledOptions[EntityType.Company] = false;
        }
    }

    [Fact]
    public void ResortingKeepsTheSameRecordsSelected()
    {
        var a = new Record("A");
        using var host = new Host(a, new Record("B"), new Record("C"));
        host.LoadRecords();
        host.Panel.SelectItems(new IEntityItem[] { a });

        host.Panel.Comparer.SortOrder = SortOrder.Descending;
        // Descending order reverses the rows; A moves from index 0 to 2 and stays the one
        // selected.
        host.List.SortAndResetPrevSelectedIndices();

        Assert.Equal(new[] { "C", "B", "A" }, host.Rows());
        Assert.Equal(new[] { "A" }, host.Selected());
        Assert.Equal(new[] { 2 }, host.List.SelectedIndices.Cast<int>());
    }
}
