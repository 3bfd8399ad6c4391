/*
 * Keeps a per-match catalog of finished camera clips and turns catalog selections back into
 * playable recordings. Capture walks a recording's clips and copies the content events of each
 * usable, encoded clip into its own Clip, keyed by video and clip id. It also reports each clip's
 * owner and order to the library. Build later joins a library selection to those stored copies and
 * to any remembered full recording. Register then builds a new CameraRecording under the disc's
 * alias handle, with the clips laid end to end from time zero. Lookups use the current match id,
 * and Capture stores nothing while that id is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RecordingArchiver.Core;
using UnityEngine;
using Zorro.Core;

namespace RecordingArchiver
{
    sealed class TerminalCatalog
    {
        private readonly TerminalLibrary library = new TerminalLibrary();
        /// <summary>
        /// Single-clip snapshots keyed by the source key of one video and one clip id; Build looks
        /// up every clip of a selection here, so Capture must have stored each one first.
        /// </summary>
        private readonly Dictionary<string, TerminalSnapshot> clips = new Dictionary<string, TerminalSnapshot>();
        /// <summary>
        /// Full-recording files keyed by a sequence selection's key; only RememberFull adds
        /// entries.
        /// </summary>
        private readonly Dictionary<string, PlaybackFile> fullRecordings = new Dictionary<string, PlaybackFile>();
        /// <summary>
        /// Empty when there is no plugin or context, and Capture treats an empty id as no match.
        /// </summary>
        private string Match => Plugin.Instance?.CurrentContext?.MatchId ?? "";

        internal IEnumerable<TerminalSnapshot> Snapshots => library.Selections(Match).Select(Build);
        internal void Clear() { library.Clear(); clips.Clear(); fullRecordings.Clear(); }
        /// <summary>
        /// Returns null when the library resolves no selection for this disc in the current match.
        /// </summary>
        internal TerminalSnapshot Find(DiscDefinition disc) { var selection = library.Resolve(Match, disc); return selection == null ? null : Build(selection); }
        /// <summary>
        /// Re-captures every recording the handler holds; clips already stored are skipped by key
        /// but are still reported to the library again.
        /// </summary>
        internal void Refresh() { foreach (var recording in RecordingsHandler.GetRecordings().Values.ToArray()) Capture(recording); }
        internal void Capture(CameraRecording recording, bool fullRecordingProduced = false)
        {
            // Skips recordings the terminal reports as aliases, recordings with no clip list, and
            // any capture outside a match.
            if (ArchiveTerminal.Instance?.IsAlias(recording.videoHandle.id) == true || recording.m_clips == null || Match.Length == 0) return;
            var originals = recording.GetAllClips().ToArray();
            var video = recording.videoHandle.id.ToString();
            // Start offset is the furthest end (offset plus length) among stored clips of the same
            // video that ended no later than this recording's first clip started, or 0 if there
            // are none; e.g. stored clips at 0 (length 5) and at 5 (length 3) give 8.
            float end = originals.Length == 0 ? 0f : clips.Values.Where(s => s.VideoId == video && s.Clips[0].m_timeEnded <= originals[0].m_timeStarted).Select(s => s.SourceOffsets[0] + s.Clips[0].ClipLength).DefaultIfEmpty(0f).Max();
            for (int i = 0; i < originals.Length; i++)
            {
                // offset is where this clip begins in the source video; end advances even for
                // clips skipped below, and negative lengths count as 0, so later clips keep their
                // positions.
                var clip = originals[i]; var offset = end; end += Math.Max(0f, clip.ClipLength);
                // Only finished clips whose video is ready pass: local clips must be encoded,
                // remote ones already received.
                if (!clip.Valid || clip.isRecording || (clip.local && !clip.encoded) || (!clip.local && !clip.hasBeenRecieved)) continue;
                var evidence = GameEvidence.Describe(clip, i);
                if (evidence.Context == null || evidence.Context.MatchId != Match) continue;
                var key = TerminalProtocol.SourceKey(video, new[] { clip.clipID.id.ToString() });
                // Each key is stored once, so a repeat capture keeps the first copy and its offset
                // but still reports the entry further down.
                if (!clips.ContainsKey(key))
                {
                    ContentBuffer content = null;
                    // A clip without content events or without an output.webm of at least 4 bytes
                    // is skipped, and a later capture can try it again.
                    if (!clip.TryGetContentBuffer(ref content)) continue;
                    var output = Path.Combine(clip.GetClipDirectory(), "output.webm"); if (!File.Exists(output)) continue;
                    var info = new FileInfo(output); if (info.Length < 4) continue;
                    var owned = new Clip(clip.clipID, false, clip.ownerID, recording) { isRecording = false, encoded = true, hasBeenRecieved = true, m_timeStarted = clip.m_timeStarted, m_timeEnded = clip.m_timeEnded };
                    // The identity mapping keeps event times in the source clip's own time.
                    owned.SetContentBufffer(CopyBuffer(content, t => t));
                    clips.Add(key, new TerminalSnapshot { Key = key, VideoId = video, Clips = new List<Clip> { owned }, SourceOffsets = new List<float> { offset }, Files = new List<PlaybackFile> { new PlaybackFile { ClipId = clip.clipID.id.ToString(), SourceRelativePath = Path.Combine(video, clip.clipID.id.ToString(), "output.webm"), Length = info.Length, WriteTicks = info.LastWriteTimeUtc.Ticks } } });
                }
                // Owner is the camera owner, else the holder, else the encoder; with none, the id
                // becomes "unknown:" plus the video id, and names are cut to 64 characters.
                var owner = evidence.CameraOwner ?? evidence.Holder ?? evidence.Encoder; var name = owner?.Name ?? "Sin identificar";
                library.Observe(new TerminalClipEntry { MatchId = evidence.Context.MatchId, Incursion = evidence.Context.IncursionNumber, VideoId = video, ClipId = clip.clipID.id.ToString(), Order = i, PlayerId = owner?.Id ?? "unknown:" + video, PlayerName = name.Length > 64 ? name.Substring(0, 64) : name });
            }
            // A full recording is remembered only when the caller says one was produced, for 1 to
            // 128 clips, and only if the library already lists a sequence whose key covers all
            // these clips in order.
            if (fullRecordingProduced && originals.Length > 0 && originals.Length <= 128)
            {
                var sequenceKey = TerminalProtocol.SourceKey(video, originals.Select(c => c.clipID.id.ToString()));
                if (library.Selections(Match).Any(s => s.IsSequence && s.Key == sequenceKey)) RememberFull(recording, sequenceKey);
            }
        }
        private TerminalSnapshot Build(TerminalSelection selection)
        {
            // Header fields come from the selection's first clip, so a selection needs at least
            // one clip.
            var first = selection.Clips[0]; var result = new TerminalSnapshot { Key = selection.Key, VideoId = first.VideoId, Incursion = first.Incursion, PlayerId = first.PlayerId, PlayerName = first.PlayerName, Title = first.PlayerName, IsSequence = selection.IsSequence, ClipNumber = selection.ClipNumber };
            // Indexing throws KeyNotFoundException for any clip Capture never stored.
            foreach (var item in selection.Clips) { var snapshot = clips[TerminalProtocol.SourceKey(item.VideoId, new[] { item.ClipId })]; result.Clips.Add(snapshot.Clips[0]); result.Files.Add(snapshot.Files[0]); result.SourceOffsets.Add(snapshot.SourceOffsets[0]); }
            if (fullRecordings.TryGetValue(result.Key, out var full)) result.FullRecording = full;
            return result;
        }
        private void RememberFull(CameraRecording recording, string key)
        {
            // Without fullRecording.webm nothing is remembered and the sequence has no full
            // recording.
            var path = Path.Combine(recording.GetDirectory(), "fullRecording.webm"); if (!File.Exists(path)) return;
            var info = new FileInfo(path); fullRecordings[key] = new PlaybackFile { SourceRelativePath = Path.Combine(recording.videoHandle.id.ToString(), "fullRecording.webm"), Length = info.Length, WriteTicks = info.LastWriteTimeUtc.Ticks };
        }
        /// <summary>
        /// Builds a new buffer, passing each frame's time through the mapping and keeping its
        /// score.
        /// </summary>
        private static ContentBuffer CopyBuffer(ContentBuffer original, Func<float, float> time)
        {
            var copy = new ContentBuffer();
            foreach (var item in original.buffer) { var frame = item.frame; frame.time = time(frame.time); copy.buffer.Add(new ContentBuffer.BufferedContent { frame = frame, score = item.score }); }
            return copy;
        }
        internal static CameraRecording Register(DiscDefinition disc, TerminalSnapshot snapshot, string directory)
        {
            // AliasId must parse as a Guid; a recording already registered under that handle is
            // returned as is, so repeat calls add no duplicate.
            var handle = new VideoHandle(Guid.Parse(disc.AliasId)); if (RecordingsHandler.GetRecordings().TryGetValue(handle, out var existing)) return existing;
            // DontDestroyOnLoad keeps the playback object alive across scene loads.
            var recording = new GameObject("RecordingArchiver Playback").AddComponent<CameraRecording>(); UnityEngine.Object.DontDestroyOnLoad(recording.gameObject); recording.SetInfo(handle);
            float playbackOffset = 0f;
            // Clips play back to back: lengths 4 and 6 give playback ranges 0–4 and 4–10.
            for (int i = 0; i < snapshot.Clips.Count; i++)
            {
                var source = snapshot.Clips[i]; float originalOffset = snapshot.SourceOffsets[i];
                ContentBuffer content = null;
                // A clip without content events stops registration before the recording is added
                // to the handler.
                if (!source.TryGetContentBuffer(ref content)) throw new InvalidOperationException("Missing native content events.");
                var clip = new Clip(source.clipID, false, source.ownerID, recording) { isRecording = false, encoded = true, hasBeenRecieved = true, m_timeStarted = playbackOffset, m_timeEnded = playbackOffset + source.ClipLength };
                // Event times are moved from their place in the source video (originalOffset) to
                // the clip's place in playback.
                clip.SetContentBufffer(CopyBuffer(content, t => PlaybackTimeline.Rebase(t, originalOffset, playbackOffset, source.ClipLength)));
                recording.AddNewClip(clip); playbackOffset += source.ClipLength;
            }
            // Added to the handler only after every clip has been built.
            RecordingsHandler.GetRecordings().Add(handle, recording); return recording;
        }
    }
}
