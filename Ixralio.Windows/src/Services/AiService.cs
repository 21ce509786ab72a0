namespace Ixralio.Windows.Services;

using System.Text.Json;
using Ixralio.Core.Sync;

// Process-wide AI state. AI calls are ready when the server has not turned
// AI off, an AI client exists and the app is online (PageKit.Online).
public static class AiService
{
    /// <summary>
    /// 1 while a refresh is running, 0 otherwise. It is swapped with Interlocked, so an overlapping
    /// caller returns at once instead of waiting.
    /// </summary>
    static int refreshing;

    public static AiApi? Api => AppServices.Current.Ai;

    public static bool? Enabled { get; private set; }

    public static AiCredits? Credits { get; private set; }

    public static DateTimeOffset? CheckedAt { get; private set; }

    public static ServerAttention? Attention { get; private set; }

    public static event Action? Changed;

    /// <summary>
    /// A null Enabled means no status is known yet, and it still counts as ready. Only an explicit
    /// false from the server blocks AI.
    /// </summary>
    public static bool Ready =>
        PageKit.Online && Enabled != false && Api is not null;

    // Cached for the next launch: the clinic may simply be offline then.
    const string StatusKey = "ai_status";

    // Show what we last knew, from this PC; the refresh comes after.
    public static async Task LoadAsync()
    {
        // A status already set in this session, by a refresh or an earlier load, is newer than the
        // cache and is kept.
        if (CheckedAt is not null) return;
        // A corrupt cache or a failed database read leaves the status unknown. Any other exception
        // still propagates.
        try
        {
            var raw = await App.Data(store => AppServices.Current.Database.GetMeta(StatusKey));
            if (raw is null) return;
            var saved = JsonSerializer.Deserialize<Saved>(raw);
            if (saved is null) return;
            Enabled = saved.Enabled;
            Credits = saved.Credits;
            CheckedAt = saved.CheckedAt;
            Changed?.Invoke();
        }
        catch (Exception error)
        when (error is JsonException or InvalidOperationException) { }
    }

    public static async Task RefreshAsync()
    {
        if (!PageKit.Online || Api is not { } api) return;
        if (Interlocked.Exchange(ref refreshing, 1) == 1) return;
        try
        {
            var status = await api.GetStatusAsync();
            Enabled = status.Enabled;
            Credits = status.Credits;
            CheckedAt = DateTimeOffset.Now;
            // Saved before the attention call, so a failure there cannot lose the fresh status.
            // Attention itself is never cached.
            await SaveAsync();
            try
            {
                // An attention failure is swallowed on its own, so Changed still fires for the new
                // status.
                Attention = await api.GetAttentionAsync();
            }
            catch (AiProblem) { }
            Changed?.Invoke();
        }
        catch (AiProblem) { }
        catch (NotLinkedException) { }
        finally
        {
            // Cleared in finally, so an unexpected exception cannot block every later refresh.
            Interlocked.Exchange(ref refreshing, 0);
        }
    }

    // A successful AI call reports the clinic's balance back. Without it the
    // badge would keep the daily figure from the last status check, and a
    // clinic using its extra credits would see "0 credits left" until the
    // next refresh -- or indefinitely, if it had no internet when it saved.
    public static void Used(CreditsLeft? left)
    {
        if (left is null || Credits is null) return;
        Credits = Credits.With(left);
        CheckedAt = DateTimeOffset.Now;
        // Not awaited. The badge updates now and the write finishes in the background.
        _ = SaveAsync();
        Changed?.Invoke();
    }

    // The server reported the credits depleted: charge locally too so the
    // panels lock before the next refresh either way.
    public static void OutOfCredits()
    {
        if (Credits is null || Credits.Unlimited) return;
        // This is kept in memory only. The saved status changes at the next Used or refresh.
        Credits = Credits with { LeftToday = 0, ExtraCredits = 0, UsedToday = Credits.DailyCredits };
        Changed?.Invoke();
    }

    static async Task SaveAsync()
    {
        // Nothing is stored until a status has been checked. Credits alone may be null.
        if (Enabled is not { } enabled || CheckedAt is not { } at) return;
        var json = JsonSerializer.Serialize(new Saved(enabled, Credits, at));
        try { await App.Data(store => AppServices.Current.Database.SetMeta(StatusKey, json)); }
        catch (InvalidOperationException) { }
    }

    // Run a callback that pokes a panel control; one AI failure must not bring
    // the whole page down.
    public static void Safely(Action redraw)
    {
        try { redraw(); }
        catch (Exception error) { App.Log(error); }
    }

    public static string CreditsLabel(int count) =>
        $"{count} {(count == 1 ? "credit" : "credits")}";

    // What a request can use, by kind -- a long one is charged more.
    public static string CostLabel(string kind)
    {
        var most = kind switch { "differential" => 2, "summary" => 2, _ => 3 };
        return most == 1 ? "1 credit" : $"1 credit, or up to {most} for a long request";
    }

    // What the backend actually charged for the call that just ran -- empty
    // after an ordinary request, so the success line stays unadorned.
    public static string? Notice(CreditsLeft? credits)
    {
        if (credits is null) return null;
        var charged = credits.Charged > 1
            ? $"This was a long request, so it used {CreditsLabel(credits.Charged)}."
            : credits.Charged == 1 ? "This used 1 credit." : null;
        // Example: LeftToday 0 and ExtraCredits 1250 reads "1,250 left" in an English culture,
        // since N0 follows the current culture.
        var running =
            credits.LeftToday > 0 ? null
            : credits.ExtraCredits > 0
                ? $"Today's free AI credits are used up. Now using your extra credits: {credits.ExtraCredits:N0} left."
            : "Today's free AI credits are used up and you have no extra credits. They renew tomorrow, or you can buy extra credits on clinic-portal.example.";
        // Only the non-null sentences are joined. With neither, the result is null.
        var parts = new[] { charged, running }.Where(part => part is not null).ToArray();
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// The property names are the JSON keys stored under ai_status, so renaming one changes what
    /// older caches can fill.
    /// </summary>
    record Saved(bool Enabled, AiCredits? Credits, DateTimeOffset CheckedAt);
}
