// Stand-in for the game's own types (global namespace, Zorro.Core, Zorro.Recorder, EPOOutline): plain flows for recording, extraction, upload, TV playback and room stats, as the plugin's patches expect them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EPOOutline;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Zorro.Core;
using Zorro.Recorder;

public struct VideoHandle { public Guid id; public VideoHandle(Guid id) => this.id = id; }
public struct ClipID { public Guid id; public ClipID(Guid id) => this.id = id; }
public struct ContentEventFrame { public float time; }
public sealed class ContentBuffer
{
    public sealed class BufferedContent { public ContentEventFrame frame; public float score; }
    public List<BufferedContent> buffer = new List<BufferedContent>();
}

public sealed class Clip
{
    public ClipID clipID;
    public bool local, isRecording, encoded, hasBeenRecieved;
    public int ownerID;
    public CameraRecording m_recording;
    public float m_timeStarted, m_timeEnded;
    private ContentBuffer m_contentBuffer;
    public Clip(ClipID clipID, bool local, int ownerID, CameraRecording recording) { this.clipID = clipID; this.local = local; this.ownerID = ownerID; m_recording = recording; }
    public bool Valid => m_recording != null;
    public float ClipLength => m_timeEnded - m_timeStarted;
    public string GetClipDirectory() => Path.Combine(m_recording.GetDirectory(), clipID.id.ToString());
    public bool TryGetContentBuffer(ref ContentBuffer buffer) { buffer = m_contentBuffer; return buffer != null; }
    public void SetContentBufffer(ContentBuffer buffer) => m_contentBuffer = buffer;
}

public sealed class CameraRecording : MonoBehaviour
{
    public VideoHandle videoHandle;
    public List<Clip> m_clips = new List<Clip>();
    public void SetInfo(VideoHandle handle) => videoHandle = handle;
    public List<Clip> GetAllClips() => m_clips;
    public int ClipCount => m_clips.Count;
    public Clip GetClip(int index) => m_clips[index];
    public void AddNewClip(Clip clip) => m_clips.Add(clip);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDirectory() => Path.Combine(RecordingsHandler.GetDirectory(), videoHandle.id.ToString());
    /// <summary>The clips' content is let go; their files stay in Rec.</summary>
    public void DisposeClips() { foreach (var clip in m_clips) clip.SetContentBufffer(null); m_clips.Clear(); }
}

public struct StartRecordingCommandPackage { public VideoHandle VideoID; public ClipID ClipID; public Guid CameraDataGuid; }

public sealed class RecordingsHandler : MonoBehaviour
{
    private static readonly Dictionary<VideoHandle, CameraRecording> recordings = new Dictionary<VideoHandle, CameraRecording>();
    public static string GetDirectory() => Path.Combine(Path.GetDirectoryName(Application.dataPath), "Rec");
    public static Dictionary<VideoHandle, CameraRecording> GetRecordings() => recordings;
    public static bool TryGetRecording(VideoHandle handle, out CameraRecording recording) => recordings.TryGetValue(handle, out recording);
    private void Awake() => OnCreated();
    /// <summary>At game start the recordings of an earlier run are cleared.</summary>
    public void OnCreated()
    {
        var directory = new DirectoryInfo(GetDirectory());
        if (directory.Exists) directory.Delete(true);
    }
    public static void DeleteDirectory(VideoHandle handle)
    {
        var directory = new DirectoryInfo(Path.Combine(GetDirectory(), handle.id.ToString()));
        if (directory.Exists) directory.Delete(true);
    }
    /// <summary>A camera started a clip: the clip joins its recording.</summary>
    public static void OnStartRecording(StartRecordingCommandPackage package)
    {
        if (!recordings.TryGetValue(package.VideoID, out var recording))
        {
            recording = new GameObject("Recording " + package.VideoID.id).AddComponent<CameraRecording>();
            UnityEngine.Object.DontDestroyOnLoad(recording.gameObject);
            recording.SetInfo(package.VideoID);
            recordings.Add(package.VideoID, recording);
        }
        float start = recording.m_clips.Count == 0 ? 0f : recording.m_clips.Max(c => c.m_timeEnded);
        recording.AddNewClip(new Clip(package.ClipID, true, PhotonNetwork.LocalPlayer.ActorNumber, recording) { isRecording = true, m_timeStarted = start, m_timeEnded = start });
    }
    /// <summary>Stitches the clips into the recording's folder and copies the result out for the disc.</summary>
    public static IEnumerator ExtractRecording(CameraRecording recording, Action<bool> callback)
    {
        yield return null;
        var directory = recording.GetDirectory();
        var clips = recording.GetAllClips().Select(c => Path.Combine(c.GetClipDirectory(), "output.webm")).ToArray();
        if (!LibVEStitcher.StitchVideos(clips, directory)) { callback(false); yield break; }
        yield return null;
        File.Copy(Path.Combine(directory, "fullRecording.webm"), Path.Combine(directory, "extracted.webm"), true);
        callback(true);
    }
    /// <summary>A new day: every recording lets its clips go and leaves the table.</summary>
    public static void NewDay()
    {
        foreach (var recording in recordings.Values.ToArray()) recording.DisposeClips();
        recordings.Clear();
    }
}

