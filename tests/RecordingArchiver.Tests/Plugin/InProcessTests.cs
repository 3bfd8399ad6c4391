/*
 * Runs the game host inside the test process to reach state that logs cannot show: room
 * properties, private fields read by reflection, and RPCs invoked directly. A client must adopt
 * disc definitions and the reward ledger only from the current master, and only when both share an
 * epoch. The tests also cover the 32-disc limit per epoch, the television's checks on playback
 * commands, and ledger receipts riding in the payment's room update. Last, a reused clip folder
 * must be retained before the recorder clears it. All tests share one game, so each restores what
 * it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using RecordingArchiver.Core;
using Xunit;
using Zorro.Recorder;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace RecordingArchiver.Tests.Plugin;

/// <summary>
/// One game inside the test process, for the rules that only show from within. Harmony's patches
/// are process-wide, so it starts once and is never quit. Its remote player runs the plugin (it
/// publishes the plugin's versions), so it blocks nothing.
/// </summary>
internal static class InProcessGame
{
    /// <summary>
    /// Lazy, so the host starts on first use and only once for all tests; the remote player is
    /// added with a SteamID and both version properties.
    /// </summary>
    private static readonly Lazy<(Host.Host Host, GameFolder Folder, Photon.Realtime.Player Remote)> game = new(() =>
    {
        var folder = new GameFolder();
        var host = new Host.Host();
        host.Start(folder.Root);
        var remote = PhotonNetwork.AddRemotePlayer("Carla", new Hashtable { ["SteamID"] = "76561190000000009", ["cwra.terminal.version"] = 3, ["cwra.tv.version"] = 1 });
        return (host, folder, remote);
    });
    public static GameFolder Folder => game.Value.Folder;
    public static Photon.Realtime.Player Remote => game.Value.Remote;
    public static void Run(params string[] commands) { foreach (var command in commands) game.Value.Host.Execute(command); }
    /// <summary>
    /// Reads a private instance field by name; a missing field throws at the null-forgiving
    /// dereference.
    /// </summary>
    public static object Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;
}

/// <summary>
/// Collects every room property change while attached, so a test can see which keys arrived in one
/// update.
/// </summary>
sealed class RoomUpdates : MonoBehaviourPunCallbacks
{
    public readonly List<Hashtable> Seen = new();
    public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) => Seen.Add(propertiesThatChanged);
}

[Collection("Plugin")]
public sealed class InProcessTests
{
    /// <summary>
    /// The state names its author actor, which clients compare with the current master.
    /// </summary>
    private static string State(int author, string epoch, params DiscDefinition[] discs) =>
        TerminalProtocol.Encode(new DiscRoomState { AuthorActor = author, Epoch = epoch, Discs = discs.ToList() });
    private static string Ledger(string epoch) => TerminalProtocol.Encode(new RewardLedger(epoch).Export());
    /// <summary>
    /// Random ids that name no recording; only the disc's presence in the state is checked.
    /// </summary>
    private static DiscDefinition Disc() => new() { AliasId = Guid.NewGuid().ToString("N"), SourceVideoId = Guid.NewGuid().ToString("N"), ClipIds = { Guid.NewGuid().ToString("N") } };
    private static void Publish(string definitions, string ledger) =>
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [ArchiveTerminal.DefinitionsKey] = definitions, [ArchiveTerminal.LedgerKey] = ledger });

    [Fact]
    public void ClientsAdoptOnlyTheMastersValidStateAndANewMasterTakesAuthorship()
    {
        InProcessGame.Run("wait 0.1");
        var terminal = ArchiveTerminal.Instance;
        var local = PhotonNetwork.LocalPlayer;
        var remote = InProcessGame.Remote;
        var epoch = Guid.NewGuid().ToString("N");
        var disc = Disc();
        // The remote player becomes master so the local host acts as a client; finally hands
        // mastership back.
        PhotonNetwork.SetMasterClient(remote);
        try
        {
            Publish(State(local.ActorNumber, epoch, disc), Ledger(epoch));    // no longer the master's
            Assert.False(terminal.IsAlias(Guid.Parse(disc.AliasId)));
            Publish(State(remote.ActorNumber, epoch, disc), Ledger(epoch));
            Assert.True(terminal.IsAlias(Guid.Parse(disc.AliasId)));
            Assert.Equal(epoch, terminal.RewardEpoch);
            Publish(State(remote.ActorNumber, epoch, disc), Ledger(Guid.NewGuid().ToString("N")));
            Assert.False(terminal.RewardsReady);                              // a ledger of another epoch
            Publish(State(remote.ActorNumber, epoch, disc), Ledger(epoch));
            // A malformed definitions value also clears readiness until a valid pair is published
            // again.
            Publish("{not json", Ledger(epoch));
            Assert.False(terminal.RewardsReady);
            Publish(State(remote.ActorNumber, epoch, disc), Ledger(epoch));
            Assert.True(terminal.RewardsReady);
        }
        finally { PhotonNetwork.SetMasterClient(local); }
        // Back as master, the local host republishes the state under its own actor number with the
        // same epoch.
        var republished = TerminalProtocol.Decode<DiscRoomState>((string)PhotonNetwork.CurrentRoom.CustomProperties[ArchiveTerminal.DefinitionsKey]);
        Assert.Equal((local.ActorNumber, epoch), (republished.AuthorActor, republished.Epoch));
    }

    [Fact]
    public void NoMoreThan32DiscsAreDefinedInAnEpoch()
    {
        // One recording gives the terminal a clip to offer; the private state is then filled to 32
        // discs.
        InProcessGame.Run("record 1", "wait 1.2");
        var terminal = ArchiveTerminal.Instance;
        var state = (DiscRoomState)InProcessGame.Field(terminal, "roomState");
        state.Discs.AddRange(Enumerable.Range(0, 32 - state.Discs.Count).Select(_ => Disc()));
        try
        {
            // Walks the terminal UI to prepare one more disc, which must be refused with the
            // status message and leave 32 discs.
            InProcessGame.Run("goto station", "press Ctrl+U", "click I_000", "click Host", "click Todos", "click Preparar");
            Assert.StartsWith("Esta partida ya tiene 32 discos del terminal.", (string)InProcessGame.Field(terminal, "status"));
            Assert.Equal(32, state.Discs.Count);
        }
        finally { state.Discs.Clear(); InProcessGame.Run("press Escape"); }
    }

    [Fact]
    public void TelevisionAppliesOnlyTheMastersNewerCommandsForTheRunningVideoAndReceiptsRideWithThePayment()
    {
        // Attached before the payment so its room updates are captured.
        var updates = new UnityEngine.GameObject("Room updates").AddComponent<RoomUpdates>();
        InProcessGame.Run("record 1", "extract", "wait 0.5", "upload", "wait 1");
        var tv = Object.FindFirstObjectByType<TelevisionPlayback>();
        var playback = InProcessGame.Field(tv, "playback");
        var video = (Guid)InProcessGame.Field(playback, "Video");
        var generation = (int)InProcessGame.Field(playback, "Generation");
        // The private RPC is invoked directly, so any sender can be supplied without the network.
        var rpc = typeof(TelevisionPlayback).GetMethod("RPC_ControlRecording", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Send(byte command, int gen, int revision, Photon.Realtime.Player sender, Guid? other = null)
        {
            // Arguments are command, generation, revision, the video id as bytes, and message info
            // carrying the sender.
            rpc.Invoke(tv, new object[] { command, gen, revision, (other ?? video).ToByteArray(), new PhotonMessageInfo { Sender = sender } });
            return tv.Paused;
        }
        var master = PhotonNetwork.LocalPlayer;
        // The test shows command 1 pausing, 2 resuming and 3 ending playback; the first three
        // calls each fail one check: sender not master, wrong generation, another video.
        Assert.False(Send(1, generation, 5, InProcessGame.Remote));
        Assert.False(Send(1, generation + 1, 5, master));
        Assert.False(Send(1, generation, 5, master, Guid.NewGuid()));
        Assert.True(Send(1, generation, 5, master));
        Assert.True(Send(2, generation, 5, master));                          // not newer than 5
        Assert.False(Send(2, generation, 6, master));
        Send(3, generation, 7, master);
        Assert.False(tv.Active);
        InProcessGame.Run("wait 1");
        // Updates that carry both "m" and "cq" are the payment; each must also carry the ledger,
        // so receipts arrive with the payment.
        var payment = updates.Seen.Where(u => u.ContainsKey("m") && u.ContainsKey("cq")).ToArray();
        Assert.NotEmpty(payment);
        Assert.All(payment, u => Assert.True(u.ContainsKey(ArchiveTerminal.LedgerKey)));
        var receipts = RewardLedger.Restore(TerminalProtocol.Decode<RewardLedgerState>((string)payment.Last()[ArchiveTerminal.LedgerKey]));
        // Both phases are paid for the video's payment key, summing to 3.
        Assert.Equal(3, receipts.PaidPhases(TerminalProtocol.PaymentKey(video.ToString())));
        Object.Destroy(updates.gameObject);
    }

    [Fact]
    public void ReusedClipFolderIsRetainedWithItsContextAndOutsideRecTheDeleteGoesAhead()
    {
        InProcessGame.Run("record 1");
        var clip = RecordingsHandler.GetRecordings().Values.SelectMany(r => r.GetAllClips()).Last().GetClipDirectory();
        // Building a recording pipe on an existing clip folder empties it; its old contents must
        // already sit in a Rec_RA batch.
        _ = new RecordingPipe(1280, 720, clip);
        Assert.Empty(Directory.GetFiles(clip));
        // The manifest escapes slashes as "\/", so the relative path is escaped the same way
        // before searching.
        var relative = Path.GetRelativePath(InProcessGame.Folder.Rec, clip).Replace("/", "\\/");
        var batch = Directory.GetFiles(InProcessGame.Folder.Retained, "retention.json", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Single(b => b.Contains(@"""OriginalRelativePath"":""" + relative));
        Assert.Contains(@"{""Key"":""" + relative + @""",""Value"":{", batch);
        Assert.Contains(@"""MatchId"":""" + RecordingArchiver.Plugin.Instance.CurrentContext.MatchId + @"""", batch);
        var outside = Path.Combine(InProcessGame.Folder.Root + "-elsewhere");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "old.txt"), "old");
        // Outside Rec nothing is retained and the folder is simply emptied.
        _ = new RecordingPipe(1280, 720, outside);
        Assert.Empty(Directory.GetFiles(outside));
        // A non-recursive delete, which only succeeds because the pipe emptied the folder.
        Directory.Delete(outside);
    }
}
