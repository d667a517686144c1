/*
 * Checks row styling. The selected own record is bold in the list's ForeColor. A disabled record,
 * shown because its type allows it, is gray. A record owned by someone other than the logged-in
 * user takes the shared colour.
 */
using System;
using System.Drawing;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class RowTests
{
    [Fact]
    public void RowsShowSelectionDisabledAndSharedRecords()
    {
        var mine = new Record("A");
        using var host = new Host(mine, new Record("B", disabled: true), new Record("C", ownerId: Guid.NewGuid()));
        DisplaySort.ShowDisabledOptions[EntityType.Company] = true;
        try
        {
            host.LoadRecords();
        }
        finally
        {
            DisplaySort.ShowDisabledOptions[EntityType.Company] = false;
        }

        host.Panel.SelectItems(new IEntityItem[] { mine });
        // These indexes follow name order A, B, C.
        var (a, b, c) = (host.List.Items[0], host.List.Items[1], host.List.Items[2]);

        Assert.True(a.Font.Bold);
        Assert.Equal(host.List.ForeColor, a.ForeColor);
        Assert.False(b.Font.Bold);
        Assert.Equal(Color.DarkGray, b.ForeColor);
        Assert.False(c.Font.Bold);
        Assert.Equal(LookAndFeel.SharedEntityColor, c.ForeColor);
    }
}