public static class LibVEStitcher
{
    /// <summary>
    /// Joins the clips by appending their raw bytes into fullRecording.webm and always returns
    /// true. The game's stitcher produces one playable video from them instead.
    /// </summary>
    public static bool StitchVideos(string[] inputFiles, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        using (var output = File.Create(Path.Combine(outputDirectory, "fullRecording.webm")))
            foreach (var file in inputFiles) { var bytes = File.ReadAllBytes(file); output.Write(bytes, 0, bytes.Length); }
        File.WriteAllLines(Path.Combine(outputDirectory, "videoList.txt"), inputFiles.Select(f => "file '" + f + "'"));
        return true;
    }
}

public sealed class MainMenuHandler : MonoBehaviour
{
    /// <summary>The main menu clears the temporary recordings folder.</summary>
    public static void DeleteTempFolder()
    {
        var directory = new DirectoryInfo(RecordingsHandler.GetDirectory());
        if (directory.Exists) directory.Delete(true);
    }
}

public sealed class VideoChunk { public VideoHandle VideoID; public ClipID ClipID; public byte[] data = Array.Empty<byte>(); }
public sealed class PhotonSendVideoHandler : MonoBehaviour
{
    private string PATH_TO_VIDEO = RecordingsHandler.GetDirectory();
    /// <summary>A remote clip arrives whole in one chunk here.</summary>
    public void RecieveClipChunk(VideoChunk chunk) => TempSaveReceivedVideo(chunk);
    private void TempSaveReceivedVideo(VideoChunk chunk)
    {
        var directory = Path.Combine(PATH_TO_VIDEO, chunk.VideoID.id.ToString(), chunk.ClipID.id.ToString());
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "output.webm"), chunk.data);
    }
}

public sealed class SaveData { private readonly Guid id = Guid.NewGuid(); public Guid GetSaveID() => id; }
public static class SaveSystem
{
    public static SaveData CurrentSave { get; set; }
    public static bool HaveCurrentSave => CurrentSave != null;
}

public class ItemDataEntry { }
public sealed class FlashcardEntry : ItemDataEntry { public VideoHandle videoID; }
public sealed class ItemInstanceData
{
    public Guid m_guid;
    public List<ItemDataEntry> m_dataEntries = new List<ItemDataEntry>();
    public ItemInstanceData(Guid guid) => m_guid = guid;
    public void AddDataEntry(ItemDataEntry entry) => m_dataEntries.Add(entry);
}
public sealed class Item { public string displayName = ""; public bool isDisc; }
public sealed class ItemDescriptor
{
    public Item item;
    public ItemInstanceData data;
    public ItemDescriptor(Item item, ItemInstanceData data) { this.item = item; this.data = data; }
}
public sealed class InventorySlot { public int SlotID; public ItemDescriptor ItemInSlot = new ItemDescriptor(null, null); }
public sealed class PlayerInventory
{
    /// <summary>Slot 3 is the disc slot; other items take the first free slot before it.</summary>
    public InventorySlot[] slots = Enumerable.Range(0, 4).Select(i => new InventorySlot { SlotID = i }).ToArray();
    public bool TryGetSlot(int index, out InventorySlot slot) { slot = index >= 0 && index < slots.Length ? slots[index] : null; return slot != null; }
    public bool TryAddItem(ItemDescriptor descriptor, out InventorySlot slot)
    {
        slot = descriptor.item.isDisc ? slots[3] : slots.Take(3).FirstOrDefault(s => s.ItemInSlot.item == null);
        if (slot == null || slot.ItemInSlot.item != null) { slot = null; return false; }
        slot.ItemInSlot = descriptor;
        return true;
    }
}

