/*
 * An empty class, carried as the last argument of MultiEntityEventHandler.
 */
namespace PELDEBEX.Client.Framework.Business;

public class Item
{
}
