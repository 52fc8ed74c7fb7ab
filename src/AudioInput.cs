using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Galvonix.RtpSender;

/// <summary>
/// Captures a recording device, or a playback device by loopback, in WASAPI shared mode, and hands
/// every block on the capture thread to `samples` as float samples at the requested rate and
/// channel count.
/// </summary>
public sealed class AudioInput : IDisposable
{
    private readonly MMDeviceEnumerator enumerator = new();
    private readonly MMDevice device;
    private readonly WasapiCapture capture;
    private readonly BufferedWaveProvider captured;
    private readonly ISampleProvider converted;
    private readonly Action<float[], int> samples;
    private readonly float[] block;
    private readonly int channels;
    private readonly object gate = new();
    private float left, right;
    private long lastAudio = long.MinValue / 2;
    private volatile bool disposed;

    /// <summary>The active recording devices, then the active playback devices for loopback.</summary>
    public static List<Source> Enumerate()
    {
        using var enumerator = new MMDeviceEnumerator();
        IEnumerable<Source> Devices(DataFlow flow, bool loopback) =>
            enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).Select(device => { using (device) return new Source(device.ID, device.FriendlyName, loopback); });
        return [.. Devices(DataFlow.Capture, false), .. Devices(DataFlow.Render, true)];
    }

    public AudioInput(Source source, int sampleRate, int channels, Action<float[], int> samples, Action<Exception?> error)
    {
        this.channels = channels;
        this.samples = samples;
        device = enumerator.GetDevice(source.Id);
        // A recording device is read every 10 ms or so; loopback keeps NAudio's default period.
        capture = source.Loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device, true, 20);
        // The shared-mode mix format is usually WAVEFORMATEXTENSIBLE, which NAudio's sample
        // converters take only in its standard form. The bytes are the same.
        var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
        captured = new BufferedWaveProvider(format) { ReadFully = false, DiscardOnBufferOverflow = true };
        ISampleProvider mapped = new ChannelMap(captured.ToSampleProvider(), channels);
        converted = format.SampleRate == sampleRate ? mapped : new WdlResamplingSampleProvider(mapped, sampleRate);
        block = new float[sampleRate / 100 * channels];
        capture.DataAvailable += Captured;
        capture.RecordingStopped += (_, args) => { if (!disposed) error(args.Exception); };
    }

    public void Start() => capture.StartRecording();

    public bool IsAvailable => device.State == DeviceState.Active;

    /// <summary>A loopback device delivers nothing while nothing plays.</summary>
    public bool HasRecentAudio => Environment.TickCount64 - Interlocked.Read(ref lastAudio) < 1000;

    /// <summary>The largest absolute sample of each channel since the previous call; for mono in Left.</summary>
    public (float Left, float Right) ReadPeaks()
    {
        lock (gate)
        {
            var peaks = (left, right);
            left = right = 0;
            return peaks;
        }
    }

    private void Captured(object? sender, WaveInEventArgs args)
    {
        if (args.BytesRecorded == 0) return;
        Interlocked.Exchange(ref lastAudio, Environment.TickCount64);
        captured.AddSamples(args.Buffer, 0, args.BytesRecorded);
        int count;
        while ((count = converted.Read(block, 0, block.Length)) > 0)
        {
            lock (gate)
                for (var index = 0; index < count; index++)
                {
                    if (index % channels == 0) left = Math.Max(left, Math.Abs(block[index]));
                    else right = Math.Max(right, Math.Abs(block[index]));
                }
            samples(block, count);
        }
    }

    public void Dispose()
    {
        disposed = true;
        capture.Dispose();
        device.Dispose();
        enumerator.Dispose();
    }

    /// <summary>Mono is the average of the first two channels; stereo takes the first two, a mono device feeding both.</summary>
    private sealed class ChannelMap(ISampleProvider source, int channels) : ISampleProvider
    {
        private float[] buffer = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);

        public int Read(float[] output, int offset, int count)
        {
            var inputs = source.WaveFormat.Channels;
            var frames = count / channels;
            if (buffer.Length < frames * inputs) buffer = new float[frames * inputs];
            frames = source.Read(buffer, 0, frames * inputs) / inputs;
            for (var frame = 0; frame < frames; frame++)
            {
                var first = buffer[frame * inputs];
                var second = inputs > 1 ? buffer[frame * inputs + 1] : first;
                if (channels == 1) output[offset + frame] = (first + second) / 2;
                else (output[offset + frame * 2], output[offset + frame * 2 + 1]) = (first, second);
            }
            return frames * channels;
        }
    }
}
