/*
 * Checks the terminal's clip library and media preparation. TerminalLibrary accepts each clip once
 * and lists, per match, sequences and single clips. It resolves a disc only when its clips belong
 * to that match and player, in recorded order. TerminalMedia.Prepare copies a disc's clips into a
 * new alias folder from Rec, the archive or Rec_RA, along with fullRecording.webm. It refuses
 * anything whose header, write time, path or clip list does not match, or whose destination lies
 * inside Rec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class TerminalTests
{
    private static readonly string Video = Guid.NewGuid().ToString();
    private static readonly string[] Clips = [.. Enumerable.Range(0, 4).Select(_ => Guid.NewGuid().ToString())];

    private static TerminalClipEntry Entry(int clip, int order, string player, int incursion = 1, string match = "m1") =>
        new() { MatchId = match, VideoId = Video, ClipId = Clips[clip], Order = order, PlayerId = player, PlayerName = player, Incursion = incursion };

    [Fact]
    public void LibraryListsSelectionsAndResolvesDiscs()
    {
        TerminalLibrary library = new();
        foreach (TerminalClipEntry entry in new[] { Entry(1, 1, "Ana"), Entry(0, 0, "Ana"), Entry(2, 0, "Bo"), Entry(3, 0, "Ana", 0) })
            Assert.True(library.Observe(entry));
        // The same clip again, even with another incursion, is refused as a duplicate.
        Assert.False(library.Observe(Entry(0, 0, "Ana", 2)));

        // Each selection prints as "S:" for a sequence or as its clip number, followed by the
        // indexes in Clips of the clips it holds.
        string[] listed = [.. library.Selections("m1").Select(s => (s.IsSequence ? "S:" : s.ClipNumber + ":") + string.Join(",", s.Clips.Select(c => Array.IndexOf(Clips, c.ClipId))))];
        // Traced: the incursion 0 clip comes first as a sequence and single; then, in incursion 1,
        // the first player's sequence of clips 0 and 1 in Order with their singles numbered 1 and
        // 2, then the second player's sequence and single.
        Assert.Equal(["S:3", "1:3", "S:0,1", "1:0", "2:1", "S:2", "1:2"], listed);
        Assert.Empty(library.Selections("m2"));

        DiscDefinition Disc(params int[] clips) => new() { AliasId = Guid.NewGuid().ToString(), SourceVideoId = Video, ClipIds = [.. clips.Select(i => Clips[i])] };
        Assert.True(library.Resolve("m1", Disc(0, 1)).IsSequence);
        // A reversed order, a clip of another player and another match all fail to resolve.
        Assert.Null(library.Resolve("m1", Disc(1, 0)));
        Assert.Null(library.Resolve("m1", Disc(0, 2)));
        Assert.Null(library.Resolve("m2", Disc(0)));
    }

    /// <summary>
    /// Describes the clip exactly as written, 64 bytes with its write time in ticks, so Prepare has
    /// values to verify.
    /// </summary>
    private static (DiscDefinition, PlaybackFile) Playable(CoreFixture f)
    {
        string path = f.Clip(Path.Combine(Video, Clips[0], "output.webm"));
        return (new DiscDefinition { AliasId = Guid.NewGuid().ToString(), SourceVideoId = Video, ClipIds = [Clips[0]] },
            new PlaybackFile { ClipId = Clips[0], SourceRelativePath = Path.Combine(Video, Clips[0], "output.webm"), Length = 64, WriteTicks = File.GetLastWriteTimeUtc(path).Ticks });
    }

    [Theory]
    [InlineData("live")]
    [InlineData("archived")]
    [InlineData("retained")]
    public void PreparesVerifiedPlaybackFromEverySource(string from)
    {
        using CoreFixture f = new();
        (DiscDefinition disc, PlaybackFile file) = Playable(f);
        byte[] bytes = File.ReadAllBytes(Path.Combine(f.Rec, file.SourceRelativePath));
        if (from == "archived")
        {
            // The engine copies the clip into Output, then the Rec copy is deleted so only the
            // archive can serve it.
            using (ArchiveEngine engine = new(f.Options(), _ => { })) { engine.Scan(CoreFixture.Later); engine.Scan(CoreFixture.Later.AddMinutes(1)); }
            File.Delete(Path.Combine(f.Rec, file.SourceRelativePath));
        }
        // The video folder is moved into Rec_RA, so only the batch can serve it.
        if (from == "retained") new SourceRetention(f.Rec, f.Retained).Preserve(Path.Combine(f.Rec, Video), false, null);

        string alias = TerminalMedia.Prepare(disc, [file], f.Rec, f.Output, Path.Combine(f.Root, "play"), CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(alias, Clips[0], "output.webm")));
        // With one clip, the stitched full recording holds the same bytes as the clip.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(alias, "fullRecording.webm")));
    }

    /// <summary>
    /// Each row spoils one input: zeroed header bytes, a write time one tick off (treated as no
    /// such file), a path not under the clip id, a disc naming a clip with no file, and a
    /// destination inside Rec.
    /// </summary>
    public static TheoryData<Type, Action<CoreFixture, DiscDefinition, PlaybackFile, string[]>> Refusals => new()
    {
        { typeof(InvalidDataException), (f, d, p, play) => File.WriteAllBytes(Path.Combine(f.Rec, p.SourceRelativePath), new byte[64]) },
        { typeof(FileNotFoundException), (f, d, p, play) => p.WriteTicks++ },
        { typeof(InvalidDataException), (f, d, p, play) => p.SourceRelativePath = Path.Combine(Video, "x", "output.webm") },
        { typeof(InvalidDataException), (f, d, p, play) => d.ClipIds.Add(Clips[1]) },
        { typeof(InvalidDataException), (f, d, p, play) => play[0] = Path.Combine(f.Rec, "play") },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void PrepareRefusesWhatItCannotVerify(Type error, Action<CoreFixture, DiscDefinition, PlaybackFile, string[]> spoil)
    {
        using CoreFixture f = new();
        (DiscDefinition disc, PlaybackFile file) = Playable(f);
        string[] play = [Path.Combine(f.Root, "play")];
        spoil(f, disc, file, play);
        // Resets the write time after a spoil may have rewritten the file, so only the spoiled
        // value differs.
        File.SetLastWriteTimeUtc(Path.Combine(f.Rec, Video, Clips[0], "output.webm"), CoreFixture.Past);
        Assert.IsType(error, Record.Exception(() => TerminalMedia.Prepare(disc, [file], f.Rec, f.Output, play[0], CancellationToken.None)));
    }
}
