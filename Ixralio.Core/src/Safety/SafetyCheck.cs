using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Safety;

/// <summary>
/// Checks a list of named medications against the locally installed safety
/// data. It reports which drug-drug interactions appear between them and which
/// safety rules match each ingredient: allergies, contraindications, pregnancy,
/// lactation and age. It also reports what the record says about pregnancy and
/// breastfeeding, and flags any dosage outside the package label for a drug
/// whose limit was imported. Read only.
/// </summary>
///
/// <remarks>
/// This is the cross-reference stage: it touches local data and nothing else.
///
/// Pregnancy and breastfeeding are read only from what is written in the
/// patient's record; nothing about a patient is guessed.
/// </remarks>
public sealed class SafetyCheck(SafetyData data)
{
    private readonly SafetyData _data = data;

    private const string Disclaimer =
        "Clinical decision support only. A missing warning means no match was found in the lists shown above as of their last update -- it is not " +
        "a guarantee that no interaction or contraindication exists. " +
        "Pregnancy, breastfeeding and conditions are read only from what is written in the patient's record. " +
        "This does not replace professional judgment.";

    /// <param name="medications">Medications as named. Each name is resolved on its own, so a combination product (“Co-Codamol”) appears as two
    /// ingredients and is matched against things containing either, which is also what an allergy to one of its parts means.</param>
    /// <param name="patient">Who these medications are for, when they are for a known patient, and nothing otherwise. Supplies known
    /// allergies and medical conditions, which the caller reads from the record; an unknown patient is never guessed at, and leaving it
    /// out skips every check that needs the record.</param>
    public JsonObject Run(IReadOnlyList<Medication> medications, SafetyPatient? patient, DateTimeOffset? now = null,
        double? weightKg = null, bool skipRecordedMedications = false)
    {
        // Passing now makes the check time fixed. Without it, the current UTC time is used.
        DateTimeOffset checkedAt = now ?? DateTimeOffset.UtcNow;

        // Add any recorded medication the prescriber has not already listed, so
        // a new prescription is also checked against what the patient already
        // takes. Each recorded name is taken once, and a name already
        // prescribed is not added again.
        var prescribed = medications.Select(m => m.Name.Trim().ToLowerInvariant()).ToHashSet();
        List<Medication> fromRecord = [];
        var addedNames = new HashSet<string>();
        // Without a patient, or when asked to skip, no recorded medications are added.
        foreach (History.MedicationEntry recorded in patient == null || skipRecordedMedications ? [] : History.MedicationEntries(patient.Medications))
        {
            string name = recorded.Drug.Trim();
            string key = name.ToLowerInvariant();
            // Names are compared trimmed and lower-cased. An empty name, a name already
            // prescribed, or a repeated recorded name is skipped.
            if (name == "" || prescribed.Contains(key) || !addedNames.Add(key))
            {
                continue;
            }

            // Ids run current-1, current-2 and so on, counting only the lines actually added.
            fromRecord.Add(new Medication(Id: $"current-{fromRecord.Count + 1}", Name: name, Dosage: recorded.Dose, Frequency: recorded.Frequency));
        }

        // Ids of the lines that came from the record.
        HashSet<string> currentIds = fromRecord.Select(m => m.Id).ToHashSet();

        var unresolved = new JsonArray();
        // Keyed by the resolved ingredient, so that a drug listed under its
        // brand name and the same drug listed under its generic name are found
        // together.
        var byIngredient = new Dictionary<string, List<Drug>>();
        // Every ingredient each drug resolved to, kept so the full set can be
        // handed over rather than only the ones that intersected.
        var ingredientsByDrug = new Dictionary<string, List<SafetyData.Ingredient>>();
        foreach (Medication medication in medications.Concat(fromRecord))
        {
            bool fromHistory = currentIds.Contains(medication.Id);
            // Fall back to using the drug name itself as an ingredient key when
            // the name did not resolve but is listed by name.
            SafetyData.Ingredient nameFallback = SafetyData.ListNameIngredient(medication.Name);

            bool hasNameData = _data.Names.TryGetValue(SafetyData.NameKey(medication.Name), out SafetyData.NameResult? nameResult);
            List<SafetyData.Ingredient>? ingredients = null;

            if (hasNameData && nameResult!.Matched)
            {
                ingredients = nameResult.Ingredients.ToList();
            }
            else if (hasNameData && _data.IsListedByName(nameFallback.Rxcui))
            {
                ingredients = [nameFallback];
            }

            if (ingredients == null)
            {
                // Empty input is reported first. A name with an entry in the data but no match
                // reports that entry's reason, or NO_CANDIDATES. A name with no entry at all is
                // NOT_ON_THIS_PC.
                string reason = medication.Name.Trim() == ""
                    ? "EMPTY_INPUT"
                    : nameResult != null ? nameResult.Reason ?? "NO_CANDIDATES" : "NOT_ON_THIS_PC";

                var entry = new JsonObject
                {
                    ["id"] = medication.Id,
                    ["name"] = medication.Name,
                    ["reason"] = reason
                };
                if (fromHistory)
                {
                    entry["fromHistory"] = true;
                }

                unresolved.Add(entry);
                continue;
            }

            ingredientsByDrug[medication.Id] = ingredients;

            foreach (SafetyData.Ingredient ingredient in ingredients)
            {
                if (!byIngredient.TryGetValue(ingredient.Rxcui, out List<Drug>? drugs))
                {
                    byIngredient[ingredient.Rxcui] = drugs = [];
                }
                // One Drug is added per ingredient, so a combination product is reachable from
                // each of its parts.
                drugs.Add(new Drug(medication.Id, medication.Name, fromHistory));
            }
        }

        // The prescribed drugs that resolved, with their names and ingredients.
        List<(string DrugId, string DisplayName, List<SafetyData.Ingredient> Ingredients)> resolved = ingredientsByDrug
            .Where(pair => !currentIds.Contains(pair.Key))
            .Select(pair => (pair.Key,
                DisplayName: medications.FirstOrDefault(m => m.Id == pair.Key)?.Name ?? pair.Key,
                Ingredients: pair.Value))
            .ToList();

        // With no patient there is no context, and every check that needs the record is skipped.
        var patientContext = patient == null ? null : PatientContext.Build(patient);

        List<JsonObject> safetyFlags = SafetyFlags(resolved, patientContext, checkedAt);

        // Allergies come from what is written in the patient's record, not from
        // the curated rules, and go ahead of every other flag.
        safetyFlags.InsertRange(0, AllergyFlags(resolved, patient?.Allergies ?? [], checkedAt));

        // Display names keyed by the rxcui the warning carries.
        var ingredientNames = new Dictionary<string, string>();
        foreach (List<SafetyData.Ingredient> ingredients in ingredientsByDrug.Values)
        {
            foreach (SafetyData.Ingredient ingredient in ingredients)
            {
                // When the same rxcui appears in several drugs, the name from the last one wins.
                ingredientNames[ingredient.Rxcui] = ingredient.Name;
            }
        }

        var all = byIngredient.Keys.ToHashSet();
        // Pairs are looked up from every ingredient, so a pair stored in both directions is found
        // twice. With fewer than two distinct ingredients no pair can occur.
        List<SafetyData.InteractionPair> matches = all.Count < 2
            ? []
            : all
                .SelectMany(rxcui => _data.PairsByIngredient.TryGetValue(rxcui, out List<SafetyData.InteractionPair>? found) ? found : [])
                .Where(pair => all.Contains(pair.InteractsWithRxcui))
                .ToList();

        // Alternatives only need storing when there is something to store;
        // most pairs do not name one. Parsing the JSON once per pair rather
        // than once per interaction written into the output.
        var alternativesByPair = new Dictionary<string, List<string>>();
        foreach (SafetyData.InteractionPair pair in matches.Where(p => p.Alternatives != null))
        {
            alternativesByPair[$"{pair.Source}|{pair.IngredientRxcui}|{pair.InteractsWithRxcui}"] = ParseNames(pair.Alternatives!);
        }

        var warnings = new List<JsonObject>();
        var seen = new HashSet<string>();

        foreach (SafetyData.InteractionPair pair in matches)
        {
            foreach (Drug drugA in byIngredient.GetValueOrDefault(pair.IngredientRxcui) ?? [])
            {
                foreach (Drug drugB in byIngredient.GetValueOrDefault(pair.InteractsWithRxcui) ?? [])
                {
                    // A combination product sits under each of its ingredients, so one medication
                    // can meet itself here. Its own ingredients are never warned against each
                    // other.
                    if (drugA.Id == drugB.Id)
                    {
                        continue;
                    }

                    // A pairing between two medications that are both already
                    // in the record is left out.
                    if (drugA.FromHistory && drugB.FromHistory)
                    {
                        continue;
                    }

                    string[] participantDrugs = [drugA.Id, drugB.Id];
                    string[] ingredients = [pair.IngredientRxcui, pair.InteractsWithRxcui];
                    // Sorting both pairs makes the key independent of direction. The A→B row and
                    // the B→A row for the same two medications then collapse into one warning, and
                    // whichever is met first fixes which drug is reported as A.
                    Array.Sort(participantDrugs, StringComparer.Ordinal);
                    Array.Sort(ingredients, StringComparer.Ordinal);
                    string warningKey = $"{pair.Source}:{ingredients[0]}:{ingredients[1]}:{participantDrugs[0]}:{participantDrugs[1]}";

                    if (!seen.Add(warningKey))
                    {
                        continue;
                    }

                    warnings.Add(new JsonObject
                    {
                        ["warningKey"] = warningKey,
                        ["drugA"] = DrugRef(drugA),
                        ["drugB"] = DrugRef(drugB),
                        ["ingredientA"] = new JsonObject
                        {
                            ["rxcui"] = pair.IngredientRxcui,
                            ["name"] = ingredientNames.GetValueOrDefault(pair.IngredientRxcui, pair.IngredientRxcui)
                        },
                        ["ingredientB"] = new JsonObject
                        {
                            ["rxcui"] = pair.InteractsWithRxcui,
                            ["name"] = ingredientNames.GetValueOrDefault(pair.InteractsWithRxcui, pair.InteractsWithRxcui)
                        },
                        ["severity"] = pair.Severity,
                        ["mechanism"] = pair.Mechanism,
                        // What the source says to do about the pairing, where
                        // the source says anything.
                        ["action"] = pair.Action,
                        // Replacements the source names for each side, where it
                        // names any.
                        ["alternativesForA"] = new JsonArray(alternativesByPair.GetValueOrDefault($"{pair.Source}|{pair.InteractsWithRxcui}|{pair.IngredientRxcui}")?.Select(n => (JsonNode)n).ToArray() ?? []),
                        ["alternativesForB"] = new JsonArray(alternativesByPair.GetValueOrDefault($"{pair.Source}|{pair.IngredientRxcui}|{pair.InteractsWithRxcui}")?.Select(n => (JsonNode)n).ToArray() ?? []),
                        ["source"] = pair.Source,
                        ["sourceVersionDate"] = pair.SourceVersionDate
                    });
                }
            }
        }

        // Severity is ordered as text, descending, so "SEVERE" comes before "MINOR". OrderBy is
        // stable, so ties keep the order the pairs were found in.
        warnings = warnings.OrderBy(w => w["source"]!.GetValue<string>(), StringComparer.Ordinal)
            .ThenByDescending(w => w["severity"]!.GetValue<string>(), StringComparer.Ordinal)
            .ToList();

        // Unlike the safety flags, the dose check also covers resolved lines from the record. Age
        // is taken from the local calendar date.
        List<JsonObject> doseWarnings = DoseCheck.FindWarnings(
            medications.Concat(fromRecord)
                .Where(medication => ingredientsByDrug.ContainsKey(medication.Id))
                .Select(medication => new DoseLine(medication.Id, medication.Name, medication.Dosage, medication.Frequency, medication.Route, ingredientsByDrug[medication.Id], currentIds.Contains(medication.Id), medication.Strength))
                .ToList(),
            _data.DoseLimits.Values,
            DoseCheck.AgeInYears(patientContext?.DateOfBirth, checkedAt.ToLocalTime().Date),
            weightKg);

        // Every installed dataset is listed, whether or not anything in it matched.
        IEnumerable<JsonNode> datasetsConsulted = _data.InteractionSources
            .Select(s => (Source: s.Source, SourceVersionDate: s.Version))
            .Concat(_data.RuleSources.Select(s => (Source: s.Source + " (" + Label(s.RuleType) + ")", SourceVersionDate: s.Version)))
            .Concat(_data.DoseSources.Select(s => (Source: s.Source + " (doses)", SourceVersionDate: s.Version)))
            .OrderBy(s => s.Source, StringComparer.Ordinal)
            .Select(s => new JsonObject
            {
                ["source"] = s.Source,
                ["sourceVersionDate"] = s.SourceVersionDate
            });

        return new JsonObject
        {
            ["checkedAt"] = checkedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["warnings"] = new JsonArray(warnings.Select(w => (JsonNode)w).ToArray()),
            ["safetyFlags"] = new JsonArray(safetyFlags.Select(f => (JsonNode)f).ToArray()),
            ["unresolved"] = unresolved,
            ["datasetsConsulted"] = new JsonArray(datasetsConsulted.ToArray()),
            ["currentMedicationsChecked"] = new JsonArray(fromRecord.Select(m => (JsonNode)m.Name).ToArray()),
            // Dosage outside the imported package label's range, kept apart
            // from the interaction warnings.
            ["doseWarnings"] = new JsonArray(doseWarnings.Select(w => (JsonNode)w).ToArray()),
            ["disclaimer"] = Disclaimer,
            ["checkedOnThisPc"] = true,
            ["safetyDataVersion"] = _data.Version
        };
    }

