/*
 * Bundles a papers reading with its page count and remaining credits.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

public sealed record PapersRead(PapersReading Reading, int Pages, CreditsLeft Credits);
