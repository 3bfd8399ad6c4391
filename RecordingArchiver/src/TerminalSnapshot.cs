/*
 * Holds one archive terminal entry: its identifiers, names, clips, playback files and source
 * offsets. SelectionKey suffixes Key with ":all" or ":clip", so a whole sequence and a single clip
 * select separately.
 */
using System.Collections.Generic;
using RecordingArchiver.Core;
using UnityEngine;

namespace RecordingArchiver {
    internal sealed class TerminalSnapshot {
        internal string Key = "", VideoId = "", Title = "", PlayerId = "", PlayerName = "";
        internal List<Clip> Clips = new();
        internal List<PlaybackFile> Files = new();
        internal List<float> SourceOffsets = new();
        internal int Incursion;
        internal bool IsSequence;
        internal int ClipNumber;
        internal PlaybackFile FullRecording;
        internal string SelectionKey => Key + (IsSequence ? ":all" : ":clip");
    }
}
