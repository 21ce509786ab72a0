/*
 * Builds the lab-result entry form on a patient record and handles moving to a place on the record
 * and flashing it once it is shown. The form keeps everything typed in page fields: labDrafts is
 * keyed by catalogue test key, and labCustom is a list of custom rows. The form is rebuilt through
 * Render(false) whenever the category, the row count or a message changes, and then scrolls its
 * anchor back into view. Place navigation sets the tab and item fields and stores a timestamped
 * pending mark. ShowMarked later matches that mark against elements registered through Mark during
 * rendering.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

using Encoding = System.Text.Encoding;
using Uri = System.Uri;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
	/// <summary>
	/// Builds the whole form from page state on every render. Nothing survives a rebuild except
	/// what handlers wrote into labDrafts, labCustom, labGroupId, labMeasuredOn and labSaid.
	/// </summary>
	private StackPanel LabEntryForm()
	{
		var form = new StackPanel { Spacing = 10 };

		form.Children.Add(new TextBlock
		{
			Text = "Choose a category",
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = Ui.Brush("#64748B"),
		});
		var groups = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
		// Catalogue groups come first, in their order, with a "custom" chip appended last. That id
		// matches no catalogue group, which is why the count below treats it separately.
		foreach (var (id, label) in LabCatalogue.Groups.Select(g => (g.Id, g.Label))
			.Append(("custom", "Custom")))
		{
			var selected = id == this.labGroupId;
			// Badge count: for custom, rows with both a name and a result; for a catalogue group,
			// how many of its test keys have a draft. A non-selected group with three drafts shows
			// "Label · 3"; the selected chip never shows a count.
			var count = id == "custom"
				? this.labCustom.Count(row => row.Test.Trim() != "" && row.Value.Trim() != "")
				: LabCatalogue.Groups.First(group => group.Id == id).Tests.Count(test => this.labDrafts.ContainsKey(test.Key));
			var button = new Button
			{
				Content = label + (count > 0 && !selected ? $" · {count}" : ""),
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				MinHeight = 0,
				Padding = new Thickness(12, 5, 12, 6),
				CornerRadius = new CornerRadius(14),
				Background = Ui.Brush(selected ? "#2563EB" : "#FFFFFF"),
				Foreground = Ui.Brush(selected ? "#FFFFFF" : "#1D4ED8"),
				BorderBrush = Ui.Brush(selected ? "#2563EB" : "#BFDBFE"),
			};
			button.Click += (_, _) =>
			{
				// Changing the category must not wipe what was typed. Each value lives in its
				// own text box, and a box that leaves the screen saves nothing on its own, so
				// what is there now is copied aside first.
				this.labGroupId = id;
				// Clearing labSaid drops any message left from an earlier add or removal when the
				// category changes.
				this.labSaid = null;
				this.Render(false);
				// The scroll is deferred through WhenLaidOut so it acts on the anchor after the
				// rebuild has placed it.
				this.WhenLaidOut(this.labFormAnchor!, this.labFormAnchor!.StartBringIntoView);
			};
			groups.Children.Add(button);
		}
		form.Children.Add(groups);

		var custom = this.labGroupId == "custom";
		// An unknown id falls back to the first catalogue group; in the custom case group is not
		// read below.
		var group = LabCatalogue.Groups.FirstOrDefault(g => g.Id == this.labGroupId) ?? LabCatalogue.Groups[0];
		var grid = new StackPanel { Spacing = 12 };

		var choice = new Grid { ColumnSpacing = 12 };
		choice.ColumnDefinitions.Add(new ColumnDefinition());
		choice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var heading = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Bottom };
		heading.Children.Add(new TextBlock
		{
			Text = custom ? "Custom" : group.Label,
			FontSize = 14,
			FontWeight = FontWeights.SemiBold,
			Foreground = Ui.Brush("#1E293B"),
		});
		heading.Children.Add(new TextBlock
		{
			Text = custom
				? "For any test that is not in the other categories. Name it and type the result."
				: "Fill in the ones you have. Empty ones are not saved.",
			FontSize = 12,
			Foreground = Ui.Brush("#64748B"),
			TextWrapping = TextWrapping.Wrap,
		});
		choice.Children.Add(heading);

		// With no date picked yet, the picker starts at ReportsToday, and MaxDate stops any later
		// day.
		var day = this.labMeasuredOn ?? ReportsToday;
		var measured = new CalendarDatePicker
		{
			Width = 170,
			DateFormat = "{day.integer} {month.abbreviated} {year.full}",
			Date = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue)),
			MaxDate = new DateTimeOffset(ReportsToday.ToDateTime(TimeOnly.MinValue)),
		};
		measured.DateChanged += (_, e) =>
		{
			// Clearing the picker leaves labMeasuredOn as it was rather than resetting it.
			if (e.NewDate.HasValue)
				this.labMeasuredOn = DateOnly.FromDateTime(e.NewDate.Value.DateTime);
		};
		var measuredField = VisitUi.Field("Measured on", measured, "exam", null);
		Grid.SetColumn(measuredField, 1);
		choice.Children.Add(measuredField);
		grid.Children.Add(choice);

		// Created before the rows so each TextChanged handler can hand it to labRowChanged or
		// refreshAddButton while the user types.
		var add = new Button
		{
			Style = Ui.Style("PrimaryButton"),
			Padding = new Thickness(16, 7, 16, 8),
			HorizontalAlignment = HorizontalAlignment.Right,
		};

		if (custom)
		{
			// Several tests at once, read off one report the way they appear on it: name,
			// then result and unit. Empty rows are not saved. One is open to start and more
			// can be added.
			var rows = new StackPanel { Spacing = 8 };
			for (var index = 0; index < this.labCustom.Count; index++)
			{
				// at copies the loop index so each row's handlers keep their own position; the for
				// variable itself would be shared by every closure.
				var at = index;
				var row = new Grid { ColumnSpacing = 8 };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(144) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				var test = new TextBox { Text = this.labCustom[at].Test, MaxLength = 60, FontSize = 14, PlaceholderText = "Test name, e.g. Serum amylase" };
				var value = new TextBox { Text = this.labCustom[at].Value, MaxLength = 40, FontSize = 14, PlaceholderText = "Result" };
				var unit = new TextBox { Text = this.labCustom[at].Unit, MaxLength = 30, FontSize = 14, PlaceholderText = "Unit" };
				test.TextChanged += (_, _) => this.labRowChanged(at, test, value, unit, add);
				value.TextChanged += (_, _) => this.labRowChanged(at, test, value, unit, add);
				unit.TextChanged += (_, _) => this.labRowChanged(at, test, value, unit, add);
				Grid.SetColumn(value, 1);
				Grid.SetColumn(unit, 2);
				row.Children.Add(test);
				row.Children.Add(value);
				row.Children.Add(unit);
				// The remove button appears only with more than one row, so this control never
				// empties the custom list.
				if (this.labCustom.Count > 1)
				{
					var remove = new Button { Style = Ui.Style("GhostIconButton"), Width = 30, Height = 30, Content = new LucideIcon { Icon = "x", FontSize = 13 } };
					AutomationProperties.SetName(remove, $"Remove test {at + 1}");
					remove.Click += (_, _) =>
					{
						// Leaving a text box saves nothing, so what was typed is carried across
						// before the list is rebuilt.
						this.labCustom.RemoveAt(at);
						// RemoveAt used the position from the last render; rebuilding at once
						// renumbers the remaining rows so their captured indexes stay correct.
						this.Render(false);
						this.WhenLaidOut(this.labFormAnchor!, this.labFormAnchor!.StartBringIntoView);
					};
					Grid.SetColumn(remove, 3);
					row.Children.Add(remove);
				}
				rows.Children.Add(row);
			}

			var more = WordLink("Add another test", false, "plus");
			// Rows are capped at 20, checked both by IsEnabled and again inside the handler.
			more.IsEnabled = this.labCustom.Count < 20;
			more.HorizontalAlignment = HorizontalAlignment.Left;
			more.Click += (_, _) =>
			{
				if (this.labCustom.Count < 20)
				{
					// A new row starts empty and adds nothing to the chip badge until both name
					// and result are filled.
					this.labCustom.Add(("", "", ""));
					this.Render(false);
					this.WhenLaidOut(this.labFormAnchor!, this.labFormAnchor!.StartBringIntoView);
				}
			};
			rows.Children.Add(more);
			grid.Children.Add(rows);
		}
		else
		{
			// Several inputs side by side once there is room for them. Each test gets its
			// value with its unit shown beside it, so what is being typed in is read with
			// what it is measured in rather than with a separate column of numbers.
			var width = this.Body.ActualWidth == 0 || this.Body.ActualWidth >= 760 ? 2 : 1;
			var entry = new Grid { ColumnSpacing = 24, RowSpacing = 8 };
			// width is the column count: 2 when the body is at least 760 wide or not yet measured
			// (ActualWidth 0), otherwise 1.
			for (var index = 0; index < width; index++)
				entry.ColumnDefinitions.Add(new ColumnDefinition());
			for (var index = 0; index < group.Tests.Count; index++)
			{
				var test = group.Tests[index];
				// A new auto-height row opens at the first test of each grid row. With width 2,
				// tests 0, 2 and 4 open rows, and test 5 lands at row 5/2 = 2, column 5%2 = 1.
				if (index % width == 0)
					entry.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var row = new Grid { ColumnSpacing = 8 };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
				row.Children.Add(new TextBlock
				{
					Text = test.Label,
					FontSize = 14,
					FontWeight = FontWeights.Medium,
					Foreground = Ui.Brush("#334155"),
					TextWrapping = TextWrapping.Wrap,
					VerticalAlignment = VerticalAlignment.Center,
				});
				// A test without a draft shows empty boxes.
				var draft = this.labDrafts.GetValueOrDefault(test.Key, (Value: "", Unit: ""));
				var value = new TextBox { Text = draft.Value, MaxLength = 40, FontSize = 14, PlaceholderText = "Value" };
				// The catalogue unit is only a placeholder, so an untouched unit box stores "" and
				// LabReading later falls back to the catalogue unit.
				var unit = new TextBox { Text = draft.Unit, MaxLength = 30, FontSize = 14, PlaceholderText = test.Unit == "" ? "no unit" : test.Unit };
				ToolTipService.SetToolTip(unit, "Type a unit only if it is different from the one shown");
				AutomationProperties.SetName(value, test.Label);
				value.TextChanged += (_, _) =>
				{
					// A value that is blank after trimming deletes the draft even if a unit was
					// typed, so a unit alone is never kept. Otherwise the untrimmed text is
					// stored.
					if (value.Text.Trim() == "")
						this.labDrafts.Remove(test.Key);
					else
						this.labDrafts[test.Key] = (value.Text, unit.Text);
					this.refreshAddButton(add);
				};
				unit.TextChanged += (_, _) =>
				{
					// Unit edits only update an existing draft. A unit typed before any value is
					// picked up when the value box changes, since that handler reads unit.Text
					// too.
					if (this.labDrafts.ContainsKey(test.Key))
						this.labDrafts[test.Key] = (value.Text, unit.Text);
				};
				Grid.SetColumn(value, 1);
				Grid.SetColumn(unit, 2);
				row.Children.Add(value);
				row.Children.Add(unit);
				Grid.SetRow(row, index / width);
				Grid.SetColumn(row, index % width);
				entry.Children.Add(row);
			}
			grid.Children.Add(entry);
		}

		var bottom = new Grid { ColumnSpacing = 12 };
		bottom.ColumnDefinitions.Add(new ColumnDefinition());
		bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// labSaid is shown in red beside the add button until something clears it.
		if (this.labSaid is { } said)
			bottom.Children.Add(new TextBlock { Text = said, FontSize = 14, Foreground = Ui.Brush("#B91C1C"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
		// Run once here so the button matches drafts restored from earlier renders.
		this.refreshAddButton(add);
		add.Click += (_, _) => this.addLab(add);
		Grid.SetColumn(add, 1);
		bottom.Children.Add(add);
		grid.Children.Add(bottom);

		form.Children.Add(new Border
		{
			Child = grid,
			Background = Ui.Brush("#F8FAFC"),
			BorderBrush = Ui.Brush("#E2E8F0"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(16),
			Margin = new Thickness(0, 4, 0, 0),
		});

		return form;
	}

	/// <summary>
	/// Keeps the first ten characters before formatting; a shorter string is passed as it is.
	/// </summary>
	private static string LabDay(string measuredAt) =>
		Display.Date(measuredAt.Length >= 10 ? measuredAt[..10] : measuredAt);

	private static string LabReading(LabValue item)
	{
		// A unit stored with the value wins, then the catalogue unit for its key, else none. For
		// example, "5.2" with catalogue unit "mmol/L" gives "5.2 mmol/L", and with no unit at all
		// just "5.2".
		var unit = item.Unit != "" ? item.Unit : LabCatalogue.Find(item.Key)?.Unit ?? "";
		return unit == "" ? item.Value : item.Value + " " + unit;
	}

	private async Task RemoveLabValueAsync(LabValue value)
	{
		// labRemoving holds ids with a request in flight. Add returns false for one already there,
		// so a repeated click does nothing, as does a missing connection.
		if (this.Connection is not { } link || !this.labRemoving.Add(value.Id))
			return;
		this.labSaid = null;
		// Renders before the request so the cleared message takes effect right away.
		this.Render(false);

		try
		{
			await link.Api.DeleteLabValueAsync(link.ServerId, value.Id, CancellationToken.None);
			// The local list is filtered only after the server accepts the delete; a null list
			// stays null.
			this.profileLabValues = this.profileLabValues?.Where(item => item.Id != value.Id).ToList();
		}
		catch (RecordsProblem problem)
		{
			// Only these two failures become a message; the value stays in the list.
			this.SayReports(problem.Message, false);
		}
		catch (NotLinkedException)
		{
			this.SayReports("This PC is no longer linked to Ixralio.", false);
		}

		// The id leaves the in-flight set after success or a handled failure, so the value can be
		// tried again.
		this.labRemoving.Remove(value.Id);
		this.Render(false);
	}

	/// <summary>Whether <paramref name="localId"/> is the record being shown.</summary>
	public bool Shows(string localId) => localId != "" && localId == this.patientLocalId;

	/// <summary>Opens the add-visit form without a click, for the keyboard shortcut. Goes through
	/// the same handler as the button.</summary>
	public void RecordVisit() => this.RecordVisit_Click(this, new RoutedEventArgs());

	/// <summary>Moves to a place on the record and marks it once it is shown.</summary>
	public void OpenPlace(Place place)
	{
		// mark: true makes the place's mark pending, so it flashes once rendered.
		this.ApplyPlace(place, mark: true);

		this.Render(true);
	}

	private void ApplyPlace(Place place, bool mark)
	{
		this.tab = place.Tab;
		switch (place.Tab)
		{
			case "overview":
				// Only the chosen tab's item is changed; the others keep their state. Overview
				// defaults to "summary" when no item is given.
				this.overviewSection = place.Item ?? "summary";
				break;
			case "records":
				this.visitId = place.Item;
				break;
			case "notes":
				this.noteId = place.Item;
				break;
			case "appointments":
				this.placedAppointment = place.Item;
				break;
		}
		this.pendingMark = mark ? place.Mark : null;
		// The time is stamped even when no mark is set; ShowMarked reads it only while a mark is
		// pending.
		this.pendingMarkAt = DateTimeOffset.Now;
	}

	private T Mark<T>(string key, T element) where T : FrameworkElement
	{
		// Registered during rendering so ShowMarked can find the element; a later element with the
		// same key replaces the earlier one.
		this.marks[key] = element;
		return element;
	}

	private bool Revealing(string prefix) =>
		this.pendingMark?.StartsWith(prefix, StringComparison.Ordinal) ?? false;

	private void PickAppointmentGroup(Record data)
	{
		if (this.tab != "appointments" || this.placedAppointment is not { } id)
			return;
		// The placed id is consumed once. An id not found clears it and leaves the current group
		// unchanged.
		this.placedAppointment = null;
		var appointment = data.Appointments.FirstOrDefault(a => a.LocalId == id);
		if (appointment is not null)
			this.appointmentGroup = IsUpcoming(appointment, data) ? "upcoming" : "past";
	}

	private static bool IsUpcoming(Appointment appointment, Record data)
	{
		var midnight = data.Today.ToDateTime(TimeOnly.MinValue);
		// Upcoming means "Scheduled" and starting at or after midnight of data.Today in the
		// record's zone, with the offset taken at that midnight. A scheduled appointment earlier
		// today therefore still counts as upcoming.
		return appointment.Status == "Scheduled"
			&& appointment.StartsAt >= new DateTimeOffset(midnight, data.Zone.GetUtcOffset(midnight));
	}

	private void ShowMarked()
	{
		var now = DateTimeOffset.Now;
		// A render replaces the flashed element. An unfinished flash is resumed on the new element
		// under the same key for the time left: a render 500 ms into the 1300 ms flash resumes it
		// for 800 ms.
		if (this.flashingMark is { } flashing && now < this.flashingUntil && this.marks.TryGetValue(flashing, out var again))
		{
			var left = (this.flashingUntil - now).TotalMilliseconds;
			this.WhenLaidOut(again, () => SearchResults.Flash(again, false, left));
		}

		if (this.pendingMark is not { } pending)
			return;
		// A mark not found within 10 seconds is dropped rather than flashing long after
		// navigation.
		if (now - this.pendingMarkAt > TimeSpan.FromSeconds(10))
		{
			this.pendingMark = null;
			return;
		}
		// Not rendered yet, so it stays pending for a later render.
		if (!this.marks.TryGetValue(pending, out var element))
			return;
		this.pendingMark = null;
		this.flashingMark = pending;
		this.flashingUntil = now.AddMilliseconds(1300);
		this.WhenLaidOut(element, () => SearchResults.Flash(element, true, 1300));
	}

	private void WhenLaidOut(FrameworkElement element, Action act)
	{
		if (element.IsLoaded)
		{
			// Queued at low priority so it runs after work already waiting on the dispatcher; the
			// TryEnqueue result is ignored.
			this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => act());
			return;
		}

		void Loaded(object sender, RoutedEventArgs e)
		{
			// The handler removes itself, so act runs only on the first Loaded.
			element.Loaded -= Loaded;
			this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => act());
		}
		element.Loaded += Loaded;
	}

	private bool RecordResultsOpen
	{
		// The open state is the anchor's visibility itself; there is no separate field.
		get => this.RecordResultsAnchor.Visibility == Visibility.Visible;
		set => this.RecordResultsAnchor.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
	}

	private static string FirstNameOf(Patient patient)
	{
		var first = patient.FirstName.Trim();

		// Falls back to the full name when the trimmed first name is empty.
		return first is { Length: > 0 } ? first : (patient.FullName);
	}
}
