using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace RecordingArchiver.Tests.Plugin;

/// <summary>The plugin and the stand-in hold static state: plugin tests run one at a time.</summary>
[CollectionDefinition("Plugin", DisableParallelization = true)]
public sealed class PluginCollection { }

/// <summary>A new game folder whose config points the output at a folder of its own.</summary>
internal sealed class GameFolder : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ra-game-" + Guid.NewGuid().ToString("N")[..8]);
    public readonly string Output;
    public string Rec => Path.Combine(Root, "Rec");
    public string Retained => Path.Combine(Root, "Rec_RA");
    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "local.contentwarning.recordingarchiver.cfg");

    /// <summary>Fast archiving settings, so a clip is copied within about two seconds.</summary>
    public const string Fast = "[Processing]\nStabilitySeconds = 1\nScanIntervalSeconds = 1\n";

    public GameFolder(string config = "")
    {
        Output = Root + "-out";
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, "[General]\nOutputDirectory = " + Output + "\n" + config + "\n");
    }

    /// <summary>Runs the README's start command with these typed commands and returns what it printed.</summary>
    public string Run(params string[] commands) => Run(true, commands);

    public string Run(bool withOpener, params string[] commands)
    {
        using var host = new HostProcess(this, withOpener);
        return host.Finish(commands);
    }

    /// <summary>Archived copies below the output folder, as paths relative to it.</summary>
    public string[] Archived(string pattern) => Directory.GetFiles(Output, pattern, SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(Output, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    public static string Hash(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));

    public void Dispose()
    {
        foreach (var path in new[] { Root, Output })
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (IOException) { }
    }
}

internal sealed class HostProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    public HostProcess(GameFolder game, bool withOpener = true)
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "xdg-open"))) repo = Path.GetDirectoryName(repo)!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RecordingArchiver.Host.dll"));
        start.ArgumentList.Add(game.Root);
        start.Environment["PATH"] = (withOpener ? Path.Combine(repo, "stubs") + ":" : "") + "/usr/bin:/bin:" + Path.GetDirectoryName(Environment.ProcessPath);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>The recording that the host's last `record` reported.</summary>
    public string RecordedVideo => System.Text.RegularExpressions.Regex.Match(Output, "recorded \\d+ clip\\(s\\) in (\\S+)").Groups[1].Value;

    public void WaitFor(string text)
    {
        for (var i = 0; i < 600 && !Output.Contains(text); i++) Thread.Sleep(50);
        Assert.Contains(text, Output);
    }

    public void Send(params string[] commands) { foreach (var c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }

    /// <summary>Sends the commands, ends the input and waits for the host to exit with 0.</summary>
    public string Finish(params string[] commands)
    {
        Send(commands);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "host did not exit");
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return Output;
    }

    public void Dispose() { if (!process.HasExited) process.Kill(true); process.Dispose(); }
}
