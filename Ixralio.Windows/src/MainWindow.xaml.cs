/*
 * Hosts the app's single navigation frame and layers an optional intro video and an idle lock
 * screen over it. The constructor sets up the window and title bar, tracks pointer and key input
 * for idle detection, starts the intro when asked, and then calls ShowStart. The app therefore
 * loads the first page behind the still-opaque intro. A 100 ms watch timer in PlayIntro decides
 * when EndIntro fades the intro out. It bases this on playback end or failure, timeouts, and
 * FirstScreenReady. Lock and Unlock_Click hide and restore the frame, and ShowStart and SignOut
 * move between the linked and signed-out states through AppServices.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;
using WinRT.Interop;

namespace Ixralio.Windows;

public sealed partial class MainWindow : Window
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// Idle span checked by idleTimer every 30 seconds, so a lock lands between 30:00 and about
    /// 30:30 after the last input.
    /// </summary>
    private static readonly TimeSpan IdleLock = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Refreshed by the pointer-move and key-down handlers and by a successful unlock, so the idle
    /// timer doesn't relock straight away.
    /// </summary>
    private DateTimeOffset lastInput = DateTimeOffset.Now;
    private readonly DispatcherTimer idleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    // The intro is revealed away once it has played (or failed, or timed out) and the
    // first page is ready.
    private global::Windows.Media.Playback.MediaPlayer? introPlayer;
    private readonly DateTimeOffset introStarted = DateTimeOffset.Now;
    /// <summary>
    /// Set once by EndIntro, after which the Loaded handler, the watch timer and any later EndIntro
    /// call all stand down.
    /// </summary>
    private bool introEnding;
    /// <summary>
    /// First moment the intro counts as finished, from MediaEnded, MediaFailed or a watch timeout;
    /// the ??= assignments keep the earliest one.
    /// </summary>
    private DateTimeOffset? introPlayed;
    private DispatcherQueueTimer? introWatch;

    /// <summary>Plays the brand play-through on top; the app renders behind it while it
    /// runs. When motion is off (or the intro clip is missing), the app opens directly.</summary>
    public MainWindow(bool introduce = false)
    {
        InitializeComponent();
        if (introduce)
        {
            PlayIntro();
        }
        // Each navigation runs the page entrance motion on the new content.
        RootFrame.Navigated += (_, e) => Motion.EnterPage(RootFrame.Content, false);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Ixralio.ico"));
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1360, 880));
        // Draw a slim white app header above the frames instead of in the title bar.
        ExtendsContentIntoTitleBar = true;
        // The tall caption height leaves room for the client-drawn header.
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // Caption buttons share the client's white header. Minimize/Restore/Close stay dark navy.
        var white = Microsoft.UI.Colors.White;
        var ink = global::Windows.UI.Color.FromArgb(255, 15, 44, 72);
        var muted = global::Windows.UI.Color.FromArgb(255, 138, 155, 176);
        var titleBar = AppWindow.TitleBar;
        titleBar.BackgroundColor = titleBar.InactiveBackgroundColor = white;
        titleBar.ButtonBackgroundColor = titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = titleBar.ForegroundColor = titleBar.ButtonPressedForegroundColor =
            titleBar.ButtonHoverForegroundColor = ink;
        titleBar.ButtonInactiveForegroundColor = titleBar.InactiveForegroundColor = muted;
        titleBar.ButtonHoverBackgroundColor = global::Windows.UI.Color.FromArgb(255, 238, 243, 249);
        titleBar.ButtonPressedBackgroundColor = global::Windows.UI.Color.FromArgb(255, 230, 240, 250);
        // The window is first sized to 1360×880, the size it restores to, then maximized with a
        // 960 px minimum width.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 960;
            presenter.Maximize();
        }
        // handledEventsToo makes input count as activity even when a child control has already
        // handled the event.
        Root.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => lastInput = DateTimeOffset.Now), handledEventsToo: true);
        Root.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler((_, _) => lastInput = DateTimeOffset.Now), handledEventsToo: true);
        idleTimer.Tick += (_, _) =>
        {
            // Locks only while a database is open and the overlay isn't already showing.
            if (AppServices.Current.Database != null && LockOverlay.Visibility == Visibility.Collapsed
                && DateTimeOffset.Now - lastInput > IdleLock)
            {
                Lock();
            }
        };
        idleTimer.Start();
        // Runs after PlayIntro, so the first page navigates and lays out underneath the intro
        // overlay.
        ShowStart();
    }

    private void PlayIntro()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Intro", "logo-animation.mp4");
        // With motion off or no clip, Intro is never made visible and no watch timer starts.
        if (!Motion.Enabled || !File.Exists(path))
        {
            return;
        }
        try
        {
            // AutoPlay is off because playback is started from Intro.Loaded, once the video
            // element is attached.
            introPlayer = new global::Windows.Media.Playback.MediaPlayer { IsMuted = true, AutoPlay = false };
            // Media events arrive off the UI thread, so the timestamp is set through the
            // dispatcher queue.
            introPlayer.MediaEnded += (_, _) => DispatcherQueue.TryEnqueue(() => introPlayed ??= DateTimeOffset.Now);
            introPlayer.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() => introPlayed ??= DateTimeOffset.Now);
            introPlayer.Source = global::Windows.Media.Core.MediaSource.CreateFromStream(
                File.OpenRead(path).AsRandomAccessStream(), "video/mp4");
        }
        catch (Exception ex)
        {
            App.Log(ex);
            // A player that was partly built is released, and the intro stays hidden.
            introPlayer?.Dispose();
            introPlayer = null;
            return;
        }
        Intro.Visibility = Visibility.Visible;
        Intro.Loaded += (_, _) =>
        {
            Intro.Focus(FocusState.Programmatic);
            // Skips starting playback if the intro was already skipped or ended before it loaded.
            if (introPlayer == null || introEnding)
            {
                return;
            }
            IntroVideo.SetMediaPlayer(introPlayer);
            introPlayer.Play();
        };
        var startedAt = DateTimeOffset.Now;
        var everPlayed = false;
        introWatch = DispatcherQueue.CreateTimer();
        introWatch.Interval = TimeSpan.FromMilliseconds(100);
        introWatch.Tick += (timer, _) =>
        {
            if (introEnding)
            {
                timer.Stop();
                return;
            }
            var now = DateTimeOffset.Now;
            var playing = introPlayer?.PlaybackSession.PlaybackState
                is global::Windows.Media.Playback.MediaPlaybackState.Playing;
            // Latches true the first time any tick sees the Playing state.
            everPlayed |= playing;
            if (introPlayed == null)
            {
                // Treats the clip as played when it hasn't started within 1.5 s, or after 8 s in
                // any case. For example, a clip stuck at start gets introPlayed set on the first
                // tick past 1.5 s.
                if ((!everPlayed && now - startedAt > TimeSpan.FromSeconds(1.5)) || now - startedAt > TimeSpan.FromSeconds(8))
                {
                    introPlayed = now;
                }
            }
            if (introPlayed is { } playedAt)
            {
                // && binds before ||. The intro therefore ends once the first screen is ready and
                // 250 ms have passed since playback finished, or after 20 s regardless. For
                // example, if the page is ready 100 ms after playback ends, the fade begins on the
                // first tick past 250 ms.
                if (FirstScreenReady() && now - playedAt > TimeSpan.FromMilliseconds(250) || now - playedAt > TimeSpan.FromSeconds(20))
                {
                    timer.Stop();
                    EndIntro();
                }
                else if (now - playedAt > TimeSpan.FromMilliseconds(400))
                {
                    // While waiting for the page past 400 ms, dots show as a loading cue, placed
                    // under the name only if the animation really played.
                    ShowIntroDots(everPlayed);
                }
            }
            else if (playing)
            {
                // Hides the dots whenever the clip is playing, so they don't cover the animation.
                IntroDots.Opacity = 0;
            }
            else if (now - startedAt > TimeSpan.FromMilliseconds(300))
            {
                // Before playback starts, centered dots appear after 300 ms.
                ShowIntroDots(false);
            }
        };
        introWatch.Start();
    }

    private void ShowIntroDots(bool underName)
    {
        // After the animation has played, place the dots under the name; otherwise
        // keep them centered.
        IntroDots.Margin = new Thickness(0, underName ? 200 : 0, 0, 0);
        IntroDots.Opacity = 1;
    }

    private bool FirstScreenReady()
    {
        // The shell page must also report PageReady. Any other page only needs to be loaded, and
        // empty content counts as not ready.
        return RootFrame.Content switch
        {
            ShellPage shell => shell.IsLoaded && shell.PageReady,
            FrameworkElement element => element.IsLoaded,
            _ => false,
        };
    }

    private void Intro_Skip(object sender, RoutedEventArgs e)
    {
        EndIntro();
    }

    private void EndIntro()
    {
        // The skip handler and the watch timer can both reach this, and it also returns when the
        // intro was never shown.
        if (introEnding || Intro.Visibility == Visibility.Collapsed)
        {
            return;
        }
        introEnding = true;
        // The app beneath is already laid out behind the still-opaque intro; fade the
        // intro away to reveal it while the page settles once more. Any input skips.
        Motion.EnterPage(RootFrame.Content, false);
        var visual = ElementCompositionPreview.GetElementVisual(Intro);
        var c = visual.Compositor;
        var fade = c.CreateScalarKeyFrameAnimation();
        // A single key frame at progress 1 animates from the current opacity down to 0.
        fade.InsertKeyFrame(1f, 0f, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.22f, 1f), new System.Numerics.Vector2(0.36f, 1f)));
        fade.Duration = TimeSpan.FromMilliseconds(420);
        // The scoped batch raises Completed once the fade started inside it has finished.
        var batch = c.CreateScopedBatch(Microsoft.UI.Composition.CompositionBatchTypes.Animation);
        visual.StartAnimation("Opacity", fade);
        batch.End();
        batch.Completed += (_, _) =>
        {
            Intro.Visibility = Visibility.Collapsed;
            // The player is detached from the element before it is disposed.
            IntroVideo.SetMediaPlayer(null);
            introPlayer?.Dispose();
            introPlayer = null;
        };
    }

    /// <summary>Shows the right first page: the shell when this PC is linked, sign-in otherwise.</summary>
    public void ShowStart(string? message = null)
    {
        var services = AppServices.Current;
        if (services.IsLinked)
        {
            try
            {
                // Open can throw, so the Unlinked subscription and navigation only happen after it
                // succeeds. The handler runs SignOut on the UI thread.
                services.Open();
                services.Sync.Unlinked += reason =>
                    DispatcherQueue.TryEnqueue(() => SignOut(reason));
                RootFrame.Navigate(typeof(ShellPage));
                return;
            }
            catch (Exception ex)
            {
                // The downloaded database didn't open. Show sign-in explaining why
                // rather than failing the launch.
                services.Unlink();
                message = "This PC's copy of your records couldn't be opened (" + ex.Message + "). Sign in again to download it.";
            }
        }
        // Reached when the PC isn't linked or the database failed to open; the message is passed
        // as the navigation parameter.
        RootFrame.Navigate(typeof(SignInPage), message);
    }

    public void SignOut(string? reason = null)
    {
        // Release any custom title bar a page had set.
        SetTitleBar(null);
        // Unlinks first, then drops drafts and hides any lock so the sign-in page is actually
        // visible.
        AppServices.Current.Unlink();
        VisitPage.ForgetDrafts();
        LockOverlay.Visibility = Visibility.Collapsed;
        RootFrame.Visibility = Visibility.Visible;
        // Clearing the back stack keeps Back from returning to signed-in pages.
        RootFrame.BackStack.Clear();
        RootFrame.Navigate(typeof(SignInPage), reason);
    }

    public void Lock()
    {
        LockOverlay.Visibility = Visibility.Visible;
        // Collapsing the frame keeps records from showing behind the lock overlay.
        RootFrame.Visibility = Visibility.Collapsed;
        Motion.FadeIn(LockOverlay);
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the prompt so repeated clicks can't start overlapping verifications;
        // finally re-enables it.
        UnlockButton.IsEnabled = false;
        try
        {
            if (await global::Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync()
                != global::Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available)
            {
                // Without a PIN or Hello, Windows can't confirm this person is at the
                // keyboard. Say how to set it up, and sign out rather than guess.
                LockMessage.Text = "Windows Hello isn't set up on this PC, so the app can't confirm it's you. Set up a Windows PIN or Hello in Windows Settings → Accounts → Sign-in options. Until then, sign in again to continue.";
                UnlockButton.Content = "Sign in again";
                // Swaps the click handler so the same button now signs out instead of prompting.
                UnlockButton.Click -= Unlock_Click;
                UnlockButton.Click += (_, _) => SignOut("Signed out because Windows Hello isn't set up on this PC.");
                return;
            }
            // The prompt must be owned by this window.
            var result = await global::Windows.Security.Credentials.UI.UserConsentVerifierInterop
                .RequestVerificationForWindowAsync(WindowNative.GetWindowHandle(this), "Unlock Ixralio");
            // Any result other than Verified, such as a cancel, leaves the lock in place, and the
            // button is enabled again for a retry.
            if (result == global::Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified)
            {
                lastInput = DateTimeOffset.Now;
                LockOverlay.Visibility = Visibility.Collapsed;
                RootFrame.Visibility = Visibility.Visible;
                Motion.FadeIn(RootFrame);
            }
        }
        finally
        {
            UnlockButton.IsEnabled = true;
        }
    }

    /// <summary>Second launches ask the running instance to come up. Restore it if it
    /// had been minimized.</summary>
    public void BringToFront()
    {
        // A minimized window is restored before activation so it doesn't stay on the taskbar.
        if (AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }
        Activate();
        // Activate alone can't take the foreground from a different process.
        SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    public async void ShowError(string title, string message)
    {
        // Without a XamlRoot, for example before content exists, no dialog is shown and the call
        // returns silently.
        if (Content?.XamlRoot == null)
        {
            return;
        }
        var dialog = new AppDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot,
            Glyph = "\uE7BA",
            Tone = "amber",
        };
        try
        {
            await dialog.ShowAsync();
        }
        catch (COMException ex)
        {
            App.Log(ex);
        }
    }
}
