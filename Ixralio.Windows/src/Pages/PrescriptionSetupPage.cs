/*
 * Lets the user set up the prescription letterhead, paper size and margins, and shows the printed
 * page live in a WebView2 preview where the header can be edited in place. RefreshAsync loads the
 * saved setup, settings and date in one store call and builds the page. After that, the fields
 * header, fileName, dirty, busy, editing and message hold the page state, and the Draw methods
 * rebuild the letterhead card, save card and toolbar from them. Changes to paper, margins or zoom
 * are applied to the loaded preview by script when it is ready, or by reloading it when it is not.
 * Saving first copies the edited header back out of the preview, then stores it with the paper and
 * margins from the controls.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Ixralio.Windows.Pages;

public sealed partial class PrescriptionSetupPage : Page
{
    /// <summary>
    /// Upper limit on the header HTML length, checked in SaveAsync after the edited header is
    /// pulled from the preview; a longer header is refused with a message and not saved.
    /// </summary>
    private const int MaxHeaderChars = 1_500_000;

    /// <summary>
    /// Assigned by RefreshAsync; Doctor and Html read it, so they expect a refresh to have run
    /// first.
    /// </summary>
    private ClinicSettings settings = null!;
    private DateOnly today;
    /// <summary>
    /// The setup as last loaded or saved; SaveAsync compares the current header and file name
    /// against it to decide whether the header is sent.
    /// </summary>
    private PrescriptionSetup setup = PrescriptionSetup.Default;
    /// <summary>
    /// Current header HTML, kept trimmed; an empty string means no header and switches the
    /// letterhead card and toolbar to their empty states.
    /// </summary>
    private string header = "";
    /// <summary>
    /// Name of the imported document; null when the header came from the clinic-name starter or was
    /// removed.
    /// </summary>
    private string? fileName;
    /// <summary>
    /// True while there are unsaved changes; it enables the Save button and shows the warning line
    /// in the save card.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// True during an import or a save; buttons are disabled and their labels change while it is
    /// set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True for Edit mode and false for Print preview; it is passed into the built page and decides
    /// whether the header is contentEditable.
    /// </summary>
    private bool editing = true;
    /// <summary>
    /// Feedback shown at the bottom of the save card; Ok chooses green or red styling.
    /// </summary>
    private (bool Ok, string Text)? message;
    /// <summary>
    /// Null means fit to the preview's width; otherwise a fixed factor taken from Zooms.
    /// </summary>
    private double? zoom;
    /// <summary>
    /// True only between a completed navigation and the start of the next one; Run, PullHeaderAsync
    /// and LayoutAsync check it so scripts never go to a page that is still loading.
    /// </summary>
    private bool pageReady;

    /// <summary>
    /// Point sizes offered in the text size box; the selected index picks the Size written into the
    /// header as an exact pt value.
    /// </summary>
    private static readonly (string Label, double Size)[] Sizes =
    [
        ("Small", 9), ("Normal", 11), ("Large", 14), ("Extra large", 18), ("Title", 24)
    ];

    /// <summary>
    /// Colour values passed unchanged as the argument of the foreColor command.
    /// </summary>
    private static readonly (string Label, string Value)[] Colours =
    [
        ("Black", "#111827"), ("Navy", "#1e3a8a"), ("Teal", "#0f766e"), ("Green", "#166534"),
        ("Red", "#b91c1c"), ("Grey", "#6b7280"),
    ];

    /// <summary>
    /// The null entry stands for Fit width; because null equals null, a null zoom finds index 0
    /// when the box is drawn.
    /// </summary>
    private static readonly (string Label, double? Value)[] Zooms =
    [
        ("Fit width", null), ("60%", 0.6), ("80%", 0.8), ("100%", 1.0), ("125%", 1.25),
    ];

    /// <summary>
    /// Created in PageSetupCard; Chosen uses index 0 while it is still null.
    /// </summary>
    private ComboBox? paper;
    /// <summary>
    /// Four margin boxes in the order top, right, bottom, left; MarginMm reads them by the same
    /// indexes.
    /// </summary>
    private readonly NumberBox?[] margins = new NumberBox?[4];
    private WebView2? preview;
    /// <summary>
    /// These three borders stay in the layout for the page's lifetime; the Draw methods replace
    /// only their Child, so each card can be redrawn on its own.
    /// </summary>
    private readonly Border letterheadCard = new();
    private readonly Border saveCard = new();
    private readonly Border toolbar = new();

    public PrescriptionSetupPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each navigation to the page rebuilds everything from the store, discarding any unsaved
    /// edits.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// The store call returns settings, setup and today as one tuple. The edit state is reset to
    /// match the saved setup, and then every part of the page is rebuilt inside Root.
    /// </summary>
    private async Task RefreshAsync()
    {
        (settings, setup, today) = await App.Data(store => (store.GetSettings(), store.GetPrescriptionSetup(), store.Today));
        // Trimmed here so the comparison in SaveAsync against the trimmed saved value does not
        // count whitespace as a change.
        header = setup.HeaderHtml.Trim();
        fileName = setup.SourceFileName;
        dirty = false;
        message = null;

        // Clearing first keeps repeated navigations from stacking a second copy of the page.
        Root.Children.Clear();
        Root.Children.Add(PageKit.Header(
            "Prescription",
            "Set up the header printed at the top of your prescriptions and see exactly how the page will look when it is printed. Printing needs a printer connected to this computer."));

        var grid = new Grid { ColumnSpacing = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { Spacing = 22 };
        left.Children.Add(letterheadCard);
        left.Children.Add(PageSetupCard());
        left.Children.Add(saveCard);
        grid.Children.Add(left);

        // Both cards are drawn before the preview exists; neither reads it while drawing.
        DrawLetterheadCard();
        DrawSaveCard();

        // Stays false until the first page load completes, so toolbar actions before then do
        // nothing.
        pageReady = false;
        // Html is passed as a method rather than its result.
        preview = PrescriptionPrinter.Preview(Html, true);
        preview.Height = 780;
        // The web handlers can only be attached once CoreWebView2 exists, so they are wired up
        // inside this event.
        preview.CoreWebView2Initialized += (_, _) =>
        {
            var core = preview?.CoreWebView2;
            if (core is null)
            {
                return;
            }

            // Any navigation marks the page not ready. Only data: addresses and about:blank may
            // load; anything else, such as following a link inside the header, is cancelled so the
            // preview keeps showing the prescription.
            core.NavigationStarting += (_, args) =>
            {
                pageReady = false;
                if (!args.Uri.StartsWith("data:", StringComparison.Ordinal) && args.Uri != "about:blank")
                {
                    args.Cancel = true;
                }
            };
            // After each load, a listener is attached to the header so typing posts 'changed' back
            // to the app; the data-watched flag stops a second listener if this script runs again
            // on the same page.
            core.NavigationCompleted += async (_, _) =>
            {
                pageReady = true;
                await Run("(() => { const h = document.querySelector('.rx-header'); if (h && !h.dataset.watched) { h.dataset.watched = '1'; h.addEventListener('input', () => window.chrome.webview.postMessage('changed')); } })()");
            };
            // Typing in the header only sets dirty here; the edited HTML is read later by
            // PullHeaderAsync.
            core.WebMessageReceived += (_, args) =>
            {
                if (args.TryGetWebMessageAsString() == "changed")
                {
                    MarkDirty();
                }
            };
        };
        // Only in fit-width mode, and only when the width moves by more than one pixel, is the
        // page laid out again; height changes and sub-pixel jitter are ignored.
        preview.SizeChanged += (_, args) =>
        {
            if (zoom is null && Math.Abs(args.NewSize.Width - args.PreviousSize.Width) > 1)
            {
                _ = LayoutAsync();
            }
        };

        var preview_card = new StackPanel { Spacing = 14 };
        preview_card.Children.Add(toolbar);
        preview_card.Children.Add(new Border
        {
            Background = Ui.Brush("#DFE6EF"),
            CornerRadius = new CornerRadius(6),
            Child = preview,
        });
        DrawToolbar();

        var right = new Border { Style = Ui.Style("Card"), Child = preview_card };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        Root.Children.Add(grid);
    }

    /// <summary>
    /// Shows one of two states: with a header, its source plus Replace and Remove; without one, an
    /// Import button and a clinic-name starter.
    /// </summary>
    private void DrawLetterheadCard()
    {
        var children = new List<UIElement>();
        if (header != "")
        {
            var loaded = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            loaded.Children.Add(Ixralio.Windows.Services.Glance.Icon("circle-check", 14, "#047857"));
            loaded.Children.Add(new TextBlock
            {
                Text = fileName is not null ? "From " + fileName : "Using your clinic name",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#047857"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            children.Add(new Border
            {
                Background = Ui.Back("green"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Child = loaded,
            });
            children.Add(new TextBlock
            {
                Text = "Click anywhere on the header to edit its text, or replace it below.",
                Style = Ui.Style("Caption"),
                TextWrapping = TextWrapping.Wrap,
            });
            var replace = new Grid { ColumnSpacing = 8 };
            replace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            replace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var again = PageKit.Button("Replace", "file-up", async (_, _) => await ImportAsync());
            again.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Disabled while busy so a second import cannot start during the first.
            again.IsEnabled = !busy;
            replace.Children.Add(again);

            var remove = Ui.IconAction("trash-2", "Remove the header", "danger");
            // Removing goes through Load with an empty header, which marks the page dirty so the
            // removal is stored only on Save.
            remove.Click += (_, _) => Load("", null, null);
            Grid.SetColumn(remove, 1);
            replace.Children.Add(remove);
            children.Add(replace);
        }
        else
        {
            children.Add(new TextBlock
            {
                Text = "Add your clinic name, logo and contact details. It becomes the top of every prescription you print.",
                Style = Ui.Style("Body"),
                TextWrapping = TextWrapping.Wrap,
            });

            // While busy, the label says the document is being read and the button is disabled.
            var import = PageKit.Button(busy ? "Reading the document…" : "Import a Word document", "file-up", async (_, _) => await ImportAsync(), primary: true);
            import.HorizontalAlignment = HorizontalAlignment.Stretch;
            import.IsEnabled = !busy;
            children.Add(import);

            children.Add(Or());

            var starter = PageKit.Button("Use my clinic name instead", "building-2", (_, _) =>
            {
                // Builds a starter header from the clinic name and Doctor; there is no file name
                // and no message.
                Load(ClinicStore.StarterHeader(settings.ClinicName, Doctor), null, null);
            });
            starter.HorizontalAlignment = HorizontalAlignment.Stretch;
            children.Add(starter);
        }

        letterheadCard.Child = PageKit.Card(
            "file-text",
            "teal",
            "Letterhead",
            "Printed at the top of every prescription.",
            children.ToArray());
    }

    /// <summary>
    /// A centred "or" label with a one-pixel line stretched on each side, separating the import and
    /// starter choices.
    /// </summary>
    private static Grid Or()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new Border { Height = 1, Background = Ui.Brush("#E2E8F0"), VerticalAlignment = VerticalAlignment.Center });
        var label = new TextBlock { Text = "or", Style = Ui.Style("Caption") };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        var right = new Border { Height = 1, Background = Ui.Brush("#E2E8F0"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Uses the app's doctor name when it is non-empty, otherwise the practitioner name from the
    /// clinic settings.
    /// </summary>
    private string Doctor => AppServices.Current.DoctorName is { Length: > 0 } name ? name : settings.PractitionerName;

    /// <summary>
    /// Picks a Word file, checks its extension and size, converts it to header HTML and loads it
    /// with a success note. Each failure leaves the current header in place and shows a red
    /// message.
    /// </summary>
    private async Task ImportAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List,
        };
        // .doc is listed so such files can be picked; they are then refused below with advice to
        // save them as .docx.
        picker.FileTypeFilter.Add(".docx");
        picker.FileTypeFilter.Add(".doc");

        // A desktop WinUI picker needs the owner window handle; when no window is available, the
        // picker is shown without one.
        if (((App)Application.Current).Window is { } window)
        {
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        }

        var file = await picker.PickSingleFileAsync();
        // Cancelling the picker changes nothing, not even the current message.
        if (file is null)
        {
            return;
        }

        message = null;
        if (!file.Name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            Say(false, "Please choose a Word document that ends in .docx. Older .doc files: open them in Word and Save As .docx first.");
            return;
        }

        // The size is read from file properties so an oversized file is refused before its bytes
        // are read.
        var size = (await file.GetBasicPropertiesAsync()).Size;
        if (size > LetterheadImporter.MaxBytes)
        {
            Say(false, "That file is too large (2 MB at most). Use a smaller picture in the header.");
            return;
        }

        // Both cards are redrawn so the busy labels and disabled buttons show before the slow read
        // and conversion.
        busy = true;
        DrawLetterheadCard();
        DrawSaveCard();

        try
        {
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // The result is trimmed, so a conversion that yields only whitespace counts as empty.
            var html = (await LetterheadImporter.ConvertAsync(bytes, Holder)).Trim();
            if (html == "")
            {
                busy = false;
                Say(false, "That document seems to be empty. Put your clinic name, logo and details in it and try again.");
                return;
            }

            busy = false;
            // An imported header opens in Edit mode so it can be corrected before saving.
            editing = true;
            Load(html, file.Name, (true, "Header loaded. Click on it to edit, then Save."));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            busy = false;
            Say(false, "That file could not be read. Make sure it is a Word (.docx) document and try again.");
        }
    }

    /// <summary>
    /// Replaces the header wholesale and marks the page dirty, even when the new value matches the
    /// old. It then redraws all three UI parts and reloads the preview, so any unpulled edits in
    /// the old page are dropped.
    /// </summary>
    private void Load(string html, string? name, (bool Ok, string Text)? note)
    {
        header = html;
        fileName = name;
        dirty = true;
        message = note;
        DrawLetterheadCard();
        DrawSaveCard();
        DrawToolbar();
        ShowPreview();
    }

    // MARK: - Page

    private Border PageSetupCard()
    {
        paper = new ComboBox
        {
            Header = "Paper size",
            ItemsSource = ClinicStore.Papers.Select(option => PrescriptionPrinter.PaperLabel(option.Value)).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(ClinicStore.Papers, option => option.Value == setup.Paper)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Any paper or margin change marks the page dirty and lays the preview out again.
        paper.SelectionChanged += async (_, _) =>
        {
            MarkDirty();
            await LayoutAsync();
        };

        string[] labels = ["Top (mm)", "Right (mm)", "Bottom (mm)", "Left (mm)"];
        int[] values = [setup.MarginTopMm, setup.MarginRightMm, setup.MarginBottomMm, setup.MarginLeftMm];

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // index / 2 gives the row and index % 2 the column: top and right share the first row,
        // bottom and left the second.
        for (var index = 0; index < 4; index++)
        {
            // The range 5 to 40 matches the clamp in MarginMm.
            margins[index] = new NumberBox
            {
                Header = labels[index],
                Value = values[index],
                Minimum = 5,
                Maximum = 40,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            margins[index]!.ValueChanged += async (_, _) =>
            {
                MarkDirty();
                await LayoutAsync();
            };
            Grid.SetRow(margins[index]!, index / 2);
            Grid.SetColumn(margins[index]!, index % 2);
            grid.Children.Add(margins[index]!);
        }

        var marginsLabel = new TextBlock
        {
            Text = "Margins",
            Style = Ui.Style("Caption"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, -6),
        };

        return PageKit.Card(
            "ruler",
            "blue",
            "Paper & spacing",
            "The paper size and the space kept clear around the edge.",
            paper,
            marginsLabel,
            grid);
    }

    /// <summary>
    /// Rebuilt after every change to busy, dirty or message, because those fields decide the Save
    /// button's state and which notes appear.
    /// </summary>
    private void DrawSaveCard()
    {
        var children = new List<UIElement>();
        // A waiting indicator appears at the top while the stored setup reports Pending.
        if (setup.Pending)
        {
            children.Add(Ui.Waiting());
        }

        var save = PageKit.Button(busy ? "Working…" : "Save", "save", async (_, _) => await SaveAsync(), primary: true);
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Save is enabled only when there is something unsaved and no import or save is running.
        save.IsEnabled = dirty && !busy;
        children.Add(save);

        var print = PageKit.Button("Print a test page", "printer", (_, _) =>
        {
            // The standard print window lists the real printers and a PDF writer.
            preview?.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        });
        print.HorizontalAlignment = HorizontalAlignment.Stretch;
        children.Add(print);

        children.Add(new TextBlock
        {
            Text = "A printer is needed to print prescriptions. Connect one to this computer first. Without a printer you can still choose “Microsoft Print to PDF” in the print window.",
            Style = Ui.Style("Caption"),
            TextWrapping = TextWrapping.Wrap,
        });

        if (dirty)
        {
            children.Add(new TextBlock
            {
                Text = "You have changes that are not saved yet.",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#B45309"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // The result text is a polite live region so screen readers announce it when it changes.
        if (message is { } note)
        {
            var color = note.Ok ? "green" : "red";
            var result = new TextBlock
            {
                Text = note.Text,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Fore(color),
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetLiveSetting(result, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
            children.Add(new Border
            {
                Background = Ui.Back(color),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 9),
                Child = result,
            });
        }

        saveCard.Child = PageKit.Card("save", "violet", "Save & print", null, children.ToArray());
    }

    /// <summary>
    /// The letterhead card is redrawn too, so buttons disabled while busy are enabled again
    /// alongside the message.
    /// </summary>
    private void Say(bool ok, string text)
    {
        message = (ok, text);
        DrawLetterheadCard();
        DrawSaveCard();
    }

    /// <summary>
    /// The early return means rapid 'changed' messages from typing rebuild the save card only once.
    /// </summary>
    private void MarkDirty()
    {
        if (dirty)
        {
            return;
        }

        dirty = true;
        DrawSaveCard();
    }

    /// <summary>
    /// Pulls the edited header from the preview, checks its size, then stores the paper, margins
    /// and possibly the header. The store's returned setup becomes the new baseline.
    /// </summary>
    private async Task SaveAsync()
    {
        // This must come before the size check and the comparison, or text typed into the preview
        // since the last load would be missed.
        await PullHeaderAsync();
        if (header.Length > MaxHeaderChars)
        {
            Say(false, "The header is too large to save. Use a smaller picture in it.");
            return;
        }

        var chosen = Chosen();
        // For example, after changing only a margin, header still equals the trimmed saved HTML
        // and fileName is unchanged, so sent is null.
        var changedHeader = header != setup.HeaderHtml.Trim() || fileName != setup.SourceFileName;
        string? sent = changedHeader ? header : null;
        var file = fileName;

        busy = true;
        DrawSaveCard();

        try
        {
            // The reloaded setup replaces the baseline, so the next save compares against what was
            // just stored.
            setup = await App.Data(store =>
            {
                store.SavePrescriptionSetup(
                    chosen.Paper, chosen.MarginTopMm, chosen.MarginRightMm, chosen.MarginBottomMm, chosen.MarginLeftMm, sent, file);
                return store.GetPrescriptionSetup();
            });
            dirty = false;
            busy = false;
            ShellPage.Current?.Changed();
            // The wording depends on PageKit.Online.
            Say(true, PageKit.Online ? "Saved." : "Saved on this PC. It goes to ixralio.com when you're back online.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            busy = false;
            Say(false, "Could not save. Try again.");
        }
    }

    // MARK: - Editor

    private void DrawToolbar()
    {
        var children = new StackPanel { Spacing = 10 };

        var header_row = new Grid { ColumnSpacing = 12 };
        header_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header_row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header_row.Children.Add(PageKit.Segments(
            [
                (Key: "edit", Label: "Edit", Glyph: "\uE70F"),
                (Key: "preview", Label: "Print preview", Glyph: "\uE8A1"),
            ],
            chosen: editing ? "edit" : "preview",
            choose: async chosen =>
            {
                // Switching mode updates the loaded page by script instead of reloading it, so
                // edits not yet pulled stay in the header; contentEditable is turned off in
                // preview mode.
                editing = chosen == "edit";
                DrawToolbar();
                await Run("(() => { const sheet = document.querySelector('.rx-sheet'); if (sheet) sheet.dataset.mode = '" + (editing ? "edit" : "preview") + "'; " +
                          "const h = document.querySelector('.rx-header'); if (h) h.contentEditable = '" + (editing ? "true" : "false") + "'; })()");
            }));

        var zoom_box = new ComboBox
        {
            ItemsSource = Zooms.Select(option => option.Label).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(Zooms, option => option.Value == zoom)),
            MinWidth = 120,
        };
        zoom_box.SelectionChanged += async (_, _) =>
        {
            // A cleared selection (-1) falls back to Fit width.
            zoom = Zooms[Math.Max(0, zoom_box.SelectedIndex)].Value;
            await LayoutAsync();
        };
        var zoom_field = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        zoom_field.Children.Add(new TextBlock
        {
            Text = "Zoom",
            Style = Ui.Style("Caption"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        zoom_field.Children.Add(zoom_box);
        Grid.SetColumn(zoom_field, 2);
        AutomationProperties.SetName(zoom_box, "Zoom");
        header_row.Children.Add(zoom_field);
        children.Children.Add(header_row);

        if (editing && header != "")
        {
            children.Children.Add(FormattingTools());
        }
        else
        {
            children.Children.Add(new TextBlock
            {
                Text = editing
                    ? "This is the page as it prints: your header, then the prescription."
                    : "This is exactly what prints. Switch to Edit to change the header.",
                Style = Ui.Style("Caption"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        toolbar.Child = children;
    }

    /// <summary>
    /// Local functions Tool and Separator add to the same panel in order; each tool button runs one
    /// execCommand on the header through FormatAsync.
    /// </summary>
    private WrapPanel FormattingTools()
    {
        var tools = new WrapPanel { HorizontalSpacing = 2, VerticalSpacing = 6 };
        AutomationProperties.SetName(tools, "Formatting");

        void Tool(string icon, string label, string command)
        {
            var button = ToolButton(new LucideIcon { Icon = icon, FontSize = 14 }, label);
            button.Click += async (_, _) => await FormatAsync(command);
            tools.Children.Add(button);
        }

        void Separator()
        {
            tools.Children.Add(new Border
            {
                Width = 1,
                Height = 20,
                Background = Ui.Brush("#E2E8F0"),
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        Tool("bold", "Bold", "bold");
        Tool("italic", "Italic", "italic");
        Tool("underline", "Underline", "underline");
        Separator();
        Tool("text-align-start", "Align left", "justifyLeft");
        Tool("text-align-center", "Centre", "justifyCenter");
        Tool("text-align-end", "Align right", "justifyRight");
        Separator();

        var size = new ComboBox
        {
            PlaceholderText = "Size",
            ItemsSource = Sizes.Select(option => option.Label).ToList(),
            MinWidth = 104,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(size, "Text size");
        size.SelectionChanged += async (_, _) =>
        {
            // Resetting SelectedIndex to -1 below raises this event again; this guard ignores that
            // second call, and the reset lets the same size be picked twice in a row.
            if (size.SelectedIndex < 0)
            {
                return;
            }

            // Choosing "Large" gives 14, so each size-7 font tag becomes a span styled 14pt. The h
            // used in the script is the header element that RunEdit finds.
            var points = Sizes[size.SelectedIndex].Size;
            size.SelectedIndex = -1;

            // execCommand only takes the web 1-7 sizes, so pick 7 (the largest) and
            // turn each result into a span with the exact point size.
            await RunEdit("document.execCommand('styleWithCSS', false, false); document.execCommand('fontSize', false, '7'); " +
                          "h.querySelectorAll('font[size=\"7\"]').forEach((node) => { const span = document.createElement('span'); " +
                          "span.style.fontSize = '" + points + "pt'; span.innerHTML = node.innerHTML; node.replaceWith(span); });");
        };
        tools.Children.Add(size);

        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // One round button per colour; AllowFocusOnInteraction is off so a click does not move
        // focus away from the preview and its selection.
        foreach ((var label, var value) in Colours)
        {
            var brush = Ui.Brush(value);
            var swatch = new Button
            {
                Width = 20,
                Height = 20,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Background = brush,
                BorderBrush = Ui.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                AllowFocusOnInteraction = false,
            };

            // Keep the swatch colour while the pointer is over it or it is pressed.
            swatch.Resources["ButtonBackgroundPointerOver"] = brush;
            swatch.Resources["ButtonBackgroundPressed"] = brush;
            swatch.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush("#64748B");

            ToolTipService.SetToolTip(swatch, label);
            AutomationProperties.SetName(swatch, "Text colour " + label);
            swatch.Click += async (_, _) => await FormatAsync("foreColor", value);
            swatches.Children.Add(swatch);
        }
        tools.Children.Add(swatches);
        Separator();

        Tool("minus", "Add a line", "insertHorizontalRule");
        Tool("remove-formatting", "Clear formatting", "removeFormat");
        Tool("undo-2", "Undo", "undo");
        Tool("redo-2", "Redo", "redo");
        return tools;
    }

    /// <summary>
    /// A 32-pixel icon button with a transparent background; the resource overrides give it blue
    /// hover and pressed colours, and the label is used as both tooltip and accessible name.
    /// </summary>
    private static Button ToolButton(UIElement content, string label)
    {
        var button = new Button
        {
            Content = content,
            Width = 32,
            Height = 32,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Background = Ui.Brush("#00FFFFFF"),
            BorderThickness = new Thickness(0),
            Foreground = Ui.Brush("#475569"),
            AllowFocusOnInteraction = false,
        };
        button.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#EFF6FF");
        button.Resources["ButtonBackgroundPressed"] = Ui.Brush("#DBEAFE");
        button.Resources["ButtonForegroundPointerOver"] = Ui.Brush("#1D4ED8");
        button.Resources["ButtonForegroundPressed"] = Ui.Brush("#1D4ED8");
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// The command and value are JSON-serialized so they become valid JavaScript string literals; a
    /// missing value becomes null.
    /// </summary>
    private Task FormatAsync(string command, string? value = null)
    {
        // styleWithCSS makes the editor write styled spans instead of <font> tags.
        return RunEdit($"document.execCommand('styleWithCSS', false, true); document.execCommand({System.Text.Json.JsonSerializer.Serialize(command)}, false, {System.Text.Json.JsonSerializer.Serialize(value)});");
    }

    /// <summary>
    /// The script runs only when an editable header exists, so formatting does nothing in preview
    /// mode. The header is focused first because execCommand acts on the focused editable element.
    /// Focus then returns to the preview and the page is marked dirty.
    /// </summary>
    private async Task RunEdit(string script)
    {
        await Run("(() => { const h = document.querySelector('.rx-header[contenteditable=\"true\"]'); if (!h) return; h.focus(); " + script + " })()");
        preview?.Focus(FocusState.Programmatic);
        MarkDirty();
    }

    /// <summary>
    /// Skips silently when the page is loading or the web core does not exist yet, and ignores the
    /// script's result.
    /// </summary>
    private async Task Run(string script)
    {
        if (!pageReady || preview?.CoreWebView2 is not { } core)
        {
            return;
        }

        await core.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Copies the header's current innerHTML back into the header field. A header with no text and
    /// no image or line yields an empty string.
    /// </summary>
    private async Task PullHeaderAsync()
    {
        // When there is no header, nothing is read, so an empty header is never replaced from the
        // page.
        if (!pageReady || header == "" || preview?.CoreWebView2 is not { } core)
        {
            return;
        }

        // The || binds before ?:, so the HTML is kept if there is either text or an img or hr
        // element.
        var html = await core.ExecuteScriptAsync("(() => { const h = document.querySelector('.rx-header'); if (!h) return null; return h.textContent.trim() || h.querySelector('img, hr') ? h.innerHTML : ''; })()");
        // ExecuteScriptAsync returns JSON; when there is no header element, the result is null and
        // the field is left unchanged.
        if (System.Text.Json.JsonSerializer.Deserialize<string?>(html) is { } value)
        {
            header = value.Trim();
        }
    }

    // MARK: - Drawing to scale

    private PrescriptionSetup Chosen()
    {
        return setup with
        {
            Paper = ClinicStore.Papers[Math.Max(0, paper?.SelectedIndex ?? 0)].Value,
            MarginTopMm = MarginMm(0),
            MarginRightMm = MarginMm(1),
            MarginBottomMm = MarginMm(2),
            MarginLeftMm = MarginMm(3),
            HeaderHtml = header,
        };
    }

    /// <summary>
    /// A cleared box (NaN) gives 15. Otherwise the value is rounded and clamped: 4.6 gives 5, 41.2
    /// gives 40, and 12.5 rounds to even, giving 12.
    /// </summary>
    private int MarginMm(int index)
    {
        return margins[index] is { } field && !double.IsNaN(field.Value)
            ? (int)Math.Clamp(Math.Round(field.Value), 5, 40)
            : 15;
    }

    /// <summary>
    /// A fixed zoom is used as is; otherwise the zoom is fitted to the paper and the preview's
    /// width, using 760 until the preview has been measured.
    /// </summary>
    private double Zoom(PrescriptionSetup chosen)
    {
        var width = preview is { } web && web.ActualWidth > 0 ? web.ActualWidth : 760d;
        return zoom ?? PrescriptionPrinter.FitZoom(chosen.Paper, width);
    }

    /// <summary>
    /// Builds the full preview page from settings, the chosen setup, today's date, the zoom and the
    /// current mode.
    /// </summary>
    private string Html()
    {
        var chosen = Chosen();
        return PrescriptionPrinter.Build(settings, chosen, null, null, today, Zoom(chosen), null, editing);
    }

    /// <summary>
    /// Reloads the preview with freshly built HTML. It does nothing before the web core exists, and
    /// marks the page not ready until the load completes.
    /// </summary>
    private void ShowPreview()
    {
        if (preview?.CoreWebView2 is null)
        {
            return;
        }

        pageReady = false;
        preview.NavigateToString(Html());
    }

    /// <summary>
    /// When the page is ready, the layout script applies the new paper, margins and zoom in place,
    /// keeping header edits. When it is not, the whole page is rebuilt instead.
    /// </summary>
    private async Task LayoutAsync()
    {
        if (!pageReady)
        {
            ShowPreview();
            return;
        }

        var chosen = Chosen();
        await Run(PrescriptionPrinter.LayoutScript(chosen, Zoom(chosen)));
    }
}
