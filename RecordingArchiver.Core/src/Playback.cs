namespace RecordingArchiver.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// A folder of this process's own under a temp root shared by every game instance. The lock file
/// inside it, held while the workspace lives, tells other instances it is still in use.
/// </summary>
public sealed class PlaybackWorkspace
{
    private const string LockName = ".workspace.lock";
    private readonly Action<Exception> report;
    private readonly FileStream lockFile;

    public string Root { get; }

    public PlaybackWorkspace(string temp, Action<Exception> report)
    {
        this.report = report;
        string root = ArchivePaths.NormalizeRoot(temp);
        Directory.CreateDirectory(root);
        ArchivePaths.RejectLinks(root, root);
        Root = ArchivePaths.Resolve(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        lockFile = new FileStream(Path.Combine(Root, LockName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>Deletes workspaces whose owner is gone, found by their lock no longer being held.</summary>
    public static void RecoverAbandoned(string temp, Action<Exception> report)
    {
        try
        {
            string root = ArchivePaths.NormalizeRoot(temp);
            if (!Directory.Exists(root)) return;
            ArchivePaths.RejectLinks(root, root);
            foreach (string folder in Directory.GetDirectories(root))
            {
                string lockPath = Path.Combine(folder, LockName);
                try
                {
                    ArchivePaths.RejectLinks(root, lockPath);
                    // A folder without its lock may belong to an owner that is still creating it.
                    if (!File.Exists(lockPath)) continue;
                    using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // The owner never reopens its folder, so nothing can take it between here and the delete.
                Delete(root, folder, report);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { report(ex); }
    }

    /// <summary>Waits for the epoch's preparations, whatever their outcome, before deleting their files.</summary>
    public Task RemoveEpoch(string epoch, IEnumerable<Task> tasks) => Task.WhenAll(tasks).ContinueWith(done =>
    {
        _ = done.Exception;
        try { Delete(Root, ArchivePaths.Resolve(Root, Guid.Parse(epoch).ToString("N")), report); }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException) { report(ex); }
    }, TaskScheduler.Default);

    /// <summary>
    /// Returns at once; the lock is released only after the folder's contents are gone, so no
    /// other instance deletes files that running tasks still write.
    /// </summary>
    public void Close(IEnumerable<Task> tasks) => Task.WhenAll(tasks).ContinueWith(done =>
    {
        _ = done.Exception;
        try
        {
            foreach (string folder in Directory.GetDirectories(Root)) Delete(Root, folder, report);
            foreach (string file in Directory.GetFiles(Root))
                if (!Path.GetFileName(file).Equals(LockName, StringComparison.Ordinal)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { report(ex); }
        finally { lockFile.Dispose(); }
        Delete(Path.GetDirectoryName(Root)!, Root, report);
    }, TaskScheduler.Default);

    private static void Delete(string root, string folder, Action<Exception> report)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            ArchivePaths.RejectLinks(root, folder);
            Directory.Delete(folder, true);
        }
        catch (DirectoryNotFoundException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { report(ex); }
    }
}

public static class PlaybackTimeline
{
    /// <summary>
    /// Moves a content event from the source timeline, where the clip starts at originalOffset, to
    /// the playback timeline, where it starts at playbackOffset; events outside the clip are held
    /// at its ends so they still belong to it.
    /// </summary>
    public static float Rebase(float time, float originalOffset, float playbackOffset, float length) =>
        playbackOffset + Math.Min(Math.Max(time - originalOffset, 0f), Math.Max(length, 0f));
}
