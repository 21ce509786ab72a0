using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Ixralio.Windows.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using SavePicker = Windows.Storage.Pickers.FileSavePicker;
using OpenPicker = Windows.Storage.Pickers.FileOpenPicker;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
	/// <summary>One glance card per thing the doctor checks first: the last visit, what comes
	/// next and how much has been billed. The first two open where the detail lives.</summary>
	void ShowTiles(Record data)
	{
		// A fixed culture keeps day and month names in English whatever the system locale.
		var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
		// The ordinal comparison sorts the visit dates as text, so the newest comes first only
		// while they are written with the most significant part first.
		var lastVisit = data.Visits.OrderByDescending(visit => visit.VisitDate, StringComparer.Ordinal)
			.FirstOrDefault();
		var lastYear = data.Visits.Count(visit => ParseStored(visit.VisitDate) >= data.Today.AddYears(-1));
		var next = data.Appointments.Where(appointment => appointment.Status == "Scheduled"
				&& DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(appointment.StartsAt, data.Zone).DateTime) >= data.Today)
			.OrderBy(appointment => appointment.StartsAt).FirstOrDefault();
		// Casting the first term makes both the per-visit addition and the running total long, so
		// a large number of visits cannot overflow an int sum of cents.
		var fees = data.Visits.Sum(visit => (long)visit.ChargeCents + visit.MedicineChargeCents);

		// The relative date leads the card's value, so it starts with a capital here.
		static string Sentence(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

		var count = data.Visits.Count == 1 ? "1 visit" : $"{data.Visits.Count:N0} visits";
		var lastTile = lastVisit is null
			? Glance.StatTile("Last visit", "Not yet", "No visit recorded", "stethoscope", "blue")
			: Glance.StatTile("Last visit", Sentence(Glance.TimeAgo(ParseStored(lastVisit.VisitDate), data.Today)),
				$"{lastVisit.Reason} · {count}, {lastYear:N0} this year", "stethoscope", "blue",
				() => { visitId = lastVisit.LocalId; Show("records"); });
		// Someone with no appointment gets a way to book the next one instead of
		// an empty card: ordinary gaps counted out from today.
		FrameworkElement upcomingTile;
		if (next is null)
		{
			var offer = new WrapPanel
			{
				HorizontalSpacing = 6, VerticalSpacing = 6,
				Margin = new Thickness(0, 4, 0, 2)
			};
			foreach (var (label, days) in AppointmentDialog.FollowUpGaps)
			{
				var quick = new Button
				{
					Content = "+" + label, FontSize = 12,
					Padding = new Thickness(8, 2, 8, 3),
					MinHeight = 0, MinWidth = 0,
					Foreground = Ui.Brush("#1D4ED8"), Background = Ui.Brush("#EFF6FF"),
					BorderBrush = Ui.Brush("#BFDBFE")
				};
				ToolTipService.SetToolTip(quick, "Book a follow-up on " +
					data.Today.AddDays(days).ToString("ddd d MMM", culture));
				// Each button gets its own days from the loop. The date is fixed from data.Today
				// when the card is built, so it matches the tooltip even if the page stays open
				// past midnight.
				quick.Click += async (_, _) => await BookFollowUpAsync(data.Today.AddDays(days));
				offer.Children.Add(quick);
			}
			upcomingTile = Glance.StatTile("Next appointment", "None", "Book a follow-up, counted from today",
				"calendar-clock", "violet", extra: offer);
		}
		else upcomingTile = Glance.StatTile("Next appointment",
			DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(next.StartsAt, data.Zone).DateTime).ToString("d MMM", culture),
			$"{Display.When(next, data.Zone)} · {next.Reason}", "calendar-clock", "violet",
			async () =>
			{
				// The page reloads only when the dialog reports a change.
				if (await AppointmentDialog.ShowAsync(XamlRoot, patient!, next)) await RefreshAsync();
			});

		TilesHost.Content = Glance.Row(new FrameworkElement[]
		{
			lastTile, upcomingTile,
			Glance.StatTile("Fees recorded", Glance.CompactMoney(fees, data.Currency),
				"Session and medicine fees, all visits", "wallet", "slate")
		});
	}

	/// <summary>Books a follow-up from a quick-pick: opens the booking dialog with
	/// the picked date instead of sending the doctor to the appointments page.</summary>
	async Task BookFollowUpAsync(DateOnly day)
	{
		// With no patient loaded there is nothing to book for.
		if (patient == null) return;
		var booked = await AppointmentDialog.ShowAsync(XamlRoot, patient, null, day, "Follow-up");
		if (!booked) return;
		// This is set before the refresh so that the re-render sees it.
		appointmentGroup = "upcoming";
		await RefreshAsync();
	}

	/// <summary>
	/// Observations worth a glance before the chart is opened, as tappable chips.
	/// Each opens where it lives.
	/// </summary>
	void ShowAlertChips()
	{
		if (@record == null || patient == null) return;
		// The row is rebuilt from scratch, since the more/fewer link calls this method again.
		ChipRow.Children.Clear();
		// The synced list wins when present. Before that, or offline, the
		// version this device shipped is used.
		var derived = serverAlerts != null
			? PatientAlerts.WithStatus(serverAlerts, patient)
			: PatientAlerts.Local(patient, @record.Allergies, @record.Notes, @record.Today, true);
		// Several lines can point at one problem, each under its own label.
		// One note about the stomach is enough when its several causes visibly
		// chose the same treatment.
		var alerts = PatientAlerts.WithoutRepeats(derived);
		// Only the first five show until the row is expanded. alertsExpanded persists, so a later
		// refresh keeps the choice.
		foreach (var alert in alertsExpanded ? alerts : alerts.Take(5))
		{
			// The pregnancy / breastfeeding chip is the way to record her status,
			// so it alone stays tappable: a menu right where the alert is seen.
			ChipRow.Children.Add(alert.Id == "reproductive"
				? PatientAlerts.StatusChip(alert, false, patient.ReproductiveStatus, ChangeStatusAsync)
				: PatientAlerts.Chip(alert, false, () => OpenAlert(alert)));
		}
		// Opening a chart should not mean reading every clear note to find the
		// finding; the rest wait behind one tappable count.
		if (alerts.Count > 5)
		{
			var more = new HyperlinkButton
			{
				Content = alertsExpanded ? "Show fewer" : $"+{alerts.Count - 5} more", FontSize = 12,
				FontWeight = FontWeights.SemiBold, Padding = new Thickness(6, 3, 6, 3)
			};
			more.Click += (_, _) =>
			{
				alertsExpanded = !alertsExpanded;
				ShowAlertChips();
			};
			ChipRow.Children.Add(more);
		}
		if (patient.Pending) ChipRow.Children.Add(Ui.Waiting());
		// An empty row is collapsed so it takes no space.
		ChipRow.Visibility = ChipRow.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	void OpenAlert(RecordAlert alert)
	{
		// Notes and visits keep the current overview section, so going back to Overview lands
		// where it was.
		var (newTab, section) = alert.Section switch
		{
			"notes" => ("notes", overviewSection),
			"visits" => ("records", overviewSection),
			"reports" => ("overview", "reports"),
			"sent" => ("overview",
				alert.Id.Contains("report", StringComparison.Ordinal) ? "reports" : "messages"),
			"history" => ("overview", "history"),
			"calls" => ("overview", "phone-calls"),
			_ => ("overview", "summary")
		};
		tab = newTab;
		overviewSection = section;
		Render();
	}

	/// <summary>
	/// The pregnancy / breastfeeding status, as a chip that opens a menu to change
	/// it. Nothing on file is amber, since medication checks cannot use it.
	/// </summary>
	Border StatusRow(Patient person)
	{
		// With no matching option, including a null status, the label is "Not recorded".
		var label = ReproductiveStatus.Options
			.FirstOrDefault(option => option.Code == person.ReproductiveStatus).Label ?? "Not recorded";
		// Changing the status sits right where she reads it: a chevron on the
		// value, the whole chip a menu with the choices.
		var face = new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 8
		};
		// Any recorded status other than none is pale purple.
		var (ground, border, ink) = person.ReproductiveStatus switch
		{
			null => ("#FFFBEB", "#FCD34D", "#78350F"),
			"NONE" => ("#FFFFFF", "#CBD5E1", "#475569"),
			_ => ("#F5F3FF", "#C4B5FD", "#5B21B6")
		};
		face.Children.Add(new TextBlock
		{
			Text = label, FontSize = 14, FontWeight = FontWeights.Bold,
			Foreground = Ui.Brush(ink)
		});
		face.Children.Add(new LucideIcon
		{
			Icon = "chevron-down", FontSize = 12, Foreground = Ui.Brush(ink),
			VerticalAlignment = VerticalAlignment.Center
		});
		var value = new Button
		{
			Content = face,
			Padding = new Thickness(14, 5, 12, 7),
			Margin = new Thickness(0, 2, 0, 0),
			CornerRadius = new CornerRadius(16),
			Background = Ui.Brush(ground),
			BorderBrush = Ui.Brush(border),
			BorderThickness = new Thickness(1),
			Flyout = PatientAlerts.StatusMenu(person.ReproductiveStatus, ChangeStatusAsync)
		};
		ToolTipService.SetToolTip(value, "Change the pregnancy / breastfeeding status");
		Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(value,
			"Pregnancy or breastfeeding: " + label + ". Change");
		var stack = new StackPanel { Spacing = 4 };
		stack.Children.Add(value);
		stack.Children.Add(new TextBlock
		{
			Text = Display.DayOf(person.ReproductiveStatusUpdatedAt) is { } day
				? $"Updated {day}. Change it whenever her situation changes."
				: "Choose one so medication checks can use it.",
			FontSize = 12.5, Foreground = Ui.Brush("#5B6F86"),
			TextWrapping = TextWrapping.Wrap
		});
		return InfoRow("baby", "Pregnancy / breastfeeding", stack);
	}

	void Tab_Click(object sender, RoutedEventArgs e)
	{
		// A sender without a string Tag falls back to Overview.
		tab = (sender as FrameworkElement)?.Tag as string ?? "overview";
		Render();
	}

	/// <summary>Opens a section from inside the page, as the glance tiles do.</summary>
	void Show(string newTab)
	{
		tab = newTab;
		Render();
	}

	void Render(bool arrive = true)
	{
		// Nothing is drawn until the record has loaded.
		if (record == null) return;
		// The open tab is blue and outlined, the others grey.
		foreach (var button in new[] { OverviewTab, RecordsTab, AppointmentsTab, NotesTab })
		{
			var on = (string)button.Tag! == tab;
			button.Foreground = Ui.Brush(on ? "#0E4A97" : "#6C7C91");
			button.BorderBrush = Ui.Brush(on ? "#1F6DB5" : "#00FFFFFF");
		}
		SubNav.Children.Clear();
		Body.Children.Clear();
		// The marks are cleared with the body, since the renderers below add them again.
		marks.Clear();
		// The appointment group is settled before any renderer reads it.
		PickAppointmentGroup(record);
		historyColumnsShown = 0; // Which personal-history columns are open, reset on each render.
		// Each tab can point at a sub-page: a section on Overview, one visit or
		// one note.
		switch (tab)
		{
			case "records": RenderRecords(record); break;
			case "appointments": RenderAppointments(record); break;
			case "notes": RenderNotes(record); break;
			default: RenderOverview(record); break;
		}
		// The view key includes the sub-page. The "+edit" suffix makes opening the history editor
		// count as a change of view, so the body animates.
		var detail = tab switch
		{
			"records" => visitId,
			"appointments" => appointmentGroup,
			"notes" => noteId,
			_ => overviewSection + (overviewSection == "history" && historyEditor != null ? "+edit" : "")
		};
		var view = tab + "|" + detail;
		// Swap runs only when the tab changes, and Rise whenever the view changes. With arrive
		// false, for example on a refresh, neither runs.
		if (arrive && tab != shownTab) Motion.Swap(SubNav);
		if (arrive && view != shownView) Motion.Rise(Body, 4f, 240, 0, 1f);
		// This must be updated after the comparisons above, or neither animation would ever run.
		shownTab = tab;
		shownView = view;
		RememberView();
		ShowMarked();
		RecordChanged();
	}

	/// <summary>Keeps the chart's own history of the views it has been in, so back
	/// walks through them before the shell's history. Only a real change of view
	/// is recorded, never one made while stepping back, and at most 50 are kept.</summary>
	void RememberView()
	{
		// An id that is not among the visits falls back to the first one. A missing or deleted id
		// then records the same state as showing the first visit, so no false change is pushed.
		var visit = @record?.Visits.FirstOrDefault(visit => visit.LocalId == visitId)?.LocalId
			?? @record?.Visits.FirstOrDefault()?.LocalId;
		var note = @record?.Notes.FirstOrDefault(note => note.LocalId == noteId)?.LocalId
			?? @record?.Notes.FirstOrDefault()?.LocalId;
		var current = new ViewState(tab, overviewSection, appointmentGroup, visit, note);
		// The first call only sets shownState. Views left while stepping back are never pushed, or
		// back would loop between two views.
		if (shownState is not null && shownState != current && !steppingBack)
		{
			viewHistory.Add(shownState);
			// Once past 50, the oldest view is dropped.
			if (viewHistory.Count > 50) viewHistory.RemoveAt(0);
		}
		shownState = current;
		// Back stays enabled while either this chart's history or the shell's history has
		// somewhere to go.
		HistoryBackButton.IsEnabled = viewHistory.Count > 0 || (ShellPage.Current?.CanGoBack ?? false);
	}