    private static JsonObject DrugRef(Drug drug)
    {
        var reference = new JsonObject
        {
            ["id"] = drug.Id,
            ["name"] = drug.Name
        };
        if (drug.FromHistory)
        {
            reference["fromHistory"] = true;
        }

        return reference;
    }

    // The alternatives list is imported as a JSON array of strings. A file
    // that does not read that way yields no names rather than failing the
    // whole safety check.
    private static List<string> ParseNames(string json)
    {
        try
        {
            // Elements that are not strings, and blank strings, are dropped. JSON that is not an
            // array yields an empty list.
            return JsonNode.Parse(json) is JsonArray array
                ? array.Select(n => (n as JsonValue) is { } value && value.TryGetValue<string>(out string? s) ? s : null)
                       .Where(s => !string.IsNullOrWhiteSpace(s))
                       .Select(s => s!)
                       .ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string Label(string ruleType) => ruleType switch
    {
        "ALLERGY" => "allergies",
        "CONTRAINDICATION" => "contraindications",
        "PREGNANCY" => "pregnancy",
        "LACTATION" => "lactation",
        "AGE" => "ages",
        _ => ruleType
    };

    // A recorded allergy is resolved like any medication name and matched
    // against the ingredients each prescribed drug resolved to, so what counts
    // as an ingredient is the same here as everywhere else in this check. A
    // prescription named exactly as the allergy matches too. Failing both, an
    // allergy that names a drug class matches a member of that class (SEVERE),
    // or a member of a class it can cross-react with (MINOR).
    //
    // The patient list itself is capped, so a hand-edited record with thousands
    // of allergy entries cannot turn this into an unbounded scan.
    private List<JsonObject> AllergyFlags(List<(string DrugId, string DisplayName, List<SafetyData.Ingredient> Ingredients)> resolved, IReadOnlyList<string> allergies, DateTimeOffset checkedAt)
    {
        // Duplicates are removed case-sensitively after trimming. Only the first 50 distinct
        // entries are checked, and any after that are silently not compared.
        List<string> distinct = allergies
            .Select(a => a.Trim())
            .Where(a => a != "")
            .Distinct()
            .Take(50)
            .ToList();

        var flags = new List<JsonObject>();
        if (distinct.Count == 0 || resolved.Count == 0)
        {
            return flags;
        }
        // Allergy flags have no dataset version, so the time of the check stands in as their
        // sourceVersionDate.
        string checkedAtText = checkedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

        foreach (string allergy in distinct)
        {
            // When the allergy term has no candidate it contributes no
            // ingredients.
            HashSet<string> allergic = _data.Names.TryGetValue(SafetyData.NameKey(allergy), out SafetyData.NameResult? allergyResult) && allergyResult.Matched
                ? allergyResult.Ingredients.Select(i => i.Rxcui).ToHashSet()
                : [];
            AllergyClasses.AllergyClass? allergyClass = AllergyClasses.ForAllergy(allergy);

            foreach ((string drugId, string displayName, List<SafetyData.Ingredient> ingredients) in resolved)
            {
                (string Severity, SafetyData.Ingredient Ingredient, string MatchedOn)? finding = null;

                // Only the first matching ingredient is reported, so each allergy gives at most
                // one flag per drug.
                SafetyData.Ingredient? hit = ingredients.FirstOrDefault(i => allergic.Contains(i.Rxcui));
                if (hit != null)
                {
                    // When the prescription carries the allergy's own name, the "contains" clause
                    // would only repeat it, so it is left out.
                    finding = ("SEVERE", hit,
                        MedicationKey(displayName) == MedicationKey(allergy)
                            ? $"Recorded allergy: “{allergy}”"
                            : $"Recorded allergy: “{allergy}”. {displayName} contains {hit.Name}.");
                }
                else if (MedicationKey(displayName) == MedicationKey(allergy))
                {
                    // The prescription is named exactly as the recorded allergy,
                    // even though none of its ingredients matched the term.
                    finding = ("SEVERE", ingredients.FirstOrDefault() ?? new SafetyData.Ingredient("", displayName), $"Recorded allergy: “{allergy}”");
                }
                else if (allergyClass != null)
                {
                    SafetyData.Ingredient? inClass = ingredients.FirstOrDefault(i => allergyClass.Members.Contains(AllergyClasses.NormalizeForMatch(i.Name)));
                    if (inClass != null)
                    {
                        finding = ("SEVERE", inClass, $"Recorded allergy: “{allergy}”. {inClass.Name} is one of the {allergyClass.Label}.");
                    }
                    else
                    {
                        // Cross-reactivity is possible, not certain, so it is
                        // reported as MINOR.
                        (SafetyData.Ingredient Ingredient, AllergyClasses.AllergyClass Class) crossReaction = ingredients
                            .SelectMany(i => AllergyClasses.ForIngredient(i.Name).Select(c => (Ingredient: i, Class: c)))
                            .FirstOrDefault(x => allergyClass.CrossReactsWith.Contains(x.Class.Id));
                        // When no cross-reacting class is found, FirstOrDefault yields a default
                        // tuple whose Class is null.
                        if (crossReaction.Class != null)
                        {
                            finding = ("MINOR", crossReaction.Ingredient,
                                $"Recorded allergy: “{allergy}”. {crossReaction.Ingredient.Name} is one of the {crossReaction.Class.Label}, which can cross-react (possible, not certain).");
                        }
                    }
                }

                if (finding.HasValue)
                {
                    flags.Add(new JsonObject
                    {
                        ["flagKey"] = "ALLERGY:" + allergy + ":" + (finding.Value.Ingredient.Rxcui != "" ? finding.Value.Ingredient.Rxcui : finding.Value.Ingredient.Name) + ":" + drugId,
                        ["drug"] = new JsonObject
                        {
                            ["id"] = drugId,
                            ["name"] = displayName
                        },
                        ["ingredient"] = new JsonObject
                        {
                            ["rxcui"] = finding.Value.Ingredient.Rxcui,
                            ["name"] = finding.Value.Ingredient.Name
                        },
                        ["flagType"] = "ALLERGY",
                        ["severity"] = finding.Value.Severity,
                        ["condition"] = allergy,
                        ["matchedOn"] = finding.Value.MatchedOn,
                        ["source"] = "Patient's recorded allergies",
                        ["sourceVersionDate"] = checkedAtText
                    });
                }
            }
        }

        return flags;
    }

    /// <summary>A name folded to lower case with its whitespace trimmed and collapsed, so that two spellings of the same name
    /// compare equal.</summary>
    private static string MedicationKey(string name) => System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s+", " ").ToLowerInvariant();

    /// <summary>
    /// Any value other than "MINOR" is treated as SEVERE, including an empty or unknown severity.
    /// </summary>
    private static string SeverityOf(string value) => value == "MINOR" ? "MINOR" : "SEVERE";

    private static string Worst(string a, string b) => a == "SEVERE" || b == "SEVERE" ? "SEVERE" : "MINOR";

    private static readonly Dictionary<string, string> PregnancyStageNames = new()
    {
        [""] = "all trimesters",
        ["T1"] = "first trimester",
        ["T2"] = "second trimester",
        ["T3"] = "third trimester"
    };

    // Within one kind of flag, the more decision-relevant reason goes first:
    // a severe flag above a minor one, and among equals an allergy above a
    // contraindication, an age range and a pregnancy note, whatever order the
    // source rows came in.
    internal static int Priority(JsonObject f)
    {
        // Severity outweighs type. For example, a SEVERE pregnancy flag scores 10 + 2 = 12 and a
        // MINOR allergy scores 0 + 5 = 5, so the pregnancy flag goes first.
        int severityPoints = (f["severity"]?.GetValue<string>() == "MINOR") ? 0 : 10;
        int typePoints = f["flagType"]!.GetValue<string>() switch
        {
            "ALLERGY" => 5,
            "CONTRAINDICATION" => 4,
            "AGE" => 3,
            "PREGNANCY" => 2,
            _ => 1
        };
        return severityPoints + typePoints;
    }

    /// <summary>
    /// The safety rules of each resolved ingredient checked against what the patient's record says, reported against the drug
    /// the ingredient was resolved from.
    ///
    /// A pregnancy or lactation rule applies when the record mentions pregnancy or breastfeeding; a pregnancy rule listed for one
    /// trimester is left out when the record gives a different one. Contraindications are matched against the conditions in the
    /// record, and age rules against the date of birth.
    /// </summary>
    private List<JsonObject> SafetyFlags(List<(string DrugId, string DisplayName, List<SafetyData.Ingredient> Ingredients)> resolved, PatientContext? context, DateTimeOffset now)
    {
        var flags = new List<JsonObject>();
        foreach ((string DrugId, string DisplayName, List<SafetyData.Ingredient> Ingredients) medication in resolved)
        {
            foreach (SafetyData.Ingredient ingredient in medication.Ingredients)
            {
                void AddFlag(SafetyData.SafetyRule rule, string flagType, string severity, string condition, string matchedOn, string? stage = null, string? keySuffix = null)
                {
                    var flag = new JsonObject
                    {
                        ["flagKey"] = $"{rule.RuleType}:{condition}:{keySuffix ?? rule.Stage}:{rule.Source}:{ingredient.Rxcui}:{medication.DrugId}",
                        ["drug"] = new JsonObject
                        {
                            ["id"] = medication.DrugId,
                            ["name"] = medication.DisplayName
                        },
                        ["ingredient"] = new JsonObject
                        {
                            ["rxcui"] = ingredient.Rxcui,
                            ["name"] = ingredient.Name
                        },
                        ["flagType"] = flagType,
                        ["severity"] = severity,
                        ["condition"] = condition
                    };
                    if (!string.IsNullOrEmpty(stage))
                    {
                        flag["stage"] = stage;
                    }
                    flag["matchedOn"] = matchedOn;
                    flag["source"] = rule.Source;
                    flag["sourceVersionDate"] = rule.SourceVersionDate;
                    flags.Add(flag);
                }

                List<SafetyData.SafetyRule> ingredientRules = _data.RulesByIngredient.GetValueOrDefault(ingredient.Rxcui) ?? [];

                foreach (SafetyData.SafetyRule rule in ingredientRules.Where(r => r.RuleType is "PREGNANCY" or "LACTATION"))
                {
                    bool pregnancy = rule.RuleType == "PREGNANCY";
                    bool? mentioned = pregnancy ? context?.PregnancyMentioned : context?.BreastfeedingMentioned;
                    // A null mention, or no record at all, counts as not mentioned.
                    if (mentioned != true || context == null)
                    {
                        continue;
                    }

                    // A rule with an empty stage applies in every trimester. When the record gives
                    // no trimester, every staged rule applies too.
                    if (pregnancy && context.Trimester != null && rule.Stage != "" && rule.Stage != context.Trimester)
                    {
                        continue;
                    }

                    // The basis is where the patient's own record put them:
                    // a status row or a mention in the text.
                    string source = pregnancy ? context.PregnancySource : context.BreastfeedingSource;
                    string matchedOn;
                    if (pregnancy)
                    {
                        matchedOn = source == "status"
                            ? (context.Trimester != null
                                ? "Patient is marked as pregnant, " + PregnancyStageNames[context.Trimester]
                                : "Patient is marked as pregnant; the trimester is not recorded, so every trimester was checked (listed for: " + PregnancyStageNames.GetValueOrDefault(rule.Stage, rule.Stage) + ")")
                            : "Pregnancy is mentioned in the patient's record; the trimester is not recorded, so every trimester was checked";
                    }
                    else
                    {
                        matchedOn = source == "status"
                            ? "Patient is marked as breastfeeding"
                            : "Breastfeeding is mentioned in the patient's record";
                    }
                    // A stage is attached only to pregnancy rules that name one.
                    AddFlag(rule, rule.RuleType, SeverityOf(rule.Severity), rule.Condition, matchedOn, pregnancy && rule.Stage != "" ? rule.Stage : null);
                }

                if (context != null)
                {
                    foreach (IGrouping<string, SafetyData.SafetyRule> conditionGroup in ingredientRules.Where(r => r.RuleType == "CONTRAINDICATION").GroupBy(r => r.Condition))
                    {
                        string condition = conditionGroup.Key;
                        List<SafetyData.SafetyRule> rules = conditionGroup.ToList();
                        List<(string Term, string Stage)> matches = context.ConditionTerms
                            .Where(entry => ConditionMatches(entry.Name, condition))
                            .Select(entry => ("Patient record: “" + entry.Name + "”", entry.Stage))
                            .ToList();
                        // Known stages are looked up by the condition in lower case.
                        HashSet<string>? knownStages = _data.KnownStages.GetValueOrDefault(condition.ToLowerInvariant());
                        List<SafetyData.SafetyRule> anyStageRules = [.. rules.Where(r => r.LabKey == "")];
                        List<SafetyData.SafetyRule> labRules = [.. rules.Where(r => r.LabKey != "")];
                        (string Severity, string MatchedOn, string StageKey, SafetyData.SafetyRule Rule)? best = null;
                        foreach ((string term, string stage) in matches)
                        {
                            // A stage written in the record counts only if the data lists it for
                            // this condition. Any other stage is treated as unrecorded, so every
                            // stage's rules apply.
                            bool stageMatchesRule = stage != "" && (knownStages?.Contains(stage.ToLowerInvariant()) ?? false);
                            // Rules without a lab key are narrowed to the patient's stage, or to
                            // rules with no stage at all. Rules with a lab key are always kept.
                            var activeRules = (stageMatchesRule
                                ? anyStageRules.Where(r => r.Stage == "" || r.Stage.Equals(stage, StringComparison.OrdinalIgnoreCase))
                                : anyStageRules).Concat(labRules).ToList();
                            if (activeRules.Count == 0)
                            {
                                continue;
                            }

                            string worstSeverity = activeRules.Select(r => SeverityOf(r.Severity)).Aggregate(Worst);
                            List<SafetyData.SafetyRule> staged = [.. activeRules.Where(r => r.Stage != "")];
                            string matchedOn = stageMatchesRule
                                ? term + ", stage: " + stage
                                : (staged.Count > 0
                                    ? term + ". The stage is not recorded, so every stage was checked. Listed for: " + string.Join(", ", staged.Select(r => r.Stage + " (" + SeverityOf(r.Severity).ToLowerInvariant() + ")")) + "."
                                    : term);
                            string stageKey = stageMatchesRule ? stage : "";
                            // The first match is taken, then replaced by a SEVERE one when the
                            // current best is not SEVERE, or by one with a recognised stage when
                            // the current best has none. Only one flag is reported per condition.
                            if (best == null
                                || (worstSeverity == "SEVERE" && best.Value.Severity != "SEVERE")
                                || (stageKey != "" && best.Value.StageKey == ""))
                            {
                                // The first active rule supplies the source and version for the
                                // flag. The severity is the worst across all of them.
                                best = (worstSeverity, matchedOn, stageKey, activeRules[0]);
                            }
                        }
                        if (best != null)
                        {
                            // "*" keeps the key of an unstaged match apart from any stage-specific
                            // key for the same condition.
                            AddFlag(best.Value.Rule, "CONTRAINDICATION", best.Value.Severity, condition, best.Value.MatchedOn, best.Value.StageKey, best.Value.StageKey != "" ? best.Value.StageKey : "*");
                        }
                    }

                    if (context.DateOfBirth is { } born)
                    {
                        List<SafetyData.SafetyRule> ageRules = [
                            .. ingredientRules.Where(r => r.RuleType == "AGE" && AgeRange.IsIn(born, r.AgeFrom, r.AgeTo, now))];
                        if (ageRules.Count > 0)
                        {
                            // All matching age rules for an ingredient are merged into one flag.
                            // It carries the worst severity, and its source comes from the first
                            // rule.
                            AddFlag(ageRules[0], "AGE",
                                ageRules.Select(r => SeverityOf(r.Severity)).Aggregate(Worst),
                                string.Join(", ", ageRules.Select(r => r.Condition)),
                                $"Patient is {AgeRange.InWords(born, now)} old. "
                                    + string.Join("; ", ageRules.Select(r => $"{r.Condition} ({AgeRange.Describe(r.AgeFrom, r.AgeTo)}): {SeverityOf(r.Severity).ToLowerInvariant()}")) + ".",
                                keySuffix: "ages");
                        }
                    }
                }
            }
        }

        // The original index breaks ties, so flags of equal priority keep the order they were
        // added in.
        return [.. flags.Select((f, i) => (Flag: f, Order: i)).OrderByDescending(x => Priority(x.Flag)).ThenBy(x => x.Order).Select(x => x.Flag)];
    }

    // A reported condition matches a listed one when one contains the other
    // after normalising. Very short terms never match: too weak to be
    // specific, and common enough to hit unrelated conditions.
    private static bool ConditionMatches(string patientTerm, string listedCondition)
    {
        string term = PatientContext.Normalize(patientTerm);
        string listed = PatientContext.Normalize(listedCondition);
        // For example, "flu" (3 characters) may still match, but a two-letter term never does.
        if (listed.Length < 3 || term.Length < 3)
        {
            return false;
        }
        // A patient term always matches a listed condition it contains. The reverse holds only for
        // terms of 5 or more characters, so a 4-character term matches only listed conditions it
        // contains.
        return term.Contains(listed, StringComparison.Ordinal)
            || (term.Length >= 5 && listed.Contains(term, StringComparison.Ordinal));
    }

    public sealed record Medication(string Id, string Name, string Dosage = "", string Frequency = "", string Route = "", string Strength = "");
    private sealed record Drug(string Id, string Name, bool FromHistory);
}
