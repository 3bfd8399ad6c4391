/*
 * End-to-end tests that drive the game host through GameFolder and HostProcess with scripted
 * commands and inspect the archive output and Rec_RA. They cover the folder layout by date, match,
 * incursion, recording and player, and the single worker allowed per output. They also check how
 * configuration changes the player folder and how incursions and matches split. Every game delete
 * or overwrite in Rec must be retained first, and errors must reach the game and the terminal.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RecordingArchiver.Tests.Plugin;

/// <summary>
/// Shares the Plugin collection with InProcessTests, so xUnit never runs these alongside the
/// in-process game.
/// </summary>
[Collection("Plugin")]
public sealed class ArchivingTests
{
    [Fact]
    public void RecordedClipsAreCopiedVerifiedAndOnceAndTheFullRecordingAfterExtraction()
    {
        using var game = new GameFolder(GameFolder.Fast);
        game.Run("record 3", "wait 3", "extract", "wait 3", "wait 2");
        var segments = game.Archived("output.*.webm");
        Assert.Equal(3, segments.Length);
        // The layout is the local date with a match folder, incursion 0, the recording, then
        // segments under the camera owner with its SteamID, each clip in its own folder.
        Assert.All(segments, s => Assert.Matches(@"^\d{4}-\d\d-\d\d_M_[0-9a-f]{12}/I_000_[0-9a-f]{8}/R_[0-9a-f]{16}/segments/Host_steam_76561190000000001/[0-9a-f]{16}/", s));
        // Rec is retained on quit: the clips' sources are in Rec_RA now.
        var sources = Directory.GetFiles(game.Retained, "output.webm", SearchOption.AllDirectories).Select(GameFolder.Hash).OrderBy(h => h);
        // Compared as sorted hash sets, so the archived copies match the retained sources whatever
        // their order.
        Assert.Equal(sources, segments.Select(s => GameFolder.Hash(Path.Combine(game.Output, s))).OrderBy(h => h));
        Assert.Single(game.Archived("fullRecording.*.webm"), f => f.Contains("/original/"));
        Assert.Single(game.Archived("metadata.json"));
        Assert.Single(game.Archived("session_*.json"));
        var state = File.ReadAllText(Path.Combine(game.Output, ".recordingarchiver-state.json"));
        // Three segment entries in the state, one per clip, show that nothing was archived twice.
        Assert.Equal(3, Regex.Matches(state, @"""Kind"":""segment""").Count);
    }

    [Fact]
    public void SecondStartOnTheSameOutputIsRefused()
    {
        // The first host holds the output; a second start must stop its worker with IOException,
        // after which the first quits normally.
        using var game = new GameFolder();
        using var first = new HostProcess(game);
        first.WaitFor("Archive worker ready");
        var second = game.Run("wait 0.5");
        Assert.Contains("Archive worker stopped (IOException)", second);
        first.Finish("quit");
    }

    [Theory]
    [InlineData("", "segments/Bob_steam_76561190000000002/")]
    [InlineData("[Organization]\nGroupByPlayer = false", "segments/AllPlayers/")]
    [InlineData("[Organization]\nUseSteamId = false", "segments/Bob_")]
    public void ClipsAreFiledUnderTheCameraOwnerWithHolderAndEncoder(string config, string folder)
    {
        using var game = new GameFolder(GameFolder.Fast + config);
        // The camera owner is the joined remote player, while holder and encoder are the local
        // host; the folder follows the owner.
        game.Run("join Bob", "record 2 Bob", "wait 3");
        var clips = game.Archived("output.*.webm");
        Assert.Equal(2, clips.Length);
        Assert.All(clips, c => Assert.Contains(folder, c));
        // Only the default config puts the owner's SteamID into the paths; the other two rows
        // leave it out.
        Assert.Equal(config.Length == 0, clips.All(c => c.Contains("76561190000000002")));
        var metadata = File.ReadAllText(game.Archived("metadata.json").Select(m => Path.Combine(game.Output, m)).Single());
        Assert.Contains(@"""CameraOwner"":{""Evidence"":""camera owner id"",""Id"":""steam:76561190000000002"",""Name"":""Bob""}", metadata);
        Assert.Contains(@"""Holder"":{""Evidence"":""SteamID"",""Id"":""steam:76561190000000001"",""Name"":""Host""}", metadata);
        Assert.Contains(@"""Encoder"":{""Evidence"":""SteamID"",""Id"":""steam:76561190000000001"",""Name"":""Host""}", metadata);
    }

    [Fact]
    public void UndergroundArrivalsAndQuotaFailureStartIncursionsAndMatches()
    {
        using var game = new GameFolder(GameFolder.Fast);
        // Two underground arrivals after a surface clip make incursions 0 to 2 in the first match;
        // quotafail starts a second match for the last clip.
        game.Run("record 1", "underground", "record 1", "underground", "record 1", "surface", "quotafail", "record 1", "wait 3");
        var clips = game.Archived("output.*.webm");
        var matches = clips.Select(c => c.Split('/')[0]).Distinct().ToArray();
        Assert.Equal(2, matches.Length);
        // Picks the match holding three clips and checks its incursion prefixes in order.
        Assert.Equal(new[] { "I_000", "I_001", "I_002" }, clips.Where(c => c.StartsWith(matches.First(m => clips.Count(c => c.StartsWith(m)) == 3))).Select(c => c.Split('/')[1][..5]).OrderBy(i => i));
        // Every session file is expected to mention "room visit".
        Assert.All(game.Archived("session_*.json"), s => Assert.Contains("room visit", File.ReadAllText(Path.Combine(game.Output, s))));
    }

    [Fact]
    public void GameDeletesAndOverwritesInRecAreRetainedWithTheirContextAndArchived()
    {
        using var game = new GameFolder(GameFolder.Fast);
        // Created before the game starts, so the game's first start finds a non-empty Rec.
        var leftover = Path.Combine(game.Rec, System.Guid.NewGuid().ToString(), System.Guid.NewGuid().ToString());
        Directory.CreateDirectory(leftover);
        File.WriteAllBytes(Path.Combine(leftover, "output.webm"), new byte[] { 0x1A, 0x45, 0xDF, 0xA3, 7 });
        game.Run("record 2", "wait 3", "extract", "wait 3", "extract", "receive", "wait 3", "receive", "delete", "wait 3");
        var batches = Directory.GetFiles(game.Retained, "retention.json", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        string[] Originals(string name) => batches.Where(b => b.Contains(@"""OriginalRelativePath"":""" + name)).ToArray();
        Assert.Equal(2, Originals(".\"").Length);                       // the game's start on an earlier run's Rec, and quit
        Assert.Contains(batches, b => Regex.IsMatch(b, @"""IsFile"":false,""OriginalRelativePath"":""[0-9a-f-]{36}"",")); // delete
        // Overwrites are retained file by file: the full recording as a single file, and
        // videoList.txt, extracted.webm and a received output.webm each in their own batch.
        Assert.Contains(batches, b => b.Contains("fullRecording.webm\",\"SourceRoot") && b.Contains("\"IsFile\":true"));
        Assert.Contains(batches, b => b.Contains("videoList.txt\",\"SourceRoot"));
        Assert.Contains(batches, b => b.Contains("extracted.webm\",\"SourceRoot"));
        Assert.Contains(batches, b => b.Contains("output.webm\",\"SourceRoot"));
        // The leftover and both versions of the received clip are archived; the two stitches hold the same bytes.
        Assert.Single(game.Archived("fullRecording.*.webm"));
        // Five clips: two recorded, the leftover, and two versions of the received clip.
        Assert.Equal(5, game.Archived("output.*.webm").Length);
    }

    [Fact]
    public void IOErrorInsideExtractionStopsItAndTheGameHearsFalse()
    {
        using var game = new GameFolder();
        using var host = new HostProcess(game);
        host.Send("record 1");
        host.WaitFor("recorded 1 clip(s) in ");
        // A folder with the name extraction writes to makes that write fail with IOException.
        Directory.CreateDirectory(Path.Combine(game.Rec, host.RecordedVideo, "extracted.webm"));
        var log = host.Finish("extract", "wait 0.5", "status");
        Assert.Contains("Extraction stopped (IOException)", log);
        Assert.Contains("[Game] extraction failed", log);
    }

    [Theory]
    [InlineData(true, "xdg-open: ")]
    [InlineData(false, "No se pudo abrir la carpeta. Comprueba el destino configurado y sus permisos.")]
    public void ArchiveFolderOpensFromTheShortcutAndTheTerminal(bool opener, string shown)
    {
        using var game = new GameFolder();
        // opener decides whether the host has a folder opener; the shortcut and the terminal's
        // Carpeta button each try to open Output.
        var log = game.Run(opener, "press Ctrl+O", "wait 0.3", "goto station", "press Ctrl+U", "click Carpeta", "wait 0.3", "screen");
        Assert.Contains(opener ? shown + game.Output : shown, log);
        // Without an opener both attempts fail, so the failure text appears twice; with one it
        // never appears.
        Assert.Equal(opener ? 0 : 2, Regex.Matches(log, "No se pudo abrir la carpeta de grabaciones").Count);
    }
}
