/*
 * Checks HookSuspendScope.Suspend on the thread's hook controllers. Below 1000 it returns null and
 * changes nothing. From 1000 the outermost scope removes every controller, and only disposing it
 * brings them back; an inner scope's disposal leaves them out. A thread with no hook entry gets
 * null, and that call leaves no depth behind.
 */
using System;
using System.Threading;
using DevExpress.Utils.Win.Hook;
using HookSuspension;
using Xunit;

namespace PELDEBEX.Tests;

public class HookSuspendScopeTests
{
    [Fact]
    public void ControllersAreOutFromAThousandUntilTheOuterScopeEnds()
    {
        var manager = HookManager.DefaultManager;
        IHookController first = new HookController(), second = new HookController();
        manager.AddController(first);
        manager.AddController(second);
        try
        {
            // 999 is under the threshold, so both controllers stay.
            Assert.Null(HookSuspendScope.Suspend(999));
            Assert.Equal(2, HookController.Count());

            using (var outer = HookSuspendScope.Suspend(1000))
            {
                Assert.NotNull(outer);
                Assert.Equal(0, HookController.Count());
                var inner = HookSuspendScope.Suspend(5000);
                Assert.NotNull(inner);
                // Disposing the inner scope does not restore anything while the outer scope is
                // still open.
                inner.Dispose();
                Assert.Equal(0, HookController.Count());
            }

            Assert.Equal(2, HookController.Count());
        }
        finally
        {
            // Removed in finally so the shared default manager is left as found for later tests.
            manager.RemoveController(first);
            manager.RemoveController(second);
        }
    }

    [Fact]
    public void AThreadWithoutHookInfoGetsNullAndKeepsNoDepth()
    {
        IDisposable none = null;
        var count = -1;
        var thread = new Thread(() =>
        {
            // A new thread has no hook entry yet, so this returns null. After AddController
            // creates one, the next scope empties it, which shows the null call left no depth.
            none = HookSuspendScope.Suspend(1000);
            HookManager.DefaultManager.AddController(new HookController());
            using var scope = HookSuspendScope.Suspend(1000);
            count = HookController.Count();
        });
        thread.Start();
        thread.Join();

        Assert.Null(none);
        Assert.Equal(0, count);
    }
}
