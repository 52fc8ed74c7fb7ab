/*
 * xUnit tests for destination host validation, payload type choice, the dual-mono rule, and a
 * settings round trip through Save and Load, including Load throwing on a truncated settings file.
 */
using Xunit;

namespace Galvonix.RtpSender.Tests;

public class SettingsTests
{
    [Fact]
    public void DestinationRules()
    {
        foreach (var host in new[] { "192.168.1.20", "::1", "fe80::1", "receiver.example", "studio-b" })
            Assert.True(Destination.ValidHost(host), host);
        // Rejected hosts include empty or blank text, an inner space, a leading hyphen, an empty
        // label, bracketed IPv6 and a 254-character name.
        foreach (var host in new[] { "", " ", "bad host", "-receiver", "a..b", "[::1]", new string('a', 254) })
            Assert.False(Destination.ValidHost(host), host);

        var plain = new Destination(Guid.NewGuid(), "", "127.0.0.1", 5004, true, null, false);
        var dynamic = plain with { DynamicPayloadType = 120 };
        var barix = plain with { DynamicPayloadType = 120, Barix48k = true };
        // At 44100 Hz, stereo maps to 10 and mono to 11, even when a dynamic type or the Barix
        // flag is set.
        Assert.Equal((10, 11), (plain.PayloadType(44100, 2), plain.PayloadType(44100, 1)));
        Assert.Equal((10, 11), (barix.PayloadType(44100, 2), barix.PayloadType(44100, 1)));
        // At 48000 Hz, plain gives 96, a dynamic type is used as given (120), and Barix overrides
        // it to 103.
        Assert.Equal((96, 120, 103), (plain.PayloadType(48000, 1), dynamic.PayloadType(48000, 2), barix.PayloadType(48000, 2)));
        // Dual mono is expected only for Barix at 48000 Hz with one channel.
        Assert.True(barix.SendsDualMono(48000, 1));
        Assert.False(barix.SendsDualMono(48000, 2) || barix.SendsDualMono(44100, 1) || plain.SendsDualMono(48000, 1));
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var folder = DataFolder.Fresh();
        var defaults = Settings.Load();
        Assert.Equal((48000, 2, null, 0, false, false),
            (defaults.SampleRate, defaults.Channels, defaults.Source, defaults.Destinations.Count, defaults.StartWithWindows, defaults.AutoStream));

        var destination = new Destination(Guid.NewGuid(), "Studio", "::1", 5006, false, 110, true);
        new Settings
        {
            SampleRate = 44100, Channels = 1, Source = new Source("{0.0.1}.{id}", "Line In", true),
            Destinations = [destination], StartWithWindows = true, AutoStream = true
        }.Save();
        var loaded = Settings.Load();
        Assert.Equal((44100, 1, new Source("{0.0.1}.{id}", "Line In", true), true, true),
            (loaded.SampleRate, loaded.Channels, loaded.Source, loaded.StartWithWindows, loaded.AutoStream));
        Assert.Equal([destination], loaded.Destinations);

        // The file is cut off mid-object, so Load must throw rather than return defaults.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ \"SampleRate\": ");
        Assert.ThrowsAny<Exception>(Settings.Load);
    }
}
