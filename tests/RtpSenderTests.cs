using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Galvonix.RtpSender.Tests;

public sealed class RtpSenderTests : IDisposable
{
    private readonly UdpClient receiver = new(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };

    private Destination To(bool barix = false, int? payloadType = null) =>
        new(Guid.NewGuid(), "", "127.0.0.1", ((IPEndPoint)receiver.Client.LocalEndPoint!).Port, true, payloadType, barix);

    private byte[] Receive()
    {
        IPEndPoint? from = null;
        return receiver.Receive(ref from);
    }

    private static short Sample(byte[] packet, int index) => BinaryPrimitives.ReadInt16BigEndian(packet.AsSpan(12 + index * 2));

    public void Dispose() => receiver.Dispose();

    [Fact]
    public void AStereoStreamGoesOutAsL16InFiveMillisecondPackets()
    {
        using var sender = new RtpSender(48000, 2, null);
        sender.Configure([To(payloadType: 110)]);
        var input = Enumerable.Range(0, 960).Select(index => index switch { 0 => 1.5f, 1 => -1f, 2 => 0.5f, _ => 0f }).ToArray();
        // Blocks of any length: 2 frames short of a packet, then the rest and one more packet.
        sender.Write(input.AsSpan(0, 476));
        Assert.Equal(0, receiver.Available);
        sender.Write(input.AsSpan(476));
        var first = Receive();
        var second = Receive();

        Assert.Equal(12 + 240 * 2 * 2, first.Length);
        Assert.Equal(new byte[] { 0x80, 110 }, first[..2]);
        Assert.Equal(first[8..12], second[8..12]);
        Assert.Equal((ushort)(BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(2)) + 1), BinaryPrimitives.ReadUInt16BigEndian(second.AsSpan(2)));
        Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(first.AsSpan(4)) + 240, BinaryPrimitives.ReadUInt32BigEndian(second.AsSpan(4)));
        Assert.Equal(new byte[] { 0x7F, 0xFF, 0x80, 0x01, 0x40, 0x00, 0, 0 }, first[12..20]);
        Assert.All(second[12..], value => Assert.Equal(0, value));
    }

    [Fact]
    public void MonoGoesToABarixDestinationAsDualMono()
    {
        using var sender = new RtpSender(48000, 1, null);
        sender.Configure([To(barix: true)]);
        sender.Write(Enumerable.Range(0, 240).Select(index => index / 240f).ToArray());
        var packet = Receive();

        Assert.Equal(103, packet[1]);
        Assert.Equal(12 + 240 * 4, packet.Length);
        for (var frame = 0; frame < 240; frame++)
        {
            Assert.Equal(MathF.Round(frame / 240f * short.MaxValue), Sample(packet, frame * 2));
            Assert.Equal(Sample(packet, frame * 2), Sample(packet, frame * 2 + 1));
        }
    }

    [Fact]
    public void SnapshotTellsEachDestinationsState()
    {
        using var sender = new RtpSender(44100, 1, null);
        var disabled = To() with { Enabled = false };
        var unknownHost = To() with { Host = "receiver.invalid" };
        var live = To();
        sender.Configure([disabled, unknownHost, live]);
        Assert.Equal("Waiting", sender.Snapshot(live.Id).State);
        sender.Write(new float[220]);

        Assert.Equal(("Disabled", 0L), (sender.Snapshot(disabled.Id).State, sender.Snapshot(disabled.Id).Packets));
        Assert.Equal(("Sending", 1L, "", 0L), sender.Snapshot(live.Id));
        Assert.Equal(("Stopped", 0L, "", 0L), sender.Snapshot(Guid.NewGuid()));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (sender.Snapshot(unknownHost.Id).State == "Resolving" && DateTime.UtcNow < deadline) Thread.Sleep(20);
        var (state, packets, detail, _) = sender.Snapshot(unknownHost.Id);
        Assert.Equal(("Unavailable", 0L), (state, packets));
        Assert.NotEmpty(detail);
        // The counters stay with the destination's Id when it is toggled.
        sender.Configure([live with { Enabled = false }]);
        Assert.Equal(("Disabled", 1L), (sender.Snapshot(live.Id).State, sender.Snapshot(live.Id).Packets));
    }

    [Fact]
    public void TheTrialMixesInTonesUntilALicenceIsActivated()
    {
        using var sender = new RtpSender(48000, 1, DateTimeOffset.UtcNow.AddDays(1));
        sender.Configure([To()]);
        sender.Write(new float[240]);
        var toned = Receive();
        Assert.Contains(Enumerable.Range(0, 240), index => Sample(toned, index) != 0);
        sender.ActivateLicence();
        sender.Write(new float[240]);
        Assert.All(Receive()[12..], value => Assert.Equal(0, value));
    }

    [Fact]
    public void NothingIsSentOnceTheTrialHasExpired()
    {
        var destination = To();
        using var sender = new RtpSender(48000, 2, DateTimeOffset.UtcNow.AddSeconds(-1));
        sender.Configure([destination]);
        sender.Write(new float[4800]);
        Assert.Equal(0L, sender.Snapshot(destination.Id).Packets);
        Assert.Equal(0, receiver.Available);
    }
}
