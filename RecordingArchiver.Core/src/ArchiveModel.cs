namespace RecordingArchiver.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// The classes below are read back by DataContractJsonSerializer, which runs no constructor or
// initializer: a member missing from the file stays null, which is why readers check lists.

public sealed class ArchiveOptions
{
    public string SourceDirectory { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    /// <summary>Empty means the sibling "&lt;source&gt;_RA" folder.</summary>
    public string RetentionDirectory { get; set; } = "";
    public bool ArchiveFragments { get; set; }
    public bool ArchiveFullRecordings { get; set; }
    public bool GroupBySession { get; set; }
    public bool GroupByPlayer { get; set; }
    public bool UseSteamId { get; set; }
    public TimeSpan StabilityPeriod { get; set; }
    public TimeSpan SnapshotAfter { get; set; }
}

public sealed class ArchiveState
{
    public int SchemaVersion { get; set; } = 2;
    public string SourceRoot { get; set; } = "";
    public List<RecordingMetadata> Recordings { get; set; } = [];
}

public sealed class RecordingMetadata
{
    public string Key { get; set; } = "";
    public ArchiveContext? Context { get; set; }
    public string OriginalFolderId { get; set; } = "";
    public string RelativeDirectory { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string PlayerDirectoryEvidence { get; set; } = "";
    public List<ArchivedFile> Files { get; set; } = [];
    public List<ClipEvidence> Clips { get; set; } = [];
    public bool OwnerConflict { get; set; }
    public string FullRecordingStatus { get; set; } = "";
}

public sealed class ArchivedFile
{
    public string SourceRelativePath { get; set; } = "";
    /// <summary>Retention batch the bytes were read from; empty for the live source.</summary>
    public string RetentionId { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Length { get; set; }
    public long SourceWriteTicks { get; set; }
    public string ArchivedUtc { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class ClipEvidence
{
    public string VideoId { get; set; } = "";
    public string ClipId { get; set; } = "";
    public int Order { get; set; }
    public ArchiveContext? Context { get; set; }
    /// <summary>Empty until a camera is seen; merging code tests its length.</summary>
    public string CameraId { get; set; } = "";
    public PlayerIdentity? CameraOwner { get; set; }
    public PlayerIdentity? Holder { get; set; }
    public PlayerIdentity? Encoder { get; set; }
    public bool IsRecording { get; set; }
    public bool IsEncoded { get; set; }
    public bool IsReceived { get; set; }
    public bool IsValid { get; set; }
}

public sealed class PlayerIdentity
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>Which source gave the Id, so metadata shows how strong the claim is.</summary>
    public string Evidence { get; set; } = "";
}

public sealed class CopyJournal
{
    public string RecordingId { get; set; } = "";
    public ArchivedFile? File { get; set; }
    public bool ByteVerified { get; set; }
}

public sealed class SessionMetadata
{
    public string SessionId { get; set; } = "";
    public string StartedUtc { get; set; } = "";
    public string SourceRoot { get; set; } = "";
    public string SessionMeaning { get; set; } = "";
}

public sealed class RetainedBatch
{
    public string Id { get; set; } = "";
    public string SourceRoot { get; set; } = "";
    public string OriginalRelativePath { get; set; } = "";
    public bool IsFile { get; set; }
    public ArchiveContext? Context { get; set; }
    /// <summary>Contexts of paths below the retained one, keyed by path relative to the source.</summary>
    public Dictionary<string, ArchiveContext> FileContexts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One match and incursion. Published contexts are never changed (SessionTracker makes a new one),
/// so the worker thread can hold one without locking.
/// </summary>
public sealed class ArchiveContext
{
    public string MatchId { get; set; } = "";
    public string IncursionId { get; set; } = "";
    public int IncursionNumber { get; set; }
    /// <summary>yyyy-MM-dd or empty; it becomes part of a folder name.</summary>
    public string MatchDateLocal { get; set; } = "";
    public string StartedUtc { get; set; } = "";
    public string SaveId { get; set; } = "";
    public string Evidence { get; set; } = "";
    public int Day { get; set; }

    /// <summary>
    /// Callers join it with '/', which SessionTracker's hex ids never hold. Not hashed: the engine
    /// compares it for every recording on every scan.
    /// </summary>
    public string ScopeKey => MatchId + ":" + IncursionId;

    public void Validate()
    {
        if (string.IsNullOrEmpty(MatchId) || string.IsNullOrEmpty(IncursionId) || IncursionNumber < 0 ||
            !string.IsNullOrEmpty(MatchDateLocal) && !DateTime.TryParseExact(MatchDateLocal, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidDataException("Invalid match context.");
    }
}
