/*
 * Reports the entry assembly's major.minor.build version, falling back to this library's assembly,
 * or "0.0.0".
 */
using System.Reflection;

namespace Ixralio.Core.Sync;

public static class AppInfo
{
    public static string Version { get; } = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)
        .GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
