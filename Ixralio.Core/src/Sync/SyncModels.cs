using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixralio.Core.Sync;

/// <summary>Whether AI mode is on, and the user's AI message credits.</summary>
public sealed record AiStatus(bool Enabled, AiCredits Credits);

/// <summary>
/// The user's AI message credits: the free daily allowance (<see cref="DailyCredits"/>) plus
/// anything bought or added on top (<see cref="ExtraCredits"/>).
/// </summary>
public sealed record AiCredits(int DailyCredits, int UsedToday, int LeftToday, int ExtraCredits, int CreditPriceCents, bool Unlimited)
{
    /// <summary>Messages that can be sent now: what is left today, plus what has been bought.</summary>
    public int Available => LeftToday + ExtraCredits;

    /// <summary>Show a result's outcome on these credits, as when a message was charged.</summary>
    public AiCredits With(CreditsLeft left) => this with
    {
        LeftToday = left.LeftToday,
        ExtraCredits = left.ExtraCredits,
        UsedToday = Math.Max(0, DailyCredits - left.LeftToday)
    };
}

/// <summary>A notice from the company, with an optional link in <see cref="Href"/>.</summary>
public sealed record CompanyNotice(string Id, string Title, string? Description, string? Href);

/// <summary>What a request left: credits still up, extra credits still held, and how much of the request was charged.</summary>
public sealed record CreditsLeft(int LeftToday, int ExtraCredits, int Charged);
