/*
 * Keeps recording files that the archiver would otherwise lose by moving them, together with their
 * archive contexts, into a retention folder on the same volume. It indexes terminal clips by
 * match, player and video so that disc selections can be offered and resolved. It also copies the
 * chosen clips into a per-disc playback folder. TerminalMedia.Prepare looks for each clip first in
 * the live source, then in verified archive output, then in retained batches, and copies it only
 * after checking its EBML header, length, write time and SHA-256. TerminalProtocol supplies the
 * GUID checks, hashed keys and size-capped JSON encoding that the other types share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
namespace RecordingArchiver.Core {
    /// <summary>
    /// All changes happen under gate. Because C# lock is reentrant, CopyPreserving can call
    /// Preserve and Remember while it already holds the lock.
    /// </summary>
    public sealed class SourceRetention {
        readonly string sourceRoot;
        public string Root { get; }
        readonly object gate = new object();
        /// <summary>
        /// Contexts recorded by Remember, keyed by path relative to the source root and compared
        /// case-insensitively; an entry leaves only when Preserve moves its path into a batch.
        /// </summary>
        readonly Dictionary<string, ArchiveContext> origins = new Dictionary<string, ArchiveContext>(StringComparer.OrdinalIgnoreCase);
        public SourceRetention(string sourceRoot, string retentionRoot) {
            this.sourceRoot = ArchivePaths.NormalizeRoot(sourceRoot); Root = ArchivePaths.NormalizeRoot(retentionRoot);
            // Rejects equal roots and either root nested in the other, so a batch can never end up
            // inside the tree it was moved out of.
            if (this.sourceRoot.Equals(Root,StringComparison.OrdinalIgnoreCase)||ArchivePaths.Contains(this.sourceRoot,Root)||ArchivePaths.Contains(Root,this.sourceRoot)) throw new ArgumentException("Retention must be outside the source tree.");
            // Comparing path roots keeps the moves in Preserve within one volume.
            if (!string.Equals(Path.GetPathRoot(this.sourceRoot), Path.GetPathRoot(Root), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Atomic retention requires the same volume.");
        }
        /// <summary>
        /// A null context is ignored. The result of Resolve is discarded, so that call serves only
        /// as a check on the relative path. A later call for the same path replaces the earlier
        /// context.
        /// </summary>
        public void Remember(string path, ArchiveContext context) { if (context == null) return; context.Validate(); var r = Path.GetRelativePath(sourceRoot, path); ArchivePaths.Resolve(sourceRoot, r); lock (gate) origins[r] = context; }
        public Dictionary<string,ArchiveContext> SnapshotContexts() { lock (gate) return new Dictionary<string,ArchiveContext>(origins, StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Moves an existing file or directory into a new batch folder under Root, together with a
        /// manifest and the contexts recorded at or below it.
        /// </summary>
        public void Preserve(string path, bool isFile, ArchiveContext context) { lock (gate) {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only the source root itself or a path beneath it may be retained.
            if (!full.Equals(sourceRoot, StringComparison.OrdinalIgnoreCase) && !ArchivePaths.Contains(sourceRoot, full)) throw new IOException("Refusing to retain a path outside Rec.");
            ArchivePaths.RejectLinks(sourceRoot, full); ArchivePaths.RejectLinks(Root, Root);
            // A path that no longer exists leaves nothing to retain, so no batch is created.
            if (isFile ? !File.Exists(full) : !Directory.Exists(full)) return;
            context?.Validate();
            // The batch folder is named with 16 hex digits of a new GUID, and FindSource later
            // requires the manifest's Id to equal this folder name.
            var id = Guid.NewGuid().ToString("N").Substring(0, 16); var temp = ArchivePaths.Resolve(Root, id); Directory.CreateDirectory(temp);
            var batch = new RetainedBatch { Id = id, SourceRoot = sourceRoot, OriginalRelativePath = Path.GetRelativePath(sourceRoot, full), IsFile = isFile, Context = context };
            // Copies each remembered context at or below the retained path; a relative path of "."
            // takes every entry. Example on Windows: retaining "v1" takes "v1" and
            // "v1\c\output.webm" but not "v10\x".
            var rel = batch.OriginalRelativePath; foreach (var e in origins) if (rel == "." || e.Key.Equals(rel, StringComparison.OrdinalIgnoreCase) || e.Key.StartsWith(rel + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) batch.FileContexts.Add(e.Key, e.Value);
            // The manifest is written before the move, so any batch holding data also holds its
            // description.
            JsonStore.Write(Path.Combine(temp, "retention.json"), batch);
            if (isFile) File.Move(full, Path.Combine(temp, "data")); else Directory.Move(full, Path.Combine(temp, "data"));
            // Contexts are dropped only after the move succeeds; if the move throws, they stay in
            // origins.
            foreach (var k in batch.FileContexts.Keys) origins.Remove(k);
        } }
        /// <summary>
        /// Whatever already sits at destination is retained first; File.Copy without overwrite then
        /// throws if something still occupies the path.
        /// </summary>
        public void CopyPreserving(string source,string destination,ArchiveContext context){ lock(gate){ Preserve(destination,true,null); File.Copy(source,destination,false); Remember(destination,context); } }
    }
    public sealed class TerminalClipEntry { public string MatchId { get; set; } = ""; public string VideoId { get; set; } = ""; public string ClipId { get; set; } = ""; public int Incursion { get; set; } public string PlayerId { get; set; } = ""; public string PlayerName { get; set; } = ""; public int Order { get; set; } }
    /// <summary>
    /// Key needs at least one clip and uses the first clip's video for all of them.
    /// </summary>
    public sealed class TerminalSelection { public List<TerminalClipEntry> Clips { get; set; } = new(); public bool IsSequence { get; set; } public int ClipNumber { get; set; } public string Key => TerminalProtocol.SourceKey(Clips[0].VideoId, Clips.Select(c=>c.ClipId)); }
    public sealed class TerminalLibrary {
        readonly Dictionary<string,TerminalClipEntry> clips=new();
        public void Clear(){ clips.Clear(); }
        /// <summary>
        /// Returns false when the report conflicts with a stored clip and throws on malformed
        /// identity.
        /// </summary>
        public bool Observe(TerminalClipEntry entry){
            TerminalProtocol.RequireGuid(entry.VideoId); TerminalProtocol.RequireGuid(entry.ClipId);
            if(string.IsNullOrWhiteSpace(entry.MatchId)||string.IsNullOrWhiteSpace(entry.PlayerId)||entry.Incursion<0||entry.Order<0)throw new InvalidDataException("Missing clip scope or player identity.");
            var key=TerminalProtocol.SourceKey(entry.VideoId,new[]{entry.ClipId});
            // A clip already seen under another match or incursion is refused rather than moved.
            if(clips.TryGetValue(key,out var old)&&(old.MatchId!=entry.MatchId||old.Incursion!=entry.Incursion))return false;
            // The 4096 cap counts only new keys, so observing a known clip again is always
            // allowed.
            if(!clips.ContainsKey(key)&&clips.Count>=4096)throw new InvalidDataException("Terminal clip capacity reached.");
            // GUIDs are stored in hyphenated form. The first observed Order is kept, so later
            // reports can change the player name but cannot reorder clips.
            clips[key]=new TerminalClipEntry{MatchId=entry.MatchId,VideoId=Guid.Parse(entry.VideoId).ToString(),ClipId=Guid.Parse(entry.ClipId).ToString(),Incursion=entry.Incursion,PlayerId=entry.PlayerId,PlayerName=entry.PlayerName,Order=old?.Order??entry.Order};
            return true;
        }
        public IEnumerable<TerminalSelection> Selections(string match){
            // Groups are ordered by incursion, then by the first clip's player name in the current
            // culture, then by video id so that ties have a fixed order.
            foreach(var group in clips.Values.Where(c=>c.MatchId==match).GroupBy(c=>new{c.Incursion,c.PlayerId,c.VideoId}).OrderBy(g=>g.Key.Incursion).ThenBy(g=>g.First().PlayerName,StringComparer.CurrentCulture).ThenBy(g=>g.Key.VideoId,StringComparer.Ordinal)){
                var ordered=group.OrderBy(c=>c.Order).ThenBy(c=>c.ClipId,StringComparer.Ordinal).ToList();
                // A group of up to 128 clips, the most a disc allows, is first offered as one
                // sequence with ClipNumber 0.
                if(ordered.Count<=128)yield return new TerminalSelection{Clips=ordered,IsSequence=true};
                // Each clip is then offered alone, numbered from 1. Example: a group of three
                // clips yields a sequence followed by clips 1, 2 and 3.
                for(var i=0;i<ordered.Count;i++)yield return new TerminalSelection{Clips=new(){ordered[i]},ClipNumber=i+1};
            }
        }
        public TerminalSelection Resolve(string match,DiscDefinition disc){
            disc.Validate();var selected=new List<TerminalClipEntry>();
            foreach(var id in disc.ClipIds){
                // Every clip is looked up under the disc's source video, so all selected clips
                // share one video; a missing clip or one from another match gives null.
                if(!clips.TryGetValue(TerminalProtocol.SourceKey(disc.SourceVideoId,new[]{id}),out var e)||e.MatchId!=match)return null;selected.Add(e);
            }
            if(selected.Any(c=>c.Incursion!=selected[0].Incursion||c.PlayerId!=selected[0].PlayerId))return null;
            // The disc's clip order must equal the library order (Order, then ClipId); a reordered
            // list does not resolve.
            if(!selected.Select(c=>c.ClipId).SequenceEqual(selected.OrderBy(c=>c.Order).ThenBy(c=>c.ClipId,StringComparer.Ordinal).Select(c=>c.ClipId)))return null;
            // A one-clip disc resolves as a single clip with ClipNumber 0, not as a sequence.
            return new TerminalSelection{Clips=selected,IsSequence=selected.Count>1};
        }
    }
    /// <summary>
    /// Identifies a source file by path relative to the source root, length and UTC last-write
    /// ticks, which Matches compares.
    /// </summary>
    public sealed class PlaybackFile { public string ClipId { get; set; } = ""; public string SourceRelativePath { get; set; } = ""; public long Length { get; set; } public long WriteTicks { get; set; } }
    public static class TerminalMedia {
        /// <summary>
        /// Returns the alias folder, which holds &lt;clip&gt;/output.webm for each clip and, when
        /// one can be made, fullRecording.webm.
        /// </summary>
        public static string Prepare(DiscDefinition disc,IReadOnlyList<PlaybackFile> files,string sourceRoot,string outputRoot,string playbackRoot,CancellationToken cancellation,PlaybackFile fullRecording=null){
            disc.Validate();sourceRoot=ArchivePaths.NormalizeRoot(sourceRoot);outputRoot=ArchivePaths.NormalizeRoot(outputRoot);playbackRoot=ArchivePaths.NormalizeRoot(playbackRoot);
            // The snapshot must list exactly one file per disc clip, in the disc's order.
            if(files.Count!=disc.ClipIds.Count||files.Count==0)throw new InvalidDataException("Incomplete playback snapshot.");
            // The playback folder must not overlap the source tree and may neither equal nor
            // contain the output folder.
            if(playbackRoot.Equals(sourceRoot,StringComparison.OrdinalIgnoreCase)||ArchivePaths.Contains(sourceRoot,playbackRoot)||ArchivePaths.Contains(playbackRoot,sourceRoot)||playbackRoot.Equals(outputRoot,StringComparison.OrdinalIgnoreCase)||ArchivePaths.Contains(playbackRoot,outputRoot))throw new InvalidDataException("Unsafe playback directory.");
            var alias=ArchivePaths.Resolve(playbackRoot,Guid.Parse(disc.AliasId).ToString("N"));ArchiveState state=null;var statePath=ArchivePaths.Resolve(outputRoot,".recordingarchiver-state.json");
            // The archive index is optional. When present, it must belong to this source and
            // contain no null recordings or file lists, so that FindSource can enumerate it.
            if(File.Exists(statePath)){state=JsonStore.Read<ArchiveState>(statePath);if(!string.Equals(state.SourceRoot,sourceRoot,StringComparison.OrdinalIgnoreCase)||state.Recordings==null||state.Recordings.Any(r=>r==null||r.Files==null))throw new InvalidDataException("Archive index is invalid or belongs to another source.");}
            for(var i=0;i<files.Count;i++){
                // Each file must carry the disc clip at its index, sit at
                // <video>/<clip>/output.webm, and have at least the 4 bytes of header that
                // CopyVerified reads.
                cancellation.ThrowIfCancellationRequested();var f=files[i];TerminalProtocol.RequireGuid(f.ClipId);var expected=Path.Combine(Guid.Parse(disc.SourceVideoId).ToString(),Guid.Parse(f.ClipId).ToString(),"output.webm");if(!Guid.Parse(f.ClipId).Equals(Guid.Parse(disc.ClipIds[i]))||!f.SourceRelativePath.Equals(expected,StringComparison.OrdinalIgnoreCase)||f.Length<4||f.WriteTicks<=0)throw new InvalidDataException("Invalid playback provenance.");
                var source=FindSource(f,sourceRoot,outputRoot,state);var target=ArchivePaths.Resolve(playbackRoot,Path.Combine(Guid.Parse(disc.AliasId).ToString("N"),Guid.Parse(f.ClipId).ToString(),"output.webm"));Directory.CreateDirectory(Path.GetDirectoryName(target));
                CopyVerified(source,target,f.Length,cancellation);
            }
            var output=ArchivePaths.Resolve(playbackRoot,Path.Combine(Guid.Parse(disc.AliasId).ToString("N"),"fullRecording.webm"));
            // A supplied full recording must sit at <video>/fullRecording.webm, compared
            // case-sensitively here.
            if(fullRecording!=null){var expected=Path.Combine(Guid.Parse(disc.SourceVideoId).ToString(),"fullRecording.webm");if(fullRecording.SourceRelativePath!=expected||fullRecording.Length<4||fullRecording.WriteTicks<=0)throw new InvalidDataException("Invalid full recording provenance.");CopyVerified(FindSource(fullRecording,sourceRoot,outputRoot,state),output,fullRecording.Length,cancellation);}
            else if(files.Count==1)CopyVerified(ArchivePaths.Resolve(playbackRoot,Path.Combine(Guid.Parse(disc.AliasId).ToString("N"),Guid.Parse(files[0].ClipId).ToString(),"output.webm")),output,files[0].Length,cancellation);
            return alias;
        }
        /// <summary>
        /// Searches in a fixed order: the live source, then archived copies listed in the index,
        /// then retained batches.
        /// </summary>
        static string FindSource(PlaybackFile file,string sourceRoot,string outputRoot,ArchiveState state){
            var source=ArchivePaths.Resolve(sourceRoot,file.SourceRelativePath);if(Matches(source,file))return source;
            // An archived copy counts only with status byte-verified-media-unverified and the same
            // path, length and write ticks as the snapshot.
            if(state!=null)foreach(var item in state.Recordings.SelectMany(r=>r.Files??new()).Where(f=>f!=null&&string.Equals(f.SourceRelativePath,file.SourceRelativePath,StringComparison.OrdinalIgnoreCase)&&f.Length==file.Length&&f.SourceWriteTicks==file.WriteTicks&&f.Status=="byte-verified-media-unverified")){
                // The archived copy must still exist, have the expected length and hash to its
                // recorded SHA-256.
                var archived=ArchivePaths.Resolve(outputRoot,item.Destination);if(File.Exists(archived)&&new FileInfo(archived).Length==file.Length&&Hash(archived)==item.Sha256)return archived;
            }
            // Retained batches are read from the sibling folder named after the source root with
            // _RA appended.
            var retention=sourceRoot+"_RA";ArchivePaths.RejectLinks(retention,retention);
            // Folders without a manifest are skipped, but a manifest whose Id or source root
            // disagrees ends the search with an exception.
            if(Directory.Exists(retention))foreach(var batchDir in Directory.GetDirectories(retention)){var manifest=ArchivePaths.Resolve(retention,Path.Combine(Path.GetFileName(batchDir),"retention.json"));if(!File.Exists(manifest))continue;var batch=JsonStore.Read<RetainedBatch>(manifest);if(batch.Id!=Path.GetFileName(batchDir)||!string.Equals(batch.SourceRoot,sourceRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid retained playback provenance.");
                var original=batch.OriginalRelativePath;if(original!=".")ArchivePaths.Resolve(sourceRoot,original);string candidateRelative;
                if(batch.IsFile){if(!original.Equals(file.SourceRelativePath,StringComparison.OrdinalIgnoreCase))continue;candidateRelative=Path.Combine(batch.Id,"data");}
                else{if(original!="."&&!file.SourceRelativePath.StartsWith(original+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;candidateRelative=Path.Combine(batch.Id,"data",original=="."?file.SourceRelativePath:file.SourceRelativePath.Substring(original.Length+1));}
                var path=ArchivePaths.Resolve(retention,candidateRelative);if(Matches(path,file))return path;
            }
            throw new FileNotFoundException("A clip is unavailable in live, archived and retained sources.");
        }
        /// <summary>
        /// Compares only length and UTC last-write ticks, not contents.
        /// </summary>
        static bool Matches(string path,PlaybackFile file)=>File.Exists(path)&&new FileInfo(path).Length==file.Length&&File.GetLastWriteTimeUtc(path).Ticks==file.WriteTicks;
        /// <summary>
        /// The copy goes through a hidden temporary file in the target folder, so target appears
        /// only after its bytes are verified.
        /// </summary>
        static void CopyVerified(string source,string target,long length,CancellationToken cancellation){
            var temp=Path.Combine(Path.GetDirectoryName(target),".p"+Guid.NewGuid().ToString("N").Substring(0,8));var before=File.GetLastWriteTimeUtc(source).Ticks;string sourceHash;
            try{
            using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,1<<17,FileOptions.SequentialScan))using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<17))using(var hash=SHA256.Create()){
                // The source must start with the EBML magic bytes 1A 45 DF A3, and the position is
                // reset so those bytes are copied as well.
                var buffer=new byte[1<<17];if(input.Read(buffer,0,4)!=4||buffer[0]!=0x1A||buffer[1]!=0x45||buffer[2]!=0xDF||buffer[3]!=0xA3)throw new InvalidDataException("Clip has no WebM/EBML header.");input.Position=0;long copied=0;int n;
                // Copying fails as soon as more bytes arrive than the snapshot length, and the
                // hash covers exactly the blocks written.
                while((n=input.Read(buffer,0,buffer.Length))>0){cancellation.ThrowIfCancellationRequested();if(copied+n>length)throw new IOException("Clip grew during preparation.");output.Write(buffer,0,n);hash.TransformBlock(buffer,0,n,null,0);copied+=n;}
                // A short copy or a changed write time means the source changed while it was being
                // read.
                hash.TransformFinalBlock(Array.Empty<byte>(),0,0);sourceHash=ArchivePaths.Hex(hash.Hash);output.Flush(true);if(copied!=length||File.GetLastWriteTimeUtc(source).Ticks!=before)throw new IOException("Clip changed during preparation.");
            }
            // Rehashing the temporary file from disk checks what was actually stored.
            if(Hash(temp)!=sourceHash)throw new IOException("Playback copy verification failed.");
            // An existing target with identical bytes is accepted, so repeating a preparation
            // succeeds; a target with different bytes is an error.
            if(File.Exists(target)){if(Hash(target)!=sourceHash)throw new IOException("Playback target already exists with different bytes.");File.Delete(temp);}else File.Move(temp,target);
            // A failed or cancelled preparation leaves no temporary file behind in the playback folder.
            }catch{File.Delete(temp);throw;}
        }
        static string Hash(string path){using var file=File.OpenRead(path);using var hash=SHA256.Create();return ArchivePaths.Hex(hash.ComputeHash(file));}
    }
    /// <summary>
    /// SourceKey depends on clip order, while PaymentKey depends only on the video, so all discs of
    /// one video share it.
    /// </summary>
    public sealed class DiscDefinition { public string AliasId { get; set; } = ""; public string SourceVideoId { get; set; } = ""; public List<string> ClipIds { get; set; } = new(); public bool AllowRepeat { get; set; } public bool PayPending { get; set; } = true; public string SourceKey => TerminalProtocol.SourceKey(SourceVideoId,ClipIds); public string PaymentKey => TerminalProtocol.PaymentKey(SourceVideoId);
        /// <summary>
        /// Requires differing alias and video GUIDs, 1 to 128 clips, PayPending whenever
        /// AllowRepeat is set, and distinct clips; comparing parsed GUIDs catches the same id
        /// written in two forms.
        /// </summary>
        public void Validate(){TerminalProtocol.RequireGuid(AliasId);TerminalProtocol.RequireGuid(SourceVideoId);if(Guid.Parse(AliasId)==Guid.Parse(SourceVideoId)||ClipIds==null||ClipIds.Count==0||ClipIds.Count>128||AllowRepeat&&!PayPending)throw new InvalidDataException("Invalid disc definition.");foreach(var id in ClipIds)TerminalProtocol.RequireGuid(id);if(ClipIds.Select(Guid.Parse).Distinct().Count()!=ClipIds.Count)throw new InvalidDataException("Duplicate clip identity.");}
    }
    public sealed class DiscRoomState {
        public int Version { get; set; } = 1; public string Epoch { get; set; } = ""; public int AuthorActor { get; set; } public List<DiscDefinition> Discs { get; set; } = new();
        /// <summary>
        /// Accepts only version 1, a positive author, at most 32 non-null valid discs and distinct
        /// alias GUIDs.
        /// </summary>
        public void Validate(){TerminalProtocol.RequireGuid(Epoch);if(Version!=1||AuthorActor<=0||Discs==null||Discs.Count>32)throw new InvalidDataException("Invalid terminal room state.");foreach(var d in Discs){if(d==null)throw new InvalidDataException("Null disc definition.");d.Validate();}if(Discs.Select(d=>Guid.Parse(d.AliasId)).Distinct().Count()!=Discs.Count)throw new InvalidDataException("Duplicate disc identity.");}
    }
    public static class TerminalProtocol {
        public const int MaxPayloadLength = 512 * 1024;
        /// <summary>
        /// The 36-character cap admits bare and hyphenated GUIDs but not braced ones; the empty
        /// GUID is refused.
        /// </summary>
        public static void RequireGuid(string id){if(id==null||id.Length>36||!Guid.TryParse(id,out var g)||g==Guid.Empty)throw new InvalidDataException("Invalid video identifier.");}
        /// <summary>
        /// Joins the N-form video and clip ids with | in the given order. Example: video V with
        /// clips A and B hashes "V|A|B", which differs from "V|B|A".
        /// </summary>
        public static string SourceKey(string video,IEnumerable<string> clips){RequireGuid(video);var canonical=clips.Select(id=>{RequireGuid(id);return Guid.Parse(id).ToString("N");}).ToArray();if(canonical.Length>128)throw new InvalidDataException("Too many clips.");return ArchivePaths.HashText(Guid.Parse(video).ToString("N")+"|"+string.Join("|",canonical));}
        public static string PaymentKey(string video){RequireGuid(video);return ArchivePaths.HashText("native-video:"+Guid.Parse(video).ToString("N"));}
        /// <summary>
        /// The limit applies to the serialized UTF-8 bytes.
        /// </summary>
        public static string Encode<T>(T value){using var memory=new MemoryStream();new DataContractJsonSerializer(typeof(T)).WriteObject(memory,value);if(memory.Length>MaxPayloadLength)throw new InvalidDataException("Terminal metadata limit reached.");return Encoding.UTF8.GetString(memory.ToArray());}
        /// <summary>
        /// The character count is checked first and then the byte count, because multibyte
        /// characters can push a shorter string past the limit; a null result throws.
        /// </summary>
        public static T Decode<T>(string text) where T:class {if(text==null||text.Length>MaxPayloadLength)throw new InvalidDataException("Invalid terminal metadata size.");var bytes=Encoding.UTF8.GetBytes(text);if(bytes.Length>MaxPayloadLength)throw new InvalidDataException("Invalid terminal metadata size.");using var memory=new MemoryStream(bytes);return(T)(new DataContractJsonSerializer(typeof(T)).ReadObject(memory)??throw new InvalidDataException("Empty terminal metadata."));}
    }
    /// <summary>
    /// Numbering starts at 1, so the default value 0 is not a named phase.
    /// </summary>
    public enum RewardPhase { Quota = 1, Money = 2 }
}
