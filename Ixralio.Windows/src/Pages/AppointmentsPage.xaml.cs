/*
 * Builds the appointments screen: a day or week list of bookings with status filter chips, plus
 * panels for today's progress, the last 30 days, missed follow-ups to call back, chronic patients
 * to recall, and overall outcomes. Navigation, the date picker, the previous, next and today
 * buttons and the week toggle all lead to ShowDayAsync, which sets the day and calls RefreshAsync.
 * RefreshAsync reads everything from the clinic store in one App.Data call and then rebuilds the
 * panels and the list. Care chips and the recall panel fill in afterwards without being awaited.
 * Missed follow-up dismissals are stored locally, while recall removals are sent to the records
 * API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

public sealed partial class AppointmentsPage : Page, IRefreshable
{
	/// <summary>
	/// Pairs a missed or unmarked review with its local patient. Rows whose patient is not in the
	/// store are dropped before this is built.
	/// </summary>
	internal sealed record MissedRow(FollowUps.MissedReview Review, Patient Patient);

	/// <summary>
	/// Pairs an entry from the records API recall list with the local patient it maps to.
	/// </summary>
	private sealed record RecallRow(RecallPatient Recall, Patient Patient);

	/// <summary>
	/// Database meta key holding the dismissed appointment local ids, joined by newlines.
	/// </summary>
	private const string DismissedKey = "followups_dismissed";

	/// <summary>
	/// Number of missed follow-up lines shown before the "Show all" link is needed.
	/// </summary>
	private const int FirstMissed = 5;

	/// <summary>
	/// This one Border is removed by GlanceHost.Children.Clear and added again on every refresh. It
	/// keeps its last recall panel until ShowRecallAsync replaces it, so the panel does not blink
	/// while the recall read is in flight.
	/// </summary>
	private readonly Border recallHost = new Border
	{
		Visibility = Visibility.Collapsed
	};

	private bool showAllMissed;

	private const string RecallReason = "Chronic care review";

	private const int FirstRecalled = 5;

	/// <summary>
	/// Static, so the recall list is shared by every instance of this page and survives navigation.
	/// Forget and Remember edit it in place after removals and undos.
	/// </summary>
	private static RecallList recall;

	/// <summary>
	/// UTC time of the last successful recall read, used for the five-minute freshness check.
	/// </summary>
	private static DateTime recallReadAt;

	private bool showAllRecalled;

	/// <summary>
	/// Points at the error line inside the most recently built recall panel. It is null until the
	/// first recall panel is built.
	/// </summary>
	private TextBlock recallProblem;

	/// <summary>
	/// Status value of the selected filter chip; an empty string means All.
	/// </summary>
	private string filter = "";

	/// <summary>
	/// The day shown, or the first day of the shown week. It stays default until the first
	/// navigation fills it.
	/// </summary>
	private DateOnly day;

	/// <summary>
	/// Set while ShowDayAsync writes DayPicker.Date, so DayPicker_DateChanged does not start a
	/// second load.
	/// </summary>
	private bool loading;

	/// <summary>
	/// The Value is matched against appointment status through Matches. "Visited" also covers
	/// "Completed", and the empty value matches everything.
	/// </summary>
	private static readonly (string Value, string Label)[] Filters = new (string, string)[]
	{
		("", "All"),
		("Scheduled", "Scheduled"),
		("Visited", "Visited"),
		("Missed", "Missed"),
		("Cancelled", "Cancelled")
	};

	public AppointmentsPage()
	{
		InitializeComponent();
		// Required caching keeps this instance alive across navigation, so day, filter and the
		// show-all flags keep their values when the user comes back.
		NavigationCacheMode = NavigationCacheMode.Required;
		Motion.Cards(List);
	}

	protected override async void OnNavigatedTo(NavigationEventArgs e)
	{
		// A date passed in by the caller resets the status filter, so the requested day is never
		// hidden behind an old filter. A search hit passes an appointment's local id: its day.
		object? parameter = e.Parameter is string localId
			? await App.Data((ClinicStore store) => store.GetAppointment(localId) is { } a ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(a.StartsAt, store.ServerTimeZone).DateTime) : (DateOnly?)null)
			: e.Parameter;
		// A local id that no longer resolves yields null here. The page then falls through and
		// reloads whatever day it already had.
		if (parameter is DateOnly day)
		{
			this.day = day;
			filter = "";
			// Turning the toggle off raises WeekToggle_Toggled, which loads the new day itself.
			// Returning here avoids loading the page twice.
			if (WeekToggle.IsOn)
			{
				WeekToggle.IsOn = false;
				return;
			}
		}
		// Only the first visit lands here; later visits keep the cached day.
		if (this.day == default(DateOnly))
		{
			DateOnly today = await App.Data((ClinicStore store) => store.Today);
			this.day = today;
		}
		await ShowDayAsync(this.day);
	}

	private async Task ShowDayAsync(DateOnly value)
	{
		day = value;
		// The flag wraps only the programmatic Date assignment. A date change event raised by that
		// assignment is ignored instead of calling ShowDayAsync again.
		loading = true;
		DayPicker.Date = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
		loading = false;
		await RefreshAsync();
	}

	public async Task RefreshAsync()
	{
		// Captured before the data call so the range and the labels agree even if the toggle flips
		// meanwhile.
		bool week = WeekToggle.IsOn;
		var loaded = await App.Data((ClinicStore store) =>
		{
			TimeZoneInfo zone = store.ServerTimeZone;
			DateOnly today = store.Today;
			string currency = store.GetSettings().CurrencyCode;
			// Appointment days are judged in the server's time zone, not the PC's. A late-evening
			// UTC start can fall on the next local day there.
			DateOnly LocalDay(Appointment a) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(a.StartsAt, zone).DateTime);
			// The end is exclusive-looking: day plus 1 for day mode, day plus 7 for week mode.
			// Parts of the detail line that are blank are left out, so there is no stray " · "
			// separator.
			List<DayAppointmentRow> rows = store.GetAppointments(day, day.AddDays(week ? 7 : 1))
				.Select(a => new DayAppointmentRow(a, Display.When(a, zone, true), Display.When(a, zone, false), Display.Day(a, zone), a.PatientName, string.Join(" · ", new[]
				{
					a.PatientNumber,
					a.Reason,
					(a.PrepaidCents > 0) ? $"fee paid at booking ({Display.Money(a.PrepaidCents, currency)})" : "",
					a.Pending ? "waiting to sync" : ""
				}.Where(part => !string.IsNullOrWhiteSpace(part))), a.Status, a.PrepaidCents > 0, a.Status == "Scheduled" && LocalDay(a) <= today)
				{
					// Only today's still-scheduled appointments get a patient server id. That id
					// drives the care chips; it is null when the patient is missing or has no
					// server id.
					ComingTodayServerId = (a.Status == "Scheduled" && LocalDay(a) == today) ? store.GetPatient(a.PatientLocalId)?.ServerId : null
				})
				.ToList();
			// A wide date span, from 2000-01-01 to twenty years ahead, stands in for every
			// appointment on record. All the counts below come from this one list.
			List<Appointment> all = store.GetAppointments(new DateOnly(2000, 1, 1), today.AddYears(20));
			List<Appointment> todays = all.Where(a => LocalDay(a) == today && a.Status != "Cancelled").ToList();
			// The last 30 days excludes today. For example, with today 15 Jun the range runs from
			// 16 May to 14 Jun.
			List<Appointment> recent = all.Where(a => LocalDay(a) >= today.AddDays(-30) && LocalDay(a) < today).ToList();
			// The next booking is compared against the current instant, not the local day. A
			// Scheduled appointment earlier today that has already started is skipped.
			Appointment next = (from a in all
				where a.Status == "Scheduled" && a.StartsAt >= DateTimeOffset.UtcNow
				orderby a.StartsAt
				select a).FirstOrDefault();
			return new
			{
				Rows = rows,
				Today = todays.Count,
				SeenToday = todays.Count(a => Came(a.Status)),
				Upcoming = all.Count(a => a.Status == "Scheduled"),
				Next = (next == null) ? null : new
				{
					next.PatientName,
					next.PatientLocalId,
					When = LocalDay(next).ToString("ddd d MMM", CultureInfo.GetCultureInfo("en-GB"))
				},
				RecentCame = recent.Count(a => Came(a.Status)),
				RecentMissed = recent.Count(a => a.Status == "Missed"),
				RecentCancelled = recent.Count(a => a.Status == "Cancelled"),
				Came = all.Count(a => Came(a.Status)),
				Missed = all.Count(a => a.Status == "Missed"),
				Cancelled = all.Count(a => a.Status == "Cancelled"),
				ToCallBack = LoadMissed(store)
			};
		});
		GlanceHost.Children.Clear();
		// Cancellations are left out of the denominator. With 6 came and 2 missed, recentDue is 8
		// and the share shows 75%.
		int recentDue = loaded.RecentCame + loaded.RecentMissed;
		int stillToCome = loaded.Today - loaded.SeenToday;
		StackPanel todayPanel = new StackPanel();
		todayPanel.Children.Add(Glance.Count(loaded.Today.ToString("N0"), "booked today", true, "#10233C"));
		if (loaded.Today > 0)
		{
			Grid meter = new Grid
			{
				Margin = new Thickness(0.0, 20.0, 0.0, 0.0)
			};
			meter.ColumnDefinitions.Add(new ColumnDefinition
			{
				MaxWidth = 380.0
			});
			meter.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			meter.Children.Add(Glance.Meter(loaded.SeenToday, loaded.Today, "info", "Share of today's appointments seen"));
			todayPanel.Children.Add(meter);
			// With 5 booked and 3 seen the text reads "3 seen, 2 still to come". It reads "None
			// seen yet" at 0 seen and "All seen" when none are left.
			todayPanel.Children.Add(new TextBlock
			{
				Text = ((loaded.SeenToday == 0) ? "None seen yet" : ((stillToCome == 0) ? "All seen" : $"{loaded.SeenToday:N0} seen, {stillToCome:N0} still to come")),
				FontSize = 14.0,
				Foreground = Ui.Brush("#475569"),
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			});
		}
		else
		{
			todayPanel.Children.Add(new TextBlock
			{
				Text = "Nothing booked for today.",
				Style = Ui.Style("Muted"),
				Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
			});
		}
		UIElement tip;
		if (loaded.Next == null)
		{
			tip = Glance.Note("calendar-clock", null, "Nothing booked ahead");
		}
		else
		{
			StackPanel note = Glance.Note("calendar-clock", loaded.Upcoming.ToString("N0"), " upcoming · next ");
			// The cast expects the note's second child to be a TextBlock. The patient link and the
			// day are appended to its inlines after the count text.
			TextBlock noteText = (TextBlock)note.Children[1];
			Hyperlink link = new Hyperlink
			{
				UnderlineStyle = UnderlineStyle.None
			};
			link.FontWeight = FontWeights.SemiBold;
			link.Inlines.Add(new Run
			{
				Text = loaded.Next.PatientName
			});
			// Copied into a local so the click handler keeps only the id, not the whole loaded
			// object.
			string nextId = loaded.Next.PatientLocalId;
			link.Click += (_, _) =>
			{
				ShellPage.Current?.Open(typeof(PatientPage), nextId);
			};
			noteText.Inlines.Add(link);
			noteText.Inlines.Add(new Run
			{
				Text = ", " + loaded.Next.When
			});
			tip = note;
		}
		StackPanel recentPanel = new StackPanel();
		recentPanel.Children.Add(Glance.SideHeading("Last 30 days"));
		if (recentDue > 0)
		{
			FrameworkElement share = Glance.Count($"{Math.Round(loaded.RecentCame * 100.0 / recentDue)}%", "of patients came", false, "#10233C");
			share.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			recentPanel.Children.Add(share);
			FrameworkElement recentBar = Glance.SegmentedBar(
			[
				new Glance.Part("Came", loaded.RecentCame, "#1BAF7A"),
				new Glance.Part("Missed", loaded.RecentMissed, "#D03B3B"),
				new Glance.Part("Cancelled", loaded.RecentCancelled, "#B6C2D0")
			]);
			recentBar.Margin = new Thickness(0.0, 20.0, 0.0, 0.0);
			recentPanel.Children.Add(recentBar);
		}
		else
		{
			recentPanel.Children.Add(new TextBlock
			{
				Text = "No appointments came due in the last 30 days.",
				Style = Ui.Style("Muted"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			});
		}
		GlanceHost.Children.Add(Glance.Overview("Appointments at a glance", todayPanel, recentPanel, true, tip));
		if (loaded.ToCallBack.Count > 0)
		{
			GlanceHost.Children.Add(MissedPanel(loaded.ToCallBack));
		}
		// Added after the missed panel and before the outcomes fold, which fixes the panel order.
		GlanceHost.Children.Add(recallHost);
		// Not awaited: the recall panel updates on its own once the API read or the cache check
		// finishes.
		ReadRecallAsync();
		if (loaded.Came + loaded.Upcoming + loaded.Missed + loaded.Cancelled > 0)
		{
			FrameworkElement outcomes = Glance.SegmentedBar(
			[
				new Glance.Part("Came", loaded.Came, "#1BAF7A"),
				new Glance.Part("Still to come", loaded.Upcoming, "#2A78D6"),
				new Glance.Part("Missed", loaded.Missed, "#D03B3B"),
				new Glance.Part("Cancelled", loaded.Cancelled, "#B6C2D0")
			]);
			// The fold gets the window height, falling back to ActualHeight when the page is not
			// yet in a XamlRoot.
			GlanceHost.Children.Add(Glance.Fold("appointments-outcomes", "How appointments turned out", "Every appointment on record", new Border
			{
				Style = Ui.Style("Card"),
				Padding = new Thickness(24.0),
				Child = outcomes
			}, XamlRoot?.Size.Height ?? ActualHeight));
		}
		ChipRow.Children.Clear();
		foreach (var (value, label) in Filters)
		{
			// Chip counts are taken over all loaded rows, not just the filtered ones. Clicking a
			// chip reloads everything from the store, not just the filter.
			ChipRow.Children.Add(Glance.FilterChip(label, loaded.Rows.Count(row => Matches(row.Status, value)), filter == value, async () =>
			{
				filter = value;
				await RefreshAsync();
			}));
		}
		List<DayAppointmentRow> shown = loaded.Rows.Where(row => Matches(row.Status, filter)).ToList();
		ShowRows(shown);
		EmptyText.Visibility = (shown.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
		// Not awaited, so the list shows at once and care chips appear when the read ends.
		ReadCareAsync(shown);
	}

	private void ShowRows(List<DayAppointmentRow> rows)
	{
		// Rows are copied with `with`, attaching whatever CareChips.Last already holds for the
		// server id. Rows without an id, or without a cached entry, get null.
		List.ItemsSource = rows.Select(row => row with
		{
			Care = row.ComingTodayServerId is int serverId ? CareChips.Last.GetValueOrDefault(serverId) : null
		}).ToList();
	}

	private async Task ReadCareAsync(List<DayAppointmentRow> rows)
	{
		List<int> serverIds = rows.Where((DayAppointmentRow row) => row.ComingTodayServerId is int).Select((DayAppointmentRow row) => row.ComingTodayServerId.Value).ToList();
		if (serverIds.Count != 0)
		{
			IReadOnlyDictionary<int, CareDue> before = CareChips.Last;
			await CareChips.ReadAsync(serverIds);
			// A re-render happens only when the CareChips.Last reference changed during the read.
			// It re-renders the rows currently bound, which may come from a newer refresh than the
			// one that started this read.
			if (before != CareChips.Last && List.ItemsSource is List<DayAppointmentRow> rows2)
			{
				ShowRows(rows2);
			}
		}
	}

	/// <summary>
	/// Runs inside a store callback. Besides building rows, it prunes the stored dismissals down to
	/// ids that still appear among the follow-ups.
	/// </summary>
	internal static List<MissedRow> LoadMissed(ClinicStore store)
	{
		LocalDatabase database = AppServices.Current.Database;
		List<FollowUps.MissedReview> all = FollowUps.Find(store);
		HashSet<string> dismissed = Dismissed(database);
		// If {A, B} is stored and only A is still a follow-up, stillListed is [A]. The counts
		// differ, so the meta is rewritten as "A"; an empty result clears the key by writing null.
		List<string> stillListed = dismissed.Where(id => all.Any(review => review.Appointment.LocalId == id)).ToList();
		if (database != null && stillListed.Count != dismissed.Count)
		{
			database.SetMeta(DismissedKey, (stillListed.Count == 0) ? null : string.Join('\n', stillListed));
		}
		return all.Where(review => !dismissed.Contains(review.Appointment.LocalId))
			.Select(review =>
			{
				Patient patient = store.GetPatient(review.Appointment.PatientLocalId);
				return (patient == null) ? null : new MissedRow(review, patient);
			})
			.OfType<MissedRow>()
			.ToList();
	}

	private static HashSet<string> Dismissed(LocalDatabase database)
	{
		// A missing database or meta value gives an empty set, so nothing is dismissed.
		return (database?.GetMeta(DismissedKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
	}

	/// <summary>
	/// Without a local database the call returns and the dismissal is not saved.
	/// </summary>
	private static async Task SetDismissedAsync(string appointmentLocalId, bool dismissed)
	{
		LocalDatabase database = AppServices.Current.Database;
		if (database == null)
		{
			return;
		}
		await App.Data((ClinicStore _) =>
		{
			// Read, change and write happen inside one App.Data callback, which does not use the
			// store. Adding an id already present or removing an absent one leaves the set as it
			// was.
			HashSet<string> ids = Dismissed(database);
			if (dismissed)
			{
				ids.Add(appointmentLocalId);
			}
			else
			{
				ids.Remove(appointmentLocalId);
			}
			database.SetMeta(DismissedKey, (ids.Count == 0) ? null : string.Join('\n', ids));
		});
	}

	private FrameworkElement MissedPanel(List<MissedRow> rows)
	{
		StackPanel lines = new StackPanel
		{
			Spacing = 8.0
		};
		// Only the first FirstMissed rows show unless the user has asked for all. The link appears
		// only when there are more than that.
		foreach (MissedRow row in showAllMissed ? rows : rows.Take(FirstMissed))
		{
			lines.Children.Add(MissedLine(row));
		}
		if (rows.Count > FirstMissed)
		{
			HyperlinkButton more = new HyperlinkButton
			{
				Content = showAllMissed ? "Show fewer" : $"Show all {rows.Count:N0}",
				FontSize = 13.5,
				FontWeight = FontWeights.SemiBold,
				Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
			};
			more.Click += async (_, _) =>
			{
				// The flag is kept on the page, and a full refresh rebuilds the panel with the new
				// length.
				showAllMissed = !showAllMissed;
				await RefreshAsync();
			};
			lines.Children.Add(more);
		}
		StackPanel body = new StackPanel
		{
			Spacing = 10.0
		};
		body.Children.Add(new TextBlock
		{
			Text = "Patients whose review in the last 90 days was missed or never marked, with no visit or booking since. Book again opens the booking form with the same reason.",
			Style = Ui.Style("Caption")
		});
		body.Children.Add(lines);
		string summary = (rows.Count == 1) ? "1 patient to call back" : $"{rows.Count:N0} patients to call back";
		return Glance.Fold("appointments-missed-follow-ups", "Missed follow-ups", summary, body, XamlRoot?.Size.Height ?? ActualHeight);
	}

	private FrameworkElement MissedLine(MissedRow row)
	{
		(FollowUps.MissedReview review, Patient patient) = row;
		// The reference day is rebuilt from the review. A review on 3 Mar that is 10 days ago
		// gives 13 Mar, and the year is only shown when it differs from that day's year.
		DateOnly today = review.Day.AddDays(review.DaysAgo);
		string when = review.Day.ToString((review.Day.Year == today.Year) ? "ddd d MMM" : "ddd d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
		Border host = new Border();
		Grid grid = new Grid
		{
			ColumnSpacing = 14.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.Children.Add(Glance.Avatar(patient.FullName, 40.0));
		StackPanel text = new StackPanel
		{
			Spacing = 5.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		text.Children.Add(new TextBlock
		{
			Text = patient.FullName,
			Style = Ui.Style("RowTitle")
		});
		StackPanel meta = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0
		};
		// Unmarked reviews get a warning badge instead of the Missed status badge.
		meta.Children.Add(review.Unmarked ? Glance.Badge("Not marked", "warn", "circle-dashed", "Still Scheduled after its day: nobody marked whether the patient came") : Glance.StatusBadge("Missed"));
		meta.Children.Add(new TextBlock
		{
			Text = $"{when} · {review.Appointment.Reason} · {Glance.TimeAgo(review.Day, today)}",
			FontSize = 13.5,
			Foreground = Ui.Brush("#5B6F86"),
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		});
		text.Children.Add(meta);
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		// Trim means a phone made only of spaces counts as no phone.
		bool hasPhone = patient.Phone.Trim() != "";
		StackPanel contact = new StackPanel
		{
			Spacing = 2.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		contact.Children.Add(new TextBlock
		{
			Text = hasPhone ? patient.Phone : "No phone number",
			FontSize = 14.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Ui.Brush(hasPhone ? "#172D49" : "#94A3B8"),
			HorizontalAlignment = HorizontalAlignment.Right
		});
		if (patient.PatientNumber != "")
		{
			contact.Children.Add(new TextBlock
			{
				Text = patient.PatientNumber,
				FontSize = 13.0,
				Foreground = Ui.Brush("#94A3B8"),
				HorizontalAlignment = HorizontalAlignment.Right
			});
		}
		Grid.SetColumn(contact, 2);
		grid.Children.Add(contact);
		StackPanel actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4.0,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
		};
		StackPanel bookLabel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 7.0
		};
		bookLabel.Children.Add(Ui.Icon("calendar-plus", 12.0, null));
		bookLabel.Children.Add(new TextBlock
		{
			Text = "Book again",
			FontSize = 13.0
		});
		Button book = new Button
		{
			Style = Ui.Style("PrimaryButton"),
			Padding = new Thickness(14.0, 7.0, 16.0, 8.0),
			CornerRadius = new CornerRadius(16.0),
			Content = bookLabel
		};
		ToolTipService.SetToolTip(book, "Book " + patient.FirstName + " again: " + review.Appointment.Reason);
		book.Click += async (_, _) =>
		{
			// Passing the old reason pre-fills the booking; the page refreshes only when the
			// dialog reports success.
			if (await AppointmentDialog.ShowAsync(XamlRoot, patient, null, null, review.Appointment.Reason))
			{
				await RefreshAsync();
			}
		};
		actions.Children.Add(book);
		Button drop = new Button
		{
			Style = Ui.Style("GhostIconButton"),
			Content = Glance.Icon("x", 15.0, null)
		};
		ToolTipService.SetToolTip(drop, "Not needed: take off this list (the appointment stays as it is)");
		AutomationProperties.SetName(drop, "Not needed: take " + patient.FullName + " off this list");
		actions.Children.Add(drop);
		Grid.SetColumn(actions, 3);
		grid.Children.Add(actions);
		Button card = new Button
		{
			Style = Ui.Style("RowCardButton"),
			Padding = new Thickness(16.0, 12.0, 12.0, 12.0),
			Content = grid
		};
		AutomationProperties.SetName(card, $"{patient.FullName}: {(review.Unmarked ? "not marked" : "missed")} on {when}, {review.Appointment.Reason}. Open the record.");
		card.Click += (_, _) =>
		{
			ShellPage.Current?.Open(typeof(PatientPage), patient.LocalId);
		};
		// The dismissal is saved before the row swaps to the undo line. Undo clears it and puts
		// the same card back. The panel summary count is not updated until the next refresh.
		drop.Click += async (_, _) =>
		{
			await SetDismissedAsync(review.Appointment.LocalId, true);
			host.Child = UndoLine(patient, async () =>
			{
				await SetDismissedAsync(review.Appointment.LocalId, false);
				host.Child = card;
			});
		};
		host.Child = card;
		return host;
	}

	/// <summary>
	/// Builds the inline "off this list" line that replaces a dismissed follow-up, with an Undo
	/// link that runs the supplied callback.
	/// </summary>
	private static Border UndoLine(Patient patient, Func<Task> undo)
	{
		Grid grid = new Grid
		{
			ColumnSpacing = 12.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.Children.Add(new TextBlock
		{
			Text = patient.FullName + " is off this list.",
			Style = Ui.Style("Muted"),
			VerticalAlignment = VerticalAlignment.Center
		});
		HyperlinkButton button = new HyperlinkButton
		{
			Content = "Undo",
			FontWeight = FontWeights.SemiBold,
			Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
		};
		AutomationProperties.SetName(button, "Undo: put " + patient.FullName + " back on the list");
		button.Click += async (_, _) =>
		{
			await undo();
		};
		Grid.SetColumn(button, 1);
		grid.Children.Add(button);
		return new Border
		{
			Style = Ui.Style("Inset"),
			Padding = new Thickness(16.0, 10.0, 12.0, 10.0),
			Child = grid
		};
	}

	/// <summary>
	/// Null hides the message. Calls made before any recall panel exists do nothing.
	/// </summary>
	private void SayRecallProblem(string text)
	{
		if (recallProblem == null)
		{
			return;
		}
		recallProblem.Text = text ?? "";
		recallProblem.Visibility = (text == null) ? Visibility.Collapsed : Visibility.Visible;
	}

	private async Task ReadRecallAsync()
	{
		if (PageKit.Online)
		{
			RecordsApi api = AppServices.Current.Records;
			// The API is read only when online, linked and the cache is missing or more than five
			// minutes old. Otherwise the cached list is shown again.
			if (api != null && (recall == null || DateTime.UtcNow - recallReadAt > TimeSpan.FromMinutes(5)))
			{
				try
				{
					// The read is skipped when the store reports that the server does not take
					// "care". In that case the cache and its timestamp stay as they were.
					if (await App.Data((ClinicStore store) => store.ServerTakes("care")))
					{
						recall = await api.GetRecallAsync(CancellationToken.None);
						recallReadAt = DateTime.UtcNow;
					}
				}
				catch (Exception ex) when (ex is RecordsProblem || ex is NotLinkedException)
				{
				}
			}
		}
		// Runs even when the read was skipped or failed, so the panel reflects the current cache.
		await ShowRecallAsync();
	}

	private async Task ShowRecallAsync()
	{
		// The static field is copied into a local so later calls to Forget or Remember cannot
		// change the list used here.
		RecallList read = recall;
		List<RecallRow> rows;
		if (read == null || read.Patients.Count == 0)
		{
			rows = new List<RecallRow>();
		}
		else
		{
			// API patient ids are mapped to local ids. Patients not in the local store are
			// dropped.
			rows = await App.Data((ClinicStore store) => read.Patients.Select(item =>
			{
				string localId = store.PatientLocalIdFor(item.PatientId);
				Patient patient = (localId == null) ? null : store.GetPatient(localId);
				return (patient == null) ? null : new RecallRow(item, patient);
			}).OfType<RecallRow>().ToList());
		}
		// The ternary keeps read.RecallMonths from being read when read is null.
		recallHost.Child = (rows.Count == 0) ? null : RecallPanel(rows, read.RecallMonths);
		recallHost.Visibility = (rows.Count == 0) ? Visibility.Collapsed : Visibility.Visible;
	}

	private FrameworkElement RecallPanel(List<RecallRow> rows, int recallMonths)
	{
		StackPanel lines = new StackPanel
		{
			Spacing = 8.0
		};
		foreach (RecallRow row in showAllRecalled ? rows : rows.Take(FirstRecalled))
		{
			lines.Children.Add(RecallLine(row));
		}
		// Toggling here only redraws the recall panel from the cache, not the whole page.
		if (rows.Count > FirstRecalled)
		{
			HyperlinkButton more = new HyperlinkButton
			{
				Content = showAllRecalled ? "Show fewer" : $"Show all {rows.Count:N0}",
				FontSize = 13.5,
				FontWeight = FontWeights.SemiBold,
				Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
			};
			more.Click += async (_, _) =>
			{
				showAllRecalled = !showAllRecalled;
				await ShowRecallAsync();
			};
			lines.Children.Add(more);
		}
		StackPanel body = new StackPanel
		{
			Spacing = 10.0
		};
		body.Children.Add(new TextBlock
		{
			Text = $"Patients with diabetes, high blood pressure, kidney disease or high cholesterol not seen for {recallMonths} months, with nothing booked. Book opens the booking form for a chronic care review; Not needed takes them off this list until their next visit.",
			Style = Ui.Style("Caption")
		});
		// A new error line is made for each build, and recallProblem now points at this panel's
		// copy.
		recallProblem = new TextBlock
		{
			FontSize = 13.5,
			FontWeight = FontWeights.Medium,
			Foreground = Ui.Brush("#B91C1C"),
			TextWrapping = TextWrapping.Wrap,
			Visibility = Visibility.Collapsed
		};
		body.Children.Add(recallProblem);
		body.Children.Add(lines);
		string summary = (rows.Count == 1) ? "1 patient not seen for a while" : $"{rows.Count:N0} patients not seen for a while";
		return Glance.Fold("appointments-chronic-recall", "Chronic patients to recall", summary, body, XamlRoot?.Size.Height ?? ActualHeight);
	}

	private FrameworkElement RecallLine(RecallRow row)
	{
		(RecallPatient item, Patient patient) = row;
		Border host = new Border();
		Grid grid = new Grid
		{
			ColumnSpacing = 14.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.Children.Add(Glance.Avatar(patient.FullName, 40.0));
		StackPanel text = new StackPanel
		{
			Spacing = 5.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		text.Children.Add(new TextBlock
		{
			Text = patient.FullName,
			Style = Ui.Style("RowTitle")
		});
		WrapPanel tags = new WrapPanel
		{
			HorizontalSpacing = 6.0,
			VerticalSpacing = 4.0
		};
		foreach (string condition in item.Conditions)
		{
			tags.Children.Add(Glance.Badge(RecallPatient.Short(condition), "info", null, null));
		}
		tags.Children.Add(new TextBlock
		{
			Text = "Last seen " + item.LastSeen + " · " + item.Ago,
			Margin = new Thickness(2.0, 0.0, 0.0, 0.0),
			FontSize = 13.5,
			Foreground = Ui.Brush("#5B6F86"),
			VerticalAlignment = VerticalAlignment.Center
		});
		text.Children.Add(tags);
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		bool hasPhone = patient.Phone.Trim() != "";
		StackPanel contact = new StackPanel
		{
			Spacing = 2.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		contact.Children.Add(new TextBlock
		{
			Text = hasPhone ? patient.Phone : "No phone number",
			FontSize = 14.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Ui.Brush(hasPhone ? "#172D49" : "#94A3B8"),
			HorizontalAlignment = HorizontalAlignment.Right
		});
		if (patient.PatientNumber != "")
		{
			contact.Children.Add(new TextBlock
			{
				Text = patient.PatientNumber,
				FontSize = 13.0,
				Foreground = Ui.Brush("#94A3B8"),
				HorizontalAlignment = HorizontalAlignment.Right
			});
		}
		Grid.SetColumn(contact, 2);
		grid.Children.Add(contact);
		StackPanel actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4.0,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
		};
		StackPanel bookLabel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 7.0
		};
		bookLabel.Children.Add(Glance.Icon("calendar-plus", 12.0, null));
		bookLabel.Children.Add(new TextBlock
		{
			Text = "Book",
			FontSize = 13.0
		});
		Button book = new Button
		{
			Style = Ui.Style("PrimaryButton"),
			Padding = new Thickness(14.0, 7.0, 16.0, 8.0),
			CornerRadius = new CornerRadius(16.0),
			Content = bookLabel
		};
		// The booking uses the fixed RecallReason.
		ToolTipService.SetToolTip(book, "Book " + patient.FirstName + " for a chronic care review");
		book.Click += async (_, _) =>
		{
			if (await AppointmentDialog.ShowAsync(XamlRoot, patient, null, null, RecallReason))
			{
				// After a booking the patient is removed from the cache. The refresh that follows
				// may reuse a cache under five minutes old, which would otherwise still list them.
				Forget(item.PatientId);
				await RefreshAsync();
			}
		};
		actions.Children.Add(book);
		Button drop = new Button
		{
			Style = Ui.Style("GhostIconButton"),
			Content = Glance.Icon("x", 15.0, null)
		};
		ToolTipService.SetToolTip(drop, "Not needed: take off this list until their next visit");
		AutomationProperties.SetName(drop, "Not needed: take " + patient.FullName + " off this list");
		actions.Children.Add(drop);
		Grid.SetColumn(actions, 3);
		grid.Children.Add(actions);
		Button card = new Button
		{
			Style = Ui.Style("RowCardButton"),
			Padding = new Thickness(16.0, 12.0, 12.0, 12.0),
			Content = grid
		};
		AutomationProperties.SetName(card, patient.FullName + ": last seen " + item.LastSeen + ". Open the record.");
		card.Click += (_, _) =>
		{
			ShellPage.Current?.Open(typeof(PatientPage), new PatientPage.Place(patient.LocalId, "overview", "chronic-care", null));
		};
		drop.Click += async (_, _) =>
		{
			// The button is disabled during the API call so a second click cannot send a second
			// request.
			drop.IsEnabled = false;
			string problem = await ChangeRecallAsync(item.PatientId, false);
			drop.IsEnabled = true;
			// A null problem hides any earlier message. On failure the card stays and the message
			// names the patient.
			SayRecallProblem((problem == null) ? null : patient.FullName + " is still on the list. " + problem);
			if (problem != null)
			{
				return;
			}
			Forget(item.PatientId);
			// Undo calls the API with undo set, and only on success restores the cache entry and
			// the card.
			host.Child = RecallUndoLine(patient, async () =>
			{
				string undoProblem = await ChangeRecallAsync(item.PatientId, true);
				SayRecallProblem((undoProblem == null) ? null : patient.FullName + " could not be put back on the list. " + undoProblem);
				if (undoProblem != null)
				{
					return;
				}
				Remember(item);
				host.Child = card;
			});
		};
		host.Child = card;
		return host;
	}

	/// <summary>
	/// Returns null on success or a message to show. API and link errors become their message; any
	/// other exception is thrown to the caller.
	/// </summary>
	private static async Task<string> ChangeRecallAsync(int patientId, bool undo)
	{
		if (!PageKit.Online || AppServices.Current.Records is not RecordsApi api)
		{
			return "This PC is offline. The list is kept by records.example, so it can be changed once this PC is online.";
		}
		try
		{
			await api.TakeOffRecallAsync(patientId, undo, CancellationToken.None);
			return null;
		}
		catch (Exception ex) when (ex is RecordsProblem || ex is NotLinkedException)
		{
			return ex.Message;
		}
	}

	/// <summary>
	/// Rebuilds the cached list without the patient instead of changing the list the cache holds.
	/// Nothing happens when no list has been read.
	/// </summary>
	private static void Forget(int patientId)
	{
		RecallList read = recall;
		if (read != null)
		{
			recall = read with
			{
				Patients = read.Patients.Where(item => item.PatientId != patientId).ToList()
			};
		}
	}

	/// <summary>
	/// Skips duplicates and a missing cache. The re-added entry is placed by LastVisitDay
	/// descending, compared as ordinal strings, then by Name ignoring case.
	/// </summary>
	private static void Remember(RecallPatient patient)
	{
		RecallList read = recall;
		if (read == null || read.Patients.Any(item => item.PatientId == patient.PatientId))
		{
			return;
		}
		recall = read with
		{
			Patients = read.Patients.Append(patient)
				.OrderByDescending(item => item.LastVisitDay, StringComparer.Ordinal)
				.ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
				.ToList()
		};
	}

	/// <summary>
	/// Same shape as UndoLine, except the Undo link is disabled while the callback runs.
	/// </summary>
	private static Border RecallUndoLine(Patient patient, Func<Task> undo)
	{
		Grid grid = new Grid
		{
			ColumnSpacing = 12.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.Children.Add(new TextBlock
		{
			Text = patient.FullName + " is off this list until their next visit.",
			Style = Ui.Style("Muted"),
			VerticalAlignment = VerticalAlignment.Center
		});
		HyperlinkButton button = new HyperlinkButton
		{
			Content = "Undo",
			FontWeight = FontWeights.SemiBold,
			Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
		};
		AutomationProperties.SetName(button, "Undo: put " + patient.FullName + " back on the list");
		button.Click += async (_, _) =>
		{
			button.IsEnabled = false;
			await undo();
			button.IsEnabled = true;
		};
		Grid.SetColumn(button, 1);
		grid.Children.Add(button);
		return new Border
		{
			Style = Ui.Style("Inset"),
			Padding = new Thickness(16.0, 10.0, 12.0, 10.0),
			Child = grid
		};
	}

	private static bool Came(string status)
	{
		// "Completed" counts as came, the same as "Visited".
		return status == "Visited" || status == "Completed";
	}

	/// <summary>
	/// An empty wanted value matches any status. With wanted "Visited", a "Completed" row matches
	/// too; other values must match the status exactly.
	/// </summary>
	internal static bool Matches(string status, string wanted)
	{
		if (wanted == "")
		{
			return true;
		}
		if (wanted == "Visited")
		{
			return Came(status);
		}
		return status == wanted;
	}

	private async void DayPicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
	{
		// A cleared picker gives no NewDate and is ignored.
		if (!loading && args.NewDate.HasValue)
		{
			await ShowDayAsync(DateOnly.FromDateTime(args.NewDate.Value.Date));
		}
	}

	private async void Previous_Click(object sender, RoutedEventArgs e)
	{
		// Steps a whole week in week mode, or one day otherwise.
		await ShowDayAsync(day.AddDays(WeekToggle.IsOn ? (-7) : (-1)));
	}

	private async void Next_Click(object sender, RoutedEventArgs e)
	{
		await ShowDayAsync(day.AddDays(WeekToggle.IsOn ? 7 : 1));
	}

	private async void Today_Click(object sender, RoutedEventArgs e)
	{
		DateOnly day = await App.Data((ClinicStore store) => store.Today);
		await ShowDayAsync(day);
	}

	private async void WeekToggle_Toggled(object sender, RoutedEventArgs e)
	{
		await ShowDayAsync(day);
	}

	private async void Book_Click(object sender, RoutedEventArgs e)
	{
		// Pre-fills the shown day; the page refreshes only when a booking was made.
		if (await AppointmentDialog.ShowAsync(XamlRoot, null, null, day, null))
		{
			await RefreshAsync();
		}
	}

	private void StartVisit_Click(object sender, RoutedEventArgs e)
	{
		// The visit opens only when the sender's Tag holds a string server id.
		if ((sender as FrameworkElement)?.Tag is string serverId)
		{
			ShellPage.Current?.Open(typeof(VisitPage), serverId);
		}
	}

	private async void Appointment_Click(object sender, ItemClickEventArgs e)
	{
		if (e.ClickedItem is not DayAppointmentRow row)
		{
			return;
		}
		ContentDialogResult result = await new AppDialog
		{
			XamlRoot = XamlRoot,
			Title = row.Patient ?? "",
			Glyph = "\uE787",
			Content = $"{row.When}\n{row.Reason}\nStatus: {row.Status}",
			PrimaryButtonText = "Open patient",
			SecondaryButtonText = "Edit appointment",
			CloseButtonText = "Close"
		}.ShowAsync();
		// Open patient navigates away. Edit appointment opens the booking dialog on this
		// appointment and refreshes only if that dialog reports a change.
		if (result == ContentDialogResult.Primary)
		{
			ShellPage.Current?.Open(typeof(PatientPage), row.Appointment.PatientLocalId);
		}
		else if (result == ContentDialogResult.Secondary && await AppointmentDialog.ShowAsync(XamlRoot, null, row.Appointment, null, null))
		{
			await RefreshAsync();
		}
	}
}
