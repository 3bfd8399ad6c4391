namespace RecordingArchiver.Core;

using System;

/// <summary>
/// Tracks the current match and incursion. The worker thread reads Current, so every change
/// publishes a whole new context and a published one is never changed.
/// </summary>
public sealed class SessionTracker
{
    private volatile ArchiveContext? current;
    private string enteredScene = "";

    public ArchiveContext? Current => current;

    public void BeginMatch(string saveId, string evidence)
    {
        enteredScene = "";
        current = new ArchiveContext
        {
            MatchId = Guid.NewGuid().ToString("N"),
            IncursionId = Guid.NewGuid().ToString("N"),
            IncursionNumber = 0,
            MatchDateLocal = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            StartedUtc = DateTime.UtcNow.ToString("O"),
            SaveId = saveId ?? "",
            Evidence = evidence ?? ""
        };
    }

    /// <summary>The game may report one scene arrival more than once; only the first counts.</summary>
    public void EnterUnderground(string sceneHandle, int day)
    {
        ArchiveContext? match = current;
        if (match == null || sceneHandle == enteredScene) return;
        enteredScene = sceneHandle;
        current = new ArchiveContext
        {
            MatchId = match.MatchId,
            IncursionId = Guid.NewGuid().ToString("N"),
            IncursionNumber = match.IncursionNumber + 1,
            MatchDateLocal = match.MatchDateLocal,
            StartedUtc = match.StartedUtc,
            SaveId = match.SaveId,
            Evidence = match.Evidence,
            Day = day
        };
    }
}

public static class IdentityResolver
{
    private const string SteamPrefix = "steam:";

    /// <summary>
    /// A UserID on a Steam-family platform is the Steam id, so it gets the same Id a camera owner
    /// gets; an actor number only means something within its room, hence the scope.
    /// </summary>
    public static PlayerIdentity FromPhoton(string? userId, string? platformFamily, string? steamId, string? nickName, int actorNumber, string scope)
    {
        if (!string.IsNullOrEmpty(steamId))
            return new PlayerIdentity { Id = SteamPrefix + steamId, Name = nickName, Evidence = "SteamID" };
        if (!string.IsNullOrEmpty(userId))
            return platformFamily?.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0
                ? new PlayerIdentity { Id = SteamPrefix + userId, Name = nickName, Evidence = "UserID on a Steam platform" }
                : new PlayerIdentity { Id = "user:" + userId, Name = nickName, Evidence = "UserID" };
        return new PlayerIdentity { Id = "actor:" + scope + ":" + actorNumber, Name = nickName, Evidence = "actor number in room" };
    }

    public static PlayerIdentity? FromCameraOwner(string? ownerId, string? nickName) => string.IsNullOrEmpty(ownerId) ? null
        : new PlayerIdentity { Id = SteamPrefix + ownerId, Name = nickName, Evidence = "camera owner id" };
}
