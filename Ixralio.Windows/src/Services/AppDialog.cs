namespace Ixralio.Windows.Services;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

// Every themed sheet the app shows is built here, so that it all looks like
// one product rather than a row of small Windows dialogs in different styles.
//
// The details are:
//   - the question and any note sit together in the heading, next to a
//     tinted icon tile, and a long question wraps instead of shrinking;
//   - the actions are taller and semibold;
//   - dangerous sheets are red and start with no default action, so Enter
//     cannot delete.
public sealed class AppDialog : ContentDialog
{
    string heading = "";
    string? glyph;
    string tone = "blue";
    string? note;
    bool danger;
    /// <summary>
    /// Set while this class assigns Title or Content itself, so the change callbacks do not treat
    /// that assignment as caller input.
    /// </summary>
    bool building;

    public AppDialog()
    {
        // Rounded corners, a roomy inset and a gap under the heading.
        Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"];
        CornerRadius = new(10);
        Resources["ContentDialogPadding"] = new Thickness(26, 22, 26, 22);
        Resources["ContentDialogTitleMargin"] = new Thickness(0, 0, 0, 16);
        // Leaves room for a heading of up to three lines plus a note.
        Resources["ContentDialogTitleMaxHeight"] = 200d;

        // Re-dress a string Title with the heading grid; an element Title
        // set here is left alone.
        RegisterPropertyChangedCallback(TitleProperty, (_, _) =>
        {
            // The plain text is kept in heading, so later Glyph, Tone, Note or Danger changes can
            // rebuild around it.
            if (building || Title is not string title) return;
            heading = title;
            ShowHeading();
        });

        // Dress a string Content as body copy. An element Content is the
        // caller's layout and is never touched.
        RegisterPropertyChangedCallback(ContentProperty, (_, _) =>
        {
            if (building || Content is not string text) return;
            building = true;
            Content = new TextBlock
            {
                Text = text,
                Style = Ui.Style("Body"),
                FontSize = 13.5,
                LineHeight = 22,
                MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            building = false;
        });
    }

    /// <summary>
    /// Each of these setters rebuilds the heading, so they may be set before or after Title.
    /// </summary>
    public string Glyph { get => glyph!; set { glyph = value; ShowHeading(); } }

    // "blue" (the default), "green" or "yellow" -- the icon tile, the way a
    // window shows what a dialog is about.
    public string Tone { get => tone; set { tone = value; ShowHeading(); } }

    // A paragraph under the question.
    public string? Note { get => note; set { note = value; ShowHeading(); } }

    public bool Danger
    {
        get => danger;
        set
        {
            danger = value;
            // Setting Danger back to false does not restore the earlier DefaultButton. A
            // DefaultButton set after Danger brings Enter back.
            if (value) DefaultButton = ContentDialogButton.None;
            ShowHeading();
        }
    }

    public double MaxDialogWidth
    {
        set => Resources["ContentDialogMaxWidth"] = value;
    }

    void ShowHeading()
    {
        // With no string Title yet there is nothing to draw. Settings made so far are applied once
        // one arrives.
        if (heading == "") return;
        // Danger overrides Tone for both the tile colour and the default icon.
        var tint = danger ? "red" : tone;
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new());
        header.Children.Add(new Border
        {
            Width = 38, Height = 38, CornerRadius = new(8),
            Background = Ui.Back(tint),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.Icon(glyph ?? (danger ? "\uE7BA" : "\uE946"), 17,
                Ui.Fore(tint))
        });
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = heading,
            FontFamily = (FontFamily)Application.Current.Resources["DisplayFont"],
            FontSize = 19, FontWeight = FontWeights.Bold, CharacterSpacing = -14,
            Foreground = Ui.Brush("#172D49"),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 560, MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrWhiteSpace(note))
            words.Children.Add(new TextBlock
            {
                Text = note, FontSize = 13.5, FontWeight = FontWeights.Normal,
                Foreground = Ui.Brush("#5B6F86"),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560
            });
        Grid.SetColumn(words, 1);
        header.Children.Add(words);
        building = true;
        Title = header;
        building = false;
    }

    // Round the sheet's surface to the dialog's corners, right-align the
    // command row, and restyle the actions: taller, semibold buttons, the
    // default one without a border, and a solid red primary on dangerous
    // sheets.
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Template parts are found by name. A missing one just skips its step.
        if (GetTemplateChild("DialogSpace") is Grid surface)
            surface.CornerRadius = CornerRadius;
        if (GetTemplateChild("CommandSpace") is Grid commands)
        {
            commands.HorizontalAlignment = HorizontalAlignment.Right;
            commands.Padding = new Thickness(26, 14, 26, 14);
        }
        var actions = new[] { "PrimaryButton", "SecondaryButton", "CloseButton" };
        foreach (var action in actions)
        {
            if (GetTemplateChild(action) is not Button button) continue;
            // A deliberately taller command, not an incidental full-size button.
            button.FontSize = 14;
            button.FontWeight = FontWeights.SemiBold;
            button.MinWidth = 104;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            // Only the button matching DefaultButton loses its border. Dangerous sheets have no
            // default, so every border stays.
            if ((action == "PrimaryButton" && DefaultButton == ContentDialogButton.Primary) ||
                (action == "SecondaryButton" && DefaultButton == ContentDialogButton.Secondary) ||
                (action == "CloseButton" && DefaultButton == ContentDialogButton.Close))
                button.BorderThickness = new(0);
        }
        // Danger is read when the template is applied, so it must be set before the sheet is shown
        // for the red button to appear.
        if (danger && GetTemplateChild("PrimaryButton") is Button remove)
        {
            remove.Background = Ui.Brush("#B91C1C");
            remove.BorderBrush = Ui.Brush("#B91C1C");
            remove.Foreground = Ui.Brush("#FFFFFF");
            // The hover and pressed states read these keys from the button's own resources.
            // Without them the button falls back to the theme colour under the pointer.
            remove.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#991B1B");
            remove.Resources["ButtonBackgroundPressed"] = Ui.Brush("#7F1D1D");
            remove.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush("#991B1B");
            remove.Resources["ButtonBorderBrushPressed"] = Ui.Brush("#7F1D1D");
            remove.Resources["ButtonForegroundPointerOver"] = Ui.Brush("#FFFFFF");
            remove.Resources["ButtonForegroundPressed"] = Ui.Brush("#FFFFFF");
            // If focus lands on the red action when the sheet opens, move it
            // to the close button.
            Opened += (_, _) =>
            {
                // Compared by reference to the red button. Focus anywhere else is left as it is.
                if (FocusManager.GetFocusedElement(XamlRoot) == remove)
                    (GetTemplateChild("CloseButton") as Button)?.Focus(FocusState.Programmatic);
            };
        }
    }
}
