namespace Ixralio.Core.Data;

/// <summary>
/// The one canonical catalogue of every lab test the program understands,
/// grouped into sets, with the lookups and formatting built on it.
/// </summary>
public static class LabCatalogue
{
    /// <summary>The heading for values the catalogue does not know.</summary>
    public const string CustomGroup = "Other tests";

    /// <summary>The longest name a test outside the catalogue may keep.</summary>
    public const int CustomNameMax = 50;

    /// <summary>
    /// Keys for tests outside the catalogue carry this prefix. Label strips it for display, and
    /// Find never matches it because no catalogue key contains a colon.
    /// </summary>
    const string CustomPrefix = "custom:";

    // ---- Compiled-in catalogue ---------------------------------------

    public static readonly IReadOnlyList<Group> Groups = new[]
    {
        Make("lipid", "Lipid profile",
            ("totalCholesterol", "Total cholesterol", "mg/dL"),
            ("triglycerides", "Triglycerides", "mg/dL"),
            ("hdl", "HDL cholesterol", "mg/dL"),
            ("ldl", "LDL cholesterol", "mg/dL"),
            ("vldl", "VLDL cholesterol", "mg/dL"),
            ("nonHdl", "Non-HDL cholesterol", "mg/dL"),
            ("totalHdlRatio", "Total cholesterol / HDL", ""),
            ("tgHdlRatio", "Triglyceride / HDL", "")),

        Make("fbs", "Blood sugar", new[]
        {
            ("fbs", "Fasting blood sugar (FBS)", "mg/dL"),
            ("rbs", "Random blood sugar (RBS)", "mg/dL"),
            ("ppbs", "Post-prandial blood sugar (PPBS)", "mg/dL"),
            ("hba1c", "HbA1c", "%"),
        }) with
        { FormerLabels = ["Fasting blood sugar"] },

        Make("fbc", "Full blood count",
            ("haemoglobin", "Haemoglobin", "g/dL"),
            ("rbc", "Red cell count (RBC)", "×10¹²/L"),
            ("pcv", "PCV", "%"),
            ("mcv", "MCV", "fL"),
            ("mch", "MCH", "pg"),
            ("mchc", "MCHC", "g/dL"),
            ("rdwCv", "RDW-CV", "%"),
            ("platelets", "Platelet count", "×10⁹/L"),
            ("wbc", "Total WBC count", "×10⁹/L"),
            ("neutrophils", "Neutrophils", "%"),
            ("lymphocytes", "Lymphocytes", "%"),
            ("monocytes", "Monocytes", "%"),
            ("eosinophils", "Eosinophils", "%"),
            ("basophils", "Basophils", "%")),

        Make("renal", "Renal function", new[]
        {
            ("creatinine", "Creatinine", "mg/dL"),
            ("egfr", "eGFR", "mL/min/1.73m²"),
            ("urea", "Blood urea", "mg/dL"),
            ("uricAcid", "Uric acid", "mg/dL"),
            ("uacr", "Urine albumin/creatinine ratio (UACR)", "mg/g"),
        }) with
        { FormerLabels = ["Serum creatinine and eGFR"] },

        Make("electrolytes", "Electrolytes",
            ("sodium", "Sodium", "mmol/L"),
            ("potassium", "Potassium", "mmol/L"),
            ("chloride", "Chloride", "mmol/L"),
            ("bicarbonate", "Bicarbonate", "mmol/L")),

        Make("liver", "Liver function", new[]
        {
            ("alt", "Alanine aminotransferase (ALT)", "IU/L"),
            ("ast", "Aspartate aminotransferase (AST)", "IU/L"),
            ("alp", "Alkaline phosphatase (ALP)", "IU/L"),
            ("ggt", "Gamma-glutamyl transferase (GGT)", "IU/L"),
            ("bilirubinTotal", "Total bilirubin", "mg/dL"),
            ("bilirubinDirect", "Direct bilirubin", "mg/dL"),
            ("totalProtein", "Total protein", "g/dL"),
            ("albumin", "Albumin", "g/dL"),
            ("globulin", "Globulin", "g/dL"),
        }) with
        { FormerLabels = ["Liver enzymes"] },

        Make("crp", "Inflammatory markers", new[]
        {
            ("crp", "C-reactive protein (CRP)", "mg/dL"),
            ("esr", "ESR", "mm/1st hr"),
        }) with
        { FormerLabels = ["C-reactive protein"] },

        Make("thyroid", "Thyroid function",
            ("tsh", "TSH", "µIU/mL"),
            ("freeT4", "Free T4", "ng/dL"),
            ("freeT3", "Free T3", "pg/mL")),

        Make("iron", "Iron studies",
            ("ferritin", "Ferritin", "ng/mL"),
            ("serumIron", "Serum iron", "µg/dL"),
            ("tibc", "Total iron-binding capacity (TIBC)", "µg/dL"),
            ("transferrinSaturation", "Transferrin saturation", "%")),

        Make("vitamins", "Vitamins and minerals",
            ("vitaminD", "Vitamin D (25-OH)", "ng/mL"),
            ("vitaminB12", "Vitamin B12", "pg/mL"),
            ("folate", "Folate", "ng/mL"),
            ("calcium", "Calcium", "mg/dL"),
            ("phosphate", "Phosphate", "mg/dL"),
            ("magnesium", "Magnesium", "mg/dL")),

        Make("clotting", "Clotting",
            ("pt", "Prothrombin time (PT)", "s"),
            ("inr", "INR", ""),
            ("aptt", "APTT", "s")),

        Make("urine", "Urine full report",
            ("urineProtein", "Urine protein", ""),
            ("urineSugar", "Urine sugar", ""),
            ("urineKetones", "Urine ketones", ""),
            ("urinePusCells", "Pus cells", "/HPF"),
            ("urineRedCells", "Red cells", "/HPF"),
            ("urineSpecificGravity", "Specific gravity", ""),
            ("urinePh", "Urine pH", "")),

        Make("dengue", "Dengue tests",
            ("dengueNs1", "Dengue NS1 antigen", ""),
            ("dengueIgm", "Dengue IgM", ""),
            ("dengueIgg", "Dengue IgG", "")),
    };

