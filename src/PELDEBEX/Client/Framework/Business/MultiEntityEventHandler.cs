/*
 * The delegate of the panel's multi-record events, carrying sender, panel, records, parent record,
 * content type and item.
 */
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework.Business;

public delegate void MultiEntityEventHandler(object sender, ISinglePanel panel, IList<IEntityItem> entities,
    IEntityItem parentEntity, ItemType contentType, Item item);
