/*
 * Builds the editable medical-history form for one patient and stores the doctor's changes.
 * CreateAsync loads the suggestion lists, makes each repeating section (diseases, medicines,
 * allergies, surgeries, vaccinations) as a RowList whose row factory returns the row's controls
 * and a reader for them, and stacks all sections into the View panel. Edits to the medicine rows
 * start an asynchronous safety check; its findings replace the contents of a panel under the
 * medicines, and a run counter drops results that a newer check has overtaken. SaveAsync validates
 * every row, compares the result with a snapshot taken when the form was built, and writes only
 * the groups that differ.
 */
using System.Globalization;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using static Ixralio.Windows.Services.History;
using static Ixralio.Windows.Services.Ui;
using static Ixralio.Windows.Services.VisitText;

namespace Ixralio.Windows.Pages;

// A patient's medical history, in one place. Diseases are named from our own list so they
// can be grouped; anything not on the list is passed on as the doctor typed it.
public sealed class MedicalHistoryEditor
{
    /// <summary>
    /// Private, so an instance comes only from CreateAsync, which passes in the View and the save
    /// closure built together over the same controls.
    /// </summary>
    private MedicalHistoryEditor(StackPanel view, Func<Task<bool>> save)
    {
        View = view;
        this.save = save;
    }

    /// <summary>
    /// Captures every control and the snapshot taken in CreateAsync; SaveAsync only forwards to it.
    /// </summary>
    private readonly Func<Task<bool>> save;

    public StackPanel View { get; }

    /// <summary>
    /// Pairs of stored key and shown label. The status combo lists the labels in this order, so its
    /// SelectedIndex maps straight back to a key.
    /// </summary>
    private static readonly (string Key, string Label)[] Statuses = ReproductiveStatuses;

    /// <summary>
    /// Returns true once the changes are written. It returns false when an ArgumentException or
    /// InvalidOperationException was shown in the error bar; other exceptions reach the caller.
    /// </summary>
    public Task<bool> SaveAsync() => save();

