// Stand-in for DevExpress's per-thread hook information (DevExpress.Utils.Win.Hook).
using System.Collections.Generic;

namespace DevExpress.Utils.Win.Hook;

public class HookInfo
{
    public List<IHookController> HookControllers { get; } = new List<IHookController>();
}
