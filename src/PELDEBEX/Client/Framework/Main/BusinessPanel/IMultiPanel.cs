using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.Framework.Main.BusinessPanel;

/// <summary>
///     The host of the panels; the program implements it.
/// </summary>
public interface IMultiPanel
{
    bool IfVisible(ISinglePanel panel);
}
