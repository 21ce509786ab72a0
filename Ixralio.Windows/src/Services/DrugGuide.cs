using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Services;

/// <summary>
/// The online drug detail sheets: a list of the drug names the guide covers,
/// and a card of sections for each drug.
/// </summary>
public static class DrugGuide
{
    // The sections a card presents as dosing guidance or warnings, matched by
    // the key the feed sends; everything else is a general section. Keys, not
    // titles, so a wording change on the site never reshapes the card. Keys
    // the feed adds later simply land in the general sections.
    private static readonly string[] DoseSections = ["adult_dose_guide", "paediatric_dose_guide"];
    private static readonly string[] WarningSections = ["contraindications", "cautions", "key_warnings"];

    /// <summary>How long the name list is reused before asking again — fresh
    /// enough that a new guide appears within the session, not per keystroke.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    private static readonly Dictionary<string, Card> Cards = [];
    /// <summary>
    /// The task is kept, not its result, so callers arriving while the list is still loading share
    /// the one request.
    /// </summary>
    private static Task<HashSet<string>>? namesRequest;
    private static DateTimeOffset namesRequestedAt = DateTimeOffset.MinValue;

    /// <summary>Lower-cased, punctuation-stripped name, with "and", "with", "/", "+" and "&amp;" joined as "+".</summary>
    public static string Normalize(string name) => Regex.Replace(
            Regex.Replace(
                Regex.Replace(name.ToLowerInvariant(), @"\s+(?:and|with)\s+|\s*[/+&]\s*", "+"),
                @"[^a-z0-9+\s-]", " "),
            @"\s+", " ")
        .Trim();

    /// <summary>
    /// Null when working offline or with no sync service; every caller treats it as offline.
    /// </summary>
    private static IIxralioApi? Api => AppServices.Current.Sync is { WorkOffline: false } sync ? sync.Api : null;

    /// <summary>The guide's drug names — one request for the whole list, reused for a few minutes before it is fetched again.</summary>
    public static Task<HashSet<string>> NamesAsync()
    {
        // Within the five minutes the same task is returned, finished or not.
        if (namesRequest is not null && DateTimeOffset.Now - namesRequestedAt < MaxAge)
        {
            return namesRequest;
        }

        namesRequestedAt = DateTimeOffset.Now;
        // Cards are dropped with each new name list, so a card is never reused across a list
        // refresh.
        Cards.Clear();
        return namesRequest = LoadNamesAsync();
    }

    private static async Task<HashSet<string>> LoadNamesAsync()
    {
        try
        {
            // Throwing here sends working offline down the same catch as a network failure.
            var api = Api ?? throw new OfflineException("Working offline.", null);
            // A missing or non-array "names" gives an empty set; a non-string entry throws
            // InvalidOperationException, which the catch also turns into an empty set.
            var names = (await api.GetDrugGuideAsync())?["names"] as JsonArray ?? [];
            return names.Select(name => name?.GetValue<string>() ?? "").Where(name => name != "").ToHashSet();
        }
        catch (Exception ex) when (ex is OfflineException or NotLinkedException or HttpRequestException or InvalidOperationException)
        {
            // Offline or unreachable — "no guide" for now, not a crash.
            if (ex is not OfflineException || ex.InnerException is null)
            {
                // Logged only while online; a bare OfflineException with no inner cause is never
                // logged.
                if (Api is not null) // working offline has nothing to log
                {
                    App.Log(ex);
                }
            }
            namesRequest = null; // the next prescription tries again rather than repeating the known failure
            return [];
        }
    }

    public static async Task<bool> HasCardAsync(string medication)
    {
        var key = Normalize(medication);
        // An empty name returns false without fetching the list.
        return key != "" && (await NamesAsync()).Contains(key);
    }

    public static async Task<Card?> CardAsync(string medication)
    {
        var key = Normalize(medication);
        // Keyed by the normalised name, so "Amoxicillin" and " amoxicillin " share one card.
        if (Cards.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            var api = Api ?? throw new OfflineException("Working offline.", null);
            // The request carries the trimmed name as typed, not the normalised key.
            var response = await api.GetDrugGuideAsync(medication.Trim());
            if (response?["details"] is not JsonObject details)
            {
                return null;
            }

            // Non-object entries are skipped; missing fields read as "", and Unchecked is true
            // only for a JSON true.
            var sections = (details["sections"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(section => new Section(
                    Key: StringOf(section["key"]),
                    Title: StringOf(section["title"]),
                    Text: StringOf(section["text"]),
                    Unchecked: section["unchecked"] is JsonValue uncheckedValue && uncheckedValue.TryGetValue<bool>(out var flagged) && flagged))
                .ToList();

            var card = new Card(
                Drug: StringOf(details["drug"]),
                Description: StringOf(details["description"]),
                Sections: sections,
                GpStatus: StringOf(details["gpStatus"]),
                Draft: details["draft"] is JsonValue draft && draft.TryGetValue<bool>(out var isDraft) && isDraft,
                SourceNote: StringOf(details["sourceNote"]),
                CheckedOn: StringOf(details["checkedOn"]));
            // Only built cards are stored; a null result or a failure is not, so the next call
            // asks again.
            Cards[key] = card;
            return card;
        }
        catch (Exception ex) when (ex is OfflineException or NotLinkedException or HttpRequestException or InvalidOperationException)
        {
            return null; // no card to show
        }
    }

    internal static string StringOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// Splits a section's text into points at sentence and semicolon breaks,
    /// dropping a trailing semicolon from each.
    /// </summary>
    public static List<string> Points(string text) =>
        Regex.Split(text, @"(?<=[.;])\s+(?=[A-Z])")
            .Select(point => Regex.Replace(point, @";$", "").Trim())
            .Where(point => point != "")
            .ToList();

    public sealed record Section(string Key, string Title, string Text, bool Unchecked);

    public sealed record Card(
        string Drug,
        string Description,
        IReadOnlyList<Section> Sections,
        string GpStatus,
        bool Draft,
        string SourceNote,
        string CheckedOn)
    {
        /// <summary>
        /// A key in neither list falls into Others, so every section shows in exactly one group.
        /// </summary>
        public IEnumerable<Section> Doses => Sections.Where(section => DoseSections.Contains(section.Key));
        public IEnumerable<Section> Warnings => Sections.Where(section => WarningSections.Contains(section.Key));
        public IEnumerable<Section> Others => Sections.Where(section => !DoseSections.Contains(section.Key) && !WarningSections.Contains(section.Key));
    }
}
