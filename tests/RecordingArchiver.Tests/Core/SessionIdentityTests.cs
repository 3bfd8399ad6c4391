/*
 * Covers SessionTracker, which has no context before a match. It starts incursion 0 on the
 * surface, starts a new incursion when the underground arrival changes, and gives a new match id
 * at BeginMatch. Also covers ArchiveContext.Validate refusing malformed scopes. IdentityResolver
 * must give one player the same id from the camera owner field and from Photon properties;
 * name-only ids differ by room and actor number.
 */
using System;
using System.IO;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class SessionIdentityTests
{
    [Fact]
    public void TrackerCountsUndergroundArrivalsWithinAMatch()
    {
        SessionTracker sessions = new();
        Assert.Null(sessions.Current);
        // Arrivals before any match are ignored.
        sessions.EnterUnderground("1", 1);
        Assert.Null(sessions.Current);
        sessions.BeginMatch("save", "room visit");
        ArchiveContext surface = sessions.Current!;
        surface.Validate();
        Assert.Equal((0, DateTime.Now.ToString("yyyy-MM-dd")), (surface.IncursionNumber, surface.MatchDateLocal));
        sessions.EnterUnderground("1", 1);
        ArchiveContext first = sessions.Current!;
        // Repeating the same scene and number is not a new incursion: the same context object
        // stays current.
        sessions.EnterUnderground("1", 1);
        Assert.Same(first, sessions.Current);
        sessions.EnterUnderground("2", 2);
        Assert.Equal((surface.MatchId, 2), (sessions.Current!.MatchId, sessions.Current.IncursionNumber));
        // Earlier contexts are not changed; each incursion gets its own object and scope key.
        Assert.Equal(0, surface.IncursionNumber);
        Assert.NotEqual(first.ScopeKey, sessions.Current.ScopeKey);
        sessions.BeginMatch("save", "quota failed");
        Assert.NotEqual(surface.MatchId, sessions.Current!.MatchId);
        // The incursion number follows the number passed in, here 1 after the new match.
        sessions.EnterUnderground("2", 1);
        Assert.Equal(1, sessions.Current!.IncursionNumber);
    }

    /// <summary>
    /// Each row breaks one field: empty match id, empty incursion id, negative number, month 13,
    /// and a date that is a relative path.
    /// </summary>
    [Theory]
    [InlineData("", "i", 0, "")]
    [InlineData("m", "", 0, "")]
    [InlineData("m", "i", -1, "")]
    [InlineData("m", "i", 0, "2024-13-01")]
    [InlineData("m", "i", 0, "../x")]
    public void ContextValidationRefusesBadScopes(string match, string incursion, int number, string date) =>
        Assert.Throws<InvalidDataException>(() => new ArchiveContext { MatchId = match, IncursionId = incursion, IncursionNumber = number, MatchDateLocal = date }.Validate());

    [Fact]
    public void IdentitiesFromEverySourceOfOnePlayerAgree()
    {
        string owner = IdentityResolver.FromCameraOwner("7656", null)!.Id;
        // A SteamID property is used when present; otherwise the user id counts as Steam only on
        // the Steam and SteamDeck platforms, so an Epic id with the same digits is another
        // identity.
        Assert.Equal(owner, IdentityResolver.FromPhoton("x", "Steam", "7656", "Ana", 1, "room").Id);
        Assert.Equal(owner, IdentityResolver.FromPhoton("7656", "SteamDeck", null, "Ana", 1, "room").Id);
        Assert.NotEqual(owner, IdentityResolver.FromPhoton("7656", "Epic", null, "Ana", 1, "room").Id);
        // With only a name, the name is kept, but the id changes with the room or the actor
        // number.
        PlayerIdentity actor = IdentityResolver.FromPhoton(null, null, null, "Ana", 1, "room");
        Assert.Equal("Ana", actor.Name);
        Assert.NotEqual(actor.Id, IdentityResolver.FromPhoton(null, null, null, "Ana", 1, "other room").Id);
        Assert.NotEqual(actor.Id, IdentityResolver.FromPhoton(null, null, null, "Ana", 2, "room").Id);
        // An empty owner id yields no identity.
        Assert.Null(IdentityResolver.FromCameraOwner("", "Ana"));
    }
}
