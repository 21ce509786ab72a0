/*
 * Nested helper classes connect VisitPage controls to page state and to the clinic store. Each one
 * holds references to the page and to the controls it serves, and its methods are subscribed to
 * those controls' events. The classes share page fields such as labDrafts, allergies,
 * medicineNames and patient. Reads and writes go through App.Data with a ClinicStore delegate.
 * After a change, the page's refresh methods and ScheduleCheck rerun so alerts and medication
 * checks follow the edited data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    /// <summary>
    /// Holds the value and unit boxes for one lab test, keyed in page.labDrafts by test.Item1. Each
    /// edit to either box rewrites that test's draft.
    /// </summary>
    private sealed class LabDraftEditor
    {
        public (string, string) test;
        public TextBox value;
        public TextBox unit;
        public VisitPage page;
        public void SaveDraft()
        {
            // A blank or whitespace-only value drops the draft even when a unit was typed.
            // Otherwise both are stored trimmed, so " 5.2 " and "mmol/L " become ("5.2",
            // "mmol/L").
            if (value.Text.Trim() == "")
            {
                page.labDrafts.Remove(test.Item1);
            }
            else
            {
                page.labDrafts[test.Item1] = (value.Text.Trim(), unit.Text.Trim());
            }
            page.ShowLabAdd();
        }
        public void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            SaveDraft();
        }
        public void OnUnitChanged(object sender, TextChangedEventArgs e)
        {
            SaveDraft();
        }
        public void FocusValue(object sender, RoutedEventArgs e)
        {
            // Keyboard focus alone may leave the box off screen, so StartBringIntoView then
            // scrolls it into view.
            value.Focus(FocusState.Keyboard);
            value.StartBringIntoView();
        }
    }
    /// <summary>
    /// Wires one remove button to the onRemove callback. The callback receives a dim function that
    /// greys out the entry and returns the undo action, so the caller decides when to dim and
    /// whether to restore.
    /// </summary>
    private sealed class LabRemoval
    {
        public Func<LabEntry, Func<Action>, Task> onRemove;
        public LabEntry entry;
        public Button remove;
        public FrameworkElement shown;
        public Action restoreAction;
        public Func<Action> dimAction;
        public async void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            // The Dim delegate is cached in dimAction, so repeat clicks pass the same instance.
            await onRemove(entry, dimAction ?? (dimAction = Dim));
        }
        /// <summary>
        /// Disables the button and fades the shown element to 0.45 opacity when there is one. It
        /// then returns the cached Restore as the undo action.
        /// </summary>
        public Action Dim()
        {
            remove.IsEnabled = false;
            if (shown != null)
            {
                Motion.Fade(shown, 0.45f, 150.0);
            }
            return restoreAction ?? (restoreAction = Restore);
        }
        /// <summary>
        /// Reverses Dim: the button is re-enabled and the element fades back to full opacity.
        /// </summary>
        public void Restore()
        {
            remove.IsEnabled = true;
            if (shown != null)
            {
                Motion.Fade(shown, 1f, 150.0);
            }
        }
    }
    private sealed class MedicineRowEditor
    {
        public MedicineRow row;
        public VisitPage page;
        public AutoSuggestBox advice;
        public MedicineRow added;
        public AutoSuggestBox name;
        public Func<string, bool> notAllergic;
        public void Refresh()
        {
            // The method does nothing without a row. Otherwise it redraws medicine notes and the
            // repeat view, and schedules a dose check.
            if (row == null)
            {
                return;
            }
            page.ShowAllMedicineNotes();
            page.ShowRepeat();
            page.ScheduleDoseCheck();
        }
        public void OnNameChanged(AutoSuggestBox box, AutoSuggestBoxTextChangedEventArgs args)
        {
            SuggestionFilter filter = new SuggestionFilter();
            // Refresh and ShowAlerts run on every text change, including programmatic ones.
            // Suggestions are rebuilt only for typing.
            Refresh();
            page.ShowAlerts();
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            filter.query = box.Text.Trim();
            // A name whose VisitText.Key equals an allergy's key is left out of the suggestions.
            IEnumerable<string> allowed = page.medicineNames.Where<string>(notAllergic ?? (notAllergic = NotAllergic));
            // Prefix matches come first, then names that contain the query elsewhere, capped at
            // 40. For query "amo", "Amoxicillin" is listed before "Co-amoxiclav". An empty query
            // clears the list.
            box.ItemsSource = ((filter.query == "") ? null : allowed.Where<string>(filter.StartsWithQuery).Concat<string>(allowed.Where<string>(filter.ContainsQuery)).Take<string>(40)
                .ToList());
        }
        public bool NotAllergic(string known)
        {
            return !page.allergies.Any((Allergy allergy) => VisitText.Key(allergy.Medication) == VisitText.Key(known));
        }
        /// <summary>
        /// A chosen string suggestion replaces the typed text; otherwise the text stays as typed.
        /// </summary>
        public void OnNameChosen(AutoSuggestBox box, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            box.Text = (args.SelectedItem as string) ?? box.Text;
            page.Settle(row);
        }
        public void OnNameLeft(object sender, RoutedEventArgs e)
        {
            page.Settle(row);
        }
        public void SuggestAdvice()
        {
            // Offers instructions that contain the typed text, ignoring case, but are not equal to
            // it. If none remain, for example when the text already equals an option, the full
            // list is shown instead.
            string typed = advice.Text.Trim();
            List<string> list = VisitText.CommonInstructions.Where<string>((string option) => option.Contains(typed, StringComparison.OrdinalIgnoreCase) && !option.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
            advice.ItemsSource = ((list.Count > 0) ? list : VisitText.CommonInstructions.ToList());
        }
        public void OnAdviceFocused(object sender, RoutedEventArgs e)
        {
            // Focusing the box opens the full list whatever text is already there.
            advice.ItemsSource = VisitText.CommonInstructions.ToList();
            advice.IsSuggestionListOpen = true;
        }
        public void OnAdviceChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                SuggestAdvice();
            }
            Refresh();
        }
        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh();
        }
        public void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            page.RemoveMedicine(added);
        }
        public void FocusName()
        {
            name.Focus(FocusState.Programmatic);
        }
    }
    /// <summary>
    /// query must be set before either predicate is used.
    /// </summary>
    private sealed class SuggestionFilter
    {
        public string query;
        public bool StartsWithQuery(string known)
        {
            return known.StartsWith(query, StringComparison.OrdinalIgnoreCase);
        }
        public bool ContainsQuery(string known)
        {
            // Prefix matches are excluded here, so together with StartsWithQuery the two passes
            // yield disjoint sets.
            if (!known.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            {
                return known.Contains(query, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }
    /// <summary>
    /// Carries the name and dose being checked, plus the row whose route they are compared with.
    /// </summary>
    private sealed class MedicineMatch
    {
        public string name;
        public string dose;
        public MedicineRow row;
        public bool IsStocked(StockItem stocked)
        {
            return VisitText.Key(stocked.Medication) == VisitText.Key(name);
        }
        public bool IsSameMedicine(MedicineRow earlier)
        {
            // The earlier row's name, dose and route are compared with this match's name, dose and
            // row.RouteValue.
            return VisitText.SameMedicine(earlier.Name.Text, earlier.Dose.Text, earlier.RouteValue, name, dose, row.RouteValue);
        }
    }
    /// <summary>
    /// Drives the patient's reproductive status ComboBox. It saves on each user change and puts the
    /// old selection back if the save is rejected.
    /// </summary>
    private sealed class ReproductiveStatusPicker
    {
        public ComboBox status;
        public (string Value, string Label)[] statuses;
        public bool reverting;
        public TextBlock saved;
        public VisitPage page;
        /// <summary>Colours the picker by the chosen status, or as a warning when none is chosen.</summary>
        private void Paint()
        {
            string background;
            string border;
            string foreground;
            // Index -1 means nothing is chosen. The "NONE" option gets neutral colours, while any
            // other status gets the highlight.
            if (status.SelectedIndex >= 0)
            {
                if (!(statuses[status.SelectedIndex].Value == "NONE"))
                {
                    background = "#F5F3FF";
                    border = "#C4B5FD";
                    foreground = "#5B21B6";
                }
                else
                {
                    background = "#FFFFFF";
                    border = "#CBD5E1";
                    foreground = "#475569";
                }
            }
            else
            {
                background = "#FFFBEB";
                border = "#FCD34D";
                foreground = "#78350F";
            }
            status.Background = Ui.Brush(background);
            status.BorderBrush = Ui.Brush(border);
            status.Foreground = Ui.Brush(foreground);
        }
        public async void OnStatusChanged(object sender, SelectionChangedEventArgs e)
        {
            // Paint runs before the guard, so a revert also repaints for the restored selection.
            Paint();
            // The reverting flag stops the SelectedIndex reset in the catch from starting another
            // save.
            if (reverting || status.SelectedIndex < 0)
            {
                return;
            }
            // The stored value is read before the await. If it matches no option, savedIndex is -1
            // and a failed save clears the selection, which paints the warning colours.
            int savedIndex = Array.FindIndex(statuses, (option) => option.Value == page.patient.ReproductiveStatus);
            StatusSave save = new StatusSave
            {
                picker = this,
                chosen = statuses[status.SelectedIndex].Value
            };
            try
            {
                // A null reload keeps the current patient object.
                page.patient = await App.Data(save.Load) ?? page.patient;
                saved.Foreground = Ui.Brush("#64748B");
                saved.Text = "Saved. Medication checks now use this.";
                ShellPage.Current?.Changed();
                // The check runs at once because the new status changes what the medication checks
                // use.
                page.ScheduleCheck(immediate: true);
                page.ShowAlerts();
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException)
            {
                reverting = true;
                status.SelectedIndex = savedIndex;
                reverting = false;
                saved.Foreground = Ui.Brush("#DC2626");
                saved.Text = exception.Message;
            }
        }
    }
    private sealed class StatusSave
    {
        public string chosen;
        public ReproductiveStatusPicker picker;
        /// <summary>
        /// Writes the chosen status, then rereads the patient so the page holds the stored record.
        /// </summary>
        public Patient Load(ClinicStore store)
        {
            store.SetReproductiveStatus(picker.page.patientLocalId, chosen, false);
            return store.GetPatient(picker.page.patientLocalId);
        }
    }
    /// <summary>
    /// State for the allergy flyout: the input box, the add button, the chip list and the save
    /// status line.
    /// </summary>
    private sealed class AllergyEditorState
    {
        public TextBlock status;
        public VisitPage page;
        public StackPanel list;
        public Flyout flyout;
        public AutoSuggestBox box;
        public Button add;
        /// <summary>Shows the result of the last allergy save.</summary>
        public void ShowStatus(string error = null)
        {
            status.Text = error ?? "Saved as you go. Medication checks use this list.";
            status.Foreground = Ui.Brush((error == null) ? "#64748B" : "#DC2626");
        }
        /// <summary>Fetches the patient's allergies and draws them as removable chips.</summary>
        public async Task ShowAllergies()
        {
            // page.allergies is replaced from the store each time, before the tag and chips are
            // redrawn.
            page.allergies = await App.Data(LoadAllergies);
            page.ShowAllergyTag();
            list.Children.Clear();
            if (page.allergies.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "None recorded.",
                    FontSize = 14.0,
                    Foreground = Ui.Brush("#64748B"),
                    Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
                });
                return;
            }
            WrapPanel wrapPanel = new WrapPanel
            {
                HorizontalSpacing = 8.0,
                VerticalSpacing = 8.0,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            foreach (Allergy allergy in page.allergies)
            {
                // Each chip gets its own AllergyChip, so its click handler knows which allergy to
                // remove.
                AllergyChip chip = new AllergyChip
                {
                    editor = this,
                    allergy = allergy
                };
                StackPanel content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6.0
                };
                content.Children.Add(new TextBlock
                {
                    Text = chip.allergy.Medication,
                    FontSize = 12.0,
                    FontWeight = FontWeights.SemiBold
                });
                content.Children.Add(new LucideIcon
                {
                    Glyph = "\uE711",
                    FontSize = 9.0
                });
                Button button = new Button
                {
                    Content = content,
                    Padding = new Thickness(12.0, 3.0, 9.0, 4.0),
                    MinHeight = 0.0,
                    CornerRadius = new CornerRadius(12.0),
                    Background = Ui.Brush("#FEF2F2"),
                    BorderBrush = Ui.Brush("#FECACA"),
                    Foreground = Ui.Brush("#991B1B")
                };
                // Gives screen readers the chip's action, not just the medication name.
                AutomationProperties.SetName(button, "Remove " + chip.allergy.Medication);
                button.Click += chip.OnRemoveClick;
                wrapPanel.Children.Add(button);
            }
            list.Children.Add(wrapPanel);
        }
        public List<Allergy> LoadAllergies(ClinicStore store)
        {
            return store.GetAllergies(page.patientLocalId);
        }
        /// <summary>Records a new allergy, then reruns the medication checks.</summary>
        public async Task SaveAllergy(string picked = null)
        {
            // Splitting with null separators cuts on whitespace, so "  peni   cillin " becomes
            // "peni cillin".
            string name = string.Join(' ', (picked ?? box.Text).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (name == "")
            {
                return;
            }
            // A name whose key is already recorded only clears the box, with no save and no status
            // change.
            if (page.allergies.Any((Allergy allergy) => VisitText.Key(allergy.Medication) == VisitText.Key(name)))
            {
                box.Text = "";
                return;
            }
            try
            {
                // The status, shell notification and redraw follow only a successful store write.
                // An ArgumentException leaves the text in the box for correction.
                await App.Data(delegate(ClinicStore store)
                {
                    store.AddAllergy(page.patientLocalId, name);
                });
                box.Text = "";
                box.ItemsSource = null;
                ShowStatus();
                ShellPage.Current?.Changed();
                await ShowAllergies();
                page.ScheduleCheck(immediate: true);
            }
            catch (ArgumentException ex)
            {
                ShowStatus(ex.Message);
            }
        }
        public void OnBoxTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // The add button is enabled only while the box has non-blank text.
            add.IsEnabled = box.Text.Trim() != "";
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                string query = box.Text.Trim();
                // Same prefix-then-contains ordering and 40-item cap as the medicine name
                // suggestions, but existing allergies are not filtered out.
                box.ItemsSource = ((query == "") ? null : page.medicineNames.Where<string>((string known) => known.StartsWith(query, StringComparison.OrdinalIgnoreCase)).Concat<string>(page.medicineNames.Where<string>((string known) => !known.StartsWith(query, StringComparison.OrdinalIgnoreCase) && known.Contains(query, StringComparison.OrdinalIgnoreCase))).Take<string>(40)
                    .ToList());
            }
        }
        public async void OnQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // A chosen suggestion takes priority over the typed query text.
            await SaveAllergy((args.ChosenSuggestion as string) ?? args.QueryText);
        }
        public async void OnAddClick(object sender, RoutedEventArgs e)
        {
            await SaveAllergy();
        }
        public async void OnOpened(object sender, object e)
        {
            // Opening the flyout reloads the list from the store.
            await ShowAllergies();
        }
        public void FocusBox(object sender, object e)
        {
            box.Focus(FocusState.Programmatic);
        }
    }
    private sealed partial class AllergyChip
    {
        public Allergy allergy;
        public AllergyEditorState editor;
        /// <summary>
        /// Cached store delegate, created on first removal.
        /// </summary>
        public Action<ClinicStore> removeAction;
        /// <summary>Removes this allergy and redraws the list.</summary>
        public async void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            // Any exception from the removal or the redraw is shown in the editor's status line.
            try
            {
                await App.Data(removeAction ?? (removeAction = Remove));
                await editor.ShowAllergies();
                ShellPage.Current?.Changed();
                editor.page.ScheduleCheck(immediate: true);
            }
            catch (Exception ex)
            {
                editor.ShowStatus(ex.Message);
            }
        }
        public void Remove(ClinicStore store)
        {
            // Removes by the allergy's LocalId, not by medication name.
            store.RemoveAllergy(allergy.LocalId);
        }
    }
}
