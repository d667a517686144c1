/*
 * Creates console loggers named after a type, all from one factory that is built once when the
 * class first loads.
 */
using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common;

public static class AppLogger
{
    private static readonly ILoggerFactory ls_Factory = LoggerFactory.Create(builder => builder.AddConsole());

    public static ILogger CreateLogger(Type type)
    {
        return ls_Factory.CreateLogger(type);
    }
}
