using Xunit;

// The tests below share one process-wide data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvonix.RtpSender.Tests;

static class DataFolder
{
    /// <summary>Points LocalApplicationData at a new temporary folder and returns the program's data folder in it.</summary>
    public static string Fresh()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The tests redirect the data folder through XDG_DATA_HOME, which Windows ignores.");
        var root = Directory.CreateTempSubdirectory("galvonix-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        return Path.Combine(root, "Galvonix", "RTP Sender");
    }
}
