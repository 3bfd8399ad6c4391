/*
 * Checks that PlaybackWorkspace deletes an epoch folder only after every task preparing into it
 * has ended, even a faulted one. Close defers removal of the whole workspace until its running
 * tasks finish. RecoverAbandoned removes only folders whose lock file is no longer held. Deletion
 * must remove links without touching what they point to. PlaybackTimeline.Rebase is checked for an
 * event inside, before and after a clip.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class PlaybackTests
{
    private static void Eventually(Func<bool> condition)
    {
        // Polls up to 200 times at 10 ms, about two seconds, for work finishing on another task,
        // then asserts once more so a timeout fails with the real condition.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void WorkspaceCleansUpAfterItsTasksAndRecoversOnlyAbandonedFolders()
    {
        using CoreFixture f = new();
        string temp = Path.Combine(f.Root, "temp");
        Exception? reported = null;
        // Both workspaces share one temp parent, so RecoverAbandoned sees them both and must leave
        // the live ones alone.
        PlaybackWorkspace live = new(temp, ex => reported = ex), gone = new(temp, ex => reported = ex);
        string epoch = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(live.Root, epoch, "alias"));
        Directory.CreateDirectory(Path.Combine(f.Root, "outside"));
        File.WriteAllText(Path.Combine(f.Root, "outside", "kept"), "");
        // The link points out to a folder holding "kept", which must survive the removal of the
        // epoch.
        Directory.CreateSymbolicLink(Path.Combine(live.Root, epoch, "link"), Path.Combine(f.Root, "outside"));

        TaskCompletionSource preparing = new();
        Task removal = live.RemoveEpoch(epoch, [preparing.Task]);
        Thread.Sleep(50);
        Assert.True(Directory.Exists(Path.Combine(live.Root, epoch)));
        // Faulting the preparation still releases the removal, and the fault is not passed to the
        // callback, since reported stays null at the end.
        preparing.SetException(new IOException("failed preparation"));
        Assert.True(removal.Wait(2000));
        Assert.False(Directory.Exists(Path.Combine(live.Root, epoch)));

        TaskCompletionSource running = new();
        gone.Close([running.Task]);
        // gone is closed but its task still runs, so its lock is still held and recovery leaves it
        // in place.
        PlaybackWorkspace.RecoverAbandoned(temp, ex => reported = ex);
        Assert.True(Directory.Exists(gone.Root));
        running.SetResult();
        Eventually(() => !Directory.Exists(gone.Root));

        // A crashed owner leaves its folder and lock file behind, with the lock no longer held.
        string crashed = Path.Combine(temp, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(crashed);
        File.WriteAllText(Path.Combine(crashed, ".workspace.lock"), "");
        PlaybackWorkspace.RecoverAbandoned(temp, ex => reported = ex);
        Assert.False(Directory.Exists(crashed));
        Assert.True(Directory.Exists(live.Root));

        live.Close([]);
        Eventually(() => !Directory.Exists(live.Root));
        Assert.True(File.Exists(Path.Combine(f.Root, "outside", "kept")));
        Assert.Null(reported);
    }

    /// <summary>
    /// Rows traced: an event at 12 in a clip starting at 10 lands at 2 on a playback starting at 0;
    /// an event at 9, before the clip, clamps to the playback start of 5; an event at 30 clamps to
    /// the end, 5 + 5 = 10.
    /// </summary>
    [Theory]
    [InlineData(12f, 10f, 0f, 5f, 2f)]
    [InlineData(9f, 10f, 5f, 5f, 5f)]
    [InlineData(30f, 10f, 5f, 5f, 10f)]
    public void RebaseMovesEventsIntoTheClipOnThePlaybackTimeline(float time, float original, float playback, float length, float expected) =>
        Assert.Equal(expected, PlaybackTimeline.Rebase(time, original, playback, length));
}
