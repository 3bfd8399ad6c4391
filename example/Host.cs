// The host's part over the stand-in: BepInEx's loader (config folder, logger, the [BepInPlugin] class) and the game's loop, scenes and flows, driven by typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ContentPOVs;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace RecordingArchiver.Host;

/// <summary>
/// Drives the game from typed commands on one thread. Start builds the plugin, the managers, the
/// room and the surface, then Execute runs each command and advances one engine frame.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Cameras keyed by owner name, so later record commands for the same owner add clips to the
    /// same camera and its recording. The camera objects are kept with DontDestroyOnLoad.
    /// </summary>
    private readonly Dictionary<string, VideoCamera> cameras = new();
    /// <summary>
    /// Null until the first record; extract and delete act on this camera's current recording.
    /// </summary>
    private VideoCamera lastCamera;
    private Player player;
    /// <summary>
    /// Fixed for the whole process, so every receive command writes into the same clip folder and
    /// overwrites the bytes of the previous one.
    /// </summary>
    private static readonly Guid RemoteVideo = Guid.NewGuid(), RemoteClip = Guid.NewGuid();

    public static int Main(string[] args)
    {
        // Exactly one argument, the game folder, is accepted; anything else prints the usage and
        // exits with 2.
        if (args.Length != 1) { Console.Error.WriteLine("usage: RecordingArchiver.Host GAME_FOLDER"); return 2; }
        var host = new Host();
        host.Start(args[0]);
        // A reader thread feeds console lines into this queue, so all game calls stay on the main
        // thread.
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        // The thread is a background thread, so a ReadLine that is still waiting doesn't keep the
        // process alive. CompleteAdding at end of input lets the loop below stop once the queue is
        // drained.
        new System.Threading.Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            // Waiting at most 16 ms for a command keeps frames ticking while input is idle. A
            // command runs its own frame inside Execute, and quit breaks out of the loop before
            // Quit.
            if (lines.TryTake(out var command, 16)) { if (!host.Execute(command)) break; }
            else Engine.Frame();
        }
        host.Quit();
        return 0;
    }

    /// <summary>The plugin loads first; then the game starts, joins its room and loads the surface.</summary>
    public void Start(string gameFolder)
    {
        // A relative folder becomes absolute, and the folder is created so the paths below have a
        // parent.
        var game = Path.GetFullPath(gameFolder);
        Directory.CreateDirectory(game);
        // RecordingsHandler puts Rec beside this data folder, so recordings land in
        // GAME_FOLDER/Rec.
        Application.dataPath = Path.Combine(game, "Content Warning_Data");
        // This must come before the plugin is added, because BaseUnityPlugin's constructor builds
        // its config file path from Paths.ConfigPath and the plugin's GUID.
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        // Only the first class marked BepInPlugin is loaded; First throws if the assembly has
        // none.
        var pluginType = Assembly.Load("RecordingArchiver").GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
        var manager = new GameObject("BepInEx_Manager");
        // Kept across scene loads, so the surface and underground commands don't drop the plugin.
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent(pluginType);

        SaveSystem.CurrentSave = new SaveData();
        var managers = new GameObject("GameManagers");
        Object.DontDestroyOnLoad(managers);
        // RecordingsHandler's Awake clears the Rec folder of an earlier run; DeleteTempFolder then
        // clears the same folder.
        managers.AddComponent<RecordingsHandler>();
        MainMenuHandler.DeleteTempFolder();
        managers.AddComponent<EscapeMenu>();
        managers.AddComponent<CursorHandler>();
        managers.AddComponent<PhotonSendVideoHandler>();

        PhotonNetwork.NickName = "Host";
        // Sets the local player's SteamID and UserID; join derives each later player's ids from
        // the same base.
        PhotonNetwork.LocalPlayer.SetCustomProperties(SteamProperties(76561190000000001));
        PhotonNetwork.CreateRoom("Room");
        new InRoomState().Enter();
        // RoomStats must exist before status, dispose, or an upload's quota and money touch it.
        SurfaceNetworkHandler.RoomStats = new RoomStatsHolder();

        var body = new GameObject("Player");
        // The player is built inactive so Player.Awake runs only at SetActive(true), after the
        // PhotonView has its owner. Awake uses IsMine to set Player.localPlayer, and extraction
        // needs that to hand out the disc.
        body.SetActive(false);
        Object.DontDestroyOnLoad(body);
        body.AddComponent<PhotonView>().Owner = PhotonNetwork.LocalPlayer;
        player = body.AddComponent<Player>();
        body.SetActive(true);
        LoadSurface();
        // One frame runs after the surface is built, before the first command.
        Engine.Frame();
    }

    private static Hashtable SteamProperties(long steamId) => new() { ["SteamID"] = steamId.ToString(), ["UserID"] = steamId.ToString(), ["PlatformFamily"] = "Steam" };

    /// <summary>The surface: floor, extraction machine, upload station with its TV and interactables.</summary>
    private void LoadSurface()
    {
        // Each surface command builds the machine, TV and station anew after loading the scene.
        Engine.LoadScene("SurfaceScene");
        Floor();
        // The machine is created before the station, because the station's Awake looks it up with
        // FindFirstObjectByType and keeps it for the failed-extraction check.
        new GameObject("ExtractVideoMachine").AddComponent<ExtractVideoMachine>().transform.position = new Vector3(-4f, 0.7f, 0f);
        var tv = new GameObject("UploadCompleteUI");
        // The TV stays inactive until its fields are set, because UploadCompleteUI.Awake hides
        // m_saveToDesktopGroup, which must be assigned by then.
        tv.SetActive(false);
        tv.transform.position = new Vector3(0f, 2f, 0.5f);
        // Replay sends its RPC through this view.
        tv.AddComponent<PhotonView>();
        var ui = tv.AddComponent<UploadCompleteUI>();
        ui.m_videoPlayer = tv.AddComponent<UnityEngine.Video.VideoPlayer>();
        ui.m_views = Child(tv, "Views").AddComponent<TextMeshProUGUI>();
        var save = Child(tv, "SaveToDesktop");
        ui.m_saveToDesktopGroup = save.AddComponent<CanvasGroup>();
        ui.m_saveVideoToDesktop = Child(save, "SaveButton").AddComponent<SaveVideoToDesktopInteractable>();
        Child(tv, "Replay").AddComponent<ReplayVideoInteractable>().m_uploadCompleteUI = ui;
        tv.SetActive(true);
        var stationObject = new GameObject("UploadVideoStation");
        // The station follows the same order: its Awake sets the hover text and finds the machine,
        // and RPC_UploadFlashcard goes through its PhotonView.
        stationObject.SetActive(false);
        stationObject.transform.position = new Vector3(0f, 0.7f, 0f);
        var box = stationObject.AddComponent<BoxCollider>();
        box.size = new Vector3(0.8f, 1.4f, 0.4f);
        stationObject.AddComponent<PhotonView>();
        stationObject.AddComponent<UploadVideoStation>().m_uploadCompleteUI = ui;
        stationObject.SetActive(true);
        new GameObject("SurfaceNetworkHandler").AddComponent<SurfaceNetworkHandler>();
        new GameObject("GameLobby").AddComponent<PhotonGameLobbyHandler>();
        // The station at (0, 0.7, 0) plus (0, -0.7, 2) puts the player at (0, 0, 2), on the floor
        // in front of it.
        Goto("station");
    }

    private void LoadUnderground()
    {
        // The factory gets no machine, station or SurfaceNetworkHandler, so extract, upload and
        // quotafail print their messages there instead.
        Engine.LoadScene("FactoryScene");
        Floor();
        new GameObject("GameLobby").AddComponent<PhotonGameLobbyHandler>();
        // (30, 0, 30) lies on the floor, which reaches 40 from the origin on each axis.
        player.transform.position = new Vector3(30f, 0f, 30f);
    }

    private static void Floor()
    {
        var floor = new GameObject("Floor");
        // Centred at y = -0.5 with a height of 1, the floor's top is at y = 0. At 80 by 80 it
        // covers every position that Goto and LoadUnderground use.
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // worldPositionStays false keeps the child's zero local position, so it sits exactly at
        // the parent's position.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>Runs one typed command; false when the host should quit.</summary>
    public bool Execute(string line)
    {
        // Words are split on spaces with empties dropped, and rest rejoins the arguments with
        // single spaces, so "click Save   video" looks for "Save video".
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        var rest = string.Join(' ', words.Skip(1));
        switch (words[0])
        {
            case "quit": return false;
            case "wait":
                // Seconds are read in invariant culture, so "1.5" works under any locale; text
                // that doesn't parse throws FormatException out of Execute.
                var until = Time.unscaledTime + float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                // Frames run every 16 ms until the time is up; wait returns without the extra
                // frame at the end of Execute.
                while (Time.unscaledTime < until) { Engine.Frame(); System.Threading.Thread.Sleep(16); }
                return true;
            case "press": Press(rest); break;
            case "screen": Screen(); break;
            case "click": Click(rest); break;
            case "goto": Goto(rest); break;
            case "interact": Interact(rest); break;
            // The clip count is required; an optional third word names the owner whose camera
            // records.
            case "record": Record(int.Parse(words[1]), words.Length > 2 ? words[2] : null); break;
            case "underground": LoadUnderground(); break;
            case "surface": LoadSurface(); break;
            case "extract":
                var machine = Object.FindFirstObjectByType<ExtractVideoMachine>();
                // Needs a machine in the scene, an earlier record, and that camera's recording
                // still in RecordingsHandler's table, which dispose empties.
                if (machine == null || lastCamera == null || !RecordingsHandler.TryGetRecording(lastCamera.CurrentRecording, out var recording)) Console.WriteLine("nothing to extract here");
                else machine.Extract(recording, PhotonNetwork.LocalPlayer.ActorNumber);
                break;
            case "upload":
                var station = Object.FindFirstObjectByType<UploadVideoStation>();
                // Input is checked first, as for the game's own interaction: an open escape menu
                // or a dead player blocks the upload.
                if (!TakesInput()) Console.WriteLine("the game takes no input now");
                else if (station == null || !station.IsValid(player)) Console.WriteLine("no disc to upload here");
                else station.Interact(player);
                break;
            case "receive":
                // Four fixed bytes followed by a fresh Guid's 16 bytes, 20 in all. They begin with
                // the same four bytes VideoCamera writes for its clips.
                var data = new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }.Concat(Guid.NewGuid().ToByteArray()).ToArray();
                Object.FindFirstObjectByType<PhotonSendVideoHandler>().RecieveClipChunk(new VideoChunk { VideoID = new VideoHandle(RemoteVideo), ClipID = new ClipID(RemoteClip), data = data });
                Console.WriteLine("received clip " + RemoteVideo + "/" + RemoteClip);
                break;
            case "delete":
                // Only the folder on disk is removed. The recording stays in the table, so status
                // and extract still see it.
                if (lastCamera == null) Console.WriteLine("no recording to delete");
                else RecordingsHandler.DeleteDirectory(lastCamera.CurrentRecording);
                break;
            // Recordings are let go and the day counter advances; money and quota stay as they
            // are.
            case "dispose": RecordingsHandler.NewDay(); SurfaceNetworkHandler.RoomStats.CurrentDay++; break;
            case "quotafail":
                // RPC_QuotaFailed replaces RoomStats with a fresh holder: money 0, quota 0, day 1.
                var surface = Object.FindFirstObjectByType<SurfaceNetworkHandler>();
                if (surface == null) Console.WriteLine("the quota is settled on the surface");
                else surface.RPC_QuotaFailed();
                break;
            case "join":
                // PlayerList.Length counts the players already in the room. With only the host
                // present, the first joiner gets base + 1 and the next gets base + 2.
                PhotonNetwork.AddRemotePlayer(rest, SteamProperties(76561190000000001 + PhotonNetwork.PlayerList.Length));
                Console.WriteLine("joined: " + rest);
                break;
            case "status": Status(); break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
        // Every command except quit and wait ends with one frame, so its effects run before the
        // next command.
        Engine.Frame();
        return true;
    }

    public void Quit() => Engine.Quit();

    private static void Press(string keys)
    {
        // "Ctrl + Shift + S" gives S with LeftControl and LeftShift. Any other modifier must be a
        // KeyCode name or Enum.Parse throws, while an unknown main key only prints a message.
        var parts = keys.Split('+').Select(k => k.Trim()).ToArray();
        var modifiers = parts.Take(parts.Length - 1).Select(m => m switch { "Ctrl" => KeyCode.LeftControl, "Shift" => KeyCode.LeftShift, "Alt" => KeyCode.LeftAlt, _ => Enum.Parse<KeyCode>(m) }).ToArray();
        if (!Enum.TryParse<KeyCode>(parts[^1], out var key)) { Console.WriteLine("unknown key: " + parts[^1]); return; }
        Engine.Press(key, modifiers);
    }

    private void Goto(string where)
    {
        var station = Object.FindFirstObjectByType<UploadVideoStation>();
        var console = ArchiveConsole();
        // Targets are offsets from the object: 2 along +z from the station, or 1.5 along -z and
        // 0.95 below the console. "away" is (0, 0, 25).
        Vector3? target = where switch
        {
            "station" when station != null => station.transform.position + new Vector3(0f, -0.7f, 2f),
            "console" when console != null => console.transform.position + new Vector3(0f, -0.95f, -1.5f),
            "away" => new Vector3(0f, 0f, 25f),
            _ => null
        };
        // An unknown name, or a station or console missing from the scene, leaves the player where
        // they are.
        if (target == null) { Console.WriteLine("nowhere to go: " + where); return; }
        player.transform.position = target.Value;
    }

    /// <summary>The plugin's console is an interactable like the game's own; the host knows it by name.</summary>
    private static Interactable ArchiveConsole() => Object.FindObjectsByType<Interactable>().FirstOrDefault(i => i.gameObject.name == "RecordingArchiver Console");

    /// <summary>The game's interaction and movement ask both before acting.</summary>
    private bool TakesInput() => GlobalInputHandler.CanTakeInput() && !player.HasLockedInput();

    private void Interact(string what)
    {
        Interactable target = what switch
        {
            "station" => Object.FindFirstObjectByType<UploadVideoStation>(),
            "console" => ArchiveConsole(),
            "replay" => Object.FindFirstObjectByType<ReplayVideoInteractable>(),
            _ => null
        };
        if (target == null) { Console.WriteLine("nothing to interact with: " + what); return; }
        // The hover text is printed whenever the target is found, even if the interaction is then
        // refused.
        Console.WriteLine("hover: " + target.hoverText);
        if (!TakesInput()) Console.WriteLine("the game takes no input now");
        else if (!target.IsValid(player)) Console.WriteLine("cannot interact now");
        else target.Interact(player);
    }

    private void Record(int clips, string owner)
    {
        // Without an owner, the camera is keyed by the local nickname, "Host".
        var key = owner ?? PhotonNetwork.NickName;
        if (!cameras.TryGetValue(key, out var camera))
        {
            // The owner's SteamID from the room's player list goes into plrID; a name that matches
            // no player is stored as the id itself.
            var ownerPlayer = PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == key);
            var data = new ItemInstanceData(Guid.NewGuid());
            data.AddDataEntry(new POVCamera { plrID = ownerPlayer?.CustomProperties["SteamID"]?.ToString() ?? key });
            var item = new GameObject("Camera " + key);
            Object.DontDestroyOnLoad(item);
            camera = item.AddComponent<VideoCamera>();
            // Equip registers the camera in CameraHandler under the item's guid and ties it to the
            // local player's view, whoever the owner is.
            camera.Equip(player.refs.view, data);
            cameras[key] = camera;
        }
        // Each clip lasts 2 s and scores 10. Uploading a recording of 3 clips gives a score of 30
        // and money of 300, since the station pays ten times the score.
        for (var i = 0; i < clips; i++) camera.RecordClip(2f, 10f);
        lastCamera = camera;
        // CurrentRecording is the handle the camera's clips went into; after dispose, the next
        // clip starts a new recording.
        Console.WriteLine($"recorded {clips} clip(s) in {camera.CurrentRecording.id}");
    }

    /// <summary>Every active text, button and toggle under the overlay canvases, top to bottom.</summary>
    private static void Screen()
    {
        // The selected UI object is marked with "> " in the listing.
        var focus = EventSystem.current?.currentSelectedGameObject;
        // Canvases under inactive objects are skipped; each active canvas is walked depth-first in
        // child order.
        foreach (var canvas in Object.FindObjectsByType<Canvas>().Where(c => c.gameObject.activeInHierarchy)) Walk(canvas.transform, focus);
    }

    private static void Walk(Transform node, GameObject focus)
    {
        // An inactive node hides its whole subtree.
        if (!node.gameObject.activeInHierarchy) return;
        var mark = node.gameObject == focus ? "> " : "  ";
        // A control prints as one line, labelled from all its texts, and its children aren't
        // walked, so those texts don't print twice.
        if (node.GetComponent<Selectable>() is Selectable control)
        {
            var label = Label(control);
            var state = control.IsInteractable() ? "" : " (disabled)";
            // Toggles print [x] or [ ] before the label, and other controls print as [label]; "
            // (disabled)" follows when a control is not interactable.
            Console.WriteLine(control is Toggle toggle ? $"{mark}[{(toggle.isOn ? "x" : " ")}] {label}{state}" : $"{mark}[{label}]{state}");
            return;
        }
        // Empty texts are skipped, and line breaks become " / " so each text stays on one line.
        if (node.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0) Console.WriteLine(mark + text.text.Replace("\n", " / "));
        foreach (Transform child in node) Walk(child, focus);
    }

    /// <summary>
    /// Texts that are exactly "X" are left out of the label; the rest are joined in hierarchy
    /// order.
    /// </summary>
    private static string Label(Selectable control) => string.Join(" / ", control.GetComponentsInChildren<TMP_Text>().Where(t => t.text != "X").Select(t => t.text.Replace("\n", " / ")));

    private static void Click(string text)
    {
        // Picks the first control under any canvas whose label starts with the given text,
        // case-sensitive, so "Save" matches "Save video".
        var control = Object.FindObjectsByType<Canvas>().SelectMany(c => c.GetComponentsInChildren<Selectable>()).FirstOrDefault(s => Label(s).StartsWith(text, StringComparison.Ordinal));
        if (control == null) { Console.WriteLine("no such control on screen: " + text); return; }
        if (!control.IsInteractable()) { Console.WriteLine("disabled: " + Label(control)); return; }
        // Toggles flip. Any other control is cast to Button, so a Selectable of another kind
        // throws InvalidCastException.
        if (control is Toggle toggle) toggle.isOn = !toggle.isOn;
        else ((Button)control).onClick.Invoke();
    }

    private void Status()
    {
        var stats = SurfaceNetworkHandler.RoomStats;
        Console.WriteLine($"money: {stats.Money}  quota: {stats.CurrentQuota}  day: {stats.CurrentDay}");
        // Slot 3 is the disc slot; a disc's line ends with the video id from its first
        // FlashcardEntry.
        player.TryGetInventory(out var inventory);
        var disc = inventory.slots[3].ItemInSlot;
        Console.WriteLine("disc slot: " + (disc.item == null ? "empty" : disc.item.displayName + " " + disc.data.m_dataEntries.OfType<FlashcardEntry>().First().videoID.id));
        // The TV line prints only where an UploadCompleteUI exists, that is, on the surface.
        var ui = Object.FindFirstObjectByType<UploadCompleteUI>();
        if (ui != null)
            Console.WriteLine($"tv: {(ui.m_videoPlayer.isPlaying ? "playing" : "stopped")} {ui.m_videoPlayer.url}  views: '{ui.m_views.text}'  save group: {(ui.m_saveToDesktopGroup.gameObject.activeSelf ? "shown" : "hidden")}  save button: {(ui.m_saveVideoToDesktop.gameObject.activeSelf ? "shown" : "hidden")}");
        Console.WriteLine("last notification: " + UserInterface.LastNotification);
        // Lists every recording still in the table, with its clip count and folder.
        foreach (var pair in RecordingsHandler.GetRecordings())
            Console.WriteLine($"recording {pair.Key.id}: {pair.Value.ClipCount} clip(s) in {pair.Value.GetDirectory()}");
    }
}
