using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Galvonix.RtpSender;

/// <summary>
/// Sends the captured audio as L16 RTP over UDP to every enabled destination, in packets of 5 ms.
/// Write runs on the capture thread, everything else on the UI thread, so shared state is locked.
/// The capture clock paces the stream: a packet goes out as soon as it is full.
/// </summary>
public sealed class RtpSender : IDisposable
{
    private const int HeaderLength = 12;
    private readonly object gate = new();
    private readonly int sampleRate, channels;
    private readonly Socket ipv4 = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Socket? ipv6 = Socket.OSSupportsIPv6 ? new(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) : null;
    private readonly float[] block;
    private readonly byte[] packet, dualMonoPacket;
    private Dictionary<Guid, Target> targets = [];
    private DateTimeOffset? trialExpiry;
    private int filled;
    private long framesSent;
    private ushort sequence = (ushort)Random.Shared.Next();
    private uint timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue + 1L);
    private readonly uint ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue + 1L);
    private bool disposed;

    private sealed class Target(Destination destination)
    {
        public Destination Destination = destination;
        public IPAddress? Address;
        public bool Resolving;
        public string LookupError = "", SendError = "";
        public long Packets, Errors, LastSent = long.MinValue / 2;
    }

    /// <summary>trialExpiry is null when licensed; while it is set, tones are mixed in.</summary>
    public RtpSender(int sampleRate, int channels, DateTimeOffset? trialExpiry)
    {
        this.sampleRate = sampleRate;
        this.channels = channels;
        this.trialExpiry = trialExpiry;
        var frames = sampleRate / 200;
        block = new float[frames * channels];
        packet = Header(HeaderLength + block.Length * 2);
        dualMonoPacket = Header(HeaderLength + frames * 4);
    }

    private static byte[] Header(int length)
    {
        var bytes = new byte[length];
        bytes[0] = 0x80; // version 2, no padding, extension or CSRC
        return bytes;
    }

    /// <summary>Replaces the destinations. Counters stay with a destination's Id.</summary>
    public void Configure(List<Destination> destinations)
    {
        lock (gate)
        {
            var previous = targets;
            targets = [];
            foreach (var destination in destinations)
            {
                var known = previous.TryGetValue(destination.Id, out var target);
                target ??= new Target(destination);
                var hostChanged = !known || target.Destination.Host != destination.Host;
                target.Destination = destination;
                targets[destination.Id] = target;
                if (!hostChanged) continue;
                target.LookupError = "";
                target.Resolving = !IPAddress.TryParse(destination.Host, out target.Address);
                if (target.Resolving) Resolve(target, destination.Host);
            }
        }
    }

    private async void Resolve(Target target, string host)
    {
        IPAddress? address = null;
        var error = "";
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            if (addresses.Length > 0) address = addresses[0];
            else error = "No address was found for " + host + ".";
        }
        catch (Exception failure) { error = failure.Message; }
        lock (gate)
        {
            // A lookup for a host that has since been edited away is dropped.
            if (target.Destination.Host != host) return;
            target.Address = address;
            target.LookupError = error;
            target.Resolving = false;
        }
    }

    /// <summary>Takes interleaved samples in −1…1 at the sender's rate and channel count, in blocks of any length.</summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        lock (gate)
        {
            if (disposed || trialExpiry <= DateTimeOffset.UtcNow) return;
            while (samples.Length > 0)
            {
                var count = Math.Min(samples.Length, block.Length - filled);
                samples[..count].CopyTo(block.AsSpan(filled));
                samples = samples[count..];
                filled += count;
                if (filled < block.Length) continue;
                filled = 0;
                Send();
            }
        }
    }

    private void Send()
    {
        var frames = block.Length / channels;
        if (trialExpiry is not null) MixTones(frames);
        foreach (var bytes in new[] { packet, dualMonoPacket })
        {
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), sequence);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), ssrc);
        }
        for (var index = 0; index < block.Length; index++)
        {
            var sample = (short)MathF.Round(Math.Clamp(block[index], -1f, 1f) * short.MaxValue);
            BinaryPrimitives.WriteInt16BigEndian(packet.AsSpan(HeaderLength + index * 2), sample);
            if (channels > 1) continue;
            BinaryPrimitives.WriteInt16BigEndian(dualMonoPacket.AsSpan(HeaderLength + index * 4), sample);
            BinaryPrimitives.WriteInt16BigEndian(dualMonoPacket.AsSpan(HeaderLength + index * 4 + 2), sample);
        }
        foreach (var target in targets.Values)
        {
            var destination = target.Destination;
            if (!destination.Enabled || target.Address is null) continue;
            var bytes = destination.SendsDualMono(sampleRate, channels) ? dualMonoPacket : packet;
            bytes[1] = (byte)(destination.PayloadType(sampleRate, channels) & 0x7F); // marker 0
            try
            {
                var socket = target.Address.AddressFamily == AddressFamily.InterNetworkV6 ? ipv6 ?? ipv4 : ipv4;
                socket.SendTo(bytes, new IPEndPoint(target.Address, destination.Port));
                target.Packets++;
                target.LastSent = Environment.TickCount64;
                target.SendError = "";
            }
            catch (SocketException error)
            {
                target.Errors++;
                target.SendError = error.Message;
            }
        }
        sequence++;
        timestamp += (uint)frames;
        framesSent += frames;
    }

    /// <summary>
    /// The trial's three tones: 150 ms of 1 kHz at −12 dBFS, 150 ms apart, at the start of every 60
    /// seconds of sent audio.
    /// </summary>
    private void MixTones(int frames)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            var position = (framesSent + frame) % (sampleRate * 60L);
            if (position >= sampleRate * 9 / 10 || position % (sampleRate * 3 / 10) >= sampleRate * 3 / 20) continue;
            var tone = 0.25f * MathF.Sin(2 * MathF.PI * 1000 * position / sampleRate);
            for (var channel = 0; channel < channels; channel++) block[frame * channels + channel] += tone;
        }
    }

    /// <summary>From now on no tones and no expiry: a licence was imported while streaming.</summary>
    public void ActivateLicence()
    {
        lock (gate) trialExpiry = null;
    }

    /// <summary>The state of one destination in the texts that MainWindow's SetBadge expects.</summary>
    public (string State, long Packets, string Detail, long Errors) Snapshot(Guid id)
    {
        lock (gate)
        {
            if (!targets.TryGetValue(id, out var target)) return ("Stopped", 0, "", 0);
            var (state, detail) = !target.Destination.Enabled ? ("Disabled", "")
                : target.Resolving ? ("Resolving", "")
                : target.LookupError.Length > 0 ? ("Unavailable", target.LookupError)
                : target.SendError.Length > 0 ? ("Send error", target.SendError)
                : Environment.TickCount64 - target.LastSent < 1000 ? ("Sending", "")
                : ("Waiting", "");
            return (state, target.Packets, detail, target.Errors);
        }
    }

    /// <summary>Closes the sockets. A Write that still arrives afterwards sends nothing.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            ipv4.Dispose();
            ipv6?.Dispose();
        }
    }
}
