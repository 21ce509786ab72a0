using System.Collections.Generic;

namespace Ixralio.Core.Data;

/// <summary>A usual/regimen medicine with its prescribed dose, route, frequency, duration and instructions.</summary>
public sealed record UsualMedicine(string Medication, string Dosage, string Route, string Frequency, string Duration, string Instructions);

/// <summary>A saved regimen template.</summary>
public sealed record SavedUsual(string Key, string Label, string Band, IReadOnlyList<UsualMedicine> Medicines, string SavedAt);

/// <summary>A usual-set medicine with the number of times it was given.</summary>
public sealed record UsualSetMedicine(UsualMedicine Medicine, int Given);

/// <summary>A usual set of medicines with its source and the number of visits it was drawn from.</summary>
public sealed record UsualSet(string Key, string Label, string Band, string Source, int Visits, IReadOnlyList<UsualSetMedicine> Medicines);

/// <summary>A prior visit with its diagnosis and medicines.</summary>
public sealed record PastVisit(string Diagnosis, string Band, IReadOnlyList<UsualMedicine> Medicines);
