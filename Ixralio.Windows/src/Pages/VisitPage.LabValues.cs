/*
 * Runs the lab-values part of the visit page: chips for each catalogue category plus a Custom one,
 * entry fields for the chosen category, saving filled values to the patient record and into the
 * visit's test-results text, and a list of entered values grouped by body system. ShowLabGroup
 * rebuilds every control from page state (labOpen, labGroup, customLabs, labDrafts), so typed text
 * is written back into that state as it changes and survives each rebuild. AddLabValues reads
 * FilledLabs, calls the records API when a record is linked, appends a line to testResults, clears
 * the drafts, then redraws through ShowLabGroup and ShowLabEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage
{
	/// <summary>
	/// Clears and recreates all chips and fields on each call, so it must run again after any
	/// change to labGroup or customLabs.
	/// </summary>
	private void ShowLabGroup()
	{
		labToggle.Content = labOpen ? "Close" : "+ Enter values";
		labOpenPanel.Visibility = labOpen ? Visibility.Visible : Visibility.Collapsed;
		labError.Text = "";
		labGroupsHost.Children.Clear();
		// The list has one more name than VisitText.LabGroups, and that last index is the Custom
		// chip.
		var names = VisitText.LabGroups.Select(group => group.Name).Append("Custom").ToList();
		for (var i = 0; i < names.Count; i++)
		{
			// The loop variable is shared by every iteration, so each chip's click handler needs
			// its own copy or all of them would select names.Count.
			var index = i;
			var chosen = i == labGroup;
			// The FilledIn count appears only on chips that are not chosen, so an unchosen chip
			// with three values reads "Name · 3".
			var filled = FilledIn(i);
			var chip = new ToggleButton
			{
				Content = new TextBlock { Text = names[i] + (filled > 0 && !chosen ? $" · {filled}" : ""), FontSize = 12, FontWeight = FontWeights.SemiBold },
				IsChecked = chosen,
				Padding = new Thickness(12, 5, 12, 6),
				CornerRadius = new CornerRadius(14),
				MinWidth = 0,
				MinHeight = 0
			};
			VisitUi.Resting(chip, "#FFFFFF", "#185791", "#C9DDF1");
			VisitUi.Chosen(chip, "#1F6DB5", "#FFFFFF", border: "#185791");
			chip.Click += (_, _) =>
			{
				labGroup = index;
				ShowLabGroup();
			};
			labGroupsHost.Children.Add(chip);
		}

		labFields.Children.Clear();
		labTitle.Text = names[labGroup];
		labHint.Text = CustomGroup
			? "For any test that is not in the other categories. Name it and type the result."
			: "Fill in the ones you have. Empty ones are not saved.";

		if (CustomGroup)
		{
			for (var i = 0; i < customLabs.Count; i++)
			{
				var entry = customLabs[i];
				var row = new Grid { ColumnSpacing = 8 };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(144) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				var name = new TextBox
				{
					PlaceholderText = "Test name, e.g. Serum amylase",
					Text = entry.Name,
					MaxLength = LabCatalogue.CustomNameMax,
					FontSize = 14
				};
				var value = new TextBox { PlaceholderText = "Result", Text = entry.Value, MaxLength = 40, FontSize = 14 };
				var unit = new TextBox
				{
					PlaceholderText = "Unit",
					Text = entry.Unit,
					MaxLength = 30,
					FontSize = 14,
					Foreground = Ui.Brush("#475569")
				};
				AutomationProperties.SetName(name, $"Test {i + 1} name");
				AutomationProperties.SetName(value, $"Test {i + 1} result");
				AutomationProperties.SetName(unit, $"Test {i + 1} unit");
				var listedHint = new TextBlock { FontSize = 12, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 0) };
				// Compares this row's name with every other custom row by reference, after
				// CustomName and ignoring case, so two rows named "Amylase" and "amylase" both
				// show the hint.
				void SetListedHint()
				{
					listedHint.Text = customLabs.Where(other => !ReferenceEquals(other, entry))
						.Any(other => CustomName(other.Name).Equals(CustomName(entry.Name), StringComparison.OrdinalIgnoreCase))
						? "A test with this name is already on the list."
						: "";
				}

				SetListedHint();
				// Writes into the entry itself so the text outlives the next rebuild; a name that
				// exactly matches a catalogue test is handed to MoveToList.
				name.TextChanged += (_, _) =>
				{
					entry.Name = name.Text;
					if (LabCatalogue.ExactTest(entry.Name) is { } listed) MoveToList(entry, listed);
					SetListedHint();
				};
				value.TextChanged += (_, _) => entry.Value = value.Text;
				unit.TextChanged += (_, _) => entry.Unit = unit.Text;

				var remove = new Button
				{
					Content = new LucideIcon { Glyph = "\uE711", FontSize = 11 },
					Style = Ui.Style("GhostIconButton"),
					// It keeps its slot when there is nothing to remove, so that discovering it does not move the fields.
					Opacity = customLabs.Count == 1 ? 0 : 1,
					IsEnabled = customLabs.Count > 1
				};
				AutomationProperties.SetName(remove, $"Remove test {i + 1}");
				remove.Click += (_, _) =>
				{
					customLabs.Remove(entry);
					ShowLabGroup();
				};

				Grid.SetColumn(value, 1);
				Grid.SetColumn(unit, 2);
				Grid.SetColumn(remove, 3);
				row.Children.Add(name);
				row.Children.Add(value);
				row.Children.Add(unit);
				row.Children.Add(remove);
				var block = new StackPanel();
				block.Children.Add(row);
				block.Children.Add(listedHint);
				labFields.Children.Add(block);
			}

			var add = new HyperlinkButton
			{
				Content = "+ Add another test",
				FontSize = 14,
				FontWeight = FontWeights.SemiBold,
				Padding = new Thickness(2, 2, 6, 3),
				Foreground = Ui.Brush("#185791"),
				IsEnabled = customLabs.Count < 20
			};
			add.Click += (_, _) =>
			{
				customLabs.Add(new CustomLab());
				ShowLabGroup();
			};
			labFields.Children.Add(add);
		}
		else
		{
			var tests = VisitText.LabGroups[labGroup].Tests;
			var boxes = new List<FrameworkElement>();
			foreach (var test in tests)
			{
				var row = new Grid { ColumnSpacing = 8 };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
				var label = new TextBlock
				{
					Text = test.Name,
					FontSize = 14,
					FontWeight = FontWeights.Medium,
					Foreground = Ui.Brush("#334155"),
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					MaxLines = 2,
					TextTrimming = TextTrimming.CharacterEllipsis
				};
				ToolTipService.SetToolTip(label, test.Name);
				row.Children.Add(label);
				// Drafts are keyed by test name, and missing fields fall back to empty text in the
				// boxes.
				var draft = labDrafts.GetValueOrDefault(test.Name);
				var value = new TextBox { PlaceholderText = "Value", Text = draft.Value ?? "", MaxLength = 40, FontSize = 14 };
				var unit = new TextBox
				{
					PlaceholderText = test.Unit == "" ? "no unit" : test.Unit,
					Text = draft.Unit ?? "",
					MaxLength = 30,
					FontSize = 14,
					Foreground = Ui.Brush("#475569")
				};
				AutomationProperties.SetName(value, test.Name);
				AutomationProperties.SetName(unit, $"{test.Name} unit, if not {(test.Unit == "" ? "the usual one" : test.Unit)}");
				ToolTipService.SetToolTip(unit, "Type a unit only if it is different from the one shown");
				// The editor holds this row's test and boxes so its handlers can update labDrafts
				// for the right test.
				var editor = new LabDraftEditor { test = test, value = value, unit = unit, page = this };
				value.TextChanged += editor.OnValueChanged;
				unit.TextChanged += editor.OnUnitChanged;
				// labFocus is cleared here so focus moves only on the first rebuild after it is
				// set; focusing waits for Loaded because the box is not yet in the tree.
				if (test.Name == labFocus)
				{
					labFocus = null;
					value.Loaded += (_, _) => value.Focus(FocusState.Programmatic);
				}

				Grid.SetColumn(value, 1);
				Grid.SetColumn(unit, 2);
				row.Children.Add(value);
				row.Children.Add(unit);
				boxes.Add(row);
			}

			// A width of 0 means not yet measured and is treated as wide; at 900 there is one
			// column, and at 1000 there are two.
			var cols = Scroller.ActualWidth >= 1000 || Scroller.ActualWidth == 0 ? 2 : 1;
			var columns = Columns(cols, 10, boxes.ToArray());
			columns.ColumnSpacing = 24;
			labFields.Children.Add(columns);
		}

		ShowLabAdd();
	}

	/// <summary>The add button waits for a measured date and for any save still in flight.</summary>
	private void ShowLabAdd()
	{
		labAdd.Content = savingLabs ? "Saving…" : "Add to this visit";
		// Date is null until a measured date is picked.
		labAdd.IsEnabled = labDate.Date != null && !savingLabs;
	}

	// The find box sits above the fields, so Enter would otherwise save the tests of whichever category happens to be open.
	private void Tests_KeyDown(object sender, KeyRoutedEventArgs e)
	{
		// Only Enter pressed in a text box of the open section saves; the two find boxes are
		// excluded so their own Enter handling is left alone.
		if (e.Key != VirtualKey.Enter || e.OriginalSource is not TextBox
			|| !labOpen || Inside(e.OriginalSource as DependencyObject, labFinder)
			|| Inside(e.OriginalSource as DependencyObject, requestFinder))
		{
			return;
		}

		e.Handled = true;
		AddLabValues();
	}

	private async void AddLabValues()
	{
		var filled = FilledLabs();
		// Also guards against a second Enter while a save is still running.
		if (filled.Count == 0 || labDate.Date == null || savingLabs)
		{
			return;
		}

		labError.Text = "";
		// With no linked record, the values go only into the test results.
		if (Records is { } records)
		{
			savingLabs = true;
			labAdd.IsEnabled = false;
			labAdd.Content = "Saving…";
			try
			{
				// Every value is sent with the first entry's date, and a unit equal to the
				// catalogue's (or empty for an unknown key) is sent as "", so a typed "mg/dL"
				// matching the catalogue goes as "".
				var saved = await records.Api.AddLabValuesAsync(records.Id, filled[0].MeasuredOn,
					filled.Select(entry => (entry.Key, entry.Value, entry.Unit == (LabCatalogue.Find(entry.Key)?.Unit ?? "") ? "" : entry.Unit)).ToList());
				// Take the stored unit, or the catalogue's when none was stored.
				filled = saved.Select(value => new LabEntry(value.Key, value.Label, value.Value,
					value.Unit != "" ? value.Unit : LabCatalogue.Find(value.Key)?.Unit ?? "", value.MeasuredAt, value.Id)).ToList();
				// Ids saved from this page are remembered so AddedHere keeps showing them.
				labAddedHere.UnionWith(saved.Select(value => value.Id));
			}
			catch (RecordsProblem problem) when (!problem.Offline)
			{
				labError.Text = problem.Message;
				savingLabs = false;
				ShowLabAdd();
				return;
			}
			catch (Exception caught) when (caught is RecordsProblem or NotLinkedException)
			{
				// Kept in the visit's test results below
			}

			savingLabs = false;
		}

		// The values are also added to the visit's test results
		var kind = CustomGroup ? "Other tests" : VisitText.LabGroups[labGroup].Name;
		var when = " (" + Display.Date(filled[0].MeasuredOn) + ")";
		// The line reads category, date in brackets, a colon, then each entry's Text joined by
		// commas.
		var added = kind + when + ": " + string.Join(", ", filled.Select(entry => entry.Text));
		var next = testResults.Trim() == "" ? added : (testResults.Trim() + "\n" + added);
		// The test results hold at most 6000 characters; the check uses only the first entry's
		// ServerId to tell whether the values already reached the record.
		if (next.Length > 6000)
		{
			// Values already on the record are still listed here, only not in the test results.
			if (filled[0].ServerId == null)
			{
				labError.Text = "The test results are full. Remove a value to add another.";
				ShowLabAdd();
				return;
			}
		}
		else
		{
			testResults = next;
		}
		// New entries go to the front of the list.
		labEntries.InsertRange(0, filled);
		if (CustomGroup)
		{
			// One blank row always remains, which matches the remove button being disabled when
			// only one row is left.
			customLabs.Clear();
			customLabs.Add(new CustomLab());
		}
		else
		{
			// Only the open category's drafts are cleared, so half-filled values in other
			// categories remain.
			foreach (var test in VisitText.LabGroups[labGroup].Tests)
			{
				labDrafts.Remove(test.Name);
			}
		}

		ShowLabGroup();
		// Set after ShowLabGroup because that method empties labError.
		if (next.Length > 6000)
		{
			labError.Text = "The test results are full, so these values were saved to the record only.";
		}

		// The fresh entry picks which panel is animated.
		ShowLabEntries(filled[0]);
		ShowProgress();
		RecordsChanged();
	}

	/// <summary>
	/// An entry is listed when it was never stored on the server, when it was stored from this
	/// page, or when its text is found in the test results.
	/// </summary>
	private bool AddedHere(LabEntry entry) => entry.ServerId is not { } id || labAddedHere.Contains(id)
		|| VisitText.HasEnteredValue(testResults, entry.Text);

	private void ShowLabEntries(LabEntry? fresh = null)
	{
		var shown = labEntries.Where(AddedHere).ToList();
		labEntryList.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		LabPanels(labEntryList, shown, Scroller.ActualWidth, RemoveLabEntryAsync, fresh);
	}

	/// <summary>Fills <paramref name="host"/> with one panel per body system, in columns.</summary>
	private static void LabPanels(StackPanel host, IReadOnlyList<LabEntry> entries, double width, Func<LabEntry, Func<Action>, Task> remove, LabEntry? fresh)
	{
		host.Children.Clear();
		if (entries.Count == 0)
		{
			return;
		}

		// The catalogue's own order
		var order = LabCatalogue.Groups.SelectMany(group => group.Tests).Select(test => test.Key).ToList();
		// "Other tests" is last, so entries whose key is not in the catalogue sort after every
		// catalogue group.
		var groupLabels = LabCatalogue.Groups.Select(group => group.Label).Append("Other tests").ToList();
		string GroupOf(LabEntry entry)
		{
			var test = LabCatalogue.Find(entry.Key);
			return test == null ? "Other tests" : LabCatalogue.Groups.First(group => group.Id == test.GroupId).Label;
		}
		// Within a group, entries with an empty key go last, while a non-empty key missing from
		// the catalogue gets IndexOf -1 and comes first.
		var sections = entries.GroupBy(GroupOf)
			.OrderBy(group => groupLabels.IndexOf(group.Key))
			.Select(group => (Name: group.Key, Entries: group.OrderBy(entry => entry.Key == "" ? int.MaxValue : order.IndexOf(entry.Key)).ToList()))
			.ToList();

		// The heading says why these rows are here

		var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 10) };
		header.Children.Add(new TextBlock { Text = "Values entered for this visit", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") });
		header.Children.Add(new TextBlock { Text = "These are in this visit's test results and on the patient's record. Use the bin to take one back out.", FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap });
		host.Children.Add(header);

		// The panel holding the values just entered is animated in below.
		FrameworkElement highlighted = null;

		var panels = new List<(FrameworkElement Panel, int Height)>();
		foreach (var (name, rows) in sections)
		{
			var body = new StackPanel();
			body.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 4) });
			// A line above each row but the first, which has the heading above it.
			for (var i = 0; i < rows.Count; i++)
			{
				body.Children.Add(new Border
				{
					BorderBrush = Ui.Brush("#F1F5F9"),
					BorderThickness = new Thickness(0, i == 0 ? 0 : Ui.Hair, 0, 0),
					Padding = new Thickness(0, 3, 0, 3),
					Child = LabTestRow(rows[i], remove)
				});
			}

			var panel = new Border
			{
				Background = Ui.Brush("#FFFFFF"),
				BorderBrush = Ui.Brush("#E2E8F0"),
				BorderThickness = new Thickness(Ui.Hair),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(14, 10, 8, 4),
				Child = body
			};
			AutomationProperties.SetName(panel, name);
			// The last panel that contains the fresh entry is the one highlighted.
			if (fresh != null && rows.Contains(fresh))
			{
				highlighted = panel;
			}

			// The row count plus two is passed to PanelColumns as the panel's height.
			panels.Add((panel, rows.Count + 2));
		}

		// The list is wide enough for two systems a row when there is room, and one a row otherwise

		var twoColumns = width >= 1000 || width == 0;
		// Math.Min keeps a single panel in one column even when there is room for two.
		host.Children.Add(PatientPage.PanelColumns(panels, Math.Min(panels.Count, twoColumns ? 2 : 1)));
		if (highlighted != null)
		{
			// Runs after the panel is added to host, so it animates in place.
			Motion.Rise(highlighted);
			Motion.Reveal(highlighted);
		}
	}
}