public sealed class Player : MonoBehaviour
{
    public sealed class PlayerRefs { public PhotonView view; }
    public sealed class PlayerData { public bool dead; public int selectedItemSlot = -1; }
    public static Player localPlayer;
    public PlayerRefs refs = new PlayerRefs();
    public PlayerData data = new PlayerData();
    public PlayerInventory inventory = new PlayerInventory();
    private void Awake() { refs.view = GetComponent<PhotonView>(); if (refs.view != null && refs.view.IsMine) localPlayer = this; }
    public Vector3 HeadPosition() => transform.position + Vector3.up * 1.6f;
    public bool TryGetInventory(out PlayerInventory playerInventory) { playerInventory = inventory; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasLockedInput() => data.dead;
    [PunRPC] private void RPC_SelectSlot(int slotID) => data.selectedItemSlot = slotID;
}

public sealed class VideoCamera : MonoBehaviour
{
    private PhotonView m_playerView;
    private ItemInstanceData m_instanceData;
    private VideoHandle m_recording;
    /// <summary>The camera is picked up: its holder's view and its item data (owner entries included).</summary>
    public void Equip(PhotonView playerView, ItemInstanceData instanceData)
    {
        m_playerView = playerView; m_instanceData = instanceData;
        CameraHandler.cameras[instanceData.m_guid] = this;
    }
    /// <summary>One clip: it starts, its encoder writes output.webm into its folder, and it ends.</summary>
    public void RecordClip(float seconds, float score)
    {
        if (!RecordingsHandler.TryGetRecording(m_recording, out _)) m_recording = new VideoHandle(Guid.NewGuid());
        var clipId = new ClipID(Guid.NewGuid());
        RecordingsHandler.OnStartRecording(new StartRecordingCommandPackage { VideoID = m_recording, ClipID = clipId, CameraDataGuid = m_instanceData.m_guid });
        RecordingsHandler.TryGetRecording(m_recording, out var recording);
        var clip = recording.GetAllClips().Last();
        var pipe = new RecordingPipe(1280, 720, clip.GetClipDirectory());
        // The clip file is four fixed bytes, the clip id and 512 zero bytes per second, rather
        // than frames captured from the camera as in the game; a 2-second clip is 4 + 16 + 1024 =
        // 1044 bytes.
        pipe.Write(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }.Concat(clipId.id.ToByteArray()).Concat(new byte[(int)(seconds * 512)]).ToArray());
        var buffer = new ContentBuffer();
        buffer.buffer.Add(new ContentBuffer.BufferedContent { frame = new ContentEventFrame { time = clip.m_timeStarted + seconds / 2f }, score = score });
        clip.SetContentBufffer(buffer);
        clip.m_timeEnded = clip.m_timeStarted + seconds;
        clip.isRecording = false; clip.encoded = true;
    }
    public VideoHandle CurrentRecording => m_recording;
}
public static class CameraHandler
{
    internal static readonly Dictionary<Guid, VideoCamera> cameras = new Dictionary<Guid, VideoCamera>();
    public static bool TryGetCamera(Guid guid, out VideoCamera camera) => cameras.TryGetValue(guid, out camera);
}

public class InRoomState { public void Enter() { } }
public class Objective { }
public sealed class GoToBedSuccessObjective : Objective { }
public sealed class PhotonGameLobbyHandler : MonoBehaviour
{
    public static PhotonGameLobbyHandler Instance;
    public static bool IsSurface => SceneManager.GetActiveScene().name == "SurfaceScene";
    public Objective CurrentObjective;
    private void Awake() => Instance = this;
    public void SetCurrentObjective(Objective objective) => CurrentObjective = objective;
}
public sealed class RoomStatsHolder
{
    public int Money, CurrentQuota, CurrentDay = 1;
    public void AddQuota(int quota) { CurrentQuota += quota; Sync(); }
    public void AddMoney(int money) { Money += money; Sync(); }
    private void Sync() => PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable { ["m"] = Money, ["cq"] = CurrentQuota });
}
public sealed class SurfaceNetworkHandler : MonoBehaviour
{
    public static RoomStatsHolder RoomStats { get; set; }
    /// <summary>The quota was missed: the run starts over.</summary>
    public void RPC_QuotaFailed() { RoomStats = new RoomStatsHolder(); }
}

