/*
 * Builds the staff-access screen in code and rebuilds it from a handful of fields whenever
 * something changes. ShowAsync checks the connection and which server features are switched on,
 * then loads the staff list. Every later server call goes through RunAsync, which stores the
 * StaffAnswer, sets or clears the PIN state and calls Draw to rebuild the whole tree from scratch.
 * Draw shows one of four things: a notice card, the PIN unlock card, a loading card, or the intro,
 * add form and one card per member. The PIN is kept in a static field and sent with each request.
 * Any answer that carries a link opens a dialog with its QR image and address.
 */
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Streams;

namespace Ixralio.Windows.Pages;

/// <summary>Where front-desk staff sign in from: add a person, decide what they can do at the desk, and sign a device out.
/// The protected part — who staff are and what they can do — is kept on ixralio.com and needs the deletion PIN,
/// as it does at <c>/settings</c>. Everything else in Ixralio works without an internet connection.</summary>
public sealed class StaffPanel : UserControl
{
    /// <summary>
    /// Draw clears and refills this panel every time, so only the state held in the fields below
    /// carries over from one redraw to the next.
    /// </summary>
    private readonly StackPanel root = new() { Spacing = 18 };
    /// <summary>
    /// The last successful server answer. When it is null there is nothing to list, and Draw shows
    /// either the loading text or the problem.
    /// </summary>
    private StaffAnswer? answer;
    /// <summary>
    /// Set for the whole of a request, so RunAsync drops any further calls until the request
    /// finishes.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Static, so one typed PIN is shared by every panel instance for the life of the process. An
    /// empty string means none has been entered, and the PIN is cleared again whenever the server
    /// rejects it.
    /// </summary>
    private static string pin = "";
    /// <summary>
    /// When true, Draw shows only the unlock card. A wrong-PIN refusal sets it, and any successful
    /// answer clears it.
    /// </summary>
    private bool needsPin;
    /// <summary>
    /// Error text shown in a red bar. It is reset at the start of each ShowAsync and RunAsync.
    /// </summary>
    private string? problem;
    /// <summary>
    /// A notice that replaces the whole screen with a card pointing to the website settings. Draw
    /// checks it before every other state.
    /// </summary>
    private string? note;
    /// <summary>
    /// The add form's values live in fields, so what was typed survives the redraw that follows
    /// each request.
    /// </summary>
    private string newName = "";
    /// <summary>
    /// New members start with only Add patients ticked, which matches the reset after a successful
    /// add.
    /// </summary>
    private bool newCanAdd = true;
    private bool newCanBook;
    private bool newCanDispense;
    /// <summary>
    /// Whether the server takes the counter feature. It decides whether the dispensing box is built
    /// into the layout, and whether a true/false value or null is sent for dispensing.
    /// </summary>
    private bool counter;

    /// <summary>
    /// A fixed culture, so the month names and format produced by When do not depend on the
    /// machine's settings.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-GB");

    public StaffPanel() => Content = root;

    /// <summary>
    /// Runs the checks in order: the offline case never reaches the server, and the staff feature
    /// is confirmed before the counter feature is read.
    /// </summary>
    public async Task ShowAsync()
    {
        problem = null;
        // A null Staff service means no staff API is available, and it is treated the same as
        // being offline.
        if (!PageKit.Online || AppServices.Current.Staff is null)
        {
            answer = null;
            note = "Staff access is kept on ixralio.com, so it needs an internet connection. "
                + "Everything else in Ixralio keeps working offline.";
            Draw();
            return;
        }

        // When the server does not take the staff feature, a notice is shown instead of sending a
        // request it would refuse.
        if (!await App.Data(store => store.ServerTakes("staff")))
        {
            answer = null;
            note = "Managing staff from this app isn't switched on at ixralio.com yet. Until it is, use Settings on the website.";
            Draw();
            return;
        }

        // Read before the list arrives, so AddForm and Member already know which boxes to build
        // when Draw runs.
        counter = await App.Data(store => store.ServerTakes("counter"));
        // Cleared here so a notice left from an earlier visit does not hide the list.
        note = null;
        // Sends whatever PIN is stored. When none is stored, the server's wrong-PIN refusal
        // switches the panel to the unlock card.
        await RunAsync(api => api.ListAsync(pin));
    }

