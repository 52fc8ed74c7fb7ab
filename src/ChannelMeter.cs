using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Galvonix.RtpSender;

/// <summary>
/// A vertical level bar for −60…0 dBFS with its label under it. The bar falls smoothly and a mark
/// holds the highest level for 1.5 s. Assistive technology reads the level in whole dBFS as a
/// read-only range value.
/// </summary>
public sealed partial class ChannelMeter : StackPanel
{
    private const double Floor = -60, BarHeight = 150, FallPerSecond = 24, HoldMilliseconds = 1500;
    private static readonly Brush TrackBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 234, 242));
    private static readonly Brush LevelBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 160, 67));
    private static readonly Brush HoldBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 94, 36));
    private readonly Rectangle bar = new() { Fill = LevelBrush, VerticalAlignment = VerticalAlignment.Bottom, Height = 0 };
    private readonly Rectangle hold = new() { Fill = HoldBrush, VerticalAlignment = VerticalAlignment.Bottom, Height = 2, Opacity = 0 };
    private double level = Floor, held = Floor;
    private long heldAt, lastUpdate;
    private int shown = (int)Floor;
    private MeterPeer? peer;

    public ChannelMeter(string label, string automationName)
    {
        Spacing = 4;
        AutomationProperties.SetName(this, automationName);
        var track = new Grid { Width = 18, Height = BarHeight, Background = TrackBrush, CornerRadius = new CornerRadius(2) };
        track.Children.Add(bar);
        track.Children.Add(hold);
        Children.Add(track);
        Children.Add(new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center });
    }

    /// <summary>peak is a linear sample peak (0…1); now is Environment.TickCount64 in ms.</summary>
    public void Update(float peak, long now)
    {
        var decibels = peak > 0 ? Math.Clamp(20 * Math.Log10(peak), Floor, 0) : Floor;
        var elapsed = Math.Clamp((now - lastUpdate) / 1000.0, 0, 1);
        lastUpdate = now;
        level = Math.Max(decibels, level - FallPerSecond * elapsed);
        if (level >= held || now - heldAt > HoldMilliseconds) (held, heldAt) = (level, now);
        bar.Height = Offset(level);
        hold.Margin = new Thickness(0, 0, 0, Math.Max(0, Offset(held) - 2));
        hold.Opacity = held > Floor ? 1 : 0;
        var whole = (int)Math.Round(level);
        if (whole == shown) return;
        var old = shown;
        shown = whole;
        if (peer is not null && AutomationPeer.ListenerExists(AutomationEvents.PropertyChanged))
            peer.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)old, (double)whole);
    }

    private static double Offset(double decibels) => BarHeight * (decibels - Floor) / -Floor;

    /// <summary>The dB labels that stand beside the bars, lined up with them.</summary>
    public static FrameworkElement CreateScale()
    {
        var scale = new Canvas { Width = 28, Height = BarHeight, VerticalAlignment = VerticalAlignment.Top };
        foreach (var decibels in new[] { 0, -6, -12, -24, -48 })
        {
            var text = new TextBlock { Text = decibels.ToString(), FontSize = 11 };
            Canvas.SetTop(text, BarHeight - Offset(decibels) - 8);
            scale.Children.Add(text);
        }
        AutomationProperties.SetAccessibilityView(scale, AccessibilityView.Raw);
        return scale;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => peer = new MeterPeer(this);

    private sealed partial class MeterPeer(ChannelMeter owner) : FrameworkElementAutomationPeer(owner), IRangeValueProvider
    {
        public double Value => owner.shown;
        public double Minimum => Floor;
        public double Maximum => 0;
        public double SmallChange => 1;
        public double LargeChange => 6;
        public bool IsReadOnly => true;

        public void SetValue(double value) => throw new InvalidOperationException("The level meter is read-only.");

        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.RangeValue ? this : base.GetPatternCore(patternInterface);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ProgressBar;

        protected override string GetClassNameCore() => nameof(ChannelMeter);
    }
}