/// <summary>
	/// The left column's card stretches with the window, so a short chart sits
	/// comfortably against the bottom edge without the page ever scrolling.
	/// ScrollViewer measures its content with unbounded height, so a height
	/// stretch inside cannot be sized from the panel at all, only pinned to the
	/// measured viewport afterwards. Measuring the viewport (rather than the
	/// scroller, which fills its parent) is what keeps this from growing the
	/// page: the card ends where the visible column ends, nothing beyond it.
	/// </summary>
	private void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		FitCard();
	}

	void FitCard()
	{
		// Before the first layout the viewport height is 0, and a minimum height worked out from
		// it would be meaningless.
		if (PageScroller.ViewportHeight <= 0) return;
		// Where the card starts, from whatever the header has become (one row or
		// two at 125 %), minus the card's own bottom margin.
		var top = RecordCard.TransformToVisual(PageStack).TransformPoint(new Point(0, 0)).Y;
		// For example, a viewport of 900 with the card starting at 120 gives 900 - 120 - 40 = 740.
		// A viewport of 500 would give 340, so the floor of 440 applies and the page scrolls.
		RecordCard.MinHeight = Math.Max(440, PageScroller.ViewportHeight - top - 40);
	}

	/// <summary>
	/// A section-nav row: title, a quiet hint underneath, and a count chip on the
	/// right while the section has anything in it.
	/// </summary>
	Button NavItem(string title, string? hint, int? count, bool active, Action choose)
	{
		var content = new Grid { ColumnSpacing = 8 };
		content.ColumnDefinitions.Add(new ColumnDefinition());
		content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var labels = new StackPanel { Spacing = 2 };
		labels.Children.Add(new TextBlock
		{
			Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Foreground = Ui.Brush(active ? "#0F2C48" : "#5B6B80")
		});
		if (!string.IsNullOrWhiteSpace(hint))
		{
			labels.Children.Add(new TextBlock
			{
				Text = hint, FontSize = 12.5, Foreground = Ui.Brush("#8A98AA"),
				TextTrimming = TextTrimming.CharacterEllipsis
			});
		}
		content.Children.Add(labels);
		// A badge shows for any non-null count, including 0. A null count leaves the row without
		// one.
		if (count is { } shown)
		{
			var badge = new Border
			{
				Background = Ui.Brush(active ? "#1F6DB5" : "#EAF1F8"),
				CornerRadius = new CornerRadius(10), MinWidth = 24,
				Padding = new Thickness(7, 1, 7, 2), VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock
				{
					Text = shown.ToString(), FontSize = 11.5, FontWeight = FontWeights.Bold,
					HorizontalAlignment = HorizontalAlignment.Center,
					Foreground = Ui.Brush(active ? "#FFFFFF" : "#56677D")
				}
			};
			Grid.SetColumn(badge, 1);
			content.Children.Add(badge);
		}
		var item = new Button
		{
			Style = (Style)Resources["SubNavItem"],
			Content = content,
			Background = Ui.Brush(active ? "#E6F0FA" : "#00FFFFFF"),
			BorderBrush = Ui.Brush(active ? "#1F6DB5" : "#00FFFFFF")
		};
		item.Click += (_, _) => choose();
		return item;
	}

	/// <summary>An action in the nav's footer, filled or plain.</summary>
	static Button NavAction(string label, bool solid, RoutedEventHandler click)
	{
		var content = new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		content.Children.Add(Ui.Icon("\uE710", 11));
		content.Children.Add(new TextBlock { Text = label });
		var button = new Button
		{
			Content = content,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Padding = new Thickness(12, 10, 12, 11), Margin = new Thickness(0, 0, 0, 8)
		};
		if (solid) button.Style = Ui.Style("PrimaryButton");
		else button.Foreground = Ui.Brush("#1F6DB5");
		// Set again after the style, so the style's padding does not replace it.
		button.Padding = new Thickness(12, 10, 12, 11);
		button.Click += click;
		return button;
	}

	void Heading(string title, string? hint = null, UIElement? action = null)
	{
		var grid = new Grid { ColumnSpacing = 12 };
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var labels = new StackPanel { Spacing = 3 };
		labels.Children.Add(new TextBlock { Text = title, Style = Ui.Style("SectionTitle"), FontSize = 20, TextWrapping = TextWrapping.Wrap });
		if (hint != null) labels.Children.Add(Ui.Text(hint, "Muted"));
		grid.Children.Add(labels);
		if (action != null)
		{
			// The action must be a FrameworkElement; any other UIElement fails this cast.
			Grid.SetColumn((FrameworkElement)action, 1);
			grid.Children.Add(action);
		}
		Body.Children.Add(grid);
	}
}