    /// <summary>
    /// Awaits the suggestion lists before building any control, so every row factory below can hand
    /// them to its suggest boxes.
    /// </summary>
    public static async Task<MedicalHistoryEditor> CreateAsync(Patient patient, IReadOnlyList<Allergy> allergies)
    {
        // Names the doctor already uses - their own medication list and the conditions they
        // have written before - are offered together with the standard lists.
        var (medicines, known) = await SafetyService.ListsAsync();
        // Distinct keeps the first spelling it meets, so a standard name wins over the doctor's
        // own spelling of it in another case. The ordering also ignores case.
        var conditions = CommonConditions.Concat(known).Distinct(AnyCase).OrderBy(name => name, AnyCase).ToList();

        // ---- The fields that are kept in forms, one entry per line ------------------------

        var diseases = new RowList("Add another disease",
            [("Disease or condition", 2.2), ("Stage", 1.3), ("How long", 1.1)],
            ReadEntries(patient.PastDiseases, DiseaseFields),
            values =>
            {
                // The saved name is put back as the box's text, so an existing row opens exactly
                // as it was recorded.
                var name = Suggest("Choose or type a condition", conditions, values[0]);

                // Stages of illness differ by condition, so the list is ours rather than a
                // box the doctor has to guess into, and it follows the name as it is typed.
                var stage = new ComboBox { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
                void Stages(string keep)
                {
                    var fitting = new List<string>(SafetyService.StagesFor(name.Text));
                    if (keep is not "" && !fitting.Contains(keep, AnyCase))
                    {
                        fitting.Add(keep);
                    }
                    stage.ItemsSource = new List<string>(["Not specified", .. fitting]);
                    // FindIndex always finds a non-blank keep, because it was added above when
                    // missing, so the index is at least 1. The box is disabled only when nothing
                    // is known and nothing is kept.
                    stage.SelectedIndex = keep is "" ? 0 : 1 + fitting.FindIndex(item => AnyCase.Equals(item, keep));
                    stage.IsEnabled = fitting.Count > 0;
                }
                Stages(values[1]);
                // Programmatic changes are ignored. Every other change keeps the chosen stage only
                // when the new name lists it too; otherwise the stage goes back to "Not
                // specified".
                name.TextChanged += (_, args) =>
                {
                    if (args.Reason is AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
                    {
                        return;
                    }

                    // Read before Stages runs, because replacing ItemsSource clears the current
                    // selection.
                    var chosen = stage.SelectedIndex > 0 ? (string)stage.SelectedItem : "";
                    Stages(SafetyService.StagesFor(name.Text).Contains(chosen, AnyCase) ? chosen : "");
                };

                var duration = Box("e.g. 5 years", 60, values[2]);

                // The reader cuts the name to 200 characters and returns "" for the stage when
                // index 0 ("Not specified") is chosen.
                return ([name, stage, duration],
                    () => [Cut(name.Text, 200), stage.SelectedIndex > 0 ? (string)stage.SelectedItem : "", duration.Text]);
            });

        // A placeholder so the row factory below can capture the variable. The handlers call
        // whatever it holds when they fire, and by then it is the real check assigned further
        // down.
        var checkMedicines = () => { };
        // The check starts when a medicine or frequency box loses focus or is submitted, when a
        // dose box loses focus, and when a row is removed. Adding a blank row starts nothing.
        var regular = new RowList("Add another medicine",
            [("Medicine", 2.2), ("Dose", 1.1), ("How often", 1.3)],
            ReadEntries(patient.Medications, MedicationFields),
            values =>
            {
                var drug = Suggest("Choose or type a medicine", medicines, values[0]);
                drug.LostFocus += (_, _) => checkMedicines();
                drug.QuerySubmitted += (_, _) => checkMedicines();

                var dose = Box("e.g. 500 mg", 60, values[1]);
                // offerAll makes the whole frequency list open as soon as the empty box gets
                // focus.
                var frequency = Suggest("e.g. bd", Clinical.Frequencies, values[2], offerAll: true);
                dose.LostFocus += (_, _) => checkMedicines();
                frequency.LostFocus += (_, _) => checkMedicines();
                frequency.QuerySubmitted += (_, _) => checkMedicines();

                return ([drug, dose, frequency], () => [Cut(drug.Text, 200), dose.Text, Cut(frequency.Text, 60)]);
            }, changed: () => checkMedicines());

        // ---- The interaction check, shown under the medicines ------------------------------

        var safety = new StackPanel { Spacing = 8 };
        // The row list sits above the safety panel, so findings appear directly under the
        // medicines.
        var medications = new StackPanel { Spacing = 12 };
        medications.Children.Add(regular.View);
        medications.Children.Add(safety);

        // Rows with no medicine named are left out, so a blank new row does not start
        // another check.
        var checkedNames = "";
        // Counts every check started. Each run keeps its own number and touches the panel only
        // while it is still the latest.
        var checkRun = 0;
        // One set kept across every run and passed to each display of findings.
        var openDots = new HashSet<string>();
        checkMedicines = async () =>
        {
            // Fields are trimmed before they are compared, so padding alone does not count as an
            // edit.
            var rows = regular.Read()
                .Select(row => (Name: row[0].Trim(), Dose: row[1].Trim(), Frequency: row[2].Trim()))
                .Where(row => row.Name != "").ToList();
            // Repeated names count once, whatever their case; the first spelling is kept.
            var names = rows.Select(row => row.Name).Distinct(AnyCase).ToList();

            // Dose and frequency count too - a changed dose leaves the name exactly as it was.
            var doses = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first row's dose and frequency for a repeated name. For example, a
            // 500 mg row followed by an 850 mg row of the same medicine checks only the 500 mg
            // one.
            foreach (var row in rows)
            {
                doses.TryAdd(row.Name, (row.Dose, row.Frequency));
            }
            // For example, two medicines give "aspirin;75 mg;od|warfarin;5 mg;od". Lowercasing
            // means a change of case alone does not start a new check.
            var fingerprint = string.Join("|", names.Select(name => $"{name};{doses[name].Item1};{doses[name].Item2}")).ToLowerInvariant();
            // Set as soon as a check starts, so a focus change with nothing edited does not start
            // a second check while the first is still running.
            if (fingerprint == checkedNames)
            {
                return;
            }
            checkedNames = fingerprint;
            // Taken before the await; compared afterwards to tell whether a newer run has started
            // since.
            var run = ++checkRun;

            // Old findings go at once, so they never stay beside a list they no longer describe.
            safety.Children.Clear();

            // One medicine with its strength and usage is still worth checking.
            var infoOnly = names.Count == 1
                && doses[names[0]] is var own && own.Item1 is not "" && own.Item2 is not "";
            if (names.Count < 2 && !infoOnly)
            {
                return;
            }

            // A pending note, replaced once the check returns.
            safety.Children.Add(SafetyNote("#F3F8FD", "#24405F",
                names.Count < 2 ? "Checking this medicine's dose…" : "Checking these medicines against each other…"));
            try
            {
                // Each medicine gets an id from its position, "history-1", "history-2" and so on,
                // in the same order as names. The last flag asks for the check as it applies to a
                // history list.
                var sync = AppServices.Current.Sync;
                var outcome = await SafetyService.CheckAsync(patient.LocalId,
                    [.. names.Select((name, index) => new Ixralio.Core.Safety.SafetyCheck.Medication(
                        $"history-{index + 1}", name, doses[name].Item1, doses[name].Item2, "", ""))],
                    sync.Api, !sync.WorkOffline, patient.ServerId, historyList: true);
                // A newer run owns the panel now, so this result is dropped.
                if (run != checkRun)
                {
                    return;
                }

                // Removes the pending note before the findings are added.
                safety.Children.Clear();
                ShowFindings(safety, outcome, openDots);
            }
            catch (Exception problem)
            {
                // The failure is logged whether or not this run is still the latest.
                App.Log(problem);
                if (run != checkRun)
                {
                    return;
                }

                // The next edit checks again.
                safety.Children.Clear();
                // Clearing the fingerprint lets the same list be checked again, either from the
                // link below or on the next trigger.
                checkedNames = "";
                var retry = new HyperlinkButton { Content = "Check again", FontSize = 13, Padding = new Thickness(6, 2, 6, 3) };
                retry.Click += (_, _) => checkMedicines();
                safety.Children.Add(SafetyNote("#FEF2F2", "#991B1B", "The interaction check could not be completed."));
                safety.Children.Add(retry);
            }
        };
        // Checks the medicines loaded from the record as soon as the form opens.
        checkMedicines();

        // One row for each stored drug allergy. Lengths are not cut here; the save checks them
        // instead.
        var allergic = new RowList("Add another allergy",
            [("Medicine they are allergic to", 1.0)],
            [.. allergies.Select(allergy => new[] { allergy.Medication })],
            values =>
            {
                var medicine = Suggest("Choose or type a medicine", medicines, values[0]);
                return ([medicine], () => [medicine.Text]);
            });

        // ---- Long-running history, one row an item ------------------------------------

        var surgeries = new RowList("Add another surgery",
            [("Surgery or procedure", 3.0), ("Year", 1.0)],
            ReadEntries(patient.PastSurgeries, SurgeryFields),
            values =>
            {
                var surgery = Box("Surgery or procedure", 200, values[0]);
                // The box takes at most four characters, and the digit filter below allows digits
                // only; a shorter number is kept as typed.
                var year = Box("YYYY", 4, values[1]);

                // A year is digits only.
                year.BeforeTextChanging += (_, args) => args.Cancel = args.NewText.Any(letter => !char.IsDigit(letter));

                return ([surgery, year], () => [surgery.Text, year.Text]);
            });

        // Positional: 0 is occupation, 1 is smoking, 2 is alcohol. The save writes them back
        // through WriteDetails in the same order.
        var social = ReadDetails(patient.SocialHistory, SocialFields);
        var occupation = Box("Occupation", 200, social[0]);
        occupation.Header = "Occupation";
        // Uses Options, so a saved value missing from the fixed list still shows and saves
        // unchanged.
        var smoking = Options("Smoking", Smoking, social[1]);
        var alcohol = Options("Alcohol", Alcohol, social[2]);
        var socialColumns = Columns(occupation, smoking, alcohol);

        // 0 is father and 1 is mother, the same order that WriteDetails receives on save.
        var family = ReadDetails(patient.FamilyHistory, FamilyFields);
        var father = Lines("Father", "Father's relevant medical history", family[0]);
        var mother = Lines("Mother", "Mother's relevant medical history", family[1]);

        // Edited where it was first recorded, so that a statement entered during a visit
        // before this list was completed is not shown a second time with nothing to carry it.
        var history = new StackPanel { Spacing = 10 };
        // Shown as a note only. Nothing on this form edits it, and the save leaves it unchanged.
        if (patient.AllergicToUnknownDrugs)
        {
            history.Children.Add(new TextBlock
            {
                Text = "Also on record: a reaction to a medicine the patient can't name.", FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = Brush("#92400E"), TextWrapping = TextWrapping.Wrap,
            });
        }
        // Drug allergies come first, then the heading and rows for other allergies, all inside one
        // panel.
        history.Children.Add(allergic.View);
        history.Children.Add(new TextBlock
        {
            Text = "Food and other allergies", FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#92400E"), Margin = new Thickness(0, 8, 0, 0),
        });

        // A food or environmental allergy has to read as one, not be filed as a drug; the
        // reaction is the one thing that matters if it is eaten or stung by accident.
        var otherAllergic = new RowList("Add another food or other allergy", [("Food or other allergy", 1.4), ("Reaction", 1.6)],
            ReadEntries(patient.OtherAllergies, OtherAllergyFields),
            values =>
            {
                // The reader cuts the allergen to 120 characters; the reaction is limited only by
                // its box's MaxLength.
                var allergen = Suggest("e.g. Peanuts, bee stings, latex", CommonOtherAllergens, values[0]);
                var reaction = Box("e.g. Anaphylaxis, rash", 200, values[1]);
                return ([allergen, reaction], () => [Cut(allergen.Text, 120), reaction.Text]);
            });
        history.Children.Add(otherAllergic.View);

        // An exact string match. The status section is shown, and its value saved, only when this
        // is true.
        var female = patient.Gender == "Female";
        // FindIndex gives -1 when the stored status is null or not in the list; the placeholder
        // then shows, and the save leaves the status as it was.
        var status = new ComboBox
        {
            FontSize = 14, MinWidth = 300,
            ItemsSource = Statuses.Select(item => item.Label).ToList(),
            PlaceholderText = "Choose",
            SelectedIndex = Array.FindIndex(Statuses, item => item.Key == patient.ReproductiveStatus),
        };
        status.SetValue(AutomationProperties.NameProperty, "Pregnancy or breastfeeding");

        // Taken once when the form is built, so the latest allowed "given" date stays at that day
        // even if the form is left open past midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var vaccinations = new RowList("Add another vaccination",
            [("Vaccine", 2.0), ("Dose", 1.15), ("Given on", 1.35), ("Next dose due", 1.35), ("Batch number or note", 1.5)],
            ReadEntries(patient.Vaccinations, VaccinationFields),
            values =>
            {
                var vaccine = Suggest("Choose or type a vaccine", CommonVaccines, values[0], offerAll: true);

                // A blank dose reads as not recorded; an unrecognised existing dose is kept too.
                var doses = new List<string> { "Not recorded" };
                doses.AddRange(VaccineDoses);
                if (values[1] is not "" && !doses.Contains(values[1], AnyCase))
                {
                    doses.Add(values[1]);
                }
                var dose = new ComboBox
                {
                    FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemsSource = doses, SelectedIndex = values[1] is "" ? 0 : doses.FindIndex(item => AnyCase.Equals(item, values[1])),
                };
                dose.SetValue(AutomationProperties.NameProperty, "Dose");

                // Nothing can have been given in the future, and a due date has to follow the
                // one it is due after.
                var given = DateBox("Date given", values[2]);
                // Only the date given is capped; a next-due date may lie in the future. The order
                // of the two is checked on save.
                given.MaxDate = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue));
                var nextDue = DateBox("If one is due", values[3]);
                var note = Box("e.g. Batch AB123", 300, values[4]);

                // Dates come back as yyyy-MM-dd, or "" when none is picked, which is what the date
                // comparison on save relies on.
                return ([vaccine, dose, given, nextDue, note],
                    () => [Cut(vaccine.Text, 120), Chosen(dose), DateText(given), DateText(nextDue), note.Text]);
            });

