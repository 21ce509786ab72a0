using System.Collections.Concurrent;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

/// <summary>A directions link for one language, with its QR drawn as SVG and
/// the message shown when it cannot be scanned.</summary>
public sealed record DirectionsLinkInfo(string Language, string Url, string QrSvg, string CannotMessage);

/// <summary>One patient's due count, with how many of them are overdue.</summary>
public sealed record CareDue(int PatientId, int Count, int Overdue, IReadOnlyList<string> Labels);
