using System;
using System.Threading;
using DevExpress.Utils.Win.Hook;
using HookSuspension;
using Xunit;

namespace PELDEBEX.Tests;

public class HookSuspendScopeTests
{
    private sealed class Controller : IHookController
    {
    }

    private static int Count() => HookManager.DefaultManager.HookHash[HookManager.CurrentThread].HookControllers.Count;

    [Fact]
    public void ControllersAreOutFromAThousandUntilTheOuterScopeEnds()
    {
        var manager = HookManager.DefaultManager;
        IHookController first = new Controller(), second = new Controller();
        manager.AddController(first);
        manager.AddController(second);
        try
        {
            Assert.Null(HookSuspendScope.Suspend(999));
            Assert.Equal(2, Count());

            using (var outer = HookSuspendScope.Suspend(1000))
            {
                Assert.NotNull(outer);
                Assert.Equal(0, Count());
                var inner = HookSuspendScope.Suspend(5000);
                Assert.NotNull(inner);
                inner.Dispose();
                Assert.Equal(0, Count());
            }

            Assert.Equal(2, Count());
        }
        finally
        {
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
            none = HookSuspendScope.Suspend(1000);
            HookManager.DefaultManager.AddController(new Controller());
            using var scope = HookSuspendScope.Suspend(1000);
            count = Count();
        });
        thread.Start();
        thread.Join();

        Assert.Null(none);
        Assert.Equal(0, count);
    }
}