public static class MonoFunctions
{
    private sealed class Runner : MonoBehaviour { }
    private static Runner runner;
    public static void DelayCall(Action actionToDo, float delay)
    {
        if (runner == null) { runner = new GameObject("MonoFunctions").AddComponent<Runner>(); UnityEngine.Object.DontDestroyOnLoad(runner.gameObject); }
        runner.StartCoroutine(Delay(actionToDo, delay));
    }
    private static IEnumerator Delay(Action action, float delay) { yield return new WaitForSeconds(delay); action(); }
}
public static class UserInterface
{
    public static string LastNotification = "";
    public static void ShowMoneyNotification(string cell, string money) { LastNotification = cell + " " + money; Debug.Log("[Game] " + LastNotification); }
}
public static class BigNumbers { public static string ViewsToString(int views) => views >= 1000 ? (views / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K" : views.ToString(); }

public sealed class EscapeMenu : MonoBehaviour
{
    public bool Open;
    public void Toggle() { Open = !Open; Debug.Log("[Game] escape menu " + (Open ? "open" : "closed")); }
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape) && (Open || GlobalInputHandler.CanTakeInput())) Toggle(); }
}
public static class GlobalInputHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanTakeInput() { var menu = UnityEngine.Object.FindFirstObjectByType<EscapeMenu>(); return menu == null || !menu.Open; }
}
public sealed class CursorHandler : MonoBehaviour
{
    private void Update() { Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked; }
}

public class Interactable : MonoBehaviour
{
    private string text = "";
    protected Outlinable m_outline = new Outlinable();
    public string hoverText { [MethodImpl(MethodImplOptions.NoInlining)] get => text; set => text = value; }
    public virtual bool IsValid(Player player) => true;
    public virtual void Interact(Player player) { }
}
public sealed class ReplayVideoInteractable : Interactable
{
    public UploadCompleteUI m_uploadCompleteUI;
    private void Awake() => hoverText = "Replay";
    public override void Interact(Player player) => m_uploadCompleteUI.Replay();
}
public sealed class SaveVideoToDesktopInteractable : Interactable
{
    private CameraRecording m_recording;
    private void Awake() => hoverText = "Save video to desktop";
    public void SetRecording(CameraRecording recording) => m_recording = recording;
}
public sealed class ExtractVideoMachine : MonoBehaviour
{
    public Item m_flashCardItem = new Item { displayName = "Disc", isDisc = true };
    private VideoHandle m_videoHandle;
    private bool m_failedExtraction;
    internal bool FailedExtraction => m_failedExtraction;
    /// <summary>The camera's recording is extracted into a disc for the player who brought it.</summary>
    public void Extract(CameraRecording recording, int playerID)
    {
        m_videoHandle = recording.videoHandle;
        m_failedExtraction = false;
        StartCoroutine(RecordingsHandler.ExtractRecording(recording, success => RPC_ExtractDone(playerID, success)));
    }
    public void RPC_ExtractDone(int playerID, bool success)
    {
        if (!success) m_failedExtraction = true;
        Debug.Log("[Game] extraction " + (success ? "done" : "failed"));
        if (playerID != PhotonNetwork.LocalPlayer.ActorNumber || Player.localPlayer == null) return;
        var data = new ItemInstanceData(Guid.NewGuid());
        data.AddDataEntry(new FlashcardEntry { videoID = m_videoHandle });
        Player.localPlayer.inventory.TryAddItem(new ItemDescriptor(m_flashCardItem, data), out _);
    }
}

public sealed class UploadCompleteState
{
    private readonly UploadCompleteUI ui;
    public UploadCompleteState(UploadCompleteUI ui) => this.ui = ui;
    /// <summary>The recording plays on the TV; once it has played, the quota counts it and a moment later the money comes with its notification.</summary>
    public void PlayVideo(CameraRecording recording, int score, int money) => ui.PlayVideos(recording, score, () =>
    {
        SurfaceNetworkHandler.RoomStats.AddQuota(score);
        MonoFunctions.DelayCall(() =>
        {
            UserInterface.ShowMoneyNotification("Revenue", "$" + money);
            SurfaceNetworkHandler.RoomStats.AddMoney(money);
        }, 0.5f);
    });
}

