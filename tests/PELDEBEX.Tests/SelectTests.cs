/*
 * Checks SelectItems. It selects exactly the given records and focuses the first one in list
 * order. After the debounce it raises SelectedEntitiesChanged once, from the panel, and raises
 * nothing if the host is disposed first. A disabled record of a hidden type brings up a message
 * box and is skipped. Large batches run with hook controllers suspended, and the selection is
 * scrolled into view.
 */
using System.Collections.Generic;
using System.Linq;
using DevExpress.Utils.Win.Hook;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class SelectTests
{
    [Fact]
    public void SelectItemsSelectsThoseAndAnnouncesASingleOneFromThePanel()
    {
        var records = new[] { new Record("A"), new Record("B"), new Record("C"), new Record("D") };
        using var host = new Host(records);
        host.LoadRecords();
        var calls = new List<(object Sender, string[] Names)>();
        host.Panel.SelectedEntitiesChanged += (sender, _, entities, _, _, _) =>
            calls.Add((sender, entities.Select(e => e.Name).ToArray()));

        host.Panel.SelectItems(new IEntityItem[] { records[3], records[1] });
        Assert.Equal(new[] { "B", "D" }, host.Selected());
        // D was passed first, yet index 1 is focused: the earliest selected row, B.
        Assert.Equal(1, host.List.FocusedItem.Index);

        // Waits past the 50 ms debounce so the first selection's event fires before the list is
        // cleared.
        Host.Pump(150);
        calls.Clear();
        host.Panel.SelectItems(new IEntityItem[] { records[2] });
        Host.Pump(150);

        Assert.Equal(new[] { "C" }, host.Selected());
        var call = Assert.Single(calls);
        Assert.Same(host.Panel, call.Sender);
        Assert.Equal(new[] { "C" }, call.Names);

        calls.Clear();
        host.Panel.SelectItems(new IEntityItem[] { records[0], records[1] });
        // The host is disposed before the debounce ends, so the pending event never arrives.
        host.Dispose();
        Host.Pump(150);
        Assert.Empty(calls);
    }

    [Fact]
    public void DisabledRecordOfHiddenTypeIsReportedAndSkipped()
    {
        // This disabled Company is not loaded while its type hides disabled records, so selecting
        // it brings up the box.
        var hidden = new Record("Hidden", disabled: true);
        var shown = new Record("Shown");
        using var host = new Host(hidden, shown);
        host.LoadRecords();

        var caption = Host.CloseMessageBox(() => host.Panel.SelectItems(new IEntityItem[] { hidden, shown }));

        Assert.Equal("PELDEBEX", caption);
        Assert.Equal(new[] { "Shown" }, host.Selected());
    }

    [Fact]
    public void BatchOfScatteredRecordsSelectsExactlyThoseWithHooksSuspended()
    {
        var records = Enumerable.Range(0, 3000).Select(i => new Record($"R{i:D4}")).ToArray();
        using var host = new Host(records);
        host.LoadRecords();
        // Every third record from index 1, giving 1000 scattered rows.
        var wanted = records.Where((_, i) => i % 3 == 1).ToArray();
        var manager = HookManager.DefaultManager;
        var controller = new HookController();
        manager.AddController(controller);
        var countsDuringBatch = new HashSet<int>();
        // Records the controller count at each virtual item fetch; a zero means some fetch ran
        // during suspension.
        host.List.RetrieveVirtualItem += (_, _) =>
            countsDuringBatch.Add(HookController.Count());
        try
        {
            host.Panel.SelectItems(wanted);

            Assert.Contains(0, countsDuringBatch);
            // The controller is registered again once SelectItems returns.
            Assert.Contains(controller, manager.HookHash[HookManager.CurrentThread].HookControllers);
        }
        finally
        {
            manager.RemoveController(controller);
        }

        Assert.Equal(wanted.Select(r => r.Name), host.Selected());
    }

    [Fact]
    public void FarDownSelectionIsScrolledIntoViewAndALongRunIsSelectedWhole()
    {
        var records = Enumerable.Range(0, 5000).Select(i => new Record($"R{i:D4}")).ToArray();
        using var host = new Host(records);
        host.LoadRecords();

        host.Panel.SelectItems(new IEntityItem[] { records[4000] });
        Assert.True(host.RowVisible(4000));

        // 2500 consecutive rows; the first of them must also end up visible.
        var run = records.Skip(1250).Take(2500).ToArray();
        host.Panel.SelectItems(run);
        Assert.Equal(run.Select(r => r.Name), host.Selected());
        Assert.True(host.RowVisible(1250));
    }

    [Fact]
    public void AllRecordsAreSelectedTogether()
    {
        var records = new[] { new Record("A"), new Record("B"), new Record("C") };
        using var host = new Host(records);
        host.LoadRecords();

        // Passing the records in reverse still selects all three.
        host.Panel.SelectItems(records.Reverse().ToArray());

        Assert.Equal(new[] { "A", "B", "C" }, host.Selected());
    }
}
