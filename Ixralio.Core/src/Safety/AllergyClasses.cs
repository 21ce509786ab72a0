using System.Text.RegularExpressions;

namespace Ixralio.Core.Safety;

// Allergy class table. Patient allergies are free-text — typically just
// "penicillin" or "sulfa". Ingredient matching alone misses the obvious: amoxicillin and
// cefalexin are unrelated molecules, but a "penicillin" allergy genuinely forbids both.
//
// Deterministic and fully local — no remote terminology service. The curated list lives in
// this table; extending it is another class, not a renderer change.
internal static class AllergyClasses
{
    /// <summary>
    /// Each CrossReactsWith entry is meant to equal the Id of another entry in All.
    /// </summary>
    public sealed record AllergyClass(
        string Id,
        string Label,
        string[] Aliases,       // match the free-text allergy entry
        string[] Members,       // ingredients covered directly
        string[] CrossReactsWith); // other class ids the allergy flags (cross-reaction)

    /// <summary>
    /// Aliases and Members must already be in NormalizeForMatch form (lowercase letters and digits,
    /// single spaces), or they can never match.
    /// </summary>
    public static readonly AllergyClass[] All =
    [
        new("penicillins", "penicillins",
            ["penicillin", "penicillins"],
            ["penicillin g", "penicillin v", "benzylpenicillin", "phenoxymethylpenicillin",
             "penicillin g benzathine", "penicillin g procaine", "amoxicillin", "ampicillin",
             "flucloxacillin", "floxacillin", "cloxacillin", "dicloxacillin", "oxacillin",
             "nafcillin", "piperacillin", "ticarcillin", "temocillin", "mecillinam",
             "pivmecillinam", "bacampicillin"],
            ["cephalosporins"]),

        // Classic cross-reaction, stated as a flag, not an absolute class.
        new("cephalosporins", "cephalosporins",
            ["cephalosporin", "cephalosporins", "cefalosporin", "cefalosporins"],
            ["cephalexin", "cefalexin", "cefazolin", "cefadroxil", "cefuroxime", "cefaclor",
             "cefprozil", "cefixime", "cefpodoxime", "cefdinir", "ceftriaxone", "cefotaxime",
             "ceftazidime", "cefepime", "ceftaroline", "cefoxitin", "cefotetan",
             "cephradine", "cefditoren", "ceftibuten"],
            ["penicillins"]),

        new("sulfonamide-antibiotics", "sulfonamide antibiotics",
            ["sulfa", "sulpha", "sulfonamide", "sulfonamides", "sulphonamide", "sulphonamides"],
            ["sulfamethoxazole", "sulfadiazine", "sulfasalazine", "sulfacetamide",
             "sulfisoxazole", "sulfadoxine", "silver sulfadiazine"],
            []),

        new("macrolides", "macrolides",
            ["macrolide", "macrolides"],
            ["erythromycin", "azithromycin", "clarithromycin", "roxithromycin",
             "spiramycin", "josamycin"],
            []),

        new("fluoroquinolones", "fluoroquinolones",
            ["fluoroquinolone", "fluoroquinolones", "quinolone", "quinolones"],
            ["ciprofloxacin", "levofloxacin", "ofloxacin", "moxifloxacin", "norfloxacin",
             "gatifloxacin", "gemifloxacin", "nalidixic acid"],
            []),

        new("tetracyclines", "tetracyclines",
            ["tetracycline", "tetracyclines"],
            ["tetracycline", "doxycycline", "minocycline", "oxytetracycline", "lymecycline",
             "demeclocycline"],
            []),

        new("nsaids", "NSAIDs",
            ["nsaid", "nsaids", "nonsteroidal anti inflammatory", "aspirin", "acetylsalicylic acid"],
            ["ibuprofen", "naproxen", "diclofenac", "ketoprofen", "dexketoprofen", "indomethacin",
             "piroxicam", "meloxicam", "celecoxib", "etoricoxib", "mefenamic acid", "ketorolac",
             "aspirin", "nimesulide", "flurbiprofen", "etodolac"],
            []),
    ];

    /// <summary>
    /// Accent marks are dropped, then every run of characters other than a-z and 0-9 becomes one space, so "Beta-Lactams" becomes
    /// "beta lactams".
    /// </summary>
    public static string NormalizeForMatch(string value) =>
        Regex.Replace(
            Regex.Replace(value.Normalize(System.Text.NormalizationForm.FormKD), @"\p{Mn}+", "").ToLowerInvariant(),
            "[^a-z0-9]+", " ").Trim();

    // The class a free-text patient allergy refers to (exact alias match — "penicillin
    // allergy" yes, "beta-lactams" only if such an alias is curated).
    public static AllergyClass? ForAllergy(string allergy)
    {
        // Padding both sides makes aliases match whole words only: "Sulfa allergy" becomes " sulfa
        // allergy " and matches " sulfa ", but " sulfamethoxazole " does not.
        var normalized = " " + NormalizeForMatch(allergy) + " ";
        // Returns only the first matching class in table order, so "penicillin and sulfa" yields
        // penicillins alone.
        return All.FirstOrDefault(c =>
            c.Aliases.Any(alias => normalized.Contains(" " + alias + " ", StringComparison.Ordinal)));
    }

    // The classes (if any) a matched ingredient belongs to — classed allergies flag by class
    // membership instead of literal ingredient name.
    public static AllergyClass[] ForIngredient(string ingredientName)
    {
        var name = NormalizeForMatch(ingredientName);
        // Needs an exact match on the whole normalized name, so "amoxicillin trihydrate" matches
        // no class; an unlisted ingredient gives an empty array.
        return All.Where(c => c.Members.Contains(name)).ToArray();
    }
}
