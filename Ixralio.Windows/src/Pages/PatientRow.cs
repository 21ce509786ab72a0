/*
 * Holds one patient's display fields as an immutable record, compared by value.
 */
namespace Ixralio.Windows.Pages;

public sealed record PatientRow(
    string LocalId,
    string Name,
    string Initials,
    string Details,
    string Phone,
    string Email,
    string State,
    string LastSeen,
    string Today,
    string Visits)
{
    /// <summary>
    /// Not a constructor parameter, so it stays empty unless set in an initializer or
    /// with-expression.
    /// </summary>
    public string Number { get; init; } = "";

    /// <summary>
    /// Numeric, separate from the Visits text; zero unless initialized.
    /// </summary>
    public int VisitCount { get; init; }
}
