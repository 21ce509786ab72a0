/*
 * Builds the patient page's medical history section, either as an editor with its save and cancel
 * actions or as a read view: a blood group pill, the papers reader's frame when it is open, and
 * seven history cards laid out in one or two columns. Everything is appended to Body, and the
 * small static builders here make the cards, rows, links and copy buttons. The editor in
 * historyEditor decides which view RenderHistory draws, and the click handlers set or clear it and
 * then call Render to redraw. Whether the server takes papers is found out lazily: the first
 * render starts CheckPapersAsync, which redraws once the answer is yes. The reader's Changed event
 * refreshes papersFrame through ShowPapers.
 */
namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Microsoft.UI.Xaml.Controls.Page, IRefreshable
{
    /// <summary>
    /// One column below 700 pixels of body width and two from 700 up, so 650 gives 1 and 700 gives
    /// 2. A width of 0, as before the first layout pass, counts as wide and gives 2.
    /// </summary>
    private int HistoryColumns
    {
        get
        {
            var width = Body.ActualWidth;
            return width == 0 || width >= 700 ? 2 : 1;
        }
    }

    /// <summary>
    /// A small outlined button that puts value on the clipboard. The what text fills both the
    /// tooltip and the automation name, so "number" gives "Copy the number".
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Button CopyButton(string value, string what)
    {
        var icon = new Ixralio.Windows.Services.LucideIcon
        {
            Icon = "copy",
            FontSize = 10,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        var word = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Copy", FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        var label = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 4,
            Children = { icon, word },
        };
        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = label,
            Padding = new Microsoft.UI.Xaml.Thickness(7, 1, 7, 2),
            MinHeight = 0,
            MinWidth = 0,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Background = Ixralio.Windows.Services.Ui.Brush("#FFFFFF"),
            BorderBrush = Ixralio.Windows.Services.Ui.Brush("#DBE5F0"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            Foreground = Ixralio.Windows.Services.Ui.Brush("#5F7896"),
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, "Copy the " + what);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Copy the " + what);

        // Each click sets the clipboard text, shows "Copied" with a check for 1.6 seconds, then
        // restores the label. Every click runs its own delay, so an earlier click can restore the
        // label before a later click's 1600 ms are up.
        button.Click += async (_, _) =>
        {
            var data = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(value);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            word.Text = "Copied";
            icon.Icon = "check";
            await Task.Delay(1600);
            word.Text = "Copy";
            icon.Icon = "copy";
        };

        return button;
    }

    /// <summary>A text link, with an optional icon before it, in red when it warns.</summary>
    private static Microsoft.UI.Xaml.Controls.HyperlinkButton WordLink(string text, bool danger = false, string? icon = null)
    {
        // One tint for the link and everything inside it.
        var tint = Ixralio.Windows.Services.Ui.Brush(danger ? "#DC2626" : "#2563EB");
        // Without an icon the content is a plain string, which takes the link's own Foreground.
        // With an icon, the icon and the TextBlock are each given the tint, because they sit
        // inside a panel.
        object label = text;
        if (icon is not null)
        {
            label = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Ixralio.Windows.Services.LucideIcon
                    {
                        Icon = icon,
                        FontSize = 13,
                        Foreground = tint,
                        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                    },
                    new Microsoft.UI.Xaml.Controls.TextBlock { Text = text, Foreground = tint },
                },
            };
        }

        var link = new Microsoft.UI.Xaml.Controls.HyperlinkButton
        {
            Content = label,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Padding = new Microsoft.UI.Xaml.Thickness(4, 3, 4, 4),
            Foreground = tint,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // The automation name is set to the plain text, since the content may be a panel rather
        // than a string.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(link, text);
        return link;
    }

    /// <summary>
    /// A group of details, titled and ruled off so each fact reads as its own line.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border InfoCard(string title, params Microsoft.UI.Xaml.Controls.Border[] rows)
    {
        // The title goes in its own padded border as the first child, and the rows follow in the
        // order given. With no rows the card shows only its title.
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(18, 14, 18, 4),
            Child = Ixralio.Windows.Services.Ui.Label(title),
        });
        foreach (var row in rows) stack.Children.Add(row);
        // Tagged so a search can find the card and ring it.
        return new Microsoft.UI.Xaml.Controls.Border { Style = Ixralio.Windows.Services.Ui.Style("Card"), Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 2), Child = stack, Tag = "search-ring" };
    }

    /// <summary>
    /// One fact, as a labelled row: an icon badge at the left and the value beside it.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border InfoRow(string glyph, string label, Microsoft.UI.Xaml.UIElement content)
    {
        // The badge column sizes to its content and the text column takes the rest of the width.
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());

        // A short glyph is a code point; anything longer names a Lucide icon.
        var icon = glyph.Length <= 2
            ? Ixralio.Windows.Services.Ui.Icon(glyph, 14, Ixralio.Windows.Services.Ui.Brush("#1F6DB5"))
            : new Ixralio.Windows.Services.LucideIcon { Icon = glyph, FontSize = 14, Foreground = Ixralio.Windows.Services.Ui.Brush("#1F6DB5") };
        // The badge has a fixed 34 by 34 size, so every row lines up whichever kind of icon it
        // holds.
        var badge = new Microsoft.UI.Xaml.Controls.Border
        {
            Style = Ixralio.Windows.Services.Ui.Style("IconTile"),
            Width = 34,
            Height = 34,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Child = icon,
        };
        grid.Children.Add(badge);

        var text = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 1,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        text.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = label,
            FontSize = 12.5,
            Foreground = Ixralio.Windows.Services.Ui.Brush("#5B6F86"),
        });
        // The caller's content sits under the small grey label, so any element can serve as the
        // value.
        text.Children.Add(content);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Each row draws a hairline on its top edge, including the first row under the card title,
        // plus a 6-pixel gap above.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            BorderBrush = Ixralio.Windows.Services.Ui.Brush("#EEF3F8"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0, Ixralio.Windows.Services.Ui.Hair, 0, 0),
            Padding = new Microsoft.UI.Xaml.Thickness(18, 12, 18, 12),
            Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0),
            Child = grid,
        };
    }

    /// <summary>A value in bold, with an optional lighter note after it.</summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock InfoText(string value, string? extra)
    {
        // Wrapping and text selection let a long value stay readable and be copied by hand.
        var text = new Microsoft.UI.Xaml.Controls.TextBlock { FontSize = 15, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true };
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ixralio.Windows.Services.Ui.Brush("#172D49") });
        if (extra is not null)
        {
            // Three spaces keep the note apart from the value. A null extra adds nothing, but an
            // empty string still adds a run holding the spaces.
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "   " + extra, FontSize = 13.5, Foreground = Ixralio.Windows.Services.Ui.Brush("#5B6F86") });
        }
        return text;
    }

    /// <summary>
    /// Draws the history into Body in one of two modes. A non-null historyEditor gives the edit
    /// view and returns early; otherwise the read view is drawn with its cards.
    /// </summary>
    private void RenderHistory(Record data)
    {
        // Records the column count used for this render. The edit view records 0, since it draws
        // no card grid.
        historyColumnsShown = HistoryColumns;
        if (historyEditor is { } editor)
        {
            historyColumnsShown = 0;
            // HistoryActions is called twice, once for the heading and once under the editor. Each
            // call builds its own buttons bound to the same editor, so both pairs save or cancel
            // the same edit. historyJustAdded switches the wording for a patient who has just been
            // registered.
            Heading("Medical history", historyJustAdded
                ? data.Patient.FullName + " is registered. Add what you know now, or skip this and fill it in later."
                : "Change what is known about the patient, then save.", HistoryActions(editor));
            Body.Children.Add(editor.View);
            var actions = HistoryActions(editor);
            actions.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
            Body.Children.Add(actions);
            // Returning here keeps the read view from being drawn under the editor.
            return;
        }

        // The papers reader sits beside Edit, next to the history it fills.
        var edit = Ixralio.Windows.Services.Ui.IconAction("\xE70F", "Edit medical history", "", null);
        edit.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        // Clearing historyJustAdded gives the editor its ordinary wording. The editor is built
        // from the patient and the allergies, stored in historyEditor, and Render(true) then
        // redraws the page in edit mode.
        edit.Click += async (_, _) =>
        {
            historyJustAdded = false;
            var editor = await MedicalHistoryEditor.CreateAsync(data.Patient, data.Allergies);
            historyEditor = editor;
            Render(true);
        };
        var readers = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
        };
        // The papers button can be null when it is hidden, and then only Edit is shown.
        if (ReadPapersButton() is { } read) readers.Children.Add(read);
        readers.Children.Add(edit);
        Heading("Medical history", "The patient's background. It is read when medicines are checked for safety, so keep it up to date.", readers);

        // What came off the patient's own papers, above the history it is about.
        if (papersReader is { Open: true } reader && papersFrame is not null)
        {
            // papersFrame is the same element from one render to the next. A XAML element can have
            // only one parent, so it is taken out of the panel that held it before it is added to
            // Body again.
            if (papersFrame is Microsoft.UI.Xaml.FrameworkElement previousFrame &&
                previousFrame.Parent is Microsoft.UI.Xaml.Controls.Panel previousPanel)
            {
                previousPanel.Children.Remove(papersFrame);
            }
            Body.Children.Add(papersFrame);
        }

        var diseases = Ixralio.Windows.Services.History.Diseases(data.Patient);
        var medications = Ixralio.Windows.Services.History.Medications(data.Patient);
        var surgeries = Ixralio.Windows.Services.History.Surgeries(data.Patient);
        var vaccinations = Ixralio.Windows.Services.History.Vaccinations(data.Patient);

        // Drug allergies and any other allergies, one card, the way the paper form records them.
        var allergyCount = data.Allergies.Count
            + (data.Patient.AllergicToUnknownDrugs != false ? 1 : 0)
            + Ixralio.Windows.Services.History.OtherAllergies(data.Patient).Count;

        // Here columns is 1 or 2, because HistoryColumns never returns anything else.
        var columns = historyColumnsShown;
        // The blood group sits on its own above the cards.
        Body.Children.Add(Mark<Microsoft.UI.Xaml.Controls.Border>("history-blood-group", BloodGroupPill(Ixralio.Windows.Services.History.BloodGroupLabel(data.Patient.BloodGroup))));
        var addVaccination = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = IconLabel("plus", "Add vaccination", "#334155"),
            FontSize = 12.5,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 10, 5),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        addVaccination.Click += async (_, _) =>
        {
            // The page is reloaded only when the dialog reports that a vaccination was added.
            if (await VaccinationDialog.AddAsync(XamlRoot, data.Patient)) await RefreshAsync();
        };

        // Each card is top-aligned, so it keeps the height of its own entries.
        var cards = new[]
        {
            HistoryCard("Diseases", "activity", diseases.Count, EntryRows(diseases)),
            HistoryCard("Medication", "pill", medications.Count, EntryRows(medications)),
            HistoryCard("Allergies", "\xE7BA", allergyCount, AllergyBody(data), allergyCount > 0),
            HistoryCard("Surgeries", "\xE8C6", surgeries.Count, EntryRows(surgeries)),
            HistoryCard("Social history", "\xE716", null, LabelledRows(Ixralio.Windows.Services.History.Social(data.Patient))),
            HistoryCard("Family history", "house", null, LabelledRows(Ixralio.Windows.Services.History.Family(data.Patient))),
            HistoryCard("Vaccinations", "syringe", vaccinations.Count, VaccinationRows(vaccinations, data.Today, columns), action: addVaccination),
        };
        // Must keep the same length and order as cards, since both arrays are read by the same
        // index.
        var cardIds = new[] { "history-diseases", "history-medication", "history-allergies", "history-surgeries", "history-social", "history-family", "history-vaccinations" };
        for (var i = 0; i < cards.Length; i++) Mark<Microsoft.UI.Xaml.Controls.Border>(cardIds[i], cards[i]);

        // One or two columns, depending on the width the page has.
        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 16,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0),
        };
        // Card i goes to row i / columns and column i % columns. With 2 columns the 7 cards fill
        // rows 0 to 3, and vaccinations, at index 6, sit alone in row 3, column 0. With 1 column
        // they take 7 rows.
        for (var column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
        for (var i = 0; i < cards.Length; i++)
        {
            // An auto-height row is added each time a card starts a new row, so the row count
            // always matches the cards.
            if (i % columns == 0) grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
            Microsoft.UI.Xaml.Controls.Grid.SetRow(cards[i], i / columns);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(cards[i], i % columns);
            grid.Children.Add(cards[i]);
        }
        // Vaccinations, alone on the last row, span every column.
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(cards[^1], columns);
        Body.Children.Add(grid);
    }

    /// <summary>
    /// The button that reads what the patient brought. Null until the server is known to
    /// take papers, without a connection, when AI is switched off, or while the reader is
    /// already open: hidden rather than greyed out.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Button? ReadPapersButton()
    {
        if (serverReadsPapers is null) { _ = CheckPapersAsync(); return null; } // not yet known: keep the layout steady, find out
        // Once the answer is known, the button is hidden when the server does not take papers,
        // when there is no connection, or when AI is switched off.
        if (serverReadsPapers != true || Connection is null || Ixralio.Windows.Services.AiService.Enabled == false) return null;
        if (papersReader?.Open == true) return null;

        var button = Ixralio.Windows.Services.AiKit.Button("Read papers", Ixralio.Windows.Services.AiKit.Sparkle(14, Ixralio.Windows.Services.Ui.Brush("#FFFFFF")), (_, _) =>
        {
            // The reader is created on the first click and reused afterwards. Its lambdas read
            // Connection, patient and record when they are called, so they see the current values.
            // Without a record, today's system date is used.
            if (papersReader is null)
            {
                papersReader = new PapersReader(() => Connection, () => patient, () => record?.Today ?? DateOnly.FromDateTime(DateTime.Today));
                papersReader.Changed += ShowPapers;
                // Once the reader's results are kept, the AI service is refreshed without waiting,
                // the shell is told something changed, and the page reloads.
                papersReader.Kept += async () =>
                {
                    Ixralio.Windows.Services.AiService.RefreshAsync();
                    ShellPage.Current?.Changed();
                    await RefreshAsync();
                };
            }
            // Start is called on every click, whether the reader is new or reused.
            papersReader.Start();
        });
        button.Padding = new Microsoft.UI.Xaml.Thickness(12, 6, 14, 7);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button,
            "Read what the patient brought: a diagnosis card, a clinic book, medicine strips. Uses " +
            Ixralio.Windows.Services.AiService.CostLabel("papers") + ".");
        return button;
    }

    /// <summary>
    /// Asks whether the server takes papers, and redraws the history once it does.
    /// </summary>
    private async Task CheckPapersAsync()
    {
        await Task.Yield(); // let the current render finish first
        // An InvalidOperationException from App.Data counts as "does not take papers". The value
        // is then no longer null, so later renders start no new check.
        try { serverReadsPapers = await App.Data(store => store.ServerTakes("papers")); }
        catch (InvalidOperationException) { serverReadsPapers = false; }
        // Redraws only when the answer is yes and the read view of the history is still on screen.
        // Otherwise the button would stay hidden anyway, or another view is showing.
        if (serverReadsPapers == true && tab == "overview" && overviewSection == "history" && historyEditor is null) Render(false);
    }

    /// <summary>Takes the reader's current view and redraws the history when it is on screen.</summary>
    private void ShowPapers()
    {
        // A closed reader leaves papersFrame null, so RenderHistory skips the frame.
        papersFrame = papersReader is { Open: true } reader ? reader.View() : null;
        if (tab == "overview" && overviewSection == "history" && historyEditor is null) Render(false);
    }

    private Microsoft.UI.Xaml.Controls.StackPanel HistoryActions(MedicalHistoryEditor editor)
    {
        var cancel = new Microsoft.UI.Xaml.Controls.Button { Content = historyJustAdded ? "Skip for now" : "Cancel" };
        // Cancelling throws the editor away without saving, and Render(true) goes back to the read
        // view.
        cancel.Click += (_, _) => { historyEditor = null; Render(true); };

        var save = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Save medical history",
            Style = Ixralio.Windows.Services.Ui.Style("PrimaryButton"),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 8, 16, 9),
        };
        save.Click += async (_, _) =>
        {
            // The button is disabled while SaveAsync runs, so a second click cannot start another
            // save.
            save.IsEnabled = false;
            var saved = await editor.SaveAsync();
            save.IsEnabled = true;
            // A failed save leaves the editor open, with its contents, so the user can fix them
            // and try again.
            if (!saved) return;

            // After a save the editor is cleared first, so the reload that follows draws the read
            // view with the saved data.
            historyEditor = null;
            ShellPage.Current?.Changed();
            await RefreshAsync();
        };

        return new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Children = { cancel, save },
        };
    }

    /// <summary>
    /// One of the history cards: a white card with its own icon, title and a count pill.
    /// <paramref name="warn"/> tints the card amber for allergies, so the most important card
    /// on the page is the one that is hardest to miss.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border HistoryCard(string title, string glyph, int? count, Microsoft.UI.Xaml.UIElement body, bool warn = false, Microsoft.UI.Xaml.FrameworkElement? action = null)
    {
        // Four columns: the icon tile, the title filling the width, the count pill, and the
        // optional action at the far right.
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        if (action is not null)
        {
            // The action is added before the other children, but each child's grid column decides
            // where it sits, so the order it is added in does not move it.
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(action, 3);
            grid.Children.Add(action);
        }

        var tile = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
            Background = Ixralio.Windows.Services.Ui.Brush(warn ? "#FEF3C7" : "#E6F0FA"),
            Child = Ixralio.Windows.Services.Ui.Icon(glyph, 14, Ixralio.Windows.Services.Ui.Brush(warn ? "#B45309" : "#185791")),
        };
        grid.Children.Add(tile);

        var heading = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ixralio.Windows.Services.Ui.Brush("#1E293B"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(heading, 1);
        grid.Children.Add(heading);

        // The pill appears only for a positive count. Null, as the social and family cards pass,
        // or 0 shows no pill.
        if (count is > 0)
        {
            var pill = new Microsoft.UI.Xaml.Controls.Border
            {
                MinWidth = 24,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                Padding = new Microsoft.UI.Xaml.Thickness(8, 1, 8, 2),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Background = Ixralio.Windows.Services.Ui.Brush(warn ? "#FEF3C7" : "#EEF3F8"),
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = count.Value.ToString(),
                    FontSize = 11.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    Foreground = Ixralio.Windows.Services.Ui.Brush(warn ? "#92400E" : "#56677D"),
                },
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(pill, 2);
            grid.Children.Add(pill);
        }

        var content = new Microsoft.UI.Xaml.Controls.StackPanel();
        content.Children.Add(grid);
        // Ruled off from its title, in amber when it warns.
        content.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0),
            BorderBrush = Ixralio.Windows.Services.Ui.Brush(warn ? "#FDECC8" : "#EEF3F8"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0, Ixralio.Windows.Services.Ui.Hair, 0, 0),
            Child = body,
        });

        // Top alignment keeps a card at its own height when a taller card shares its grid row.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Ixralio.Windows.Services.Ui.Brush(warn ? "#FFFAF0" : "#FFFFFF"),
            BorderBrush = Ixralio.Windows.Services.Ui.Brush(warn ? "#FDE3B0" : "#E3EAF2"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(Ixralio.Windows.Services.Ui.Hair),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Padding = new Microsoft.UI.Xaml.Thickness(18, 14, 18, 6),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Child = content,
        };
    }

    /// <summary>Text rows inside a card, separated by a hairline instead of gaps.</summary>
    private static Microsoft.UI.Xaml.Controls.StackPanel Rows(IEnumerable<Microsoft.UI.Xaml.UIElement> rows)
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel();
        foreach (var row in rows)
        {
            // The first row gets no top border, because Children.Count is still 0 when it is
            // added, so the hairlines fall only between rows. HistoryRowPadding pads every row the
            // same.
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = HistoryRowPadding,
                Child = row,
                BorderBrush = Ixralio.Windows.Services.Ui.Brush("#EEF3F8"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, panel.Children.Count == 0 ? 0 : Ixralio.Windows.Services.Ui.Hair, 0, 0),
            });
        }
        return panel;
    }
}
