namespace Ixralio.Core.Sync;

/// <summary>What the chart holds about a company right now, from the server: how many
/// unread messages it has had <i>from that company</i> (the red badge — the same number
/// the company sees on its own side), how many reports are not yet seen, today's
/// notices from that company (the request that lets the report be written counts here),
/// and how many remote tests were <i>requested</i> by that company and still wait for the
/// doctor. An unknown count is 0, a notice the server could not say anything about is an
/// empty list, and a chart that never heard from the server is none at all.</summary>
public sealed record ServerAttention(int Messages, int Reports,
                                     List<CompanyNotice> Notices)
{
    /// <summary>
    /// Tests is outside the constructor parameters, so a record built without setting it holds 0,
    /// the same as an unknown count; set it in an initializer.
    /// </summary>
    public int Tests { get; init; }
}
