/*
 * Moves examination findings between an Exam record and the page's input controls, derives BMI
 * from height and weight, summarises notable findings, and builds the card for entering lab
 * values. SetExamination fills the controls and then calls ShowExamination to refresh the BMI
 * label and the per-section pills; ExaminationLines and FindingsSummary read the same controls
 * back. BuildTests creates the lab controls and stores them in fields such as labDate, labFinder
 * and labEntryList, which FilledLabs and the finder handlers read later, so it must run before
 * them. Typed lab values are kept in labDrafts, keyed by test label, or in customLabs for tests
 * typed in by hand. labGroup picks the category, and an index past the end of LabGroups means the
 * custom category.
 */
using System.Globalization;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Ixralio.Windows.Services.Clinical;
using static Ixralio.Windows.Services.Ui;
using static Ixralio.Windows.Services.VisitText;

namespace Ixralio.Windows.Pages
{
    public sealed partial class VisitPage
    {
        private void SetExamination(Exam exam)
        {
            heightBox.Text = exam.HeightCm;
            weightBox.Text = exam.WeightKg;
            // The loop below indexes this array by the position of each control in signs, so signs
            // and this array must list the same five signs in the same order.
            string[] values = [exam.Pallor, exam.Cyanosis, exam.Dyspnea, exam.Icterus, exam.Edema];
            for (int i = 0; i < signs.Count; i++)
            {
                // Index 0 is the unset choice, so any value other than exactly "Absent" or
                // "Present", including null or an empty string, shows as unset.
                signs[i].SelectedIndex = values[i] switch
                {
                    "Absent" => 1,
                    "Present" => 2,
                    _ => 0,
                };
                // The sign's colour is refreshed here because its selection has just changed.
                TintSign(signs[i]);
            }
            generalNotes.Text = exam.GeneralNotes;
            heart.Set(exam.HeartStatus);
            pulseBox.Text = exam.PulseBpm;
            rhythm.Set(exam.PulseRhythm);
            bpBox.Text = exam.BloodPressure;
            bloodPressure.Set(exam.BloodPressureStatus);
            cvsNotes.Text = exam.CvsNotes;
            lungs.Set(exam.LungFindings);
            respNotes.Text = exam.RespiratoryNotes;
            abdomen.Set(exam.AbdomenFindings);
            abdomenNotes.Text = exam.AbdomenNotes;
            otherBox.Text = exam.Other;
            // This runs last so that the BMI label and the section pills reflect every field that
            // was loaded above.
            ShowExamination();
        }

        /// <summary>The examination written out line by line, with the BMI placed after height and weight.</summary>
        private List<string> ExaminationLines()
        {
            // The lines come from an Exam built afresh from the current control values, not from
            // the record that was loaded.
            List<string> lines = Clinical.DescribeExamination(Clinical.Examination(Examination()));
            if (Bmi() is { } bmi)
            {
                // FindLastIndex returns -1 when there is neither a height line nor a weight line,
                // so the BMI is then inserted at index 0. For example, with ["Height: 170",
                // "Weight: 70", "Pallor: Present"], last is 1 and BMI goes in at index 2.
                int last = lines.FindLastIndex(line => line.StartsWith("Height:", StringComparison.Ordinal) || line.StartsWith("Weight:", StringComparison.Ordinal));
                lines.Insert(last + 1, "BMI: " + bmi + " kg/m²");
            }
            return lines;
        }

