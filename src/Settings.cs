using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Galvonix.RtpSender;

/// <summary>The user's choices, kept as settings.json in the program's data folder.</summary>
public sealed class Settings
{
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;
    public Source? Source { get; set; }
    public List<Destination> Destinations { get; set; } = [];
    public bool StartWithWindows { get; set; }
    public bool AutoStream { get; set; }

    /// <summary>The program's data folder, which also holds the licence and the trial record.</summary>
    internal static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvonix", "RTP Sender");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static string Shortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Galvonix RTP Sender.lnk");

    /// <summary>No file gives the defaults; a file that can't be read or parsed throws.</summary>
    public static Settings Load() =>
        !File.Exists(FilePath) ? new Settings()
        : JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("The settings file is empty.");

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Creates or deletes a shortcut to the running executable in the user's Startup folder,
    /// through the Windows shell. Errors throw.
    /// </summary>
    public static void SetSignInStartup(bool enabled)
    {
        if (!enabled)
        {
            File.Delete(Shortcut);
            return;
        }
        var shell = (OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null) ?? throw new PlatformNotSupportedException("The Windows shell is not available.");
        dynamic link = ((dynamic)Activator.CreateInstance(shell)!).CreateShortcut(Shortcut);
        link.TargetPath = Environment.ProcessPath;
        link.WorkingDirectory = AppContext.BaseDirectory;
        link.Save();
    }

    /// <summary>Points the shortcut at the running executable, which may have moved since it was made.</summary>
    public static void MigrateSignInStartup() => SetSignInStartup(true);
}
