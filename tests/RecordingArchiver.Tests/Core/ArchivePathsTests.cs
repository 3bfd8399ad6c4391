/*
 * Pins the path rules of ArchivePaths that the archiver depends on. Containment means strictly
 * below a root on a separator boundary, ignoring letter case. Resolve refuses anything that does
 * not land below its root, and roots must be absolute and are normalized. Symbolic links on the
 * way down from a root are refused, and names and player folders are made filesystem-safe.
 * JsonStore is covered here as well: it replaces a file through a sibling temp file and rejects a
 * null document.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class ArchivePathsTests
{
    /// <summary>
    /// The second row shows that a trailing slash on the root and a change of letter case still
    /// count as inside; the fifth shows that a shared prefix without a separator does not.
    /// </summary>
    [Theory]
    [InlineData("/a", "/a/b", true)]
    [InlineData("/a/", "/A/B/c", true)]
    [InlineData("/", "/a", true)]
    [InlineData("/a", "/a", false)]
    [InlineData("/a", "/ab", false)]
    [InlineData("/a/b", "/a", false)]
    public void ContainsOnlyStrictlyBelowOnASeparator(string root, string path, bool expected) =>
        Assert.Equal(expected, ArchivePaths.Contains(root, path));

    /// <summary>
    /// Each row names the root itself, is empty, is absolute, or escapes through '..'; "x/../../y"
    /// collapses to one level above the root.
    /// </summary>
    [Theory]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("x/../../y")]
    public void ResolveRefusesPathsNotBelowTheRoot(string relative) =>
        Assert.Throws<IOException>(() => ArchivePaths.Resolve("/root", relative));

    [Fact]
    public void NormalizeKeepsAbsoluteRootsOnly()
    {
        Assert.Equal("/a/b", ArchivePaths.NormalizeRoot("/a/b//"));
        Assert.Equal("/", ArchivePaths.NormalizeRoot("/"));
        // Resolve collapses '..' before joining: "/a/" plus "b/../c" gives "/a/c".
        Assert.Equal("/a/c", ArchivePaths.Resolve("/a/", "b/../c"));
        Assert.Throws<ArgumentException>(() => ArchivePaths.NormalizeRoot("relative"));
        Assert.Throws<ArgumentException>(() => ArchivePaths.NormalizeRoot(""));
    }

    [Fact]
    public void RejectsLinksFromRootDown()
    {
        using CoreFixture f = new();
        string real = Path.Combine(f.Root, "real");
        Directory.CreateDirectory(real);
        Directory.CreateSymbolicLink(Path.Combine(f.Rec, "link"), real);
        // Folders that do not exist yet pass, because only existing links are refused; the next
        // two rows refuse a link below the root and a root that is itself the link.
        ArchivePaths.RejectLinks(f.Rec, Path.Combine(f.Rec, "missing", "file"));
        Assert.Throws<IOException>(() => ArchivePaths.RejectLinks(f.Rec, Path.Combine(f.Rec, "link", "file")));
        Assert.Throws<IOException>(() => ArchivePaths.RejectLinks(Path.Combine(f.Rec, "link"), Path.Combine(f.Rec, "link")));
        // Output is a sibling of Rec, not below it, so it is refused even though no link lies on
        // its path.
        Assert.Throws<IOException>(() => ArchivePaths.RejectLinks(f.Rec, f.Output));
    }

    [Fact]
    public void NamesAndHashesAreSafe()
    {
        // The slash, the accented letter and the backslash each become one underscore, while
        // letters, '.' and '-' stay; an empty name becomes a single underscore.
        Assert.Equal("a_b.c-d__", ArchivePaths.SafeName("a/b.c-dé\\"));
        Assert.Equal("_", ArchivePaths.SafeName(""));
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", ArchivePaths.HashText(""));
        PlayerIdentity owner = IdentityResolver.FromCameraOwner("7656", "Ana Li")!;
        // With UseSteamId the folder ends in the platform and raw id; without it, it ends in the
        // first 12 characters of HashText of the identity id, so the id itself is not written out.
        Assert.Equal("Ana_Li_steam_7656", ArchivePaths.PlayerDirectory(owner, true));
        Assert.Equal("Ana_Li_" + ArchivePaths.HashText(owner.Id)[..12], ArchivePaths.PlayerDirectory(owner, false));
        Assert.Equal("Unknown", ArchivePaths.PlayerDirectory(null, true));
    }

    [Fact]
    public void JsonStoreReplacesThroughItsTempFileAndRefusesNull()
    {
        using CoreFixture f = new();
        string path = Path.Combine(f.Root, "state.json");
        JsonStore.Write(path, new ArchiveState { SourceRoot = "one" });
        // The second write replaces a different type at the same path; reading it back gives an
        // empty FileContexts rather than null, and no "<path>.ra-tmp" is left behind.
        JsonStore.Write(path, new RetainedBatch { Id = "b" });
        Assert.Equal("b", JsonStore.Read<RetainedBatch>(path).Id);
        Assert.Empty(JsonStore.Read<RetainedBatch>(path).FileContexts);
        Assert.False(File.Exists(path + ".ra-tmp"));
        File.WriteAllText(path, "null");
        // A JSON literal null raises InvalidDataException while truncated JSON raises
        // SerializationException, so callers can tell the two failures apart.
        Assert.Throws<InvalidDataException>(() => JsonStore.Read<ArchiveState>(path));
        File.WriteAllText(path, "{\"SchemaVer");
        Assert.Throws<SerializationException>(() => JsonStore.Read<ArchiveState>(path));
    }
}
