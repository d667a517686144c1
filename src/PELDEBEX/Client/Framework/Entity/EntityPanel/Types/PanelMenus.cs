/*
 * Declares an empty panel-menus class with no members or state.
 */
namespace PELDEBEX.Client.Framework.Entity.EntityPanel.Types;

public class PanelMenus
{
}