public sealed class UploadVideoStation : Interactable
{
    public UploadCompleteUI m_uploadCompleteUI;
    private ExtractVideoMachine m_extractVideoMachine;
    private void Awake() { hoverText = "Upload video"; m_extractVideoMachine = FindFirstObjectByType<ExtractVideoMachine>(); }
    private static InventorySlot Disc(Player player) => player != null && player.TryGetInventory(out var inventory) && inventory.TryGetSlot(3, out var slot) && slot.ItemInSlot.item != null ? slot : null;
    public override bool IsValid(Player player) => Disc(player) != null;
    /// <summary>The player hands in the disc in slot 3; the station uploads and evaluates it.</summary>
    public override void Interact(Player player)
    {
        var slot = Disc(player);
        if (slot == null) return;
        var entry = slot.ItemInSlot.data.m_dataEntries.OfType<FlashcardEntry>().First();
        slot.ItemInSlot = new ItemDescriptor(null, null);
        GetComponent<PhotonView>().RPC(nameof(RPC_UploadFlashcard), RpcTarget.All, entry.videoID.id.ToByteArray());
    }
    [PunRPC] public void RPC_UploadFlashcard(byte[] videoHandleData)
    {
        Debug.Log("[Game] uploading " + new Guid(videoHandleData) + (m_extractVideoMachine.FailedExtraction ? " (failed extraction)" : ""));
        StartCoroutine(Evaluate(videoHandleData));
    }
    private IEnumerator Evaluate(byte[] videoHandleData) { yield return new WaitForSeconds(0.5f); RPC_OnEvaluationComplete(videoHandleData); }
    /// <summary>Score and money come from the recording's content; a failed extraction plays lost footage.</summary>
    [PunRPC] public void RPC_OnEvaluationComplete(byte[] videoHandleData)
    {
        if (m_extractVideoMachine.FailedExtraction || !RecordingsHandler.TryGetRecording(new VideoHandle(new Guid(videoHandleData)), out var recording)) { m_uploadCompleteUI.PlayVideo(); return; }
        int score = 0;
        foreach (var clip in recording.GetAllClips()) { ContentBuffer buffer = null; if (clip.TryGetContentBuffer(ref buffer)) score += (int)buffer.buffer.Sum(b => b.score); }
        new UploadCompleteState(m_uploadCompleteUI).PlayVideo(recording, score, score * 10);
    }
}

public sealed class UploadCompleteUI : MonoBehaviour
{
    public VideoPlayer m_videoPlayer;
    public TMP_Text m_views;
    public CanvasGroup m_saveToDesktopGroup;
    public SaveVideoToDesktopInteractable m_saveVideoToDesktop;
    private bool m_canWatchVideo;
    private Action m_onPlayed;
    private string m_ViewsText = "Views";
    private int m_replayViews;
    private CameraRecording m_recording;
    public void Awake() => m_saveToDesktopGroup.gameObject.SetActive(false);
    public void PlayVideos(CameraRecording playableVideo, int views, Action onPlayed)
    {
        m_onPlayed = onPlayed; m_recording = playableVideo; m_replayViews = views;
        m_saveVideoToDesktop.SetRecording(playableVideo);
        StartCoroutine(PlayVideosAsync(playableVideo));
    }
    /// <summary>Each clip's file plays for the clip's length, counting only time the player runs.</summary>
    public IEnumerator PlayVideosAsync(CameraRecording playableVideo)
    {
        m_saveToDesktopGroup.gameObject.SetActive(false);
        m_views.text = "";
        m_canWatchVideo = true;
        foreach (var clip in playableVideo.GetAllClips().ToArray())
        {
            var file = Path.Combine(clip.GetClipDirectory(), "output.webm");
            if (!File.Exists(file)) throw new FileNotFoundException("Clip file missing.", file);
            m_videoPlayer.url = file; m_videoPlayer.Play();
            float played = 0f, last = Time.unscaledTime;
            while (played < clip.ClipLength) { yield return null; if (m_videoPlayer.isPlaying) played += Time.unscaledTime - last; last = Time.unscaledTime; }
        }
        m_videoPlayer.Stop();
        m_canWatchVideo = false;
        yield return StartCoroutine(DisplayVideoEval());
    }
    private IEnumerator DisplayVideoEval()
    {
        m_views.text = m_ViewsText + ": " + BigNumbers.ViewsToString(m_replayViews);
        yield return new WaitForSeconds(0.5f);
        var played = m_onPlayed; m_onPlayed = null;
        played?.Invoke();
        m_saveToDesktopGroup.gameObject.SetActive(true);
        m_saveToDesktopGroup.alpha = 1f;
    }
    /// <summary>Lost footage: nothing of the recording survived the extraction.</summary>
    public void PlayVideo() { StopAllCoroutines(); m_views.text = "Lost footage"; Debug.Log("[Game] TV plays lost footage"); }
    public void Replay() => GetComponent<PhotonView>().RPC(nameof(RPCA_Replay), RpcTarget.All);
    [PunRPC] private void RPCA_Replay()
    {
        if (m_recording == null) return;
        StopAllCoroutines();
        StartCoroutine(PlayVideosAsync(m_recording));
    }
}

