/*
 * Exercises SourceRetention, which moves folders and files out of Rec into batches under Rec_RA.
 * Each batch has a retention.json manifest that keeps the ArchiveContext of each path relative to
 * Rec. ArchiveEngine later archives those batches under the pinned context rather than the current
 * one. Contexts remembered for paths that were not moved stay in the retention's live map. Paths
 * outside Rec, and a retention folder inside Rec, are refused.
 */
using System;
using System.IO;
using System.Linq;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class RetentionTests
{
    /// <summary>
    /// Shared by every test in the class; each test has its own fixture root, so the same names
    /// never collide.
    /// </summary>
    private static readonly string Video = Guid.NewGuid().ToString(), Clip = Guid.NewGuid().ToString();

    [Fact]
    public void RetainedFolderKeepsItsContextsAndIsArchivedFromThere()
    {
        using CoreFixture f = new();
        ArchiveContext pinned = CoreFixture.Incursion(1), later = CoreFixture.Incursion(2);
        string other = Guid.NewGuid().ToString();
        f.Clip(Path.Combine(Video, Clip, "output.webm"));
        SourceRetention retention = new(f.Rec, f.Retained);
        retention.Remember(Path.Combine(f.Rec, Video, Clip), pinned);
        retention.Remember(Path.Combine(f.Rec, other), later);
        // Preserving the video folder moves it whole: the clip's context goes into the manifest
        // keyed by its path relative to Rec, and the unrelated path's context stays behind.
        retention.Preserve(Path.Combine(f.Rec, Video), false, null);

        Assert.False(Directory.Exists(Path.Combine(f.Rec, Video)));
        // The batch's data folder holds the moved folder's contents, so the clip sits at
        // data/<clip>/output.webm without the video folder's name.
        string batch = Assert.Single(Directory.GetDirectories(f.Retained));
        RetainedBatch manifest = JsonStore.Read<RetainedBatch>(Path.Combine(batch, "retention.json"));
        Assert.Equal(pinned.MatchId, Assert.Single(manifest.FileContexts, c => c.Key == Path.Combine(Video, Clip)).Value.MatchId);
        Assert.True(File.Exists(Path.Combine(batch, "data", Clip, "output.webm")));
        Assert.Equal(other, Assert.Single(retention.SnapshotContexts()).Key);

        using ArchiveEngine engine = new(f.Options(), _ => { });
        engine.SetContext(later);
        // The engine's current context is later, yet the recording takes the pinned scope from the
        // manifest, and the file records the batch it came from.
        engine.Scan(CoreFixture.Later);
        engine.Scan(CoreFixture.Later.AddMinutes(1));
        RecordingMetadata recording = Assert.Single(engine.State.Recordings);
        Assert.Equal(pinned.ScopeKey, recording.Context!.ScopeKey);
        ArchivedFile file = Assert.Single(recording.Files);
        Assert.Equal((Path.Combine(Video, Clip, "output.webm"), manifest.Id), (file.SourceRelativePath, file.RetentionId));
    }

    [Fact]
    public void BatchOfAnotherIdIsReportedAndSkipped()
    {
        using CoreFixture f = new();
        f.Clip(Path.Combine(Video, Clip, "output.webm"));
        string batch = Path.Combine(f.Retained, "0123456789abcdef");
        Directory.CreateDirectory(batch);
        // The manifest Id differs from its folder name, so the engine reports the batch and skips
        // it; the one archived file is the clip still in Rec.
        JsonStore.Write(Path.Combine(batch, "retention.json"), new RetainedBatch { Id = "fedcba9876543210", SourceRoot = f.Rec, OriginalRelativePath = Video });
        string reported = "";
        using ArchiveEngine engine = new(f.Options(), message => reported += message);
        engine.Scan(CoreFixture.Later);
        engine.Scan(CoreFixture.Later.AddMinutes(1));
        Assert.StartsWith("Cannot read a retention manifest", reported);
        Assert.Single(Assert.Single(engine.State.Recordings).Files);
    }

    [Fact]
    public void OverwrittenFileIsRetainedBeforeTheCopy()
    {
        using CoreFixture f = new();
        ArchiveContext context = CoreFixture.Incursion();
        string target = f.Clip(Path.Combine(Video, "fullRecording.webm"), fill: 1);
        string source = Path.Combine(f.Root, "new.webm");
        File.WriteAllText(source, "new");
        SourceRetention retention = new(f.Rec, f.Retained);
        // The existing target is moved into a batch as a single file before the source is copied
        // over it.
        retention.CopyPreserving(source, target, context);

        Assert.Equal("new", File.ReadAllText(target));
        string batch = Assert.Single(Directory.GetDirectories(f.Retained));
        // A file batch stores the old bytes at data itself; byte 4 is the first fill byte after
        // the header, 1 in the old clip.
        Assert.Equal(1, File.ReadAllBytes(Path.Combine(batch, "data"))[4]);
        Assert.True(JsonStore.Read<RetainedBatch>(Path.Combine(batch, "retention.json")).IsFile);
        // The same context object is kept in the live map under the target's path relative to Rec.
        Assert.Same(context, retention.SnapshotContexts()[Path.Combine(Video, "fullRecording.webm")]);
    }

    [Fact]
    public void RefusesPathsOutsideTheSource()
    {
        using CoreFixture f = new();
        // A retention folder inside Rec is refused at construction.
        Assert.Throws<ArgumentException>(() => new SourceRetention(f.Rec, Path.Combine(f.Rec, "keep")));
        SourceRetention retention = new(f.Rec, f.Retained);
        Assert.Throws<IOException>(() => retention.Preserve(f.Output, false, null));
        Assert.Throws<IOException>(() => retention.Remember(f.Retained, CoreFixture.Incursion()));
        // Refused calls leave no context behind.
        Assert.Empty(retention.SnapshotContexts());
    }
}
