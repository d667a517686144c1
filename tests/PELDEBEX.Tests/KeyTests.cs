/*
 * Drives the list with single key presses. Ctrl+A selects all, and Enter and Delete raise
 * OpenEntities and DeleteEntities for the selection. Typed letters pick the first row that starts
 * with the prefix, under each sort order. The typed prefix resets after the search interval, and
 * the found row is scrolled into view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class KeyTests
{
    [Fact]
    public void CtrlASelectsAllAndEnterAndDeleteHandOnTheSelection()
    {
        using var host = new Host(new Record("A"), new Record("B"), new Record("C"));
        host.LoadRecords();
        var calls = new List<string>();
        host.Panel.OpenEntities += (sender, _, entities, _, _, _) =>
            calls.Add($"open {sender == host.Panel} {string.Join(",", entities.Select(e => e.Name))}");
        host.Panel.DeleteEntities += (sender, _, entities, _, _, _) =>
            calls.Add($"delete {sender == host.Panel} {string.Join(",", entities.Select(e => e.Name))}");

        host.Key(Keys.Control | Keys.A);
        Assert.Equal(new[] { "A", "B", "C" }, host.Selected());

        host.Key(Keys.Return);
        host.Key(Keys.Delete);
        Assert.Equal(new[] { "open True A,B,C", "delete True A,B,C" }, calls);
    }

    private static void Type(Host host, string text)
    {
        foreach (var c in text)
        {
            // Keys A to Z, the digits D0 to D9 and Space equal their upper-case character codes,
            // so the cast covers "unit 15".
            host.Key((Keys)char.ToUpperInvariant(c));
        }
    }

    [Fact]
    public void TypingSelectsTheFirstRecordThatStartsWithThePrefix()
    {
        using var host = new Host(new Record("Ab"), new Record("Ad"), new Record("Ba"),
            new Record("Aa", EntityType.Contact));
        // The panel sorts with this same comparer object, so changing its fields and re-sorting
        // changes the row order.
        var comparer = host.Panel.Comparer;
        host.LoadRecords();

        // Ascending by name, binary search: Aa Ab Ad Ba.
        Type(host, "a");
        // Aa is a Contact, but SortByType is still off, so it leads by name.
        Assert.Equal(new[] { "Aa" }, host.Selected());

        // The prefix is forgotten after the search interval: "b" is looked up alone.
        Host.Pump(Client.Global.Global.EntityPanelSearchDebounceInterval + 200);
        Type(host, "b");
        Assert.Equal(new[] { "Ba" }, host.Selected());

        // Descending by name, binary search: Ba Ad Ab Aa.
        comparer.SortOrder = SortOrder.Descending;
        // Re-sort so the new SortOrder takes effect on the rows.
        host.List.SortAndResetPrevSelectedIndices();
        Host.Pump(Client.Global.Global.EntityPanelSearchDebounceInterval + 200);
        Type(host, "a");
        Assert.Equal(new[] { "Ad" }, host.Selected());

        // By type first with ShowType, linear scan: Ab Ad Ba Aa.
        comparer.SortOrder = SortOrder.Ascending;
        comparer.SortByType = comparer.ShowType = true;
        host.List.SortAndResetPrevSelectedIndices();
        Host.Pump(Client.Global.Global.EntityPanelSearchDebounceInterval + 200);
        // Both letters fall within one interval and build "aa", which only the last row, the
        // Contact, matches.
        Type(host, "aa");
        Assert.Equal(new[] { "Aa" }, host.Selected());
    }

    [Fact]
    public void TheRecordThatAPrefixFindsIsScrolledIntoView()
    {
        // The D4 names keep name order equal to index order, so row 1500 starts far below the
        // first screen.
        using var host = new Host(Enumerable.Range(0, 3000).Select(i => (IEntityItem)new Record($"Unit {i:D4}")).ToArray());
        host.LoadRecords();

        // The lower-case prefix still matches "Unit 1500", the first row starting with "unit 15".
        Type(host, "unit 15");

        Assert.Equal(new[] { "Unit 1500" }, host.Selected());
        Assert.True(host.RowVisible(1500));
    }
}
