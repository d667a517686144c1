/*
 * Checks that entering the list raises PanelReceiveFocus with no entities. It also checks that a
 * double-click raises DoubleClickEntity for the row under the cursor, with the panel as both
 * sender and panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class FocusTests
{
    [Fact]
    public void EnteringAndDoubleClickingAreReportedByThePanel()
    {
        using var host = new Host(new Record("A"), new Record("B"));
        host.LoadRecords();
        var calls = new List<string>();
        host.Panel.PanelReceiveFocus += (sender, panel, entities, _, _, _) =>
            calls.Add($"focus {sender == host.Panel && panel == host.Panel} {string.Join(",", entities.Select(e => e.Name))}");
        host.Panel.DoubleClickEntity += (sender, panel, entities, _, _, _) =>
            calls.Add($"double {sender == host.Panel && panel == host.Panel} {string.Join(",", entities.Select(e => e.Name))}");

        host.Raise("OnEnter", EventArgs.Empty);
        // Row 1 is "B", so the double-click must report B.
        Cursor.Position = host.RowPoint(1);
        host.Raise("OnDoubleClick", EventArgs.Empty);

        // "focus True " ends in a space because the focus event carries an empty entity list.
        Assert.Equal(new[] { "focus True ", "double True B" }, calls);
    }
}