    /// <summary>Runs one request, fenced against a double click. <paramref name="working"/> replaces the pressed
    /// button's words while the server answers, then the old words come back:
    /// <code>
    /// await RunAsync(api => api.AddAsync(pin, name, canAdd, canBook, dispenses), add, "Adding…");
    /// </code></summary>
    private async Task RunAsync(Func<StaffApi, Task<StaffAnswer>> request, Control? pressed = null, string? working = null)
    {
        // The pattern both checks that the API exists and captures it. While busy, the call simply
        // returns, so a second click during a request is dropped rather than queued.
        if (busy || AppServices.Current.Staff is not { } api) return;
        busy = true;
        problem = null;
        // Greys the pressed control before the await. Calling restore in finally brings the
        // control back whether the request succeeds or fails.
        var restore = Waiting(pressed, working);
        try
        {
            answer = await request(api);
            // Any successful answer proves the PIN was accepted, so the unlock card goes away.
            needsPin = false;
            // Drawn before the link dialog opens, so the list behind it already shows the new
            // member or link state.
            Draw();
            if (answer.Link is { } fresh) await ShowLinkAsync(fresh);
        }
        catch (StaffProblem ex) when (ex.WrongPin)
        {
            // With no PIN typed yet the refusal just asks for one; a wrong PIN also says why.
            problem = needsPin || pin != "" ? ex.Message : null;
            // Clearing the PIN makes every later request ask for it again until a new one is
            // entered.
            pin = "";
            needsPin = true;
            Draw();
        }
        catch (StaffProblem ex) when (ex.Offline || ex.Unsupported)
        {
            // The stale list is dropped, and the message becomes a full-screen notice.
            answer = null;
            note = ex.Message;
            Draw();
        }
        catch (Exception ex) when (ex is StaffProblem or NotLinkedException)
        {
            // Other staff errors, and a device that isn't linked, keep the last answer and show
            // the message above it. Any other exception type is not caught here.
            problem = ex.Message;
            Draw();
        }
        finally
        {
            // Runs after every outcome, including exceptions not caught above, so the panel never
            // stays stuck in the busy state.
            busy = false;
            restore();
        }
    }

    /// <summary>Greys the pressed control and, when <paramref name="working"/> is given, says what it is doing: a
    /// label changes its words, a button keeps its pictograph and changes the words that follow it, a
    /// button with plain text changes its text. Returns what puts them back.</summary>
    private static Action Waiting(Control? pressed, string? working)
    {
        // With no control there is nothing to grey or restore, so the returned action does
        // nothing.
        if (pressed is null) return () => { };
        pressed.IsEnabled = false;
        // Finds the words to change. A TextBlock content is used directly; for a panel content it
        // is the last TextBlock, which on a pictograph button is the label after the icon.
        var words = (pressed as ContentControl)?.Content switch
        {
            TextBlock block => block,
            Panel panel => panel.Children.OfType<TextBlock>().LastOrDefault(),
            _ => null,
        };
        var said = words?.Text;
        // Plain string content is remembered on its own, since there is no TextBlock to edit.
        var plain = (pressed as ContentControl)?.Content as string;
        if (working is not null)
        {
            if (words is not null) words.Text = working;
            else if (plain is not null) ((ContentControl)pressed).Content = working;
        }
        // The closure holds the original text and the control itself, so it can still restore that
        // control after a Draw has taken it off the screen.
        return () =>
        {
            pressed.IsEnabled = true;
            if (working is null) return;
            if (words is not null) words.Text = said;
            else if (plain is not null) ((ContentControl)pressed).Content = plain;
        };
    }

