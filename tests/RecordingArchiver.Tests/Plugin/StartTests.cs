/*
 * Starts the plugin over a fresh game folder and checks, from the log, the lock file and the
 * written config, that it loaded, hooked in, rejected bad commands and applied edited settings.
 */
using System.IO;
using Xunit;

namespace RecordingArchiver.Tests.Plugin;

[Collection("Plugin")]
public sealed class StartTests
{
    [Fact]
    public void StartAppliesEveryPatchAndTheWorkerLocksTheOutput()
    {
        using var game = new GameFolder();
        using var host = new HostProcess(game);
        host.WaitFor("Archive worker ready; output directory locked successfully.");
        // Opening the lock file with FileShare.None can only fail while the worker holds it, so
        // the IOException proves the lock; it must run before Finish, while the host is still
        // alive.
        Assert.Throws<IOException>(() => new FileStream(Path.Combine(game.Output, ".recordingarchiver.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        var log = host.Finish("nonsense", "click Nada", "quit");
        Assert.Contains("Recording Archiver 1.6.2 loaded", log);
        Assert.Contains("Pre-delete and pre-overwrite retention hooks active.", log);
        Assert.DoesNotContain("hooks unavailable", log);
        Assert.Contains("unknown command: nonsense", log);
        Assert.Contains("no such control on screen: Nada", log);
        var config = File.ReadAllText(game.ConfigFile);
        Assert.Contains("## Abrir o cerrar el archivo cerca de la tele.", config);
        Assert.Contains("OpenTerminalShortcut = U + LeftControl", config);
    }

    [Fact]
    public void EditedConfigTakesEffectOnTheNextStart()
    {
        // The config text given to GameFolder switches the plugin off, so no output directory may
        // appear even after a recording and a wait.
        using var game = new GameFolder("Enabled = false");
        var log = game.Run("record 1", "wait 0.2");
        Assert.Contains("Recording Archiver disabled by configuration.", log);
        Assert.False(Directory.Exists(game.Output));
    }
}