    /// <summary>
    /// Each test gets its set's id as GroupId, and FormatResults and FormatEntered filter on that.
    /// Set ids and test keys are separate namespaces, so "fbs" and "crp" can be both a set id and a
    /// test key.
    /// </summary>
    static Group Make(string id, string label, params (string Key, string Label, string Unit)[] tests) =>
        new(id, label, tests.Select(test => new Test(test.Key, test.Label, test.Unit, id)).ToList());

    /// <summary>The set with this name, or one of its older names, so it stays identifiable after a rename.</summary>
    public static Group? FindGroup(string label) =>
        Groups.FirstOrDefault(group => group.Label.Equals(label, StringComparison.OrdinalIgnoreCase)
            || group.FormerLabels.Contains(label, StringComparer.OrdinalIgnoreCase));

    /// Common spellings, to find a test from what a patient has written.
    public static readonly IReadOnlyDictionary<string, string[]> Aliases =
        new Dictionary<string, string[]>
        {
            ["totalCholesterol"] = ["Serum cholesterol"],
            ["triglycerides"] = ["TG"],
            ["fbs"] = ["Fasting plasma glucose", "FPG"],
            ["rbs"] = ["Random plasma glucose"],
            ["ppbs"] = ["Post-meal blood sugar", "2-hour blood sugar"],
            ["hba1c"] = ["Glycated haemoglobin", "Glycosylated haemoglobin", "A1c"],
            ["haemoglobin"] = ["Hb", "Hemoglobin"],
            ["rbc"] = ["Red blood cell count", "Erythrocyte count"],
            ["pcv"] = ["Haematocrit", "Hematocrit", "HCT", "Packed cell volume"],
            ["mcv"] = ["Mean corpuscular volume", "Mean cell volume"],
            ["mch"] = ["Mean corpuscular haemoglobin"],
            ["mchc"] = ["Mean corpuscular haemoglobin concentration"],
            ["rdwCv"] = ["Red cell distribution width"],
            ["platelets"] = ["PLT"],
            ["wbc"] = ["White cell count", "Leucocyte count", "TLC"],
            ["neutrophils"] = ["Polymorphs"],
            ["creatinine"] = ["Serum creatinine"],
            ["egfr"] = ["Estimated GFR"],
            ["urea"] = ["Serum urea"],
            ["uricAcid"] = ["Serum uric acid", "Urate"],
            ["uacr"] = ["Albumin/creatinine ratio", "ACR"],
            ["sodium"] = ["Na+", "Serum sodium"],
            ["potassium"] = ["K+", "Serum potassium"],
            ["chloride"] = ["Cl-", "Serum chloride"],
            ["bicarbonate"] = ["HCO3", "Total CO2"],
            ["alt"] = ["SGPT"],
            ["ast"] = ["SGOT"],
            ["alp"] = ["Alk phos"],
            ["ggt"] = ["Gamma GT"],
            ["bilirubinTotal"] = ["Serum bilirubin"],
            ["bilirubinDirect"] = ["Conjugated bilirubin"],
            ["albumin"] = ["Serum albumin"],
            ["esr"] = ["Erythrocyte sedimentation rate"],
            ["tsh"] = ["Thyroid-stimulating hormone"],
            ["freeT4"] = ["FT4", "Free thyroxine"],
            ["freeT3"] = ["FT3", "Free triiodothyronine"],
            ["ferritin"] = ["Serum ferritin"],
            ["transferrinSaturation"] = ["TSAT"],
            ["vitaminD"] = ["25-hydroxy vitamin D", "Vit D"],
            ["vitaminB12"] = ["Cobalamin", "Vit B12"],
            ["folate"] = ["Folic acid"],
            ["calcium"] = ["Serum calcium"],
            ["phosphate"] = ["Phosphorus"],
            ["inr"] = ["International normalised ratio"],
            ["aptt"] = ["PTT", "Activated partial thromboplastin time"],
            ["urineProtein"] = ["Albumin in urine", "Proteinuria"],
            ["urineSugar"] = ["Reducing substances", "Urine glucose"],
            ["urineKetones"] = ["Ketone bodies"],
            ["urinePusCells"] = ["Urine white cells", "Leucocytes in urine"],
            ["urineRedCells"] = ["Urine red cells", "Red cells in urine"],
            ["urineSpecificGravity"] = ["SG"],
            ["dengueNs1"] = ["NS1"],
        };

