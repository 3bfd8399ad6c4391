/*
 * Copies recording files from a source tree, and from retained batches beside it, into an output
 * tree, and keeps a JSON manifest of every copy. The constructor locks the output directory, loads
 * or creates the state and finishes interrupted copies from their journals. Observe attaches clip
 * evidence to recordings, while repeated Scan calls wait for each file to stop changing, or for
 * the snapshot interval to pass, and then copy it. Each copy is written to a partial file under a
 * journal, checked against its hash and moved into place. Persist saves state and per-recording
 * metadata before it deletes the finished journals.
 */
namespace RecordingArchiver.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

/// <summary>Conservative archive state machine; never writes or deletes the source directory.</summary>
public sealed class ArchiveEngine : IDisposable
{
    /// <summary>
    /// Normalized in place by the constructor, so the caller's options object ends up holding the
    /// rooted paths.
    /// </summary>
    private readonly ArchiveOptions options;
    private readonly Action<string> reportError;
    /// <summary>
    /// Held open with FileShare.None for the engine's lifetime, so a second engine cannot open the
    /// same output directory.
    /// </summary>
    private readonly FileStream processLock;
    private readonly string statePath;
    private readonly string sessionId;
    /// <summary>
    /// Lookup by Key over the same objects held in state.Recordings.
    /// </summary>
    private readonly Dictionary<string, RecordingMetadata> recordings;
    /// <summary>
    /// Per-path change tracking across Scan calls, keyed by full source path; entries for paths no
    /// longer enumerated are dropped at the end of each scan.
    /// </summary>
    private readonly Dictionary<string, Observation> observations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Destinations whose hash already matched in this process, so VerifyExisting can skip
    /// rehashing them on later scans.
    /// </summary>
    private readonly HashSet<string> verified = new(StringComparer.OrdinalIgnoreCase);
    private readonly ArchiveState state;
    /// <summary>
    /// Recordings whose metadata.json must be rewritten on the next Persist.
    /// </summary>
    private readonly HashSet<RecordingMetadata> changedRecordings = [];
    /// <summary>
    /// Journals whose copies are in memory but not yet saved; Persist deletes them only after
    /// writing state.
    /// </summary>
    private readonly List<string> completedJournals = [];
    /// <summary>
    /// Keys that appear in the saved state file; Copy persists first when its recording is not yet
    /// among them.
    /// </summary>
    private readonly HashSet<string> persistedRecordings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recordings with evidence changed since the last Persist, which Copy saves before it starts a
    /// long copy.
    /// </summary>
    private readonly HashSet<RecordingMetadata> unpersistedEvidence = [];
    private bool dirty;
    private Dictionary<string, ArchiveContext> liveContexts = [];
    private ArchiveContext? currentContext;

    /// <summary>Persistent manifest.</summary>
    public ArchiveState State => this.state;

