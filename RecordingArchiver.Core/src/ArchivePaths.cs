namespace RecordingArchiver.Core;

using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

public static class ArchivePaths
{
    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>Absolute path without trailing separators; a bare volume root keeps its one.</summary>
    public static string NormalizeRoot(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute directory path is required.", nameof(path));
        return Full(path);
    }

    /// <summary>True only strictly below root, on a separator boundary, ignoring case.</summary>
    public static bool Contains(string root, string path)
    {
        string top = Full(root), full = Full(path);
        string prefix = top.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? top : top + Path.DirectorySeparatorChar;
        return full.Length > prefix.Length && full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Stored relative paths come from files a user can edit, so each is checked here.</summary>
    public static string Resolve(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new IOException("Invalid relative path.");
        string full = Full(Path.Combine(root, relative));
        if (!Contains(root, full)) throw new IOException("Path leaves its root.");
        return full;
    }

    /// <summary>
    /// A link could send a copy or a delete outside the folders the user chose, so root and every
    /// existing part down to path must be plain.
    /// </summary>
    public static void RejectLinks(string root, string path)
    {
        string top = NormalizeRoot(root), full = Full(path);
        if (!full.Equals(top, StringComparison.OrdinalIgnoreCase) && !Contains(top, full)) throw new IOException("Path leaves its root.");
        string current = top;
        RejectLink(current);
        foreach (string part in full.Substring(top.Length).Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            RejectLink(current = Path.Combine(current, part));
    }

    private static void RejectLink(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return; }
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to follow a link or reparse point.");
    }

    private static string Full(string path)
    {
        string full = Path.GetFullPath(path);
        string trimmed = full.TrimEnd(Separators);
        return trimmed.Length < Path.GetPathRoot(full)!.Length ? Path.GetPathRoot(full)! : trimmed;
    }

    public static string Hex(byte[] bytes)
    {
        StringBuilder text = new(bytes.Length * 2);
        foreach (byte b in bytes) text.Append(b.ToString("x2"));
        return text.ToString();
    }

    public static string HashText(string text)
    {
        using SHA256 hasher = SHA256.Create();
        return Hex(hasher.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Keeps names portable across file systems: ASCII letters, digits, '-', '_' and '.'.</summary>
    public static string SafeName(string text)
    {
        StringBuilder safe = new(text.Length);
        foreach (char c in text)
            safe.Append(c < 128 && char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_');
        return safe.Length == 0 ? "_" : safe.ToString();
    }

    /// <summary>
    /// Without UseSteamId the folder carries a short fingerprint instead of the id, so a shared
    /// folder does not show it; metadata still keeps the id.
    /// </summary>
    public static string PlayerDirectory(PlayerIdentity? owner, bool useSteamId) => owner == null ? "Unknown"
        : SafeName(owner.Name ?? "Unknown") + "_" + (useSteamId ? SafeName(owner.Id) : HashText(owner.Id)[..12]);
}

public static class JsonStore
{
    /// <summary>
    /// The temp file is flushed to disk before it replaces path, so a crash leaves either the old
    /// file or a complete "path.ra-tmp" beside it, never a torn file.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        string temp = path + ".ra-tmp";
        using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    public static T Read<T>(string path) where T : class
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T
            ?? throw new InvalidDataException("Empty JSON document.");
    }
}