    /// <summary>
    /// Other words a clinic might search a set by.
    /// </summary>
    static readonly Dictionary<string, string[]> GroupAliases = new()
    {
        ["lipid"] = ["Lipids", "Cholesterol"],
        ["fbs"] = ["Glucose", "Diabetes"],
        ["fbc"] = ["FBC", "CBC", "Complete blood count", "Haemogram"],
        ["renal"] = ["RFT", "Kidney function", "U&E"],
        ["electrolytes"] = ["Serum electrolytes", "U&E"],
        ["liver"] = ["LFT"],
        ["crp"] = ["Inflammation"],
        ["thyroid"] = ["TFT"],
        ["clotting"] = ["Coagulation"],
        ["urine"] = ["UFR", "Urinalysis", "Urine report"],
    };

    // ---- Lookup ------------------------------------------------------

    static readonly Dictionary<string, Test> ByKey =
        Groups.SelectMany(group => group.Tests).ToDictionary(test => test.Key, test => test);

    /// <summary>
    /// Lower-case, punctuation removed.
    /// </summary>
    static string SearchText(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();

    /// <summary>How well a name matches a typed query. Smaller is better; null if it does not match at all.</summary>
    static int? NameScore(string query, string name)
    {
        // The query must already have gone through SearchText, or the comparisons below will miss
        // on case and punctuation.
        string text = SearchText(name);
        if (text == query)
        {
            return -1;                                // the name itself — best
        }

        if (text.StartsWith(query, StringComparison.Ordinal))
        {
            return 0;                                 // starts with what was typed
        }

        if (text.Split(' ').Any(word => word.StartsWith(query, StringComparison.Ordinal)))
        {
            return 1;                                 // a later word starts with it — "hdl" is in "Non-HDL cholesterol"
        }

        string spaceless = query.Replace(" ", "");    // "glu cose" still finds 'Glucose'
        // Below three letters, once spaces are removed, a query never matches inside a name. For
        // example, "blood sugar" is not a word prefix of "fasting blood sugar fbs", but
        // "bloodsugar" is found inside "fastingbloodsugarfbs", so it scores 2.
        return spaceless.Length >= 3 && text.Replace(" ", "").Contains(spaceless, StringComparison.Ordinal)
            ? 2
            : null;
    }

    // ---- Searching what was typed ------------------------------------

    static (int Score, string Name)? BestName(string query, IEnumerable<string> names)
    {
        (int Score, string Name)? best = null;
        // An empty list yields null.
        foreach (string name in names)
        {
            // Only a strictly lower score replaces the current best, so on a tie the earlier name
            // wins.
            if (NameScore(query, name) is { } score && (best is null || score < best.Value.Score))
            {
                best = (score, name);
            }
        }

        return best;
    }

    /// <summary>
    /// The catalogue's sets and tests that match what was typed.
    /// </summary>
    public static List<FinderMatch> FindTests(string typed, int limit = 8)
    {
        string query = SearchText(typed);
        // A query of only punctuation or spaces becomes empty. Without this return, every name
        // would start with "" and score 0.
        if (query == "")
        {
            return [];
        }

        // Kind 0 is a set and 1 is a test, so at equal score a set ranks above its tests. Index
        // then keeps catalogue order.
        var found = new List<(FinderMatch Match, int Score, int Kind, int Index)>();
        int index = 0;
        foreach (Group group in Groups)
        {
            string[] groupNames =
            [
                group.Label,
                ..GroupAliases.GetValueOrDefault(group.Id) ?? [],
            ];
            (int score, string title)? groupName = BestName(query, groupNames);
            // A set can match through its label or an alias. "U&E" is an alias of both renal and
            // electrolytes, so both sets are listed.
            if (groupName is { } match)
            {
                found.Add((
                    new FinderMatch(group.Id, null, group.Label,
                        $"Category · {group.Tests.Count} {(group.Tests.Count == 1 ? "test" : "tests")}"),
                    match.score, 0, index));
            }

            // Each set takes one index and each of its tests the next ones, so a set always sorts
            // before its own tests.
            index++;
            foreach (Test test in group.Tests)
            {
                index++;
                (int, string)? onTest = BestName(query, [test.Label]);
                (int, string)? alias = BestName(query, Aliases.GetValueOrDefault(test.Key) ?? []);
                // The alias is used only when it scores strictly better than the label; on a tie
                // the label wins.
                bool viaAlias = alias is { } a && (onTest is not { } t || a.Item1 < t.Item1);
                (int score, string name)? hit = viaAlias ? alias : onTest;
                if (hit is { } m)
                {
                    // The alias is shown only when the label does not already contain it. For
                    // "ns1", the alias "NS1" scores -1 against the label's 1, but "dengue ns1
                    // antigen" contains "ns1", so no "also called" is added.
                    string? alsoCalled = viaAlias && !SearchText(test.Label).Contains(SearchText(m.name), StringComparison.Ordinal)
                        ? $" · also called {m.name}"
                        : "";
                    found.Add((new FinderMatch(group.Id, test.Key, test.Label, $"{group.Label}{alsoCalled}"),
                        m.score, 1, index));
                }
            }
        }

        // The limit applies after sorting, so the best matches are kept. A limit of zero or less
        // returns an empty list.
        return found.OrderBy(item => item.Score)
            .ThenBy(item => item.Kind)
            .ThenBy(item => item.Index)
            .Take(limit)
            .Select(item => item.Match)
            .ToList();
    }

    /// <summary>The catalogue test whose name — or a bracketed short name — is exactly what was typed.</summary>
    public static Test? ExactTest(string name)
    {
        // Punctuation and case are ignored on both sides, so "hba1c" and "HbA1c" match.
        string typed = SearchText(name);
        if (typed == "")
        {
            return null;
        }

        // If two tests share a spelling, the first in catalogue order wins.
        return Groups.SelectMany(group => group.Tests).FirstOrDefault(test =>
        {
            System.Text.RegularExpressions.Match bracketed = System.Text.RegularExpressions.Regex.Match(test.Label, @"\(([^)]+)\)\s*$");
            // Besides the full label, the label without a trailing bracket counts as a spelling.
            // "Fasting blood sugar (FBS)" also answers to "Fasting blood sugar" and, through the
            // bracket, to "FBS".
            var spellings = new List<string> { test.Label, System.Text.RegularExpressions.Regex.Replace(test.Label, @"\s*\([^)]*\)\s*$", "") };
            if (bracketed.Success)
            {
                spellings.Add(bracketed.Groups[1].Value);
            }

            spellings.AddRange(Aliases.GetValueOrDefault(test.Key) ?? []);
            return spellings.Any(item => SearchText(item) == typed);
        });
    }

    /// <summary>
    /// ByKey is built from Groups when the type initialises. It must stay declared after Groups,
    /// because static fields initialise in textual order. A duplicate test key across sets would
    /// make ToDictionary throw during that initialisation.
    /// </summary>
    public static Test? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// The name a test keeps of its own, when it is not in any set.
    /// </summary>
    public static string CustomKey(string name)
    {
        // Runs of whitespace collapse to one space so differently spaced names give the same key.
        string collapsed = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();
        // The name is capped at CustomNameMax characters, so two names that differ only after the
        // 50th character share a key. An empty or all-space name gives the bare prefix.
        return CustomPrefix + (collapsed.Length > CustomNameMax ? collapsed[..CustomNameMax] : collapsed);
    }

    /// <summary>
    /// What a value on a report is called — catalogue or not.
    /// </summary>
    public static string Label(string key) =>
        Find(key)?.Label
        ?? (key.StartsWith(CustomPrefix, StringComparison.Ordinal) ? key[CustomPrefix.Length..] : key);

    // ---- Reading what was entered ------------------------------------

    /// <summary>
    /// One line of what was entered: this test's name, the value, and its unit —
    /// taken from what was typed, falling back to the catalogue's.
    /// </summary>
    public static string EnteredValueText(string key, string value, string unit)
    {
        // A typed unit takes precedence. If the unit is empty and the key is unknown, no unit is
        // printed; e.g. ("hba1c", "6.8", "") gives "HbA1c 6.8 %".
        string unitToPrint = unit != "" ? unit : Find(key)?.Unit ?? "";
        return Label(key) + " " + value + (unitToPrint == "" ? "" : " " + unitToPrint);
    }

    /// <summary>
    /// A panel as a lab gives it back — arranged by the catalogue's sets, with
    /// its flags carried across.
    /// </summary>
    public static string FormatResults(IReadOnlyList<LabResult> results, string? when)
    {
        // The same stamp goes after every set heading, not once for the whole text.
        string stamp = when is null ? "" : $" ({when})";
        var sections = new List<string>();

        foreach (Group group in Groups)
        {
            // Results whose key is not in the catalogue are dropped here. Nothing is grouped under
            // CustomGroup as FormatEntered does.
            var values = results
                .Where(result => Find(result.Key)?.GroupId == group.Id)
                .Select(result =>
                {
                    // Find cannot return null here, because the filter above kept only keys found
                    // in this set.
                    Test test = Find(result.Key)!;
                    string unit = result.Unit != "" ? result.Unit : test.Unit;
                    // The flag is matched case-sensitively, and "NORMAL" prints nothing. Clean
                    // passes only these upper-case values through.
                    string flag = result.Flag switch
                    {
                        "HIGH" => " (High)",
                        "LOW" => " (Low)",
                        _ => "",
                    };
                    // For example: "Haemoglobin 10.2 g/dL (Low)".
                    return $"{test.Label} {result.Value}{(unit == "" ? "" : " " + unit)}{flag}";
                })
                .ToList();
            // Sets with no values are left out entirely, so an empty list gives an empty string.
            // Sections follow the catalogue's order, not the order of the input.
            if (values.Count > 0)
            {
                sections.Add(group.Label + stamp + ": " + string.Join(", ", values));
            }
        }

        return string.Join("\n", sections);
    }

    /// <summary>
    /// The values a lab gave back, keeping only catalogue tests that have a value —
    /// one per test, trimmed, with unknown flags cleared, in the catalogue's order.
    /// </summary>
    public static List<LabResult> Clean(IEnumerable<LabResult> results)
    {
        // This is each test's position across all sets, used to sort results into catalogue order.
        Dictionary<string, int> order = Groups.SelectMany(group => group.Tests)
            .Select((test, index) => (test.Key, index))
            .ToDictionary(pair => pair.Key, pair => pair.index);
        // Blank values are dropped before DistinctBy, so a blank first copy of a test cannot hide
        // a later filled one. Among the remaining duplicates, the first in input order is kept.
        return results.Where(result => order.ContainsKey(result.Key) && result.Value.Trim() != "")
            .DistinctBy(result => result.Key)
            .Select(result => result with
            {
                Value = result.Value.Trim(),
                Unit = result.Unit.Trim(),
                Flag = result.Flag is "NORMAL" or "HIGH" or "LOW"
                    ? result.Flag
                    : "",
            })
            .OrderBy(result => order[result.Key])
            .ToList();
    }

    /// <summary>
    /// The values a patient gave, under their category — lipids, blood sugar and so
    /// on, in the fixed order above (there is no "all" among them). Anything the
    /// catalogue does not know comes under its own heading.
    /// </summary>
    public static string FormatEntered(IReadOnlyList<(string Key, string Value, string Unit)> entries, string? when)
    {
        string stamp = when is null ? "" : $" ({when})";
        var sections = new List<string>();

        foreach (Group group in Groups)
        {
            // Entries keep their input order within a set, and duplicate keys are all printed.
            var values = entries.Where(entry => Find(entry.Key)?.GroupId == group.Id)
                .Select(entry => EnteredValueText(entry.Key, entry.Value, entry.Unit))
                .ToList();
            if (values.Count > 0)
            {
                sections.Add(group.Label + stamp + ": " + string.Join(", ", values));
            }
        }

        // Values the catalogue does not know — additions — keep their own name.
        List<string> extras = entries.Where(entry => Find(entry.Key) is null)
            .Select(entry => EnteredValueText(entry.Key, entry.Value, entry.Unit))
            .ToList();
        // Custom keys and any other unknown key come last, under CustomGroup. A key without the
        // prefix prints as it stands.
        if (extras.Count > 0)
        {
            sections.Add(CustomGroup + stamp + ": " + string.Join(", ", extras));
        }

        return string.Join("\n", sections);
    }

    // ---- Types ---------------------------------------------------------

    /// <summary>One test in the catalogue, and the set it belongs to.</summary>
    public sealed record Test(string Key, string Label, string Unit, string GroupId);

    /// <summary>A set of tests, with the names it was known by before.</summary>
    public sealed record Group(string Id, string Label, IReadOnlyList<Test> Tests)
    {
        /// <summary>
        /// The default is empty, so FindGroup can call Contains on sets that were never renamed.
        /// </summary>
        public IReadOnlyList<string> FormerLabels { get; init; } = [];
    }

    /// <summary>A set or test found from what was typed; a set has no key.</summary>
    public sealed record FinderMatch(string GroupId, string? Key, string Label, string Detail);
}
