namespace Ixralio.Core.Safety;

/// <summary>
/// A normalized prescription line for the safety checker — normalization happens once at ingest so
/// checkers never re-parse strings.
/// </summary>
public sealed record DoseLine(
    string Id,
    string Name,                 // as written
    string Dosage,               // as written, e.g. "500mg"
    string Frequency,            // as written, e.g. "1x3"
    string Route,                // as written, e.g. "Mund"
    IReadOnlyList<SafetyData.Ingredient> Ingredients,
    bool FromHistory = false,
    // Dose-strength text.
    string Strength = "");
