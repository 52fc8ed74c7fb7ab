/*
 * Runs the main window of an RTP audio sender. The user picks a capture source and a PCM format,
 * and an AudioInput's sample callback feeds whichever RtpSender is current. Destinations appear in
 * a table built in code. A 100 ms DispatcherTimer drives UpdateStatus, which polls trial expiry,
 * checks the device about once a second, moves the level meters and copies each destination's
 * sender snapshot into its Row. The sender field is written with Volatile and Interlocked because
 * the capture callback reads it off the UI thread. The dialogOpen flag keeps ContentDialogs to one
 * at a time and makes closing ask first while streaming. Settings edits are saved at once and
 * pushed to a running sender through Configure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;

namespace Galvonix.RtpSender;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor, either from Settings.Load or as fresh defaults when
    /// loading fails.
    /// </summary>
    private readonly Settings settings;
    private readonly Licensing licensing = new();
    /// <summary>
    /// Each tick calls UpdateStatus, so meters, badges and counters refresh ten times a second.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Maps a destination Id to the controls of its table row. BuildRows rebuilds it, and every
    /// tick UpdateStatus indexes it for each destination in settings, so it must hold an entry for
    /// every one.
    /// </summary>
    private readonly Dictionary<Guid, Row> rows = [];
    private readonly ChannelMeter leftMeter = new("L", "Left input level in dBFS");
    private readonly ChannelMeter rightMeter = new("R", "Right input level in dBFS");
    private readonly ChannelMeter monoMeter = new("M", "Mono input level in dBFS");
    /// <summary>
    /// While true, SourceChanged and FormatChanged return at once, so selections made in code do
    /// not save or reopen the input. It starts true so the constructor's own assignments are
    /// ignored.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Last result of CanStream, cached by UpdateLicenceStatus. UpdateStatus watches it go from
    /// true to false to end a trial stream exactly once.
    /// </summary>
    private bool trialAvailable;
    /// <summary>
    /// The open capture: replaced by OpenInput and set to null by CloseInput.
    /// </summary>
    private AudioInput? input;
    /// <summary>
    /// Non-null only while streaming. The capture callback reads it on another thread, so it is
    /// published with Volatile.Write and cleared with Interlocked.Exchange.
    /// </summary>
    private RtpSender? sender;
    /// <summary>
    /// Set while any ContentDialog is up or about to be shown; other dialog paths return early when
    /// it is set, and closing the window is held back.
    /// </summary>
    private bool dialogOpen;
    /// <summary>
    /// Environment.TickCount64 value of the last IsAvailable poll, used to limit the poll to once
    /// per 1000 ms.
    /// </summary>
    private long lastAvailabilityCheck;
    /// <summary>
    /// Shared by every badge; SetBadge chooses among the live, idle and error pairs from the status
    /// text.
    /// </summary>
    private static readonly Brush LiveBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 216, 242, 212));
    private static readonly Brush LiveForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 94, 36));
    private static readonly Brush IdleBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 234, 242));
    private static readonly Brush IdleForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 39, 50, 70));
    private static readonly Brush ErrorBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 222, 222));
    private static readonly Brush ErrorForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 32, 39));
    /// <summary>
    /// Layout shared by the header and every row. Star columns split the leftover width 1 : 1.3,
    /// and the others are fixed pixel widths. TableRow expects one cell per entry, in this order.
    /// </summary>
    private static readonly (string Name, double Width, bool Star)[] Columns =
    [
        ("Name", 1, true), ("Address", 1.3, true), ("Status", 116, false), ("RTP PT", 58, false), ("Packets sent", 104, false),
        ("Send errors", 92, false), ("Enabled", 68, false), ("Actions", 135, false)
    ];

    /// <summary>
    /// Holds the controls that UpdateStatus rewrites for one destination. ErrorDetail is the
    /// wrapped line under the row, shown only when the snapshot's detail text is non-empty.
    /// </summary>
    private sealed record Row(Border Badge, TextBlock Status, TextBlock Packets, TextBlock Errors, TextBlock ErrorDetail);

    /// <summary>
    /// Order matters here. Sources and format are selected while loading is still true, and rows
    /// are built before the timer starts, because the timer needs them. Opening the device and
    /// auto-streaming are queued for later.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        HeaderIcon.Source = new BitmapImage(new Uri(Path.Combine(assets, "Galvonix-RTP-S.png")));
        AppWindow.SetIcon(Path.Combine(assets, "Galvonix-RTP-S.ico"));
        // Centres the window on the nearest display's work area and caps it at 1360 x 825. On a
        // 1920 x 1040 work area at the origin this gives 1360 x 825 at (280, 107). On a 1280 x 720
        // one the window fills the whole work area.
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var width = Math.Min(1360, work.Width);
        var height = Math.Min(825, work.Height);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
        // Every resize re-runs the breakpoint layout with the new width.
        Root.SizeChanged += (_, args) => ArrangeDashboard(args.NewSize.Width);
        Root.Loaded += (_, _) =>
        {
            // Keep the established responsive layouts usable instead of over-compressing them.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                // The minimum size is given in view pixels and scaled by RasterizationScale, which
                // needs XamlRoot and so waits for Loaded. At a scale of 1.5 the minimum is 690 x
                // 570.
                presenter.PreferredMinimumWidth = (int)(460 * Root.XamlRoot.RasterizationScale);
                presenter.PreferredMinimumHeight = (int)(380 * Root.XamlRoot.RasterizationScale);
            }
        };
        // The table content follows the table's width less 2 but never drops below 850. At 850 the
        // fixed columns, padding and spacing take 653, leaving 197 for Name and Address.
        DestinationTable.SizeChanged += (_, args) => TableContent.Width = Math.Max(850, args.NewSize.Width - 2);
        MeterContent.Children.Add(leftMeter);
        MeterContent.Children.Add(rightMeter);
        MeterContent.Children.Add(monoMeter);
        MeterContent.Children.Add(ChannelMeter.CreateScale());
        // The header goes through the same TableRow as the data rows, so its columns line up with
        // them.
        TableHeader.Content = TableRow([.. Columns.Select(column => Cell(column.Name, true))]);
        try { settings = Settings.Load(); }
        catch (Exception error) { settings = new Settings(); Report("Settings could not be loaded", error); }
        if (settings.StartWithWindows)
        {
            // Only runs when startup with Windows is on; a failure is reported and does not stop
            // the window.
            try { Settings.MigrateSignInStartup(); }
            catch (Exception error) { Report("Windows sign-in shortcut could not be updated", error); }
        }
        // Any rate other than 44100 selects index 1, the 48 kHz entry that FormatChanged writes
        // back. Channels map 1 to index 0 and 2 to index 1.
        Rates.SelectedIndex = settings.SampleRate == 44100 ? 0 : 1;
        Channels.SelectedIndex = settings.Channels - 1;
        RefreshSources();
        loading = false;
        // Runs after loading is cleared. It sets the bitrate text and meters and builds the
        // destination rows for the loaded format.
        ApplyFormat();
        UpdateLicenceStatus();
        timer.Tick += (_, _) => UpdateStatus();
        timer.Start();
        AppWindow.Closing += OnWindowClosing;
        // The timer stops first so no tick touches released objects. Streaming then stops before
        // the capture device is closed.
        Closed += (_, _) => { timer.Stop(); StopStreaming(); CloseInput(); };
        DispatcherQueue.TryEnqueue(() =>
        {
            // Queued on the dispatcher, so the device opens and auto-streaming starts only after
            // the constructor has returned.
            OpenInput();
            if (settings.AutoStream)
                StartStreaming();
        });
    }

    /// <summary>
    /// Re-enumerates devices and re-selects the saved source by Id. If it is missing, the selection
    /// is null and settings.Source is kept, so the message can name it and a later refresh can find
    /// it again.
    /// </summary>
    private void RefreshSources()
    {
        try
        {
            var sources = AudioInput.Enumerate();
            var previous = sources.FirstOrDefault(source => source.Id == settings.Source?.Id);
            Sources.ItemsSource = sources;
            Sources.SelectedItem = previous;
            // Only a found device replaces the saved one, swapping in the freshly enumerated
            // instance.
            if (previous is not null)
                settings.Source = previous;
            SourceStatus.Text = previous is null && settings.Source is not null
                ? $"Unavailable: {settings.Source.Name}. Reconnect it and refresh, or select another device."
                : previous is null ? "Select a recording input or playback device." : "";
        }
        catch (Exception error) { SourceStatus.Text = "Unable to list audio devices: " + error.Message; }
    }

    private void RefreshClicked(object sender, RoutedEventArgs args)
    {
        // Setting loading around the refresh stops the re-selection from reopening a working
        // input; a new input is opened only when none is open.
        loading = true; RefreshSources(); loading = false;
        if (input is null) OpenInput();
    }

    private void SourceChanged(object sender, SelectionChangedEventArgs args)
    {
        if (loading) return;
        // A cleared selection stores a null source; OpenInput then closes the current device and
        // opens nothing.
        settings.Source = Sources.SelectedItem as Source;
        Save(); OpenInput();
    }

    private void FormatChanged(object sender, SelectionChangedEventArgs args)
    {
        if (loading) return;
        // These combo boxes are disabled while streaming, so a format change never reaches a
        // running sender.
        settings.SampleRate = Rates.SelectedIndex == 0 ? 44100 : 48000;
        settings.Channels = Channels.SelectedIndex + 1;
        ApplyFormat(); Save(); OpenInput();
    }

    private void ApplyFormat()
    {
        // 16-bit PCM: rate x 16 x channels. For example, 48000 stereo gives 1536 and shows as
        // "1,536 kbps", and 44100 mono gives 705.6, shown as "705.6 kbps".
        var kilobitsPerSecond = settings.SampleRate * 16 * settings.Channels / 1000.0;
        Bitrate.Text = $"{kilobitsPerSecond:#,0.#} kbps";
        var stereo = settings.Channels == 2;
        MeterTitle.Text = stereo ? "Stereo input" : "Mono input";
        leftMeter.Visibility = rightMeter.Visibility = stereo ? Visibility.Visible : Visibility.Collapsed;
        monoMeter.Visibility = stereo ? Visibility.Collapsed : Visibility.Visible;
        // Rows are rebuilt because the payload type column depends on the rate and channel count.
        BuildRows();
    }

    /// <summary>
    /// Always releases the current device first; with no selection it leaves no input open.
    /// </summary>
    private void OpenInput()
    {
        CloseInput();
        if (Sources.SelectedItem is not Source selected) return;
        // Declared before the try so the error callback can capture it and compare it with input.
        // Errors from an input that has since been replaced are then ignored.
        AudioInput? opened = null;
        try
        {
            // The sample callback runs on the capture thread. It hands samples to the current
            // sender, and they are dropped while the sender is null. The error callback queues the
            // failure back onto the UI thread.
            opened = new AudioInput(selected, settings.SampleRate, settings.Channels,
                (samples, count) => Volatile.Read(ref sender)?.Write(new ReadOnlySpan<float>(samples, 0, count)),
                error => DispatcherQueue.TryEnqueue(() => { if (opened == input) InputFailed(error?.Message ?? "Audio capture stopped."); }));
            // Assigned before Start, so an error queued during Start still matches input when it
            // runs. If Start throws, the catch closes it through InputFailed.
            input = opened;
            opened.Start();
            SourceStatus.Text = "Using " + selected.Name;
        }
        catch (Exception error) { InputFailed(error.Message); }
    }

    private void InputFailed(string message)
    {
        // Streaming stops before the device is released, so the sender is no longer fed by a
        // failing capture.
        StopStreaming();
        CloseInput();
        SourceStatus.Text = "Source unavailable. " + message + " Refresh devices or select another source.";
    }

    private void CloseInput()
    {
        // The field is cleared before Dispose, so nothing reached during disposal finds the old
        // input still current.
        var old = input; input = null;
        old?.Dispose();
    }

    private void ToggleStream(object source, RoutedEventArgs args)
    {
        if (sender is null) StartStreaming();
        else StopStreaming();
    }

    private void StartStreaming()
    {
        // Order: licence check, then an input (one open attempt if needed), then the sender.
        if (!licensing.CanStream())
        {
            SetStreamStatus("Stopped", "Import a licence to continue.");
            UpdateLicenceStatus();
            return;
        }
        if (input is null) OpenInput();
        if (input is null)
        {
            SetStreamStatus("Stopped", "Cannot start. Select an available audio source.");
            return;
        }
        RtpSender created;
        try
        {
            // A trial sender gets the trial expiry; a licensed one gets null.
            created = new RtpSender(settings.SampleRate, settings.Channels, licensing.Licensed ? null : licensing.TrialExpiry);
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Only Win32Exception is caught here and shown as a timing failure; other exceptions
            // from the constructor are not caught.
            SetStreamStatus("Stopped", "RTP timing is unavailable.");
            Report("Streaming could not start", error); return;
        }
        // Destinations are configured before the sender is published, so the capture thread never
        // writes to an unconfigured sender.
        created.Configure(settings.Destinations);
        Volatile.Write(ref sender, created);
        // Source and format are locked while streaming because the sender was built for this
        // format.
        Sources.IsEnabled = Rates.IsEnabled = Channels.IsEnabled = false;
        StreamGlyph.Text = "■";
        StreamAction.Text = "Stop streaming";
        UpdateStatus();
    }

    private void StopStreaming()
    {
        // Exchange takes and clears the sender in one step. The capture thread stops writing to
        // it, and it is disposed only once even if called again; with no sender, only the UI is
        // reset.
        Interlocked.Exchange(ref sender, null)?.Dispose();
        Sources.IsEnabled = Rates.IsEnabled = Channels.IsEnabled = true;
        StreamGlyph.Text = "▶";
        StreamAction.Text = "Start streaming";
        SetStreamStatus("Stopped");
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // When the trial runs out while unlicensed, this fires once, since trialAvailable is
        // reset. It stops any stream and disables the button.
        if (!licensing.Licensed && trialAvailable && !licensing.CanStream())
        {
            trialAvailable = false;
            if (sender is not null) StopStreaming();
            SetStreamStatus("Stopped", "Import a licence to continue.");
            UpdateLicenceStatus();
        }
        // Device availability is polled at most once per second; an exception from the poll counts
        // as a failure.
        if (input is not null && Environment.TickCount64 - lastAvailabilityCheck >= 1000)
        {
            lastAvailabilityCheck = Environment.TickCount64;
            try { if (!input.IsAvailable) InputFailed("The audio device was disconnected or disabled."); }
            catch (Exception error) { InputFailed(error.Message); }
        }
        // With no input the peaks are (0, 0), so the meters fall. In mono only Left is used.
        var peaks = input?.ReadPeaks() ?? (0, 0);
        var now = Environment.TickCount64;
        if (settings.Channels == 2)
        {
            leftMeter.Update(peaks.Left, now);
            rightMeter.Update(peaks.Right, now);
        }
        else monoMeter.Update(peaks.Left, now);
        if (sender is not null)
        {
            // "No enabled destinations" takes precedence over "Waiting for audio"; with neither,
            // the note is hidden.
            var note = !settings.Destinations.Any(destination => destination.Enabled) ? "No enabled destinations"
                : input?.HasRecentAudio != true ? "Waiting for audio" : "";
            SetStreamStatus("Streaming", note);
        }
        foreach (var destination in settings.Destinations)
        {
            var row = rows[destination.Id];
            // When stopped, packet and error counts are left as they were; only the badge changes.
            if (sender is null)
                SetBadge(row.Badge, row.Status, destination.Enabled ? "Stopped" : "Disabled");
            else
            {
                // Each streaming tick copies the sender's state, counts and detail for this
                // destination into its row.
                var (state, packets, detail, errors) = sender.Snapshot(destination.Id);
                SetBadge(row.Badge, row.Status, state);
                row.Packets.Text = $"{packets:N0}";
                row.Errors.Text = $"{errors:N0}";
                row.ErrorDetail.Text = detail;
                row.ErrorDetail.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    private void UpdateLicenceStatus()
    {
        // Also disables the start button when neither a licence nor a trial allows streaming.
        trialAvailable = licensing.CanStream();
        StreamButton.IsEnabled = trialAvailable;
    }

    private string GetLicenceStatus()
    {
        if (licensing.Licensed)
            return "Licensed to " + licensing.Customer;
        // Relies on TrialExpiry having a value whenever an unlicensed copy has a trial. "g" shows
        // the local short date and time.
        return trialAvailable
            ? $"Trial ends {licensing.TrialExpiry!.Value.ToLocalTime():g}. Three tones sound every 60 seconds while streaming."
            : "Trial expired or unavailable. Import a licence to continue streaming.";
    }

    private async System.Threading.Tasks.Task ImportLicenceAsync()
    {
        // Runs after the licence dialog has closed and cleared the flag, so only a still-open
        // dialog blocks it.
        if (dialogOpen) return;
        dialogOpen = true;
        try
        {
            var picker = new FileOpenPicker();
            // The picker is tied to this window's handle before use.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".lic");
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;
            var properties = await file.GetBasicPropertiesAsync();
            // The file size is checked before reading, so anything over 16 KiB is rejected unread.
            if (properties.Size > 16 * 1024) throw new InvalidDataException("The licence is too large.");
            var text = await Windows.Storage.FileIO.ReadTextAsync(file);
            // A licence that fails to import throws and is reported by the catch below.
            licensing.Import(text);
            // A running sender is told directly, so a trial stream switches over without
            // restarting.
            sender?.ActivateLicence();
            UpdateLicenceStatus();
            if (sender is null) SetStreamStatus("Stopped");
        }
        catch (Exception error) { Report("Licence could not be imported", error); }
        finally { dialogOpen = false; }
    }

    /// <summary>
    /// The licence dialog closes, clearing dialogOpen, before import or removal runs, so their own
    /// dialogs can open.
    /// </summary>
    private async void ShowLicenceFromMenu(object sender, RoutedEventArgs args)
    {
        if (dialogOpen)
            return;
        UpdateLicenceStatus();
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = "galvonix-rtp-sender-1" });
        content.Children.Add(new TextBlock { Text = GetLicenceStatus(), TextWrapping = TextWrapping.Wrap });
        // An empty SecondaryButtonText hides the remove button when there is no licence.
        var dialog = new ContentDialog
        {
            Title = "Licence",
            Content = content,
            PrimaryButtonText = "Import licence file",
            SecondaryButtonText = licensing.Licensed ? "Remove licence" : "",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        var result = await ShowMenuDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
            await ImportLicenceAsync();
        else if (result == ContentDialogResult.Secondary)
            await RemoveLicenceAsync();
    }

    private async System.Threading.Tasks.Task RemoveLicenceAsync()
    {
        // Does nothing without a licence or while another dialog is up.
        if (!licensing.Licensed || dialogOpen) return;
        dialogOpen = true;
        try
        {
            var confirm = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Remove this licence?",
                Content = new TextBlock
                {
                    Text = "This removes the licence from this computer and stops any active stream. You can import your licence file again later. The original trial expiry date still applies.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Remove licence",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            licensing.Remove();
            // Streaming stops at once because the licence behind it is gone.
            if (sender is not null) StopStreaming();
            UpdateLicenceStatus();
            // The note is shown only when no trial remains to fall back on.
            SetStreamStatus("Stopped", trialAvailable ? "" : "Import a licence to continue.");
        }
        catch (Exception error) { Report("Licence could not be removed", error); }
        finally { dialogOpen = false; }
    }

    private async void ShowAboutFromMenu(object sender, RoutedEventArgs args)
    {
        // Three parts of the assembly version; a missing version leaves the label as "Version ".
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new Image
        {
            Source = HeaderIcon.Source,
            Width = 76,
            Height = 76,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        content.Children.Add(new TextBlock { Text = "Version " + version });
        content.Children.Add(new TextBlock
        {
            Text = "Galvonix RTP Sender streams a live recording input or playback mix from Windows to multiple RTP receivers over UDP.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new HyperlinkButton
        {
            Content = "www.galvonix.example",
            NavigateUri = new Uri("https://www.galvonix.example/"),
            Padding = new Thickness(0, 6, 0, 6)
        });
        var dialog = new ContentDialog
        {
            Title = "About Galvonix RTP Sender",
            Content = content,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await ShowMenuDialogAsync(dialog);
    }

    /// <summary>
    /// Returns None without showing anything when another dialog is already up. The XamlRoot is set
    /// here because menu dialogs are created without one.
    /// </summary>
    private async System.Threading.Tasks.Task<ContentDialogResult> ShowMenuDialogAsync(ContentDialog dialog)
    {
        if (dialogOpen)
            return ContentDialogResult.None;
        dialogOpen = true;
        try
        {
            dialog.XamlRoot = Root.XamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            dialogOpen = false;
        }
    }

    /// <summary>
    /// Three breakpoints. Below 990 the meter card moves to row 1 under the main card and its
    /// column collapses. Below 690 the header actions move to a second, left-aligned row. Below 460
    /// the bitrate panel drops to row 1 spanning two columns. At 800 only the meter card moves.
    /// </summary>
    private void ArrangeDashboard(double width)
    {
        var compact = width < 990;
        MeterColumn.Width = compact ? new GridLength(0) : new GridLength(1.1, GridUnitType.Star);
        Grid.SetColumn(MeterCard, compact ? 0 : 1);
        Grid.SetRow(MeterCard, compact ? 1 : 0);
        var narrowHeader = width < 690;
        HeaderActionColumn.Width = narrowHeader ? new GridLength(0) : GridLength.Auto;
        Grid.SetColumn(HeaderActions, narrowHeader ? 0 : 1);
        Grid.SetRow(HeaderActions, narrowHeader ? 1 : 0);
        HeaderActions.HorizontalAlignment = narrowHeader ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        var narrowFormat = width < 460;
        BitrateColumn.Width = narrowFormat ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(BitratePanel, narrowFormat ? 0 : 2);
        Grid.SetRow(BitratePanel, narrowFormat ? 1 : 0);
        Grid.SetColumnSpan(BitratePanel, narrowFormat ? 2 : 1);
    }

    private void SetStreamStatus(string text, string note = "")
    {
        SetBadge(StreamBadge, StreamStatus, text);
        // Text is assigned only when it changes, since this runs every tick.
        if (StreamNote.Text != note) StreamNote.Text = note;
        StreamNote.Visibility = note.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void SetBadge(Border badge, TextBlock label, string text)
    {
        // "Streaming" and "Sending" get the live colours and a dot prefix. "Unavailable" and "Send
        // error" get the error colours, and any other text the idle ones.
        var live = text is "Streaming" or "Sending";
        var error = text is "Unavailable" or "Send error";
        var display = live ? "●  " + text : text;
        if (label.Text != display) label.Text = display;
        badge.Background = live ? LiveBackground : error ? ErrorBackground : IdleBackground;
        label.Foreground = live ? LiveForeground : error ? ErrorForeground : IdleForeground;
    }

    /// <summary>
    /// Needs at least Columns.Length cells and adds one column definition per entry.
    /// </summary>
    private static Grid TableRow(params FrameworkElement[] cells)
    {
        var grid = new Grid { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 8 };
        for (var index = 0; index < Columns.Length; index++)
        {
            var column = Columns[index];
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column.Width, column.Star ? GridUnitType.Star : GridUnitType.Pixel) });
            Grid.SetColumn(cells[index], index);
            cells[index].VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(cells[index]);
        }
        return grid;
    }

    private static TextBlock Cell(string text, bool bold = false) =>
        new() { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal };

    /// <summary>
    /// Rebuilds every row from settings. Old rows are copied first so packet and error texts carry
    /// over until the next tick refreshes them.
    /// </summary>
    private void BuildRows()
    {
        DestinationRows.Children.Clear();
        var previous = new Dictionary<Guid, Row>(rows);
        rows.Clear();
        var empty = settings.Destinations.Count == 0;
        EmptyDestinations.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        DestinationTable.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        foreach (var destination in settings.Destinations)
        {
            var id = destination.Id;
            var address = destination.Host.Contains(':') ? $"[{destination.Host}]:{destination.Port}" : $"{destination.Host}:{destination.Port}";
            var name = Cell(string.IsNullOrEmpty(destination.Label) ? "—" : destination.Label, true);
            ToolTipService.SetToolTip(name, name.Text);
            var addressText = Cell(address);
            ToolTipService.SetToolTip(addressText, address);
            var statusText = Cell("");
            Border badge = new()
            {
                Child = statusText,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            SetBadge(badge, statusText, destination.Enabled ? "Stopped" : "Disabled");
            var payloadText = Cell(destination.PayloadType(settings.SampleRate, settings.Channels).ToString());
            // Only destinations sending dual mono for the current format get this tooltip.
            if (destination.SendsDualMono(settings.SampleRate, settings.Channels))
                ToolTipService.SetToolTip(payloadText, "Barix dual mono. Both stereo channels carry the same mono signal.");
            previous.TryGetValue(id, out var old);
            var packetsText = Cell(old?.Packets.Text ?? "0");
            var errorsText = Cell(old?.Errors.Text ?? "0");
            var detailText = new TextBlock { Margin = new Thickness(12, 0, 12, 8), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            rows.Add(id, new Row(badge, statusText, packetsText, errorsText, detailText));
            var enabled = new ToggleSwitch { IsOn = destination.Enabled, OnContent = null, OffContent = null, MinWidth = 0 };
            AutomationProperties.SetName(enabled, "Enable destination " + address);
            enabled.Toggled += (_, _) =>
            {
                // The index is looked up by Id when toggled, because the list may have changed
                // since the row was built. The record is replaced with the new Enabled value.
                var index = settings.Destinations.FindIndex(item => item.Id == id);
                if (index < 0) return;
                // Saves and reconfigures without rebuilding rows, so the toggle keeps its place.
                settings.Destinations[index] = settings.Destinations[index] with { Enabled = enabled.IsOn }; DestinationsChanged();
            };
            var edit = new Button { Content = "Edit" };
            edit.Click += async (_, _) => await EditDestination(id);
            var remove = new Button { Content = "Remove" };
            // Removal is confirmed in the inline editor panel rather than a ContentDialog.
            remove.Click += (_, _) => ConfirmRemove(id, address);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            actions.Children.Add(edit);
            actions.Children.Add(remove);
            var stack = new StackPanel();
            stack.Children.Add(TableRow(name, addressText, badge, payloadText, packetsText, errorsText, enabled, actions));
            stack.Children.Add(detailText);
            DestinationRows.Children.Add(new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                Child = stack
            });
        }
    }

    private void OnWindowClosing(AppWindow window, AppWindowClosingEventArgs args)
    {
        // Closing goes ahead only when not streaming and no dialog is up; otherwise it is
        // cancelled and handed to RequestExit. While a dialog is open, that means the close is
        // just ignored.
        if (sender is null && !dialogOpen) return;
        args.Cancel = true;
        RequestExit();
    }

    private void ExitFromMenu(object sender, RoutedEventArgs args) => RequestExit();

    private void RequestExit()
    {
        if (dialogOpen) return;
        if (sender is null)
        {
            // With no stream, Close raises Closing again, which now passes straight through.
            Close();
            return;
        }
        dialogOpen = true;
        // The confirmation is queued, so it shows after the Closing handler has returned.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                if (await new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Stop streaming and quit?", Content = "Quitting stops the stream to all enabled destinations.", PrimaryButtonText = "Stop and quit", CloseButtonText = "Keep streaming", DefaultButton = ContentDialogButton.Close }.ShowAsync() != ContentDialogResult.Primary)
                    return;
                StopStreaming();
            }
            finally { dialogOpen = false; }
            Close();
        });
    }

    private async void AddDestination(object sender, RoutedEventArgs args) => await EditDestination();

    private async System.Threading.Tasks.Task EditDestination(Guid? id = null)
    {
        if (dialogOpen) return;
        // With a null id, nothing matches, so the dialog starts as an empty add form with port
        // 5004.
        var existing = settings.Destinations.Find(item => item.Id == id);
        var label = new TextBox { Header = "Name (optional)", Text = existing?.Label ?? "", MaxLength = 100 };
        var host = new TextBox { Header = "IP address or hostname", Text = existing?.Host ?? "", MaxLength = 253 };
        var port = new TextBox { Header = "UDP port", Text = (existing?.Port ?? 5004).ToString(CultureInfo.InvariantCulture), MaxLength = 5 };
        var payload = new TextBox { Header = "48 kHz RTP payload type (optional)", Text = existing?.DynamicPayloadType?.ToString(CultureInfo.InvariantCulture) ?? "", PlaceholderText = "96", MaxLength = 3 };
        var barix = new CheckBox { Content = "Barix 48 kHz compatibility", IsChecked = existing?.Barix48k ?? false };
        // The payload box is disabled while compatibility mode is ticked, because that mode fixes
        // the type itself.
        payload.IsEnabled = !barix.IsChecked!.Value;
        barix.Checked += (_, _) => payload.IsEnabled = false;
        barix.Unchecked += (_, _) => payload.IsEnabled = true;
        var enabled = new CheckBox { Content = "Enabled", IsChecked = existing?.Enabled ?? true };
        var barixHelp = new TextBlock { Text = "For Barix Streaming Client, this sends type 103 at 48 kHz. A mono source is sent on both stereo channels.", TextWrapping = TextWrapping.Wrap };
        var validation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(validation, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        StackPanel content = new() { Spacing = 8 }; Destination? result = null;
        foreach (FrameworkElement element in new FrameworkElement[] { label, host, port, barix, barixHelp, payload, enabled, validation }) content.Children.Add(element);
        ContentDialog dialog = new() { XamlRoot = Root.XamlRoot, Title = id is null ? "Add destination" : "Edit destination", Content = new ScrollViewer { Content = content, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, PrimaryButtonText = id is null ? "Add destination" : "Save changes", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        // Validation runs in the primary click and cancels the close on failure, so the dialog
        // stays open with the message and scrolls to it.
        dialog.PrimaryButtonClick += (_, args) => { result = Validate(); args.Cancel = result is null; if(args.Cancel) validation.StartBringIntoView(); };
        Destination? Validate()
        {
            // The payload starts as the existing value, so compatibility mode keeps it unchanged.
            var value = host.Text.Trim(); var type = payload.Text.Trim(); var payloadValue = existing?.DynamicPayloadType;
            if (!Destination.ValidHost(value)) { validation.Text = "Enter a valid IPv4 address, IPv6 address or hostname."; return null; }
            // NumberStyles.None rejects signs and spaces: "5004" passes, while "+80", "0" and
            // "70000" fail.
            if (!int.TryParse(port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var udpPort) || udpPort is < 1 or > 65535) { validation.Text = "Enter a UDP port from 1 to 65535."; return null; }
            if (barix.IsChecked != true)
            {
                payloadValue = null;
                if (type.Length > 0)
                {
                    // A blank field stores null; otherwise 96 to 127 is required, so "95" and
                    // "128" are rejected.
                    if (!int.TryParse(type, NumberStyles.None, CultureInfo.InvariantCulture, out var payloadNumber) || payloadNumber is < 96 or > 127) { validation.Text = "Enter an RTP payload type from 96 to 127, or leave it blank for 96."; return null; }
                    payloadValue = payloadNumber;
                }
            }
            // Editing keeps the old Id, so the row and the sender's statistics stay keyed to the
            // same destination.
            return new Destination(id ?? Guid.NewGuid(), label.Text.Trim(), value, udpPort, enabled.IsChecked == true, payloadValue, barix.IsChecked == true);
        }
        // Set only around ShowAsync; the check at the top stops a second editor from opening.
        dialogOpen = true;
        try
        {
            ContentDialogResult answer = await dialog.ShowAsync();
            if (answer != ContentDialogResult.Primary || result is null) return;
            if (id is null) settings.Destinations.Add(result);
            else { var index = settings.Destinations.FindIndex(item => item.Id == id); if (index < 0) return; settings.Destinations[index] = result; }
            // Any pending inline removal prompt is closed because its rows are about to be
            // rebuilt.
            CloseEditor(); BuildRows(); DestinationsChanged();
        }
        finally { dialogOpen = false; }
    }

    private void ConfirmRemove(Guid id, string address)
    {
        Button remove = new() { Content = "Remove destination" };
        // Removes by Id, then closes the prompt, rebuilds rows and saves and reconfigures.
        remove.Click += (_, _) => { settings.Destinations.RemoveAll(item => item.Id == id); CloseEditor(); BuildRows(); DestinationsChanged(); };
        ShowEditor("Remove destination?", new TextBlock { Text = address, TextWrapping = TextWrapping.Wrap }, EditorButtons(remove));
    }

    private StackPanel EditorButtons(Button action)
    {
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => CloseEditor();
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { action, cancel } };
    }

    private void ShowEditor(string title, params UIElement[] controls)
    {
        // Whatever the panel showed before is replaced.
        EditorContent.Children.Clear();
        EditorContent.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        foreach (var control in controls) EditorContent.Children.Add(control);
        DestinationEditor.Visibility = Visibility.Visible;
        DestinationEditor.StartBringIntoView();
    }

    private void CloseEditor() { DestinationEditor.Visibility = Visibility.Collapsed; EditorContent.Children.Clear(); }

    private void DestinationsChanged()
    {
        Save();
        // A running sender gets the full updated list; UpdateStatus then refreshes the table
        // without waiting for a tick.
        sender?.Configure(settings.Destinations);
        UpdateStatus();
    }

    private async void ShowPropertiesFromMenu(object sender, RoutedEventArgs args)
    {
        var signIn = new CheckBox { Content = "Start with Windows", IsChecked = settings.StartWithWindows };
        var autoStream = new CheckBox { Content = "Start streaming when the app opens", IsChecked = settings.AutoStream };
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = "Startup", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(signIn); panel.Children.Add(autoStream);
        var dialog = new ContentDialog { Title = "Properties", Content = panel, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        if (await ShowMenuDialogAsync(dialog) != ContentDialogResult.Primary) return;
        var start = signIn.IsChecked == true;
        try
        {
            // Sign-in startup changes only when the choice differs. If that throws, the
            // preferences below are not assigned or saved.
            if (settings.StartWithWindows != start) Settings.SetSignInStartup(start);
            settings.StartWithWindows = start;
            settings.AutoStream = autoStream.IsChecked == true;
            Save();
        }
        catch (Exception error) { Report("Startup preferences could not be changed", error); }
    }

    private void Save()
    {
        // Save failures are reported and do not interrupt the caller.
        try { settings.Save(); }
        catch (Exception error) { Report("Settings could not be saved", error); }
    }

    private void Report(string title, Exception error)
    {
        // Every report overwrites the one shared notice, so only the latest error is shown.
        SettingsError.Title = title;
        SettingsError.Message = error.Message;
        SettingsError.IsOpen = true;
    }
}
