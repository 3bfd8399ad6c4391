/*
 * Gives every Core test a throwaway folder with its own GUID under the temp directory, ready
 * ArchiveOptions, stable clips and a context inside an incursion. Past and Later are fixed when
 * the class loads, so a clip stamped at Past is always older than any scan made at Later.
 */
using System;
using System.IO;
using RecordingArchiver.Core;

namespace RecordingArchiver.Tests.Core;

/// <summary>A made-up game folder: Rec, its Rec_RA sibling and an archive output, deleted afterwards.</summary>
public sealed class CoreFixture : IDisposable
{
    /// <summary>
    /// Past is an hour before class load and Later a day after, well beyond the 5 s StabilityPeriod
    /// and 30 s SnapshotAfter set in Options.
    /// </summary>
    internal static readonly DateTime Past = DateTime.UtcNow.AddHours(-1);
    internal static readonly DateTime Later = DateTime.UtcNow.AddDays(1);
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "ra-core-" + Guid.NewGuid().ToString("N"));
    internal string Rec => Path.Combine(Root, "Rec");
    internal string Retained => Rec + "_RA";
    internal string Output => Path.Combine(Root, "Archive");

    /// <summary>
    /// Only Rec is created; Output and Rec_RA are left for the code under test to make.
    /// </summary>
    internal CoreFixture() => Directory.CreateDirectory(Rec);

    internal ArchiveOptions Options() => new()
    {
        SourceDirectory = Rec, OutputDirectory = Output, ArchiveFragments = true, ArchiveFullRecordings = true,
        GroupBySession = true, GroupByPlayer = true, UseSteamId = true,
        StabilityPeriod = TimeSpan.FromSeconds(5), SnapshotAfter = TimeSpan.FromSeconds(30)
    };

    /// <summary>Writes a WebM-headed file under Rec, old enough to count as stable.</summary>
    internal string Clip(string relative, int size = 64, byte fill = 7)
    {
        string path = Path.Combine(Rec, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] bytes = new byte[size];
        Array.Fill(bytes, fill);
        // The first four bytes are overwritten with the header that playback preparation checks;
        // TerminalTests shows a file of zeros being refused.
        bytes[0] = 0x1A; bytes[1] = 0x45; bytes[2] = 0xDF; bytes[3] = 0xA3;
        File.WriteAllBytes(path, bytes);
        // Set after the write, because writing stamps the current time.
        File.SetLastWriteTimeUtc(path, Past);
        return path;
    }

    internal static ArchiveContext Incursion(int number = 1)
    {
        SessionTracker sessions = new();
        sessions.BeginMatch("save", "test");
        // Each call passes a new scene and number, so number = 2 yields incursion 2 of the same
        // match.
        for (int i = 1; i <= number; i++) sessions.EnterUnderground("scene" + i, i);
        return sessions.Current!;
    }

    /// <summary>
    /// Deletion failures are swallowed so that cleanup never fails the test that owned the fixture.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
