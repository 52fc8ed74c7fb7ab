namespace Galvonix.RtpSender;

/// <summary>
/// An audio device as AudioInput.Enumerate lists it. Id is the device id that the saved setting is
/// matched on; Loopback is true for a playback device captured by loopback.
/// </summary>
public sealed record Source(string Id, string Name, bool Loopback);
