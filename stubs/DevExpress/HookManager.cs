// Stand-in for DevExpress's hook manager (DevExpress.Utils.Win.Hook), which no registry here serves:
// it keeps the hook controllers of each thread, and installs no Windows hook.
using System.Collections.Generic;
using System.Threading;

namespace DevExpress.Utils.Win.Hook;

public class HookManager
{
    public static HookManager DefaultManager { get; } = new HookManager();

    /// <summary>
    ///     The hook information of each thread, by the thread's key (CurrentThread).
    /// </summary>
    public Dictionary<int, HookInfo> HookHash { get; } = new Dictionary<int, HookInfo>();

    public static int CurrentThread => Thread.CurrentThread.ManagedThreadId;

    public void AddController(IHookController controller)
    {
        if (!HookHash.TryGetValue(CurrentThread, out var hookInfo))
        {
            HookHash[CurrentThread] = hookInfo = new HookInfo();
        }

        hookInfo.HookControllers.Add(controller);
    }

    public void RemoveController(IHookController controller)
    {
        if (HookHash.TryGetValue(CurrentThread, out var hookInfo))
        {
            hookInfo.HookControllers.Remove(controller);
        }
    }
}
