using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.Config;

public static class DisplaySort
{
    /// <summary>
    ///     Whether disabled records of each type are shown; every type is present, off by default.
    /// </summary>
    public static readonly IDictionary<EntityType, bool> ShowDisabledOptions =
        Enum.GetValues(typeof(EntityType)).Cast<EntityType>().ToDictionary(type => type, _ => false);
}
