/*
 * Exercises ArchiveEngine against a temporary CoreFixture tree, passing scan times in explicitly
 * so that stability and snapshot timing can be stepped without waiting. Each test builds source
 * clips, optionally feeds camera-owner evidence and a match context, runs Scan, then checks the
 * engine's in-memory state, the copied files and the JSON written to the output. Several tests
 * dispose one engine and open a second on the same options to check what survives a restart: no
 * re-copying, and recovery of an interrupted copy from its journal. The rest check that unsafe
 * directory layouts, bad timings, foreign or escaping state, a second live engine and malformed
 * evidence are all refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class ArchiveEngineTests
{
    /// <summary>
    /// Fresh GUID strings name the video and clip folders on every run; the last test shows that
    /// Observe refuses the all-zero GUID as a clip id.
    /// </summary>
    private static readonly string Video = Guid.NewGuid().ToString(), ClipA = Guid.NewGuid().ToString(), ClipB = Guid.NewGuid().ToString();

    /// <summary>
    /// Counts every archived .webm under the output tree, so a restart that copied anything twice
    /// would raise the total.
    /// </summary>
    private static int OutputFiles(CoreFixture f) => Directory.GetFiles(f.Output, "*.webm", SearchOption.AllDirectories).Length;

    [Fact]
    public void ArchivesRecFolderByMatchIncursionAndPlayerOnce()
    {
        using CoreFixture f = new();
        ArchiveContext context = CoreFixture.Incursion();
        string clip = f.Clip(Path.Combine(Video, ClipA, "output.webm"));
        f.Clip(Path.Combine(Video, ClipB, "output.webm"), fill: 8);
        // One video folder holds two clip outputs and the full recording, and all three are
        // expected to land in a single recording.
        f.Clip(Path.Combine(Video, "fullRecording.webm"), 128);
        List<string> errors = [];
        using (ArchiveEngine engine = new(f.Options(), errors.Add))
        {
            engine.SetContext(context);
            engine.Observe(new ClipEvidence { VideoId = Video, ClipId = ClipA, Order = 0, CameraOwner = IdentityResolver.FromCameraOwner("7656", "Ana") });
            engine.Observe(new ClipEvidence { VideoId = Video, ClipId = ClipB, Order = 1, CameraOwner = IdentityResolver.FromCameraOwner("9999", "Bo") });
            // Three scans a minute apart, all after CoreFixture.Later; by the last one every
            // source is expected to be archived.
            for (int minute = 0; minute < 3; minute++) engine.Scan(CoreFixture.Later.AddMinutes(minute));

            RecordingMetadata recording = Assert.Single(engine.State.Recordings);
            Assert.Equal(3, recording.Files.Count);
            // The two clips name different camera owners (7656/Ana and 9999/Bo), so the recording
            // is expected to flag the conflict.
            Assert.True(recording.OwnerConflict);
            Assert.Equal("original-copied-media-unverified", recording.FullRecordingStatus);
            ArchivedFile segment = recording.Files.Single(x => x.Kind == "segment" && x.SourceRelativePath.Contains(ClipA));
            string[] parts = segment.Destination.Split(Path.DirectorySeparatorChar);
            // The first folder is the local match date, then "_M_", then the first 12 characters
            // of the match id's hash; parts[2] is not checked.
            Assert.Equal(context.MatchDateLocal + "_M_" + ArchivePaths.HashText(context.MatchId)[..12], parts[0]);
            Assert.StartsWith("I_001_", parts[1]);
            // The owner folder combines the evidence name and id, here "Ana_steam_7656".
            Assert.Equal(["segments", "Ana_steam_7656"], parts[3..5]);
            Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(Path.Combine(f.Output, segment.Destination)));
            Assert.Contains(recording.Files, x => x.Kind == "full" && x.Destination.Split(Path.DirectorySeparatorChar)[3] == "original");
            Assert.True(File.Exists(Path.Combine(f.Output, parts[0], "session_" + context.MatchId + ".json")));
            RecordingMetadata saved = JsonStore.Read<RecordingMetadata>(Path.Combine(f.Output, recording.RelativeDirectory, "metadata.json"));
            Assert.Equal("Ana", saved.Clips[0].CameraOwner!.Name);
            Assert.Equal(context.ScopeKey, saved.Context!.ScopeKey);
        }
        Assert.Empty(errors);
        // A second engine on the same options reloads the saved state; two more scans must leave
        // it at three entries and three .webm files.
        using (ArchiveEngine again = new(f.Options(), errors.Add))
        {
            for (int minute = 3; minute < 5; minute++) again.Scan(CoreFixture.Later.AddMinutes(minute));
            Assert.Equal(3, Assert.Single(again.State.Recordings).Files.Count);
        }
        Assert.Equal(3, OutputFiles(f));
    }

    [Fact]
    public void GrowingFileGetsSnapshotThenStableCopy()
    {
        using CoreFixture f = new();
        string full = f.Clip(Path.Combine(Video, "fullRecording.webm"));
        using ArchiveEngine engine = new(f.Options(), _ => { });
        // Scan takes the time as an argument, so the file's write time is set to match and the
        // clock is stepped instead of slept.
        DateTime now = DateTime.UtcNow;
        File.SetLastWriteTimeUtc(full, now);
        engine.Scan(now);
        File.AppendAllText(full, "more");
        File.SetLastWriteTimeUtc(full, now.AddSeconds(31));
        // The file grew between scans 31 seconds apart, so only an incomplete snapshot copy, with
        // ".snapshot." in its name, is expected.
        engine.Scan(now.AddSeconds(31));
        RecordingMetadata recording = Assert.Single(engine.State.Recordings);
        Assert.Equal("incomplete-snapshot", recording.FullRecordingStatus);
        Assert.Contains(".snapshot.", Assert.Single(recording.Files).Destination);
        // Five minutes with no further change adds the stable copy, leaving two files: the
        // byte-verified full copy and the earlier snapshot.
        engine.Scan(now.AddMinutes(5));
        Assert.Equal("original-copied-media-unverified", recording.FullRecordingStatus);
        // OrderBy makes the check independent of the order the files were recorded in.
        Assert.Equal(["byte-verified-media-unverified", "incomplete-snapshot-media-unverified"], recording.Files.Select(x => x.Status).OrderBy(x => x));
    }

    [Fact]
    public void FailedCopyLeavesNoPartialOrJournalBehind()
    {
        using CoreFixture f = new();
        string full = f.Clip(Path.Combine(Video, "fullRecording.webm"));
        List<string> errors = [];
        using ArchiveEngine engine = new(f.Options(), errors.Add);
        // A writer still holds the file, so each stable copy fails when it opens the source.
        using (new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            for (int minute = 0; minute < 3; minute++) engine.Scan(CoreFixture.Later.AddMinutes(minute));
        Assert.Equal(2, errors.Count);
        // The pattern ".ra-*" matches both partial copies and their ".ra-journal" files, so
        // nothing from a failed copy may remain.
        Assert.Empty(Directory.GetFiles(f.Output, ".ra-*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void InterruptedCopyIsFinishedOnlyWhenVerified(bool byteVerified, bool intact)
    {
        using CoreFixture f = new();
        f.Clip(Path.Combine(Video, "fullRecording.webm"));
        // The scans at the current time and at Later archive the full recording so that its entry
        // can be taken apart below.
        using (ArchiveEngine engine = new(f.Options(), _ => { })) { engine.Scan(DateTime.UtcNow); engine.Scan(CoreFixture.Later); }
        // Rebuild the crash point: bytes in a partial, journal written, state without the entry.
        string statePath = Path.Combine(f.Output, ".recordingarchiver-state.json");
        ArchiveState state = JsonStore.Read<ArchiveState>(statePath);
        RecordingMetadata recording = state.Recordings[0];
        ArchivedFile entry = recording.Files[0];
        recording.Files.Clear();
        JsonStore.Write(statePath, state);
        string destination = Path.Combine(f.Output, entry.Destination);
        // The partial name and the journal beside it, which appends ".ra-journal", follow the
        // pattern the next engine is expected to recover at start.
        string partial = Path.Combine(Path.GetDirectoryName(destination)!, ".ra-0123456789abcdef.partial");
        File.Move(destination, partial);
        // One extra byte makes the partial differ from the file entry stored in the journal.
        if (!intact) File.AppendAllText(partial, "x");
        JsonStore.Write(partial + ".ra-journal", new CopyJournal { RecordingId = recording.Key, File = entry, ByteVerified = byteVerified });
        List<string> errors = [];
        using (ArchiveEngine engine = new(f.Options(), errors.Add))
        {
            // Tracing the three cases: (true, true) moves the partial back and restores one entry;
            // (true, false) restores nothing and reports one error; (false, true) restores nothing
            // and reports no error.
            bool recovered = byteVerified && intact;
            Assert.Equal(recovered, File.Exists(destination));
            Assert.Equal(recovered ? 1 : 0, engine.State.Recordings[0].Files.Count);
            Assert.Equal(byteVerified && !intact, errors.Count == 1);
            engine.Scan(DateTime.UtcNow);
            // The journal is expected to be gone only after a successful recovery, and to outlast
            // a later scan otherwise.
            Assert.Equal(!recovered, File.Exists(partial + ".ra-journal"));
        }
    }

    /// <summary>
    /// The cases are: output inside the source, source inside the output, retention equal to
    /// output, a relative output path, a zero stability period, a one-second SnapshotAfter, output
    /// as a symbolic link, state from another source root, and a recording directory that climbs
    /// out of the output.
    /// </summary>
    public static TheoryData<Type, Func<CoreFixture, ArchiveOptions, ArchiveOptions>> Refusals => new()
    {
        { typeof(ArgumentException), (f, o) => { o.OutputDirectory = Path.Combine(f.Rec, "out"); return o; } },
        { typeof(ArgumentException), (f, o) => { o.SourceDirectory = Path.Combine(f.Output, "Rec"); o.RetentionDirectory = Path.Combine(f.Root, "keep"); return o; } },
        { typeof(ArgumentException), (f, o) => { o.RetentionDirectory = f.Output; return o; } },
        { typeof(ArgumentException), (f, o) => { o.OutputDirectory = "Archive"; return o; } },
        { typeof(ArgumentException), (f, o) => { o.StabilityPeriod = TimeSpan.Zero; return o; } },
        { typeof(ArgumentException), (f, o) => { o.SnapshotAfter = TimeSpan.FromSeconds(1); return o; } },
        { typeof(IOException), (f, o) => { File.CreateSymbolicLink(f.Output, f.Rec + "x"); return o; } },
        { typeof(InvalidDataException), (f, o) => { Directory.CreateDirectory(f.Output); JsonStore.Write(Path.Combine(f.Output, ".recordingarchiver-state.json"), new ArchiveState { SourceRoot = "/other/Rec" }); return o; } },
        { typeof(IOException), (f, o) => { Directory.CreateDirectory(f.Output); JsonStore.Write(Path.Combine(f.Output, ".recordingarchiver-state.json"), new ArchiveState { SourceRoot = f.Rec, Recordings = [new() { Key = "k", RelativeDirectory = "../escape" }] }); return o; } },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void RefusesUnsafeSetups(Type error, Func<CoreFixture, ArchiveOptions, ArchiveOptions> setup)
    {
        using CoreFixture f = new();
        // Disposing inside the lambda releases an engine that was built anyway; Record.Exception
        // then returns null, and IsAssignableFrom fails on it.
        Exception thrown = Record.Exception(() => new ArchiveEngine(setup(f, f.Options()), _ => { }).Dispose());
        Assert.IsAssignableFrom(error, thrown);
    }

    [Fact]
    public void RefusesSecondEngineAndInvalidEvidence()
    {
        using CoreFixture f = new();
        using ArchiveEngine engine = new(f.Options(), _ => { });
        // While the first engine is still open, a second one on the same output is refused with
        // IOException.
        Assert.Throws<IOException>(() => new ArchiveEngine(f.Options(), _ => { }));
        Assert.Throws<ArgumentException>(() => engine.Observe(new ClipEvidence { VideoId = Video, ClipId = Guid.Empty.ToString() }));
        // Evidence with a negative Order is refused, as is the all-zero ClipId above.
        Assert.Throws<ArgumentException>(() => engine.Observe(new ClipEvidence { VideoId = Video, ClipId = ClipA, Order = -1 }));
    }
}
