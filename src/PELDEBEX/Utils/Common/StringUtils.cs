using System;

namespace PELDEBEX.Utils.Common;

public static class StringUtils
{
    /// <summary>
    ///     Equal but for case, in the invariant culture.
    /// </summary>
    public static bool EqualsInvariant(string a, string b)
    {
        return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
    }
}
