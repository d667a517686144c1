/*
 * An empty marker interface, passed as the panel in entity events.
 */
namespace PELDEBEX.Client.Framework.Business;

public interface ISinglePanel
{
}
