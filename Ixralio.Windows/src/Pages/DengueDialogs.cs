/*
 * Shows the two dengue dialogs: the patient's fever plan and the notification to the MOH. Each
 * reads the settings and prescription setup from the local store and fetches its content from the
 * records site. It then shows an HTML preview built by DenguePrinter in a WebView. Picking another
 * language for the plan fetches the sheet again and redraws the preview. Editing the notice fields
 * redraws after a pause. Printing the notice first records it on the site, at most once per
 * dialog, then reloads the latest form and opens the system print dialog when that load finishes.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using static Ixralio.Windows.Services.DenguePrinter;
using static Ixralio.Windows.Services.PrescriptionPrinter;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The desktop's dialogs about dengue: the fever plan handed to the patient (in English, Sinhala or Tamil), and the
/// notification to the MOH. Printing the notification records it on the records site as having been printed.
/// </summary>
public static class DengueDialogs
{
    /// <summary>
    /// The same width sets both the page zoom and the WebView's width, so the printed page fits the
    /// preview control.
    /// </summary>
    private const double PreviewWidth = 560;
    /// <summary>
    /// Thrown by both dialogs before anything is shown when the records site returns nothing for
    /// the patient.
    /// </summary>
    static RecordsProblem NoWatch() => new("This patient is not being watched for dengue now.", false, false, null);

    /// <summary>
    /// The combo box lists these names in this order, and a selected index maps back to a code by
    /// position. The first word of each name, such as "Sinhala", goes into the partly-English note.
    /// </summary>
    static readonly (string Code, string Name)[] Languages =
        [
            ("en", "English"),
            ("si", "Sinhala (සිංහල)"),
            ("ta", "Tamil (தமிழ்)"),
        ];

    /// <summary>The fever plan handed to the patient, in a language picked from three; the lists come from the
    /// records site.</summary>
    public static async Task PrintPlanAsync(XamlRoot root, Patient patient, RecordsApi api, int patientId)
    {
        var (settings, setup) = await App.Data(static store => (store.GetSettings(), store.GetPrescriptionSetup()));
        // This is reassigned when the language changes. Html reads it at call time, so later
        // redraws use the new sheet.
        var read = await api.GetDengueSheetAsync(patientId) ?? throw NoWatch();
        var zoom = FitZoom(setup.Paper, PreviewWidth);

        string Html() => BuildPlan(settings, setup, read.Watch, read.Sheet, patient.FullName, zoom);

        var view = Preview(Html, false);
        view.Width = PreviewWidth;
        view.Height = 540;

        // A sheet language missing from the list gives -1 from FindIndex, and Math.Max turns that
        // into 0, so English is shown.
        var language = new ComboBox { Header = "Language", ItemsSource = Languages.Select(option => option.Name).ToList(), MinWidth = 220, SelectedIndex = Math.Max(0, Array.FindIndex(Languages, option => option.Code == read.Sheet.Language)) };
        var warning = new InfoBar { Severity = InfoBarSeverity.Warning, IsClosable = false };
        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        // Two summaries above what prints: lists an admin has not read through yet, and lists that have no wording
        // in the chosen language yet (those stay in English).
        void SayReadingState()
        {
            // When the code is not listed, FirstOrDefault gives a default tuple whose Name is
            // null, hence the fallback.
            var name = Languages.FirstOrDefault(option => option.Code == read.Sheet.Language).Name ?? "that language";
            // OfType drops the nulls, so the note is "" when neither case applies and the bar
            // stays closed. For example, a reviewed sheet in Tamil that is partly English gives
            // only the second sentence, naming "Tamil".
            var note = string.Join(" ", new[]
            {
                read.Sheet.Reviewed ? null : "The warning signs and advice are the starting list built into Ixralio: an admin has not read them through under Admin, Dengue guide yet.",
                read.Sheet.Language != "en" && read.Sheet.PartlyEnglish ? "Some of the lists are in English: the guide has no " + name.Split(' ')[0] + " wording for them yet." : null,
            }.OfType<string>());
            (warning.Message, warning.IsOpen) = (note, note is not "");
        }

        // Runs once before the dialog opens and again after every language attempt, whether it
        // succeeded or failed.
        SayReadingState();
        language.SelectionChanged += async (_, _) =>
        {
            // Math.Max keeps a cleared selection (-1) from indexing out of range.
            var code = Languages[Math.Max(0, language.SelectedIndex)].Code;
            if (code == read.Sheet.Language) return;
            // Disabled during the fetch so a second pick cannot start an overlapping request.
            language.IsEnabled = false;
            try
            {
                // A null reply keeps the previous sheet and preview, but the error bar is still
                // cleared below.
                if (await api.GetDengueSheetAsync(patientId, code) is { } fresh)
                {
                    read = fresh;
                    // Redraws only once the WebView has its core to navigate.
                    if (view.CoreWebView2 != null) view.NavigateToString(Html());
                }
                problem.IsOpen = false;
            }
            catch (Exception ex) when (ex is RecordsProblem or NotLinkedException)
            {
                problem.Title = "The plan couldn't be read in that language";
                problem.Message = ex.Message;
                problem.IsOpen = true;
            }
            finally
            {
                language.IsEnabled = true;
                // Runs on success and on failure, so the warning matches whichever sheet is now
                // held in read.
                SayReadingState();
            }
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(language);
        panel.Children.Add(warning);
        panel.Children.Add(problem);
        panel.Children.Add(new Border { CornerRadius = new(6), Child = view });

        var dialog = new AppDialog
        {
            XamlRoot = root,
            Title = "Fever plan for the patient",
            Note = patient.FullName,
            Glyph = "\uE749",
            MaxDialogWidth = 680,
            Content = panel,
            PrimaryButtonText = "Print",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open. The system print dialog prints what the WebView
            // currently shows, and does nothing if its core is not ready.
            args.Cancel = true; // printing, here too, leaves it open
            view.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        };
        await dialog.ShowAsync();
    }

    /// <summary>The notification to the MOH, filled in from the record; changing a field redraws the form preview
    /// after a pause.</summary>
    /// <returns>true if the notice was printed and recorded as such (the caller refreshes his numbers then).</returns>
    public static async Task<bool> PrintNoticeAsync(XamlRoot root, Patient patient, RecordsApi api, int patientId)
    {
        var (settings, setup) = await App.Data(static store => (store.GetSettings(), store.GetPrescriptionSetup()));
        var notice = await api.GetDengueNoticeAsync(patientId) ?? throw NoWatch();

        // The form holds the values taken from the record, and Assembled lays the typed fields
        // over it.
        var form = FormFor(notice);
        var zoom = FitZoom(setup.Paper, PreviewWidth);
        var disease = new TextBox { Header = "Disease, as notified", Text = form.Disease, MaxLength = 120 };
        var moh = new TextBox { Header = "MOH area (or leave it to write in)", MaxLength = 120 };
        var guardian = new TextBox { Header = "Parent or guardian (a child: or leave it to write in)", MaxLength = 120 };
        var lab = new TextBox
        {
            Header = "Laboratory findings (from the counts on the record: add NS1 or antibody results here)",
            Text = form.Lab, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 84, MaxLength = 600
        };
        // Guardian stays null when the record's form had none, and that box is then never shown.
        // Otherwise the typed text is used, even when empty.
        NoticeForm Assembled() => form with
        {
            Disease = disease.Text,
            MohArea = moh.Text,
            Lab = lab.Text,
            Guardian = form.Guardian == null ? null : guardian.Text,
        };
        string Html() => BuildNotice(settings, setup, Assembled(), zoom);
        var view = Preview(Html, false);
        view.Width = PreviewWidth; view.Height = 400;

        // Two to a row where that reads better (the disease and the MOH area); the guardian and the lab findings on
        // lines of their own.
        var fields = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        // Adds Auto-height rows until the requested row exists, then places the field, spanning
        // both columns when wide.
        void Field(FrameworkElement field, int row, int column, bool wide = false)
        {
            while (fields.RowDefinitions.Count <= row) fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(field, row); Grid.SetColumn(field, column);
            if (wide) Grid.SetColumnSpan(field, 2);
            fields.Children.Add(field);
        }
        Field(disease, 0, 0);
        Field(moh, 0, 1);
        // With a guardian the lab findings go to row 2, and without one to row 1.
        var row = 1;
        if (form.Guardian != null) Field(guardian, row++, 0, wide: true);
        Field(lab, row++, 0, wide: true);

        // The preview redraws a beat after the fields stop changing, not on every key.
        var redraw = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // Every change restarts this one-shot timer, so it ticks only 350 ms after the last
        // keystroke in any box.
        redraw.Interval = TimeSpan.FromMilliseconds(350); redraw.IsRepeating = false;
        redraw.Tick += (_, _) => { if (view.CoreWebView2 != null) view.NavigateToString(BuildNotice(settings, setup, Assembled(), zoom)); };
        foreach (var box in new[] { disease, moh, guardian, lab })
            box.TextChanged += (_, _) => redraw.Start();

        var status = new TextBlock { Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap };
        var printed = false;
        // Uses the day fetched when the dialog opened. The site is not read again while the dialog
        // is open.
        string Today() => notice.NotifiedDay == null ? "Not printed yet." : "Printed before on " + Dengue.ShortDay(notice.NotifiedDay) + ".";
        // Once this dialog has recorded a print, that message replaces the earlier day.
        void Status() => status.Text = printed ? "Recorded as printed today." : Today();
        Status();
        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(fields);
        if (string.IsNullOrWhiteSpace(form.Address))
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsClosable = false,
                IsOpen = true,
                Message = "No home address on the record: the form leaves lines to write it on. Add it under the patient's details to have it printed.",
            });
        panel.Children.Add(status);
        panel.Children.Add(problem);
        panel.Children.Add(new Border { CornerRadius = new(6), Child = view });

        var dialog = new AppDialog
        {
            XamlRoot = root,
            Title = "Notification to the MOH",
            Note = patient.FullName,
            Glyph = "\uE749",
            MaxDialogWidth = 680,
            Content = new ScrollViewer { Content = panel, MaxHeight = 640, Padding = new(0, 0, 14, 0) },
            PrimaryButtonText = "Print the notification",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            args.Cancel = true;
            // Without the WebView's core nothing is recorded or printed.
            if (view.CoreWebView2 is not { } page) return;
            redraw.Stop(); // the form in view is the one that goes to the printer: nothing waiting on top of it
            // The deferral holds the button's handling open while the records call is awaited.
            var deferral = args.GetDeferral();
            try
            {
                // The printed flag keeps a second Print in the same dialog from recording again,
                // though it still prints.
                if (!printed)
                {
                    await api.MarkDengueNotifiedAsync(patientId);
                    printed = true;
                    Status();
                }
                problem.IsOpen = false;
            }
            catch (Exception ex) when (ex is RecordsProblem or NotLinkedException)
            {
                // Printing still goes ahead after this. Because printed stays false, the next
                // Print tries to record again.
                problem.Title = "The printing couldn't be recorded on ixralio.com";
                problem.Message = ex.Message;
                problem.IsOpen = true;
            }
            finally { deferral.Complete(); }
            // The form prints once its latest version has loaded.
            page.NavigateToString(BuildNotice(settings, setup, Assembled(), zoom));
            // Subscribing after the navigation call is fine because completion is raised later.
            // The handler removes itself, so each click prints once.
            page.NavigationCompleted += PrintWhenLoaded;
        };
        // Stopping after close keeps a pending tick from navigating the closed view.
        await dialog.ShowAsync(); redraw.Stop();
        // This is true only if the site accepted the record during this dialog, not merely if
        // something was printed.
        return printed;
    }

    /// <summary>
    /// Being a static method, it is the same delegate each time, which lets it unsubscribe itself
    /// before opening the print dialog.
    /// </summary>
    static void PrintWhenLoaded(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs done)
    {
        sender.NavigationCompleted -= PrintWhenLoaded;
        sender.ShowPrintUI(CoreWebView2PrintDialogKind.System);
    }
}
