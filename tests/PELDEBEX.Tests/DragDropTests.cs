/*
 * Drags record A out of a three-record panel and checks the effect shown over another row, over A
 * itself and over blank space, then drops it on B and checks what Facade.DropEntities receives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class DragDropTests
{
    [Fact]
    public void RecordsDraggedOntoAnotherRecordAreLinkedThroughFacade()
    {
        var a = new Record("A");
        var b = new Record("B");
        using var host = new Host(a, b, new Record("C"));
        host.LoadRecords();
        host.Panel.SelectItems(new IEntityItem[] { a });
        // The drag data holds the selected record under the IEntityItem[] type; the event args are
        // not needed.
        var data = host.Panel._DragItem(host.List, null);

        DragEventArgs Over(Point point)
        {
            var e = new DragEventArgs(data, 0, point.X, point.Y, DragDropEffects.Move | DragDropEffects.Link, DragDropEffects.None);
            host.Raise("OnDragOver", e);
            return e;
        }

        Assert.Equal(DragDropEffects.Link, Over(host.RowPoint(1)).Effect);
        // Row 0 holds A itself, and below the last row there is no record, so both give None.
        Assert.Equal(DragDropEffects.None, Over(host.RowPoint(0)).Effect);
        Assert.Equal(DragDropEffects.None, Over(host.List.PointToScreen(new Point(20, host.List.ClientSize.Height - 5))).Effect);

        (Control Target, IEntityItem[] Dragged, IEntityItem Onto) dropped = default;
        Action<Control, IEntityItem[], IEntityItem> handler = (target, dragged, onto) => dropped = (target, dragged, onto);
        // The event is static, so the handler is removed in finally to keep it away from other
        // tests.
        Facade.DropEntities += handler;
        try
        {
            var point = host.RowPoint(1);
            host.Raise("OnDragDrop", new DragEventArgs(data, 0, point.X, point.Y, DragDropEffects.Link, DragDropEffects.Link));
        }
        finally
        {
            Facade.DropEntities -= handler;
        }

        Assert.Same(host.List, dropped.Target);
        Assert.Equal(a.Id, Assert.Single(dropped.Dragged).Id);
        Assert.Equal(b.Id, dropped.Onto.Id);
    }
}