        /// <summary>BMI when height and weight are both known.</summary>
        private string? Bmi()
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so a comma decimal such
            // as "1,70" fails to parse and gives no BMI.
            if (!double.TryParse(heightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double height) ||
                !double.TryParse(weightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double weight) ||
                height <= 0 || weight <= 0)
            {
                return null;
            }
            // Height is in centimetres and is converted to metres before squaring. For example, 70
            // kg at 170 cm gives 70 / 1.7² = 24.22, which is shown as "24.2".
            return (weight / Math.Pow(height / 100, 2)).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private void ShowExamination()
        {
            // Does nothing while otherBox is still null, so a call that arrives before the
            // controls exist has no effect.
            if (otherBox is null) return;
            string? bmi = Bmi();
            // With no BMI, the label shows a grey hint in normal weight instead of a value.
            bmiText.Text = bmi ?? "Auto from height & weight";
            bmiText.FontWeight = bmi is null ? FontWeights.Normal : FontWeights.SemiBold;
            bmiText.Foreground = Brush(bmi is null ? "#94A3B8" : "#164A7A");

            // Each flag lines up with recordedPills by index: general, cardiovascular,
            // respiratory, abdomen, other. The loop below reads used[i] for every pill.
            bool[] used =
            [
                AnyFilled(heightBox.Text, weightBox.Text, generalNotes.Text, Sign(0), Sign(1), Sign(2), Sign(3), Sign(4)),
                AnyFilled(heart.Value, pulseBox.Text, rhythm.Value, bpBox.Text, bloodPressure.Value, cvsNotes.Text),
                lungs.Selected.Count > 0 || AnyFilled(respNotes.Text),
                abdomen.Selected.Count > 0 || AnyFilled(abdomenNotes.Text),
                AnyFilled(otherBox.Text),
            ];
            for (int i = 0; i < recordedPills.Count; i++)
            {
                recordedPills[i].Visibility = used[i] ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            // Progress is refreshed after the pills, on every examination change.
            ShowProgress();
        }

        /// <summary>Examination findings worth naming in a summary.</summary>
        private List<string> FindingsSummary()
        {
            List<string> findings = [];
            // Blank or whitespace-only text is skipped. For example, "120/80" with status Abnormal
            // gives "BP 120/80 (abnormal)".
            if (bpBox.Text.Trim() != "") findings.Add("BP " + bpBox.Text.Trim() + (bloodPressure.Value == "Abnormal" ? " (abnormal)" : ""));
            if (pulseBox.Text.Trim() != "") findings.Add("Pulse " + pulseBox.Text.Trim() + " bpm" + (rhythm.Value == "Irregular" ? ", irregular" : ""));
            if (Bmi() is { } bmi) findings.Add("BMI " + bmi);
            for (int i = 0; i < SignNames.Length; i++)
            {
                // Only signs marked Present are named; Absent and unset signs are left out.
                if (Sign(i) == "Present") findings.Add(SignNames[i]);
            }
            if (heart.Value == "Abnormal") findings.Add("Heart: abnormal");
            // "Clear" is dropped, so lungs marked only as clear add nothing. Abdomen selections
            // below are listed without any filtering.
            List<string> lung = lungs.Selected.Where(finding => finding != "Clear").ToList();
            if (lung.Count > 0) findings.Add("Lungs: " + string.Join(", ", lung));
            if (abdomen.Selected.Count > 0) findings.Add("Abdomen: " + string.Join(", ", abdomen.Selected));
            return findings;
        }

        private void BuildTests()
        {
            // The request-tests section is built first, so it comes before the lab card in
            // TestsPanel.
            BuildRequestTests();
            StackPanel panel = new();

            panel.Children.Add(new TextBlock { Text = "Enter lab values", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("#1E293B") });
            panel.Children.Add(new TextBlock { Text = "Choose a category and type in the values you have.", FontSize = 12, Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap });

            labToggle = new Button { Padding = new Thickness(12, 5, 12, 6), VerticalAlignment = VerticalAlignment.Center };
            // The toggle flips labOpen and lets ShowLabGroup redraw the open or closed state.
            labToggle.Click += (_, _) => { labOpen = !labOpen; ShowLabGroup(); };

            Grid header = new() { ColumnSpacing = 8 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(panel);
            Grid.SetColumn(labToggle, 1);
            header.Children.Add(labToggle);

            labGroupsHost = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8 };

            labTitle = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("#1E293B") };
            labHint = new TextBlock { FontSize = 12, Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap };
            StackPanel titles = new() { VerticalAlignment = VerticalAlignment.Bottom };
            titles.Children.Add(labTitle);
            titles.Children.Add(labHint);

            // The date starts at today, and MaxDate stops a later day from being picked.
            labDate = new CalendarDatePicker
            {
                Width = 190,
                DateFormat = "{day.integer} {month.abbreviated} {year.full}",
                Date = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue)),
                MaxDate = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue)),
            };
            // Changing the measured date refreshes the add button's state.
            labDate.DateChanged += (_, _) => ShowLabAdd();

            Grid top = new() { ColumnSpacing = 12 };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(titles);
            StackPanel when = VisitUi.Field("Measured on", labDate, "exam");
            Grid.SetColumn(when, 1);
            top.Children.Add(when);

            labFields = new StackPanel { Spacing = 10 };

            labError = new TextBlock { FontSize = 14, Foreground = Brush("#B91C1C"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            labAdd = new Button { Style = Style("PrimaryButton"), Padding = new Thickness(16, 7, 16, 8), HorizontalAlignment = HorizontalAlignment.Right };
            labAdd.Click += (_, _) => AddLabValues();

            Grid actions = new() { ColumnSpacing = 12 };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Children.Add(labError);
            Grid.SetColumn(labAdd, 1);
            actions.Children.Add(labAdd);

            StackPanel form = new() { Spacing = 14 };
            form.Children.Add(top);
            form.Children.Add(labFields);
            form.Children.Add(actions);

            labOpenPanel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
            labOpenPanel.Children.Add(LabFinderRow());
            labOpenPanel.Children.Add(labGroupsHost);
            labOpenPanel.Children.Add(new Border
            {
                Background = Brush("#F8FAFC"),
                BorderBrush = Brush("#E2E8F0"),
                BorderThickness = new Thickness(Hair),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 8, 0, 0),
                Child = form,
            });

            // The list of saved entries starts collapsed.
            labEntryList = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };

            StackPanel inner = new();
            inner.Children.Add(header);
            inner.Children.Add(labOpenPanel);
            inner.Children.Add(labEntryList);
            TestsPanel.Children.Add(new Border { Style = Style("Card"), Padding = new Thickness(16), Child = inner });

            // Reports are added inside the same card, after the entry list.
            BuildReports(inner);
            // ShowLabGroup applies the starting state of the toggle and the category. The record
            // load is then started without being awaited.
            ShowLabGroup();
            LoadRecordsAsync();
        }

        /// <summary>The last category is the one we wrote in ourselves, so a test we don't list has somewhere to go.</summary>
        private bool CustomGroup => labGroup >= LabGroups.Length;

        /// <summary>Find a test by its name rather than by hunting for the heading it sits under.</summary>
        private FrameworkElement LabFinderRow()
        {
            labFinder = new AutoSuggestBox
            {
                PlaceholderText = "Find a test, e.g. ESR or SGPT",
                QueryIcon = new SymbolIcon(Symbol.Find),
                FontSize = 14,
                Width = 288,
                MaxSuggestionListHeight = 360,
                UpdateTextOnSelect = false,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            AutomationProperties.SetName(labFinder, "Find a test");
            labFinder.TextChanged += (_, args) =>
            {
                // Only user typing triggers a search, so text set from code or by choosing a
                // suggestion does not re-query.
                if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
                string query = labFinder.Text.Trim();
                List<LabCatalogue.FinderMatch> matches = LabCatalogue.FindTests(query, 8);
                // An empty query clears the list. A query with no matches shows a single hint
                // block that points to Custom.
                labFinder.ItemsSource = query == ""
                    ? null
                    : matches.Count > 0
                        ? matches.Select(FinderItem).ToList()
                        : [new TextBlock { Text = "No test by that name. Choose Custom to type it in.", FontSize = 14, Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) }];
            };
            // Submission is handled by LabFinder_QuerySubmitted.
            labFinder.QuerySubmitted += LabFinder_QuerySubmitted;

            TextBlock help = new()
            {
                Text = "CHOOSE A CATEGORY, OR FIND A TEST BY NAME",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                CharacterSpacing = 100,
                Foreground = Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2),
            };

            Grid row = new() { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(help);
            Grid.SetColumn(labFinder, 1);
            row.Children.Add(labFinder);
            return row;
        }

        private static FrameworkElement FinderItem(LabCatalogue.FinderMatch match)
        {
            // A match with no Key is a category rather than a test, and it is drawn bold and blue.
            bool category = match.Key is null;
            // The match is stored in Tag, so it travels with the item that is shown in the
            // suggestion list.
            StackPanel item = new() { Tag = match, Padding = new Thickness(0, 3, 0, 4) };
            item.Children.Add(new TextBlock
            {
                Text = match.Label,
                FontSize = 14,
                FontWeight = category ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = Brush(category ? "#1E40AF" : "#1E293B"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            item.Children.Add(new TextBlock { Text = match.Detail, FontSize = 12, Foreground = Brush("#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
            // Screen readers announce the label and the detail together.
            AutomationProperties.SetName(item, match.Label + ", " + match.Detail);
            return item;
        }

        /// <summary>
        /// Opens a category and focuses the test that was asked for, or the category's first test
        /// when none was given or it cannot be found; the change runs first, once the category is known.
        /// </summary>
        private void GoToLabTest(string groupId, string? key, Action? change = null)
        {
            // An unknown group id returns early, before the change runs and before any state is
            // touched.
            int group = LabCatalogue.Groups.Select(entry => entry.Id).ToList().IndexOf(groupId);
            if (group < 0) return;
            // The change runs before labGroup and labFocus are set. That index, taken from
            // LabCatalogue.Groups, is later used to index LabGroups, so both lists must share the
            // same order.
            change?.Invoke();
            labGroup = group;
            // Focus falls back to the category's first test when the key is null or Find returns
            // nothing, so each group needs at least one test.
            labFocus = key is not null && LabCatalogue.Find(key) is { } test ? test.Label : LabCatalogue.Groups[group].Tests[0].Label;
            ShowLabGroup();
        }

        /// <summary>
        /// Moves a custom test onto the listed test it matches, carrying its value and unit over;
        /// the custom row stays when the listed test already has a value.
        /// </summary>
        private void MoveToList(CustomLab entry, LabCatalogue.Test test) =>
            GoToLabTest(test.GroupId, test.Key, () =>
            {
                // When the listed test already has a draft, nothing moves: the custom row stays,
                // and only the navigation happens.
                if (labDrafts.ContainsKey(test.Label)) return;
                if (entry.Value.Trim() != "")
                {
                    // A blank value creates no draft, but the custom row is still removed.
                    labDrafts[test.Label] = (entry.Value.Trim(), entry.Unit.Trim());
                }
                customLabs.Remove(entry);
                // At least one blank custom row is always left behind, so the custom form never
                // ends up empty.
                if (customLabs.Count == 0) customLabs.Add(new CustomLab());
            });

        /// <summary>Whether a node is the host or sits inside it in the visual tree.</summary>
        private static bool Inside(DependencyObject node, DependencyObject host)
        {
            // Walks up through the parents until GetParent returns null at the root of the tree.
            for (; node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, host)) return true;
            }
            return false;
        }

        private List<LabEntry> FilledLabs()
        {
            // A cleared date picker falls back to today.
            DateTimeOffset when = labDate.Date ?? new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue));
            string measured = DateOnly.FromDateTime(when.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (CustomGroup)
            {
                // Custom rows need both a name and a value. The key comes from the raw name, while
                // the stored name is the cleaned one.
                return customLabs.Where(row => row.Name.Trim() != "" && row.Value.Trim() != "").Select(row =>
                    new LabEntry(LabCatalogue.CustomKey(row.Name), CustomName(row.Name), row.Value.Trim(), row.Unit.Trim(), measured, null)).ToList();
            }
            // Only tests with a draft are included. Item1 is the test label and Item2 is its
            // default unit.
            return LabGroups[labGroup].Tests.Where(test => labDrafts.ContainsKey(test.Item1)).Select(test =>
            {
                var typed = labDrafts[test.Item1];
                // The key is found by matching the label across all catalogue groups, so every
                // label in LabGroups must also appear in LabCatalogue.Groups, or First throws.
                return new LabEntry(
                    LabCatalogue.Groups.SelectMany(group => group.Tests).First(listed => listed.Label == test.Item1).Key,
                    test.Item1, typed.Value, typed.Unit != "" ? typed.Unit : test.Item2, measured, null);
            }).ToList();
        }

        /// <summary>Collapses the whitespace in a custom test name and keeps at most 50 characters.</summary>
        private static string CustomName(string name)
        {
            // Splitting with a null separator splits on any whitespace, so "  Vit   D3 " becomes
            // "Vit D3".
            string words = string.Join(' ', name.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));
            return words.Length > 50 ? words[..50] : words;
        }

        private int FilledIn(int group)
        {
            // Indices inside LabGroups count the drafted tests. Any higher index counts custom
            // rows, using the same name-and-value rule as FilledLabs.
            return group < LabGroups.Length
                ? LabGroups[group].Tests.Count(test => labDrafts.ContainsKey(test.Item1))
                : customLabs.Count(row => row.Name.Trim() != "" && row.Value.Trim() != "");
        }

    }
}