        // "Not recorded" is prepended, so every stored group moves up by one. A null or unknown
        // value gives IndexOf -1, which becomes 0 ("Not recorded"); the group at position 2 is
        // selected at index 3.
        var bloodGroup = new ComboBox
        {
            FontSize = 14, MinWidth = 220,
            ItemsSource = new List<string>(["Not recorded", .. ClinicStore.BloodGroups.Select(group => BloodGroupLabel(group))]),
            SelectedIndex = Array.IndexOf(ClinicStore.BloodGroups, patient.BloodGroup ?? "") + 1,
        };
        bloodGroup.SetValue(AutomationProperties.NameProperty, "Blood group");

        // Read once, to tell which fields the doctor has actually changed.
        var before = new PatientHistory(
            patient.PastDiseases ?? "", patient.Medications ?? "", patient.PastSurgeries ?? "",
            patient.SocialHistory ?? "", patient.FamilyHistory ?? "");
        // Stored vaccinations and other allergies pass through the same writers the save uses, so
        // at save time the comparison is between two values from the same writer. An unknown blood
        // group becomes "", as the combo would save it.
        var beforeMore = new MoreHistory(
            WriteVaccinations(ReadEntries(patient.Vaccinations, VaccinationFields)),
            WriteOtherAllergies(ReadEntries(patient.OtherAllergies, OtherAllergyFields)),
            ClinicStore.BloodGroups.Contains(patient.BloodGroup ?? "") ? patient.BloodGroup! : "");

