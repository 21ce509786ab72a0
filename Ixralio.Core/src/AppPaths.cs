using System;
using System.IO;

namespace Ixralio.Core;

/// <summary>Where the app keeps its files.</summary>
public sealed record AppPaths(string Root)
{
    /// <summary>The default location: a folder under the user's local application data.</summary>
    public static AppPaths Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixralio"));

    /// <summary>
    /// These only build paths; nothing here creates the folders.
    /// </summary>
    public string DataFolder => Path.Combine(Root, "data");
    public string Database => Path.Combine(DataFolder, "ixralio.db");
    /// <summary>
    /// Kept in Root beside the data folder, not inside it with the database.
    /// </summary>
    public string KeyFile => Path.Combine(Root, "key.bin");
    public string LogFolder => Path.Combine(Root, "logs");
}
