using System.Collections.Generic;

namespace Ixralio.Core.Data
{
    /// <summary>
    /// Record equality compares Slots and Labels by reference, not by their entries.
    /// </summary>
    public sealed record DirectionsWords(
        string Name,
        string Title,
        IReadOnlyDictionary<string, string> Slots,
        IReadOnlyDictionary<string, string> Labels)
    {
        // Fallback: if a label is missing, show the raw key.
        public string Label(string key) =>
            Labels.TryGetValue(key, out var v) ? v : key;
    }
}
