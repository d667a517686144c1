using System;
using System.Windows.Forms;

namespace PELDEBEX.Client.Global;

public static class Global
{
    /// <summary>
    ///     Milliseconds after the last typed key before the type-ahead prefix is forgotten.
    /// </summary>
    public static int EntityPanelSearchDebounceInterval = 1000;

    /// <summary>
    ///     Milliseconds after the last selection change before it is announced.
    /// </summary>
    public static int EntityPanelSelectedIndexChangedDebounceInterval = 200;

    /// <summary>
    ///     The main form; set by the program.
    /// </summary>
    public static Form FrmMain;

    /// <summary>
    ///     The user who is logged in; set by the program.
    /// </summary>
    public static Guid LoginUserId;
}