        // Not closable; each save closes it first, and it opens again only with a validation
        // message.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        // Every check below runs before App.Data is called, so a rejected save writes nothing.
        Func<Task<bool>> save = async () =>
        {
            error.IsOpen = false;
            try
            {
                // Rebuilt from the rows on every save, in the same field order as the snapshot
                // above.
                var updated = new PatientHistory(
                    WriteEntries("diseases", DiseaseFields, diseases.Read()),
                    WriteEntries("medications", MedicationFields, regular.Read()),
                    WriteEntries("surgeries", SurgeryFields, surgeries.Read()),
                    WriteDetails("social", SocialFields, [occupation.Text, Chosen(smoking), Chosen(alcohol)]),
                    WriteDetails("family", FamilyFields, [father.Text, mother.Text]));

                // Runs of spaces inside a name collapse to one, so "penicillin   V" becomes
                // "penicillin V". Blank rows are dropped, and names differing only in case are
                // kept once.
                var updatedAllergies = allergic.Read().Select(row => string.Join(' ', row[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                    .Where(name => name != "").Distinct(AnyCase).ToList();
                // The limit applies after whitespace is collapsed, so padding does not count
                // toward 120.
                if (updatedAllergies.Any(name => name.Length > 120))
                {
                    throw new ArgumentException("An allergy can be up to 120 characters.");
                }
                if (updatedAllergies.Count > 50)
                {
                    throw new ArgumentException("A patient can have up to 50 allergies.");
                }

                // Rows whose vaccine name is blank or only spaces are left out, whatever their
                // other fields hold.
                var vaccineRows = vaccinations.Read().Where(row => row[0].Trim() is not "").ToList();
                if (vaccineRows.Count > 100)
                {
                    throw new ArgumentException("Record no more than 100 vaccine doses.");
                }

                // Dates are fixed YYYY-MM-DD, so a plain comparison orders them correctly.
                if (vaccineRows.Any(row => row[2] is not "" && row[3] is not "" && string.CompareOrdinal(row[3], row[2]) <= 0))
                {
                    // Raised when any row with both dates has a due date on or before its given
                    // date; the same day fails too, because CompareOrdinal returns 0. Rows missing
                    // either date are not compared.
                    throw new ArgumentException("A next dose has to be due after the date the dose before it was given.");
                }

                // As with vaccinations, rows with a blank allergen are dropped before they are
                // counted.
                var otherAllergyRows = otherAllergic.Read().Where(row => row[0].Trim() is not "").ToList();
                if (otherAllergyRows.Count > 50)
                {
                    throw new ArgumentException("Record no more than 50 other allergies.");
                }

                // The blood-group index moves back by one to match the list without "Not
                // recorded"; index 0 saves "".
                var more = new MoreHistory(
                    WriteVaccinations(vaccineRows),
                    WriteOtherAllergies(otherAllergyRows),
                    bloodGroup.SelectedIndex > 0 ? ClinicStore.BloodGroups[bloodGroup.SelectedIndex - 1] : "");

                // null means the status is not written: the patient is not female, or nothing was
                // chosen.
                var chosen = female && status.SelectedIndex >= 0 ? Statuses[status.SelectedIndex].Key : null;
                // The writes run in this order: status, history, further history, removed
                // allergies, then new allergies.
                await App.Data(store =>
                {
                    if (chosen is not null && chosen != patient.ReproductiveStatus)
                    {
                        store.SetReproductiveStatus(patient.LocalId, chosen, false);
                    }

                    // Only what the doctor touched - the free-text columns are conclusions as
                    // well as history, and rewriting them unasked would clobber either.
                    if (updated != before)
                    {
                        store.UpdateHistory(patient.LocalId, updated);
                    }
                    if (more != beforeMore)
                    {
                        store.UpdateMoreHistory(patient.LocalId, more);
                    }

                    // Allergies taken off the list are removed; new ones are added.
                    foreach (var removed in allergies.Where(allergy => !updatedAllergies.Contains(allergy.Medication, AnyCase)))
                    {
                        // Matching ignores case, so an allergy still on the list in another case
                        // stays.
                        store.RemoveAllergy(removed.LocalId);
                    }
                    // A name that matches an existing allergy in any case is not added again. So
                    // changing only the case of a stored name neither removes nor adds anything,
                    // and the stored spelling stays.
                    foreach (var name in updatedAllergies.Where(name => !allergies.Any(allergy => AnyCase.Equals(allergy.Medication, name))))
                    {
                        store.AddAllergy(patient.LocalId, name);
                    }
                });
                // Reached only after App.Data has finished.
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // The message is the exception's own text, so the validation messages above are
                // shown word for word.
                error.Message = exception.Message;
                error.IsOpen = true;
                return false;
            }
        };

        // The sections appear in this order, with the error bar last under them all.
        var layout = new StackPanel { Spacing = 12 };
        if (female)
        {
            // Present only for female patients, and then at the top of the page.
            layout.Children.Add(Section("Pregnancy and breastfeeding", "Medicines are checked against this before they are prescribed.", "\uE77B", status));
        }

        layout.Children.Add(Section("Diseases", "Each condition, and how long the patient has had it.", "\uE95E", diseases.View));
        layout.Children.Add(Section("Medication", "Medicines the patient takes regularly. They are checked against each other, their doses and the rest of the record here, and new prescriptions against them.", "\uE8A5", medications));
        layout.Children.Add(Section("Allergies", "Medicine allergies stop unsafe prescribing. Foods, stings and other allergies are kept with the history.", "\uE7BA", history, warn: true));
        layout.Children.Add(Section("Surgeries", "Each operation, and the year it was done.", "\uE8C6", surgeries.View));
        layout.Children.Add(Section("Vaccinations", "Each dose given, and when the next one is due.", "syringe", vaccinations.View));
        layout.Children.Add(Section("Blood group", "Recorded once, for transfusions and pregnancy.", "droplet", bloodGroup));
        layout.Children.Add(Section("Social history", "Occupation, smoking and alcohol.", "\uE716", socialColumns));
        layout.Children.Add(Section("Family history", "Anything relevant about the patient's parents.", "\uE80F", Columns(father, mother)));
        layout.Children.Add(error);

        // The layout and the save closure share every control made above.
        return new MedicalHistoryEditor(layout, save);
    }

    /// <summary>
    /// A rounded box of wrapped text in the given background and text colours. When a title is
    /// given, it leads in bold followed by two spaces.
    /// </summary>
    private static Border SafetyNote(string back, string fore, string text, string? title = null)
    {
        var block = new TextBlock { FontSize = 13.5, LineHeight = 20, Foreground = Brush(fore), TextWrapping = TextWrapping.Wrap };
        if (title is not null)
        {
            block.Inlines.Add(new Run { Text = title + "  ", FontWeight = FontWeights.Bold });
        }
        block.Inlines.Add(new Run { Text = text });
        return new Border
        {
            Background = Brush(back), CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 10, 14, 11), Child = block,
        };
    }

    /// <summary>
    /// A null outcome means the safety lists have not been downloaded yet, and says so. An outcome
    /// with no findings and nothing unresolved gets a single reassuring note. Anything else goes to
    /// SafetyView.Findings along with the shared set.
    /// </summary>
    private static void ShowFindings(StackPanel panel, SafetyService.Outcome? outcome, HashSet<string> openDots)
    {
        if (outcome is null)
        {
            panel.Children.Add(SafetyNote("#FFFBEB", "#8A4B00",
                "The safety lists have not reached this PC yet, so these medicines were not checked. They download with the next sync."));
            return;
        }

        var items = SafetyFindings.Items(outcome.Result);
        var unresolved = SafetyFindings.Unresolved(outcome.Result);
        if (items.Count == 0 && unresolved.Count == 0)
        {
            panel.Children.Add(SafetyNote("#ECFDF5", "#065F46", "No safety warnings for these medicines."));
            return;
        }

        SafetyView.Findings(panel, items, unresolved,
            new SafetyView.Options("between these medicines", openDots, true, "once this PC is online", null));
    }

    /// <summary>
    /// Keeps text of up to length characters as it is and otherwise keeps its first length
    /// characters; 250 characters cut to 200 keep the first 200.
    /// </summary>
    private static string Cut(string text, int length) => text.Length <= length ? text : text[..length];

    /// <summary>
    /// A table of rows of the same shape: a header, the rows, and an add link. Each row comes from
    /// the factory, which returns the row's cells and a reader for them. The list always holds at
    /// least one row.
    /// </summary>
    private sealed class RowList
    {
        /// <summary>
        /// Holds the header, then the rows panel, then the add link, in that order.
        /// </summary>
        public StackPanel View { get; } = new StackPanel { Spacing = 6 };
        private readonly StackPanel rows = new() { Spacing = 8 };
        /// <summary>
        /// Kept in step with rows.Children; Read walks this list, so values come back in the order
        /// shown.
        /// </summary>
        private readonly List<(Grid Row, Func<string[]> Read)> items = [];
        private readonly (string Text, double Weight)[] columns;
        private readonly Func<string[], (FrameworkElement[] Cells, Func<string[]> Read)> make;
        /// <summary>
        /// Called after a row is removed, but not when one is added or built.
        /// </summary>
        private readonly Action? changed;

        /// <summary>
        /// The header uses Layout with no remove button, so it gets the same star columns and the
        /// spare 30-pixel column, and its labels line up with the cells below.
        /// </summary>
        public RowList(string addLabel, (string Text, double Weight)[] columns, List<string[]> initial,
            Func<string[], (FrameworkElement[] Cells, Func<string[]> Read)> make, Action? changed = null)
        {
            this.changed = changed;
            this.columns = columns;
            this.make = make;

            View.Children.Add(Layout(columns.Select(column => (FrameworkElement)new TextBlock
            {
                Text = column.Text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#5B6F86"),
            }).ToArray(), null));
            View.Children.Add(rows);

            var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            add.Children.Add(new LucideIcon { Glyph = "\uE710", FontSize = 11 });
            add.Children.Add(new TextBlock { Text = addLabel, FontSize = 13, FontWeight = FontWeights.SemiBold });
            var addButton = new HyperlinkButton
            {
                Content = add, Padding = new Thickness(8, 4, 8, 5), Margin = new Thickness(-8, 2, 0, 0),
            };
            // Adds a blank row and focuses its first cell when that cell is a Control.
            addButton.Click += (_, _) => (Add(Blank).Children.FirstOrDefault() as Control)?.Focus(FocusState.Programmatic);
            View.Children.Add(addButton);

            foreach (var values in initial)
            {
                Add(values);
            }
            if (items.Count == 0)
            {
                Add(Blank);
            }
        }

        /// <summary>
        /// One empty string for each column, the same length that the factories index into by
        /// position.
        /// </summary>
        private string[] Blank => [.. columns.Select(_ => "")];

        /// <summary>
        /// Blank rows are included; the callers filter them out themselves.
        /// </summary>
        public List<string[]> Read() => [.. items.Select(item => item.Read())];

        /// <summary>
        /// Needs at least as many cells as columns. Star widths share what is left after the fixed
        /// 30-pixel column: the disease columns 2.2, 1.3 and 1.1 split it about 48, 28 and 24
        /// percent.
        /// </summary>
        private Grid Layout(FrameworkElement[] cells, Button? remove)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            for (var column = 0; column < columns.Length; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columns[column].Weight, GridUnitType.Star) });
                Grid.SetColumn(cells[column], column);
                cells[column].VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(cells[column]);
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            if (remove is not null)
            {
                Grid.SetColumn(remove, columns.Length);
                grid.Children.Add(remove);
            }
            return grid;
        }

        /// <summary>
        /// The factory runs once for each row; its reader is kept with the row's grid for Read to
        /// call later.
        /// </summary>
        private Grid Add(string[] values)
        {
            var (cells, read) = make(values);
            var remove = new Button
            {
                Content = new LucideIcon { Glyph = "\uE711", FontSize = 11 }, Style = Style("GhostIconButton"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(remove, "Remove this row");
            AutomationProperties.SetName(remove, "Remove this row");

            var row = Layout(cells, remove);
            var item = (row, read);
            remove.Click += (_, _) =>
            {
                // The same tuple built above is removed, so only this row's entry goes.
                items.Remove(item);
                rows.Children.Remove(row);

                // A patient can have no diseases or medication, so the list keeps one row rather
                // than allowing an empty table with nothing to fill in.
                if (items.Count == 0)
                {
                    // Any list emptied by removal gets one blank row back.
                    Add(Blank);
                }
                // Runs after the row is gone, so a check it starts reads the remaining rows only.
                changed?.Invoke();
            };
            // Added after the remove handler is wired, and in the same order as the row joins the
            // panel.
            items.Add(item);
            rows.Children.Add(row);
            return row;
        }
    }

    // Multi-line fields use a fixed height rather than one that grows with the text.
    private static TextBox Box(string placeholder, int maxLength, string text)
        => new() { PlaceholderText = placeholder, MaxLength = maxLength, Text = text, FontSize = 14 };

    /// <summary>
    /// Wraps, accepts line breaks, and holds up to 1000 characters at a fixed height of 104.
    /// </summary>
    private static TextBox Lines(string header, string placeholder, string text)
        => new()
        {
            Header = header, PlaceholderText = placeholder, Text = text,
            MaxLength = 1000, FontSize = 14, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 104,
        };

    /// <summary>
    /// Index 0 stands for blank; Chosen reads it back as "".
    /// </summary>
    private static readonly string[] Smoking = ["Not recorded", "Never", "Former smoker", "Current smoker", "Passive exposure"];
    private static readonly string[] Alcohol = ["Not recorded", "None", "Occasional", "Regular"];

    /// <summary>
    /// Every name and value match on this form uses this comparer, so case never makes two entries
    /// differ.
    /// </summary>
    private static readonly StringComparer AnyCase = StringComparer.OrdinalIgnoreCase;

    // The first item stands for blank, and an unrecognised saved value is kept.
    private static ComboBox Options(string header, string[] options, string value)
    {
        // For example, a saved alcohol value "Heavy" is appended at index 4 and selected. A saved
        // "never" selects "Never" at index 1 and saves back in the list's spelling; "" selects 0.
        var items = options.ToList();
        if (value is not "" && !items.Contains(value, AnyCase))
        {
            items.Add(value);
        }
        return new ComboBox
        {
            Header = header, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = items,
            SelectedIndex = value is "" ? 0 : items.FindIndex(item => AnyCase.Equals(item, value)),
        };
    }

    /// <summary>
    /// Index 0 (the blank entry) and -1 (nothing chosen) both read as "".
    /// </summary>
    private static string Chosen(ComboBox box) => box.SelectedIndex > 0 ? (string)box.SelectedItem : "";

    // A date picker, so that dates are entered consistently; they are kept as yyyy-MM-dd.
    private static CalendarDatePicker DateBox(string placeholder, string value)
    {
        // Shown as day, short month and full year, while the text kept is yyyy-MM-dd.
        var picker = new CalendarDatePicker
        {
            PlaceholderText = placeholder, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
        };
        // Only an exact yyyy-MM-dd value fills the picker; anything else leaves it empty.
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            picker.Date = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue));
        }
        return picker;
    }

    /// <summary>
    /// The date is formatted with the invariant culture, so a saved value matches the format parsed
    /// above and sorts correctly by plain comparison.
    /// </summary>
    private static string DateText(CalendarDatePicker picker)
        => picker.Date is { } date ? DateOnly.FromDateTime(date.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    // Suggestions follow however much is typed, so a medicine already prescribed before can
    // be reused as written rather than re-typed slightly differently every time.
    private static AutoSuggestBox Suggest(string placeholder, IReadOnlyList<string> source, string text, bool offerAll = false)
    {
        // Suggestions are filled in only as the user types, or on focus when offerAll is set.
        var box = new AutoSuggestBox
        {
            PlaceholderText = placeholder, Text = text, FontSize = 14, MaxSuggestionListHeight = 240,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Names starting with the query come first, then names that merely contain it, both
        // ignoring case and capped at 40 in all. For "ol", "Olanzapine" is listed before
        // "Paracetamol".
        box.TextChanged += (sender, args) =>
        {
            // Text set by code or by choosing a suggestion does not filter the list again.
            if (args.Reason is not AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            var query = sender.Text.Trim();

            // Nothing typed yet shows nothing rather than the whole list. A standard
            // vocabulary has every name beginning with every letter, so opening on one letter
            // only ever scrolled away a different run of it. Lists that offer everything still
            // open in full.
            sender.ItemsSource = query is ""
                ? (offerAll ? source : null)
                : source.Where(known => known.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    .Concat(source.Where(known => !known.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                        && known.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    .Take(40).ToList();
        };

        // Opening a standard list blank should show what is there, not wait for a letter.
        if (offerAll)
        {
            // Opens the full list only while the box is blank, so returning to a filled box keeps
            // its filtered list.
            box.GotFocus += (_, _) =>
            {
                if (box.Text.Trim() is "")
                {
                    box.ItemsSource = source;
                    box.IsSuggestionListOpen = true;
                }
            };
        }
        return box;
    }

    // Equal columns, every control stretched to fill its own.
    private static Grid Columns(params FrameworkElement[] cells)
    {
        // Every column has the same default star width, and each Control is stretched to fill its
        // own.
        var grid = new Grid { ColumnSpacing = 12 };
        for (var column = 0; column < cells.Length; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(cells[column], column);
            if (cells[column] is Control control)
            {
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            grid.Children.Add(cells[column]);
        }
        return grid;
    }

    // Each group has its own icon, so the page reads as several sections rather than one
    // long list of labels.
    private static Border Section(string title, string hint, string glyph, UIElement body, bool warn = false)
    {
        // An icon box in an automatic-width column beside the title and hint; warn switches the
        // icon, fill and border to amber.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());

        header.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(6), Background = Brush(warn ? "#FEF3C7" : "#E6F0FA"),
            VerticalAlignment = VerticalAlignment.Center, Child = Icon(glyph, 14, Brush(warn ? "#B45309" : "#185791")),
        });

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("#172D49") });
        text.Children.Add(new TextBlock { Text = hint, FontSize = 12.5, Foreground = Brush("#5B6F86"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 1);
        header.Children.Add(text);

        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(header);
        content.Children.Add(body);

        return new Border
        {
            Background = Brush(warn ? "#FFFCF5" : "#FAFCFE"), BorderBrush = Brush(warn ? "#FDE3B0" : "#E3EAF2"),
            BorderThickness = new Thickness(Hair), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 14, 16, 14),
            Child = content,
        };
    }
}
