/*
 * Empty panel-location and button enums, and a delegate that reports a panel's button states keyed
 * by ItemButtonType.
 */
using System.Collections.Generic;
using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.Framework.Entity.EntityPanel.Types;

public enum PanelLocation
{
}

public enum ItemButtonType
{
}

public delegate void ItemStateEventHandler(object sender, ISinglePanel panel, IDictionary<ItemButtonType, bool> itemStates);