    /// <summary>
    /// The constructor throws before any copy work if the paths overlap or the periods are invalid.
    /// </summary>
    public ArchiveEngine(ArchiveOptions options, Action<string> reportError)
    {
        this.options = options;
        this.reportError = reportError;
        options.SourceDirectory = ArchivePaths.NormalizeRoot(options.SourceDirectory);
        options.OutputDirectory = ArchivePaths.NormalizeRoot(options.OutputDirectory);
        // With no retention directory given, a sibling named after the source plus "_RA" is used.
        options.RetentionDirectory = ArchivePaths.NormalizeRoot(string.IsNullOrEmpty(options.RetentionDirectory)
            ? options.SourceDirectory + "_RA" : options.RetentionDirectory);
        _ = new SourceRetention(options.SourceDirectory, options.RetentionDirectory);
        if (options.RetentionDirectory.Equals(options.OutputDirectory, StringComparison.OrdinalIgnoreCase)
            || ArchivePaths.Contains(options.RetentionDirectory, options.OutputDirectory)
            || ArchivePaths.Contains(options.OutputDirectory, options.RetentionDirectory))
        {
            throw new ArgumentException("Output and retention directories must not overlap.");
        }
        if (options.SourceDirectory.Equals(options.OutputDirectory, StringComparison.OrdinalIgnoreCase) ||
            ArchivePaths.Contains(options.SourceDirectory, options.OutputDirectory) ||
            ArchivePaths.Contains(options.OutputDirectory, options.SourceDirectory))
        {
            throw new ArgumentException("Source and output directories must not overlap.");
        }
        // Requires StabilityPeriod > 0 and SnapshotAfter ≥ StabilityPeriod; for example 10s and
        // 60s pass, while 60s and 10s throw.
        if (options.StabilityPeriod <= TimeSpan.Zero || options.SnapshotAfter < options.StabilityPeriod)
        {
            throw new ArgumentException("Invalid stabilization periods.");
        }
        ArchivePaths.RejectLinks(options.SourceDirectory, options.SourceDirectory);
        ArchivePaths.RejectLinks(options.OutputDirectory, options.OutputDirectory);
        Directory.CreateDirectory(options.OutputDirectory);
        // Creating the lock before the state is read means only one process loads and rewrites
        // this output's manifest.
        processLock = new FileStream(ArchivePaths.Resolve(options.OutputDirectory, ".recordingarchiver.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            statePath = ArchivePaths.Resolve(options.OutputDirectory, ".recordingarchiver-state.json");
            // A temp file with no main state is parsed first, so an unreadable one throws instead
            // of replacing nothing, and is then promoted to the state path.
            if (!File.Exists(statePath) && File.Exists(statePath + ".ra-tmp"))
            {
                _ = JsonStore.Read<ArchiveState>(statePath + ".ra-tmp");
                File.Move(statePath + ".ra-tmp", statePath);
            }
            state = File.Exists(statePath) ? JsonStore.Read<ArchiveState>(statePath) : new ArchiveState { SourceRoot = options.SourceDirectory };
            // Only schema 1 or 2 is accepted. The stored source root must match the configured
            // one, so that one output directory serves only one source.
            if (state.SchemaVersion is not 1 and not 2 || state.Recordings == null ||
                !string.Equals(state.SourceRoot, options.SourceDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("State is incompatible with this source. Use a separate output directory.");
            }
            recordings = new Dictionary<string, RecordingMetadata>(StringComparer.OrdinalIgnoreCase);
            // Loaded version-1 state is rewritten as version 2 on the next Persist.
            state.SchemaVersion = 2;
            foreach (RecordingMetadata loaded in state.Recordings)
            {
                loaded.Context?.Validate();
                // Records without a Key fall back to their folder id, which matches the key
                // GetRecording builds when there is no context.
                if (string.IsNullOrEmpty(loaded.Key)) loaded.Key = loaded.OriginalFolderId;
                // Every stored path is run through ArchivePaths.Resolve against its root before
                // the record is accepted.
                ArchivePaths.Resolve(options.OutputDirectory, loaded.RelativeDirectory);
                if (loaded.Files == null || loaded.Clips == null) throw new InvalidDataException("Invalid recording state.");
                foreach (var file in loaded.Files)
                {
                    ArchivePaths.Resolve(options.OutputDirectory, file.Destination);
                    ArchivePaths.Resolve(options.SourceDirectory, file.SourceRelativePath);
                }
                recordings.Add(loaded.Key, loaded);
                persistedRecordings.Add(loaded.Key);
            }
            // The session id is a UTC timestamp plus the first 12 hex digits of a new Guid, for
            // example "2024-01-01_00-00-00_" followed by 12 hex digits.
            sessionId = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Guid.NewGuid().ToString("N")[..12];
            // Every loaded recording is marked changed, so the first Persist rewrites all
            // metadata.json files.
            changedRecordings.UnionWith(state.Recordings);
            dirty = state.Recordings.Count > 0;
            // Recovery runs inside the try, so a journal naming an unknown recording aborts
            // construction and releases the lock.
            RecoverCopies();
        }
        catch
        {
            // A constructor that throws leaves no object to Dispose, so the lock is released here.
            processLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Merges one clip's evidence into its recording and marks that recording for saving only when
    /// something actually changed.
    /// </summary>
    public void Observe(ClipEvidence evidence)
    {
        // Both ids must parse as non-empty Guids and Order must be non-negative.
        if (!Guid.TryParse(evidence.VideoId, out Guid video) || video == Guid.Empty ||
            !Guid.TryParse(evidence.ClipId, out Guid clip) || clip == Guid.Empty || evidence.Order < 0)
            throw new ArgumentException("Invalid recording evidence.");
        // The ids are rewritten in Guid's default hyphenated lowercase form, so the ordinal ==
        // comparisons later match regardless of how the caller formatted them.
        evidence.VideoId = video.ToString();
        evidence.ClipId = clip.ToString();
        evidence.Context ??= currentContext;
        RecordingMetadata recording = this.GetRecording(evidence.VideoId, evidence.Context);
        ClipEvidence? previous = recording.Clips.FirstOrDefault(c => c.ClipId == evidence.ClipId);
        if (previous != null)
        {
            // Missing owner or holder keeps the earlier value. Encoder takes the earlier value
            // whenever one exists, so the first encoder seen wins.
            evidence.CameraOwner ??= previous.CameraOwner;
            evidence.Holder ??= previous.Holder;
            evidence.Encoder = previous.Encoder ?? evidence.Encoder;
            if (evidence.CameraId.Length == 0) evidence.CameraId = previous.CameraId;
            // An unchanged clip returns before dirty is set, so repeated identical reports cause
            // no writes.
            if (SameEvidence(previous, evidence)) return;
            recording.Clips.Remove(previous);
        }
        recording.Clips.Add(evidence);
        recording.Clips.Sort((a, b) => a.Order.CompareTo(b.Order));
        // True when the clips carry two or more distinct owner ids; for example, owners A, A, B
        // give Skip(1).Any() over {A, B}, which is true.
        recording.OwnerConflict = recording.Clips.Where(c => c.CameraOwner != null)
            .Select(c => c.CameraOwner!.Id).Distinct().Skip(1).Any();
        this.dirty = true;
        this.changedRecordings.Add(recording);
        this.unpersistedEvidence.Add(recording);
    }

    private static bool SameEvidence(ClipEvidence a, ClipEvidence b) => a.Order == b.Order && a.CameraId == b.CameraId &&
        a.IsRecording == b.IsRecording && a.IsEncoded == b.IsEncoded && a.IsReceived == b.IsReceived &&
        a.IsValid == b.IsValid && SameIdentity(a.CameraOwner, b.CameraOwner) && SameIdentity(a.Holder, b.Holder) &&
        SameIdentity(a.Encoder, b.Encoder);
    /// <summary>
    /// Identities match when Id, Name and Evidence are equal; two nulls compare equal.
    /// </summary>
    private static bool SameIdentity(PlayerIdentity? a, PlayerIdentity? b) => a?.Id == b?.Id && a?.Name == b?.Name && a?.Evidence == b?.Evidence;

    public void SetContext(ArchiveContext? context) { context?.Validate(); currentContext = context; }
    /// <summary>
    /// Keeps the caller's dictionary itself, so later changes to it affect subsequent scans.
    /// </summary>
    public void SetSourceContexts(Dictionary<string, ArchiveContext> contexts) => liveContexts = contexts;
    /// <summary>
    /// One pass over all sources. Each file is copied once it is stable or due for a snapshot.
    /// Per-file IO failures are handled inside the loop, so one bad file does not stop the others.
    /// </summary>
    public void Scan(DateTime utcNow, CancellationToken cancellation = default)
    {
        HashSet<string> present = new(StringComparer.OrdinalIgnoreCase);
        foreach (SourceFile source in this.EnumerateSources())
        {
            cancellation.ThrowIfCancellationRequested();
            string file = source.Path; string relative = source.Relative; present.Add(file);
            try
            {
                ArchivePaths.RejectLinks(source.Root, file);
                ArchivePaths.Resolve(options.SourceDirectory, relative);
                // Length and write time are read once here, and those same values bound the copy
                // and label the record.
                FileInfo info = new(file); long length = info.Length; long writeTicks = info.LastWriteTimeUtc.Ticks;
                if (!observations.TryGetValue(file, out Observation? observation))
                    observations.Add(file, observation = new Observation { Length = length, WriteTicks = writeTicks, StableSince = utcNow, FirstSeen = utcNow });
                // Any change in size or write time restarts the stability clock and clears the
                // failure backoff.
                if (observation.Length != length || observation.WriteTicks != writeTicks)
                {
                    observation.Length = length;
                    observation.WriteTicks = writeTicks;
                    observation.StableSince = utcNow;
                    observation.Failures = 0;
                    observation.RetryAfter = DateTime.MinValue;
                }
                if (utcNow < observation.RetryAfter) continue;
                // Stability needs both an unchanged observation and a last write at least one
                // StabilityPeriod old.
                bool stable = utcNow - observation.StableSince >= options.StabilityPeriod &&
                    utcNow - info.LastWriteTimeUtc >= options.StabilityPeriod;
                // Files that never settle are copied as snapshots: first once SnapshotAfter has
                // passed since first sight, then at most once per SnapshotAfter. With 10s/60s, a
                // file that keeps growing is snapshotted at 60s, 120s and so on.
                bool snapshot = !stable &&
                    utcNow - observation.FirstSeen >= options.SnapshotAfter &&
                    utcNow - observation.LastSnapshot >= options.SnapshotAfter;
                if (!stable && !snapshot) continue;
                string[] parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A top-level "folder/fullRecording.webm" is governed by ArchiveFullRecordings;
                // every other file is governed by ArchiveFragments.
                if (parts.Length == 2 && parts[1].Equals("fullRecording.webm", StringComparison.OrdinalIgnoreCase) ? !options.ArchiveFullRecordings : !options.ArchiveFragments) continue;
                // Files directly in the source root have no folder and go to "_unclassified".
                string folder = parts.Length > 1 ? parts[0] : "_unclassified";
                RecordingMetadata recording = this.ResolveRecording(folder, parts, relative, length, writeTicks, source);
                // Only byte-verified non-snapshot entries count, so a file first archived as a
                // snapshot is copied again once it becomes stable.
                ArchivedFile? existing = recording.Files.LastOrDefault(f =>
                    f.SourceRelativePath == relative && f.Length == length && f.SourceWriteTicks == writeTicks && f.Status == "byte-verified-media-unverified");
                if (existing != null && VerifyExisting(existing)) continue;
                Copy(file, relative, parts, recording, length, writeTicks, snapshot, utcNow, cancellation, source.RetentionId);
                observation.LastSnapshot = utcNow;
                observation.Failures = 0;
                observation.RetryAfter = DateTime.MinValue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                if (observations.TryGetValue(file, out var retry))
                {
                    retry.Failures++;
                    // Backoff doubles per failure: 2, 4, 8, 16 and 32 seconds for failures 1 to 5,
                    // then a fixed 300-second cooldown. Messages stop after the fifth failure.
                    retry.RetryAfter = utcNow.AddSeconds(retry.Failures <= 5
                        ? Math.Min(60, Math.Pow(2, retry.Failures)) : 300);
                    // The low 16 bits of HResult pick the advice: codes 112 and 39 take the
                    // disk-full text.
                    int code = ex.HResult & 0xffff;
                    string advice = code is 112 or 39
                        ? "Destination disk is full; free space before retrying."
                        : "Check destination permissions, free space and path length.";
                    if (retry.Failures <= 5)
                        reportError($"Archive copy failed ({ex.GetType().Name}, code {code}, retry {retry.Failures}/5; then 5-minute cooldown). {advice} Originals remain untouched.");
                }
                else reportError($"Cannot inspect recording ({ex.GetType().Name}). Originals remain untouched.");
            }
        }
        // ToArray takes the keys before removal, because a dictionary cannot be changed while its
        // keys are being enumerated.
        foreach (string key in observations.Keys.Where(k => !present.Contains(k)).ToArray()) observations.Remove(key);
        if (dirty) Persist();
    }

    /// <summary>
    /// Picks the recording a file belongs to. It first looks for an earlier record of the same
    /// bytes, then for a recording owning the clip id, and otherwise uses GetRecording.
    /// </summary>
    private RecordingMetadata ResolveRecording(string folder, string[] parts, string relative, long length, long ticks, SourceFile source)
    {
        bool provenContext = source.ProvenContext;
        // With a proven context, only recordings of the same scope qualify. Without one, any
        // recording with the same folder and an identical file record (path, length, write ticks)
        // matches.
        RecordingMetadata? sourceRecording = state.Recordings.LastOrDefault(r =>
            (!provenContext || r.Context?.ScopeKey == source.Context!.ScopeKey) &&
            r.OriginalFolderId.Equals(folder, StringComparison.OrdinalIgnoreCase) &&
            r.Files.Any(f => f.SourceRelativePath == relative && f.Length == length && f.SourceWriteTicks == ticks));
        // A retained file that was already recorded stays with that recording, even when its
        // context differs now.
        if (source.RetentionId.Length > 0 && sourceRecording != null) return sourceRecording;
        // Paths shaped folder/clipGuid/... are matched through the clip evidence supplied to
        // Observe.
        if (parts.Length >= 3 && Guid.TryParse(parts[1], out Guid clipId))
        {
            List<RecordingMetadata> existing = state.Recordings.Where(r =>
                (!provenContext || r.Context?.ScopeKey == source.Context!.ScopeKey) &&
                r.OriginalFolderId.Equals(folder, StringComparison.OrdinalIgnoreCase) &&
                r.Clips.Any(c => c.ClipId.Equals(parts[1], StringComparison.OrdinalIgnoreCase))).ToList();
            // Among clip matches, one with the source's scope key wins; otherwise a single match
            // is used, and several ambiguous matches fall through.
            RecordingMetadata? byContext = existing.LastOrDefault(r => r.Context?.ScopeKey == source.Context?.ScopeKey);
            if (byContext != null) return byContext;
            if (existing.Count == 1) return existing[0];
        }
        return sourceRecording ?? GetRecording(folder, source.Context);
    }

    /// <summary>
    /// Yields live source files first, then the files of every valid retention batch. Each file
    /// carries its source-relative path and the best context for it.
    /// </summary>
    private IEnumerable<SourceFile> EnumerateSources()
    {
        foreach (string file in EnumerateFiles(options.SourceDirectory))
        {
            string relative = Path.GetRelativePath(options.SourceDirectory, file);
            ArchiveContext? context = ContextForPath(liveContexts, relative);
            yield return new() { Path = file, Root = options.SourceDirectory, Relative = relative,
                Context = context ?? currentContext, ProvenContext = context != null };
        }
        // Batch listing happens outside any yield, because C# does not allow yield return inside a
        // try block that has a catch.
        string[] batches;
        try
        {
            ArchivePaths.RejectLinks(options.RetentionDirectory, options.RetentionDirectory);
            batches = Directory.Exists(options.RetentionDirectory) ? Directory.GetDirectories(options.RetentionDirectory) : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            reportError("Cannot scan retained sources; originals retained for retry (" + error.GetType().Name + ").");
            yield break;
        }
        foreach (string batchPath in batches)
        {
            RetainedBatch manifest; string data;
            try
            {
                string manifestPath = ArchivePaths.Resolve(options.RetentionDirectory, Path.Combine(Path.GetFileName(batchPath), "retention.json"));
                if (!File.Exists(manifestPath)) continue;
                manifest = JsonStore.Read<RetainedBatch>(manifestPath);
                // The manifest must name its own directory and this source root; otherwise the
                // batch is skipped with an error.
                if (manifest.Id != Path.GetFileName(batchPath) || !string.Equals(manifest.SourceRoot, options.SourceDirectory, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Invalid retention provenance.");
                // "." means the batch stands for the whole source root, which only a directory
                // batch may do.
                if (manifest.OriginalRelativePath != ".") ArchivePaths.Resolve(options.SourceDirectory, manifest.OriginalRelativePath);
                else if (manifest.IsFile) throw new InvalidDataException("Invalid retained file path.");
                manifest.Context?.Validate();
                data = ArchivePaths.Resolve(options.RetentionDirectory, Path.Combine(manifest.Id, "data"));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Runtime.Serialization.SerializationException or ArgumentException)
            {
                reportError("Cannot read a retention manifest; source left untouched (" + error.GetType().Name + ").");
                continue;
            }
            // A file batch's data is a single file that stands for OriginalRelativePath.
            if (manifest.IsFile)
            {
                if (File.Exists(data))
                {
                    ArchiveContext? context = RetainedContext(manifest, manifest.OriginalRelativePath);
                    yield return new() { Path = data, Root = batchPath, Relative = manifest.OriginalRelativePath,
                        Context = context, ProvenContext = context != null, RetentionId = manifest.Id };
                }
                continue;
            }
            foreach (string file in EnumerateFiles(data))
            {
                string rel = Path.GetRelativePath(data, file);
                // Paths inside a directory batch are mapped back to where they lay under the
                // original source.
                string original = manifest.OriginalRelativePath == "." ? rel : Path.Combine(manifest.OriginalRelativePath, rel);
                ArchiveContext? context = RetainedContext(manifest, original);
                yield return new() { Path = file, Root = data, Relative = original, Context = context,
                    ProvenContext = context != null, RetentionId = manifest.Id };
            }
        }
    }

    /// <summary>
    /// A per-file context from the manifest wins over the batch-wide context.
    /// </summary>
    private static ArchiveContext? RetainedContext(RetainedBatch manifest, string relative) =>
        ContextForPath(manifest.FileContexts ?? [], relative) ?? manifest.Context;

    /// <summary>
    /// Longest-prefix match over path keys. With keys "a" and "a/b", the path "a/b/c.webm" gets the
    /// context of "a/b". The required separator stops key "a" from matching "ab/x".
    /// </summary>
    private static ArchiveContext? ContextForPath(Dictionary<string, ArchiveContext> contexts, string relative)
    {
        ArchiveContext? best = null; int bestLength = -1;
        foreach (KeyValuePair<string, ArchiveContext> entry in contexts)
        {
            if (entry.Key.Length <= bestLength) continue;
            if (relative.Equals(entry.Key, StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith(entry.Key + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { entry.Value.Validate(); best = entry.Value; bestLength = entry.Key.Length; }
        }
        return best;
    }
    /// <summary>
    /// Depth-first walk with an explicit stack. A directory that vanishes is skipped silently, and
    /// one that cannot be read is reported and skipped until the next scan.
    /// </summary>
    private IEnumerable<string> EnumerateFiles(string root)
    {
        Stack<string> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            string[] files;
            string[] directories;
            try
            {
                if (!Directory.Exists(directory))
                    continue;
                ArchivePaths.RejectLinks(root, directory);
                files = Directory.GetFiles(directory);
                directories = Directory.GetDirectories(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                reportError($"Cannot scan a recording directory ({ex.GetType().Name}). Will retry next scan.");
                continue;
            }
            // Results are yielded outside the try, since yield return is not allowed where a catch
            // clause applies.
            foreach (string child in directories) pending.Push(child);
            foreach (string file in files)
                yield return file;
        }
    }

    /// <summary>
    /// Returns the recording for a folder and context, creating and registering it in state if
    /// needed.
    /// </summary>
    private RecordingMetadata GetRecording(string folderId, ArchiveContext? context)
    {
        context?.Validate();
        // Without a context the key is the bare folder id; with one it is "ScopeKey/folderId", so
        // the same folder name in different scopes stays separate.
        string key = context == null ? folderId : context.ScopeKey + "/" + folderId;
        if (recordings.TryGetValue(key, out RecordingMetadata? existing)) return existing;
        // Four cases choose the root: no context with grouping uses the process session id; no
        // context without grouping uses "Sessions_merged". A context with grouping uses the date
        // (or "Undated") plus "_M_" and 12 characters of the match hash; a context without
        // grouping uses "Matches_merged".
        string sessionRoot = context == null ? options.GroupBySession ? sessionId : "Sessions_merged"
            : options.GroupBySession ? (string.IsNullOrEmpty(context.MatchDateLocal) ? "Undated" : context.MatchDateLocal) + "_M_" + ArchivePaths.HashText(context.MatchId)[..12]
            : "Matches_merged";
        if (context != null && options.GroupBySession)
        {
            // A later recording of an already-known match reuses that match's first directory
            // segment, so one match stays under one root.
            RecordingMetadata? sameMatch = state.Recordings.FirstOrDefault(r => r.Context?.MatchId == context.MatchId);
            if (sameMatch != null) sessionRoot = sameMatch.RelativeDirectory.Split(Path.DirectorySeparatorChar)[0];
        }
        string hash = ArchivePaths.HashText(key)[..16];
        RecordingMetadata recording = new()
        {
            Key = key,
            Context = context,
            OriginalFolderId = folderId,
            RelativeDirectory = context == null ? Path.Combine(sessionRoot, "R_" + hash)
                : Path.Combine(sessionRoot, "I_" + context.IncursionNumber.ToString("D3") + "_" +
                    ArchivePaths.HashText(context.IncursionId)[..8], "R_" + hash),
            SessionId = context?.MatchId ?? sessionId,
            PlayerDirectoryEvidence = "per-clip camera owner; full recording has no inferred single owner"
        };
        state.Recordings.Add(recording);
        this.recordings.Add(key, recording);
        this.dirty = true;
        this.changedRecordings.Add(recording);
        this.unpersistedEvidence.Add(recording);
        return recording;
    }

    /// <summary>
    /// Returns true when the archived copy exists with the recorded length, and either its hash was
    /// confirmed earlier in this process or it matches now.
    /// </summary>
    private bool VerifyExisting(ArchivedFile file)
    {
        string path = ArchivePaths.Resolve(options.OutputDirectory, file.Destination);
        if (!File.Exists(path)) return false;
        FileInfo info = new(path);
        if (info.Length != file.Length) return false;
        if (verified.Contains(file.Destination)) return true;
        if (HashFile(path) != file.Sha256) return false;
        verified.Add(file.Destination);
        return true;
    }

    /// <summary>
    /// Streams one source into a partial file while hashing it, then verifies the partial. It
    /// writes the journal record before moving the file into place, then updates the recording in
    /// memory for the next Persist.
    /// </summary>
    private void Copy(string source, string relative, string[] parts, RecordingMetadata recording, long length, long writeTicks, bool snapshot, DateTime utcNow, CancellationToken cancellation, string retentionId)
    {
        // "full" for folder/fullRecording.webm, "segment" for folder/clipGuid/..., and "unknown"
        // for anything else.
        string kind = parts.Length == 2 && parts[1].Equals("fullRecording.webm", StringComparison.OrdinalIgnoreCase)
            ? "full" : parts.Length >= 3 && Guid.TryParse(parts[1], out _) ? "segment" : "unknown";
        // A segment's player folder comes from the camera owner of its clip, if Observe has
        // supplied one.
        PlayerIdentity? owner = kind == "segment"
            ? recording.Clips.FirstOrDefault(c => c.ClipId.Equals(parts[1], StringComparison.OrdinalIgnoreCase))?.CameraOwner : null;
        string player = options.GroupByPlayer ? ArchivePaths.PlayerDirectory(owner, options.UseSteamId) : "AllPlayers";
        // Segments land in segments/<player>/<16 chars of clip-id hash>, so files of one clip
        // share a directory.
        string leaf = kind == "full" ? "original" : kind == "segment" ? Path.Combine("segments", player, ArchivePaths.HashText(parts[1])[..16]) : "unknown";
        string relativeDirectory = Path.Combine(recording.RelativeDirectory, leaf);
        Directory.CreateDirectory(ArchivePaths.Resolve(options.OutputDirectory, relativeDirectory));
        string partial = ArchivePaths.Resolve(options.OutputDirectory, Path.Combine(relativeDirectory, ".ra-" + Guid.NewGuid().ToString("N")[..16] + ".partial"));
        // Evidence discovered after the last copy must survive a crash during
        // the next long copy.  Save it before publishing its journal/partial.
        if (!this.persistedRecordings.Contains(recording.Key) || this.unpersistedEvidence.Contains(recording)) this.Persist();
        // This first journal has no destination and ByteVerified false, so RecoverCopies skips it
        // after a crash.
        CopyJournal journal = new() { RecordingId = recording.Key, File = new() {
            SourceRelativePath = relative, RetentionId = retentionId, Length = length, SourceWriteTicks = writeTicks } };
        string journalPath = partial + ".ra-journal";
        JsonStore.Write(journalPath, journal);
        string hash;
        try
        {
            // Snapshots open with ReadWrite sharing so the writer can keep appending. Only the
            // length captured at scan time is copied.
            using (FileStream input = new(source, FileMode.Open, FileAccess.Read, snapshot ? FileShare.ReadWrite : FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
            using (FileStream output = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
            using (SHA256 hasher = SHA256.Create())
            {
                byte[] buffer = new byte[128 * 1024];
                long remaining = length;
                while (remaining > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    // A source shorter than the captured length fails the copy instead of
                    // archiving a short file.
                    if (read == 0) throw new IOException("Source shortened during copy.");
                    output.Write(buffer, 0, read);
                    hasher.TransformBlock(buffer, 0, read, null, 0);
                    remaining -= read;
                }
                hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                hash = ArchivePaths.Hex(hasher.Hash!);
                output.Flush(true);
                FileInfo current = new(source);
                // Stable copies must find the source unchanged afterwards; snapshots skip this
                // because growth is expected.
                if (!snapshot && (current.Length != length || current.LastWriteTimeUtc.Ticks != writeTicks)) throw new IOException("Source changed during copy.");
            }
            // The partial is read back and hashed, so the recorded hash covers the bytes on disk,
            // not only the bytes streamed.
            if (new FileInfo(partial).Length != length || HashFile(partial) != hash) throw new IOException("Archive verification failed.");
        }
        catch
        {
            // A copy that failed or was cancelled leaves neither its partial nor its unverified
            // journal behind, so each retry does not add another.
            File.Delete(partial);
            File.Delete(journalPath);
            throw;
        }
        string safeBase = ArchivePaths.SafeName(Path.GetFileNameWithoutExtension(parts[^1]));
        if (safeBase.Length > 24) safeBase = safeBase[..24];
        // An empty extension stays empty, and one longer than 12 characters after SafeName becomes
        // ".bin".
        string ext = ArchivePaths.SafeName(Path.GetExtension(parts[^1])); if (Path.GetExtension(parts[^1]).Length == 0) ext = "";
        if (ext.Length > 12) ext = ".bin";
        // The name is built as base (up to 24 characters).<8 chars of path hash>.<16 chars of
        // content hash>[.snapshot]ext, so identical content from the same path maps to the same
        // name.
        string destinationName = safeBase + "." + ArchivePaths.HashText(relative)[..8] + "." + hash[..16] + (snapshot ? ".snapshot" : "") + ext;
        string destination = Path.Combine(relativeDirectory, destinationName);
        string target = ArchivePaths.Resolve(options.OutputDirectory, destination);
        // An existing file with this name and the same length and hash is the same content and is
        // reused. A differing one gets a Guid-prefixed name instead.
        if (File.Exists(target))
        {
            if (new FileInfo(target).Length != length || HashFile(target) != hash)
            {
                destination = Path.Combine(relativeDirectory, Guid.NewGuid().ToString("N") + "_" + destinationName);
                target = ArchivePaths.Resolve(options.OutputDirectory, destination);
            }
        }
        ArchivedFile entry = new() { SourceRelativePath = relative, RetentionId = retentionId, Destination = destination, Sha256 = hash, Length = length, SourceWriteTicks = writeTicks, ArchivedUtc = utcNow.ToString("O"), Kind = kind, Status = snapshot ? "incomplete-snapshot-media-unverified" : "byte-verified-media-unverified" };
        // The journal holds the final entry with ByteVerified true before the move. A crash after
        // the move therefore lets RecoverCopies re-register the file.
        journal.File = entry; journal.ByteVerified = true; JsonStore.Write(journalPath, journal);
        if (File.Exists(target))
        {
            // Only reached after hash verification; never overwrites a diff.
            File.Delete(partial);
        }
        else File.Move(partial, target);
        // The journal is removed only after the next Persist has saved this entry.
        this.completedJournals.Add(journalPath);
        // A repeat copy to the same destination replaces its earlier entry instead of duplicating
        // it.
        recording.Files.RemoveAll(f => f.SourceRelativePath == relative && f.Destination == destination);
        recording.Files.Add(entry);
        if (kind == "full")
            recording.FullRecordingStatus = snapshot ? "incomplete-snapshot" : "original-copied-media-unverified";
        verified.Add(destination);
        this.dirty = true;
        this.changedRecordings.Add(recording);
    }

    private static string HashFile(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        using SHA256 hasher = SHA256.Create();
        return ArchivePaths.Hex(hasher.ComputeHash(stream));
    }

    /// <summary>Verify .partial+.ra-journal only after bytes are fully synced.</summary>
    private void RecoverCopies()
    {
        // Only ".ra-….partial.ra-journal" files, matched ordinally, are treated as journals.
        foreach (string journalPath in EnumerateFiles(options.OutputDirectory).Where(p =>
            Path.GetFileName(p).StartsWith(".ra-", StringComparison.Ordinal) &&
            p.EndsWith(".partial.ra-journal", StringComparison.Ordinal)))
        {
            ArchivePaths.RejectLinks(options.OutputDirectory, journalPath);
            CopyJournal journal = JsonStore.Read<CopyJournal>(journalPath);
            // Journals written before verification are left in place untouched.
            if (!journal.ByteVerified) continue;
            if (!recordings.TryGetValue(journal.RecordingId, out RecordingMetadata? recording) ||
                journal.File == null) throw new InvalidDataException("Copy journal has no known recording.");
            ArchivedFile entry = journal.File;
            string destination = ArchivePaths.Resolve(options.OutputDirectory, entry.Destination);
            string recordingRoot = ArchivePaths.Resolve(options.OutputDirectory, recording.RelativeDirectory);
            ArchivePaths.Resolve(options.SourceDirectory, entry.SourceRelativePath);
            // The destination must lie inside its recording's directory, the length must be
            // non-negative and the hash must have 64 characters; otherwise construction fails.
            if (!ArchivePaths.Contains(recordingRoot, destination) || entry.Length < 0 || entry.Sha256.Length != 64)
                throw new InvalidDataException("Invalid copy journal.");
            // Removing the ".ra-journal" suffix gives the partial file's path.
            string partial = journalPath[..^".ra-journal".Length];
            // If the move never happened, the partial must still match the journal before it is
            // moved into place.
            if (!File.Exists(destination))
            {
                ArchivePaths.RejectLinks(options.OutputDirectory, partial);
                if (!File.Exists(partial) || new FileInfo(partial).Length != entry.Length || HashFile(partial) != entry.Sha256)
                {
                    reportError("Interrupted copy could not be verified; partial and journal retained for recovery.");
                    continue;
                }
                File.Move(partial, destination);
            }
            // Both branches end here, so a destination that was already present is also checked
            // against the journal.
            if (new FileInfo(destination).Length != entry.Length || HashFile(destination) != entry.Sha256)
            {
                reportError("Interrupted copy destination differs; retained without overwriting."); continue;
            }
            recording.Files.RemoveAll(f => f.SourceRelativePath == entry.SourceRelativePath && f.Destination == entry.Destination);
            recording.Files.Add(entry);
            if (entry.Kind == "full")
                recording.FullRecordingStatus = entry.Status.StartsWith("incomplete", StringComparison.Ordinal)
                    ? "incomplete-snapshot" : "original-copied-media-unverified";
            this.changedRecordings.Add(recording);
            this.completedJournals.Add(journalPath);
            this.dirty = true;
        }
    }

    /// <summary>
    /// Writes the manifest, then metadata for changed recordings, then deletes the journals of
    /// completed copies.
    /// </summary>
    private void Persist()
    {
        JsonStore.Write(statePath, state);
        // state.json has been atomically replaced while the journals still
        // exist.  Therefore a crash before the loop below leaves enough
        // evidence to distinguish stale journals from completed work.
        foreach (RecordingMetadata recording in state.Recordings) this.persistedRecordings.Add(recording.Key);
        foreach (RecordingMetadata recording in this.changedRecordings)
        {
            // Each changed recording gets a metadata.json in its own directory.
            string metadata = ArchivePaths.Resolve(options.OutputDirectory, Path.Combine(recording.RelativeDirectory, "metadata.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(metadata)!);
            JsonStore.Write(metadata, recording);
            string sessionRoot = recording.RelativeDirectory.Split(Path.DirectorySeparatorChar)[0];
            string sessionPath = ArchivePaths.Resolve(options.OutputDirectory, Path.Combine(sessionRoot, "session_" + recording.SessionId + ".json"));
            // A session file is written once per session root and id, and never rewritten.
            if (!File.Exists(sessionPath)) JsonStore.Write(sessionPath, new SessionMetadata
            {
                SessionId = recording.SessionId,
                StartedUtc = recording.Context?.StartedUtc ?? DateTime.UtcNow.ToString("O"),
                SourceRoot = options.SourceDirectory,
                SessionMeaning = recording.Context == null ? "unassigned/legacy archiver process"
                    : "room visit; incursion ordinals count locally observed underground arrivals"
            });
        }
        this.changedRecordings.Clear();
        this.unpersistedEvidence.Clear();
        foreach (string journal in this.completedJournals) File.Delete(journal);
        this.completedJournals.Clear();
        this.dirty = false;
    }

    public void Dispose() => processLock.Dispose();
    /// <summary>
    /// RetentionId is empty for live source files. Root is the tree that link checks use for the
    /// file.
    /// </summary>
    private sealed class SourceFile { public ArchiveContext? Context; public bool ProvenContext; public string Path = "", Relative = "", Root = "", RetentionId = ""; }
    /// <summary>
    /// Per-path change tracking plus retry state; FirstSeen and LastSnapshot drive snapshot timing.
    /// </summary>
    private sealed class Observation { public long Length, WriteTicks; public DateTime StableSince, FirstSeen, LastSnapshot, RetryAfter; public int Failures; }
}