public sealed class UIColorDatabase { public Color WhiteColor = Color.white, BlackColor = Color.black; }
public sealed class EscapeMenuButton : MonoBehaviour { public void OnSelected() { } }

/// <summary>The game's modal dialog; the terminal copies its frame, fonts and button.</summary>
public sealed class Modal : MonoBehaviour
{
    public bool Open;
    public GameObject m_buttonPrefab;
    public TMP_Text BodyText, TitleText;
    public Transform ButtonContainer;
    private void Awake()
    {
        gameObject.AddComponent<UnityEngine.UI.Image>().name = "Frame";
        TitleText = Child(transform, "Title").AddComponent<TextMeshProUGUI>();
        BodyText = Child(transform, "Body").AddComponent<TextMeshProUGUI>();
        TitleText.font = BodyText.font = new TMP_FontAsset { name = "Game font" };
        ButtonContainer = Child(transform, "Buttons").transform;
        m_buttonPrefab = Child(ButtonContainer, "ModalButton");
        m_buttonPrefab.AddComponent<UnityEngine.UI.Image>();
        Child(m_buttonPrefab.transform, "SELECT").AddComponent<UnityEngine.UI.Image>().color = new Color(1f, 0.8f, 0.2f);
        Child(m_buttonPrefab.transform, "Arrow").AddComponent<UnityEngine.UI.Image>().sprite = new Sprite { name = "arrow_right" };
        Child(m_buttonPrefab.transform, "Label").AddComponent<TextMeshProUGUI>();
        m_buttonPrefab.AddComponent<UnityEngine.UI.Button>();
    }
    private static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child;
    }
}

namespace Zorro.Core
{
    public static class RetrievableResourceSingleton<T> where T : Component
    {
        private static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) { instance = new GameObject(typeof(T).Name, typeof(RectTransform)).AddComponent<T>(); UnityEngine.Object.DontDestroyOnLoad(instance.gameObject); }
                return instance;
            }
        }
    }
    public static class SingletonAsset<T> where T : new() { public static T Instance { get; } = new T(); }
}

namespace Zorro.Recorder
{
    /// <summary>A clip's encoder: it starts on a clean clip folder.</summary>
    public sealed class RecordingPipe
    {
        private readonly string directory;
        public RecordingPipe(int width, int height, string directory)
        {
            this.directory = directory;
            var info = new DirectoryInfo(directory);
            if (info.Exists) info.Delete(true);
            Directory.CreateDirectory(directory);
        }
        public void Write(byte[] encoded) => File.WriteAllBytes(Path.Combine(directory, "output.webm"), encoded);
    }
}

namespace EPOOutline
{
    public sealed class OutlineTarget { public Renderer renderer; public OutlineTarget(Renderer renderer, int submeshIndex) => this.renderer = renderer; }
    public sealed class Outlinable
    {
        public readonly List<OutlineTarget> targets = new List<OutlineTarget>();
        public void TryAddTarget(OutlineTarget target) => targets.Add(target);
    }
}
