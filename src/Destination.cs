using System;

namespace Galvonix.RtpSender;

/// <summary>
/// An RTP receiver. DynamicPayloadType is the payload type sent at 48 kHz; null means 96. Barix48k
/// sends type 103 at 48 kHz and a mono source as dual mono, for Barix Streaming Client.
/// </summary>
public sealed record Destination(Guid Id, string Label, string Host, int Port, bool Enabled, int? DynamicPayloadType, bool Barix48k)
{
    /// <summary>An IPv4 address, an IPv6 address or a DNS host name of up to 253 characters.</summary>
    public static bool ValidHost(string host) =>
        host.Length <= 253 && !host.StartsWith('[')
        && Uri.CheckHostName(host) is UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns;

    /// <summary>
    /// At 44.1 kHz the static L16 types of RFC 3551: 10 for stereo, 11 for mono. At 48 kHz there is
    /// no static type, so a dynamic one is sent.
    /// </summary>
    public int PayloadType(int sampleRate, int channels) =>
        sampleRate == 44100 ? (channels == 2 ? 10 : 11) : Barix48k ? 103 : DynamicPayloadType ?? 96;

    /// <summary>A mono source goes to a Barix receiver at 48 kHz as stereo with both channels the same.</summary>
    public bool SendsDualMono(int sampleRate, int channels) => Barix48k && sampleRate == 48000 && channels == 1;
}