    private void Draw()
    {
        // Checks the states in a fixed order: note first, then the PIN, then a missing answer,
        // then the full list.
        root.Children.Clear();
        if (note is not null)
        {
            root.Children.Add(PageKit.Card("\uE716", "blue", "Staff access",
                "Front-desk staff who register patients, book appointments and run the counter.",
                PageKit.Note(note, "\uE946", "amber"),
                PageKit.WebLink("Staff access on ixralio.com", "Add staff, make sign-in links and sign devices out.", "/settings")));
            return;
        }

        // While the panel is locked, only the unlock card is shown, so no staff data from an
        // earlier answer appears.
        if (needsPin) { root.Children.Add(Unlock()); return; }

        if (answer is null)
        {
            // With no answer yet, a problem replaces the loading text in the same place.
            root.Children.Add(PageKit.Card("\uE716", "blue", "Staff access",
                "Front-desk staff who register patients, book appointments and run the counter.",
                new TextBlock { Text = problem ?? "Reading your staff from ixralio.com…", Style = Ui.Style("Muted") }));
            return;
        }

        var staff = answer;
        root.Children.Add(Intro(staff.Limits));
        // A problem after a successful load is shown between the intro and the add form, above the
        // list.
        if (problem is not null) root.Children.Add(new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = true, IsClosable = false, Message = problem });

        root.Children.Add(AddForm(staff));

