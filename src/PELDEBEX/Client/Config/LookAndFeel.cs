using System.Drawing;

namespace PELDEBEX.Client.Config;

public static class LookAndFeel
{
    /// <summary>
    ///     The text colour of records another user owns.
    /// </summary>
    public static Color SharedEntityColor = Color.RoyalBlue;
}