        // Shows the empty-list hint; when there are no members, the loop below adds nothing.
        if (staff.Staff.Count == 0)
            root.Children.Add(new TextBlock
            {
                Text = "No staff yet. Add the first person above; you'll get a link to open on their device.",
                Style = Ui.Style("Muted"), Margin = new Thickness(2, 0, 0, 0),
            });
        foreach (var member in staff.Staff) root.Children.Add(Member(member));
    }

    private Border Unlock()
    {
        // A new PasswordBox is built on each draw, so a rejected PIN does not reappear in the box.
        var box = new PasswordBox { Header = "Deletion PIN", MaxLength = 64, Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
        var button = new Button { Content = "Unlock staff access", Style = Ui.Style("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left };
        async Task UnlockAsync()
        {
            // An empty box sends nothing, because an empty PIN means none has been entered.
            if (box.Password == "") return;
            // Stored before the request so that this request and every later one use it. A wrong
            // PIN is cleared again by RunAsync.
            pin = box.Password;
            await RunAsync(api => api.ListAsync(pin), button, "Unlocking…");
        }
        button.Click += async (_, _) => await UnlockAsync();
        // Pressing Enter in the box does the same as the button. The fully qualified name is
        // needed because the enclosing namespace also contains a Windows segment.
        box.KeyDown += async (_, args) => { if (args.Key == global::Windows.System.VirtualKey.Enter) await UnlockAsync(); };

        var body = new List<UIElement>
        {
            new TextBlock
            {
                Text = "Who your staff are and what they can do is a protected setting. Enter your deletion PIN to see "
                    + "and change it. It is asked once while the app is open.",
                Style = Ui.Style("Body"),
            },
            box,
        };
        // The red bar appears only after a PIN has been tried, because RunAsync leaves problem
        // null for the first refusal when no PIN was typed.
        if (problem is not null)
            body.Add(new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = true, IsClosable = false, Message = problem });
        body.Add(button);
        return PageKit.Card("\uE72E", "violet", "Staff access is locked",
            "Protected by your deletion PIN, as on ixralio.com.", [.. body]);
    }

    /// <summary>
    /// The server's limits fill in the sentence; for example, 15, 30 and 3 read "for 15 minutes",
    /// "30 days" and "Up to 3 devices".
    /// </summary>
    private static Border Intro(StaffLimits limits) => PageKit.Card("\uE716", "blue", "Staff access",
        "Front-desk staff who register patients, book appointments and run the counter.",
        new TextBlock
        {
            Text = "Let front-desk staff register patients, book appointments, run the day's queue and the dispensing "
                + "counter from their own phone, tablet or computer. Choose for each person what they can do. Staff see "
                + "your patient list with personal details only (name, patient number, date of birth, gender and phone); "
                + "at the counter, today's visits' medicines, labels and fees. They cannot open a record, change or "
                + "cancel an appointment, and never see past visits, diagnoses, notes, reports, messages or earnings.",
            Style = Ui.Style("Body"),
        },
        new TextBlock
        {
            Text = $"Each link works once and for {limits.LinkMinutes} minutes. The device that opens it stays signed in "
                + $"until you sign it out here, or it goes {limits.DeviceIdleDays} days without being used. "
                + $"Up to {limits.MaxDevices} devices per person.",
            Style = Ui.Style("SectionHint"),
        });

    private Border AddForm(StaffAnswer staff)
    {
        // Prefilled from newName so the typed text survives redraws, and every change is copied
        // back into that field.
        var name = new TextBox { Header = "Name", PlaceholderText = "e.g. Nimali Perera", Text = newName, MaxLength = 100, MinWidth = 280 };
        name.TextChanged += (_, _) => newName = name.Text;
        var canAdd = new CheckBox { Content = "Add patients", IsChecked = newCanAdd };
        var canBook = new CheckBox { Content = "Book appointments", IsChecked = newCanBook };
        var canDispense = new CheckBox { Content = "Dispense and take payment", IsChecked = newCanDispense };
        // An unset IsChecked is taken as false.
        canAdd.Click += (_, _) => newCanAdd = canAdd.IsChecked ?? false;
        canBook.Click += (_, _) => newCanBook = canBook.IsChecked ?? false;
        canDispense.Click += (_, _) => newCanDispense = canDispense.IsChecked ?? false;

        // Declared before it is assigned, so the click handler can pass this button to RunAsync as
        // the control to grey.
        Button? add = null;
        add = PageKit.Button("Add staff member", "\uE8FA", async (_, _) =>
        {
            // The values are captured before the await, so the request uses what the form showed
            // at the moment of the click.
            var typed = newName;
            var adds = newCanAdd;
            var books = newCanBook;
            // Without the counter feature, null is sent for dispensing rather than false.
            bool? dispenses = counter ? newCanDispense : null;
            // Success is judged by the list growing. With 2 members before, an answer listing 3
            // resets the form, while an error leaves the count at 2 and keeps the typed values.
            var before = answer?.Staff.Count ?? 0;
            await RunAsync(api => api.AddAsync(pin, typed, adds, books, dispenses), add, "Adding…");
            // A failure (a taken name, the most staff allowed) keeps what was typed, so it can be fixed and tried again.
            if ((answer?.Staff.Count ?? 0) > before)
            {
                newName = "";
                newCanAdd = true;
                newCanBook = false;
                newCanDispense = false;
                // Drawn again because RunAsync already redrew the form with the old values before
                // they were reset here.
                Draw();
            }
        }, primary: true);
        // Disabled once the count reaches MaxStaff, and the card's subtitle then explains why.
        add!.IsEnabled = staff.Staff.Count < staff.Limits.MaxStaff;

        var boxes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        boxes.Children.Add(canAdd);
        boxes.Children.Add(canBook);
        // The dispensing box is added only when the server takes the counter feature.
        if (counter) boxes.Children.Add(canDispense);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(name);
        body.Children.Add(new TextBlock { Text = "This person can", FontSize = 14, Foreground = Ui.Brush("#334862") });
        body.Children.Add(boxes);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(add);
        return PageKit.Card("\uE8FA", "teal", "Add a staff member",
            staff.Staff.Count < staff.Limits.MaxStaff
                ? "You get a one-time link to open on their device."
                : $"You have {staff.Limits.MaxStaff} staff members, the most allowed. Remove one first.",
            body);
    }

    private Border Member(StaffMember member)
    {
        // Three columns: the avatar, then the name and device summary filling the middle, then the
        // actions.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Border
        {
            Style = Ui.Style("Avatar"), Width = 40, Height = 40,
            Child = new TextBlock { Text = Ui.Initials(member.Name), Style = Ui.Style("AvatarText"), FontSize = 13 },
        });

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock { Text = member.Name, Style = Ui.Style("RowTitle") });
        if (member.LinkWaiting) nameRow.Children.Add(Ui.Chip("Link waiting to be opened", "amber"));
        middle.Children.Add(nameRow);
        // Makes the device count plural only when needed: 1 gives "1 device", 2 gives "2 devices".
        middle.Children.Add(new TextBlock
        {
            Text = member.Devices.Count == 0 ? "Not signed in on any device" : $"Signed in on {member.Devices.Count} device{(member.Devices.Count == 1 ? "" : "s")}",
            Style = Ui.Style("Caption"),
        });
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var link = new Button { Content = "New link" };
        ToolTipService.SetToolTip(link, "A one-time link for another device, or one that was signed out");
        // The new link comes back inside the answer, and RunAsync shows it in the link dialog.
        link.Click += async (_, _) =>
            await RunAsync(api => api.NewLinkAsync(pin, member.Id), link, "Making a link…");
        var remove = Ui.IconAction("\uE74D", "Remove", "danger", "Remove " + member.Name);
        remove.Click += async (_, _) =>
        {
            // A confirmation step comes first, and only the primary button sends the removal.
            var dialog = new AppDialog
            {
                XamlRoot = XamlRoot,
                Title = $"Remove {member.Name}?",
                Glyph = "\uE74D",
                Danger = true,
                Content = "Every device they are signed in on is signed out at once, and any link still waiting stops working. "
                    + "Patients they registered and appointments they booked stay.",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                await RunAsync(api => api.RemoveAsync(pin, member.Id), remove);
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(link);
        actions.Children.Add(remove);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var canAdd = new CheckBox { Content = "Add patients", IsChecked = member.CanAddPatients };
        var canBook = new CheckBox { Content = "Book appointments", IsChecked = member.CanBookAppointments };
        var canDispense = new CheckBox { Content = "Dispense and take payment", IsChecked = member.CanDispense };
        // Only the boxes in this array get handlers and go into the layout, so without the counter
        // feature the dispensing box is built but never shown.
        var boxes = counter ? new[] { canAdd, canBook, canDispense } : new[] { canAdd, canBook };
        foreach (var box in boxes)
            box.Click += async (sender, _) =>
            {
                // Each click sends all of the rights together, read from the boxes' current
                // states, not just the one that changed.
                bool? dispenses = counter ? canDispense.IsChecked ?? false : null;
                // Only the one that was just clicked says it is working; the rest are greyed until it answers.
                var others = boxes.Where(box => box != sender).ToList();
                others.ForEach(box => box.IsEnabled = false);
                await RunAsync(api => api.SetPermissionsAsync(pin, member.Id, canAdd.IsChecked ?? false, canBook.IsChecked ?? false, dispenses),
                    sender as Control);
                others.ForEach(box => box.IsEnabled = true);
                if (problem is not null) Draw();
            };

        var rights = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        rights.Children.Add(new TextBlock { Text = "Can", FontSize = 14, Foreground = Ui.Brush("#5B6F86"), VerticalAlignment = VerticalAlignment.Center });
        foreach (var box in boxes) rights.Children.Add(box);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(grid);
        body.Children.Add(rights);

        // The device list is built only when there is at least one device, and the card's bottom
        // padding changes to suit.
        if (member.Devices.Count > 0)
        {
            var devices = new StackPanel();
            foreach (var device in member.Devices)
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock
                {
                    Text = device.Browser,
                    FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#172D49"),
                });
                // When returns an empty string for a default timestamp, so an unknown time leaves
                // only the words around it.
                text.Children.Add(new TextBlock
                {
                    Text = "Signed in " + When(device.SignedInAt) + " · last used " + When(device.LastActiveAt),
                    Style = Ui.Style("Caption"),
                });
                row.Children.Add(text);

                var signOut = new HyperlinkButton { Content = "Sign out", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                signOut.Click += async (_, _) =>
                    await RunAsync(api => api.SignOutDeviceAsync(pin, device.Id), signOut, "Signing out…");
                Grid.SetColumn(signOut, 1);
                row.Children.Add(signOut);

                // A thin top border separates each device row from the one above it.
                devices.Children.Add(new Border
                {
                    BorderBrush = Ui.Brush("#EEF3F8"), BorderThickness = new Thickness(0, Ui.Hair, 0, 0),
                    Padding = new Thickness(0, 10, 0, 10), Child = row,
                });
            }
            body.Children.Add(devices);
        }

        // The bottom padding is 8 with devices and 18 without, since the device rows bring their
        // own padding.
        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(22, 18, 22, member.Devices.Count > 0 ? 8 : 18), Child = body };
    }

    /// <summary>Shows a fresh link and its QR. The address is shown once and is not kept, so it can be read out
    /// or scanned here before the dialog is closed.</summary>
    private async Task ShowLinkAsync(StaffLink link)
    {
        var panel = new StackPanel { Spacing = 14, Width = 420 };
        // A data URL that is not a PNG, or that fails to decode, gives null, and the dialog then
        // shows only the address.
        var qr = await QrAsync(link.QrDataUrl);
        if (qr is not null)
            panel.Children.Add(new Border
            {
                BorderBrush = Ui.Brush("#D3DFEC"), BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center, Background = Ui.Brush("#FFFFFF"),
                Child = new Image { Source = qr, Width = 220, Height = 220 },
            });
        panel.Children.Add(new TextBlock { Text = "Scan it with their phone or tablet, or open this address on their computer:", Style = Ui.Style("Body"), TextAlignment = TextAlignment.Left });
        // Read-only but still selectable, so the address can also be copied by hand.
        var box = new TextBox { Text = link.Url, IsReadOnly = true, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(box);
        // Replaces the whole button content with "Copied", dropping its pictograph. It is not
        // restored, because the dialog is closed afterwards.
        var copy = PageKit.Button("Copy the address", "\uE8C8", (sender, _) =>
        {
            var data = new DataPackage();
            data.SetText(link.Url);
            Clipboard.SetContent(data);
            if (sender is Button sent) sent.Content = "Copied";
        }, primary: false);
        copy.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(copy);
        panel.Children.Add(PageKit.Note($"It works once, and for {link.Minutes} minutes. It is not shown again: if it runs out, make a new link.", "\uE946", "amber"));

        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Link for {link.StaffName}",
            Note = "Open it on the device they will use.",
            Glyph = "\uE71B",
            Content = panel,
            CloseButtonText = "Done",
        };
        // Awaited, so RunAsync keeps busy set until the dialog closes, and other requests are
        // dropped in the meantime.
        await dialog.ShowAsync();
    }

    private static async Task<BitmapImage?> QrAsync(string dataUrl)
    {
        // Only base64 PNG data URLs are accepted, and only the text after the first comma is
        // decoded.
        var comma = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || comma < 0) return null;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // The writer is disposed once StoreAsync has written the bytes into the stream, before
            // the image reads from it.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(Convert.FromBase64String(dataUrl[(comma + 1)..]));
                await writer.StoreAsync();
            }
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception ex) when (ex is FormatException or System.Runtime.InteropServices.COMException) { return null; }
    }

    /// <summary>
    /// A default value stands for "no time" and gives an empty string; any other time is shown in
    /// local time.
    /// </summary>
    private static string When(DateTimeOffset when) =>
        when == default ? "" : when.ToLocalTime().ToString("d MMM yyyy, HH:mm", Culture);
}
