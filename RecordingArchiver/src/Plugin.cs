/*
 * Hooks the game's recording flow with Harmony to gather identity evidence for each clip and to
 * intercept deletions and overwrites under the recordings directory, while a background task
 * archives recordings to a configured output directory. The patches call GameEvidence, which
 * builds ClipEvidence from clip state, reflected camera fields and Photon player properties and
 * passes it to Plugin.Enqueue. Pending evidence is merged by scope, video and clip key, then
 * drained into ArchiveEngine before each scan in RunWorker. Match and scene hooks drive
 * SessionTracker, so each clip keeps the ArchiveContext current when it was first seen. Awake sets
 * Instance, which every hook and wrapper reads, and it must run before any of them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RecordingArchiver.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RecordingArchiver;
using Player = Photon.Realtime.Player;

/// <summary>
/// Turns game recording state into ClipEvidence. Per-clip scopes pin each clip's archive context
/// and keep the camera evidence gathered when recording started.
/// </summary>
internal static class GameEvidence
{
    /// <summary>
    /// Keyed weakly by the Clip object, so an entry lasts only while the game keeps that clip.
    /// Context is fixed on first lookup; Evidence holds the last result from Capture.
    /// </summary>
    private static readonly ConditionalWeakTable<Clip, ClipScope> ClipScopes = new();
    private sealed class ClipScope
    {
        internal ArchiveContext Context;
        internal ClipEvidence Evidence;
    }
    /// <summary>
    /// A random token that qualifies actor numbers, which Photon assigns per room. Scope replaces
    /// it whenever the room changes.
    /// </summary>
    private static string actorScope = Guid.NewGuid().ToString("N");
    private static Room scopedRoom;
    /// <summary>
    /// Throws if the patched method or either reflected field is missing. Awake calls this before
    /// any patch, so the catch block there can disable the hooks cleanly.
    /// </summary>
    internal static void VerifyHooks()
    {
        if (AccessTools.Method(typeof(RecordingsHandler), "OnStartRecording",
                [typeof(StartRecordingCommandPackage)]) == null ||
            HolderField == null || DataField == null)
            throw new MissingMemberException("Recording API changed.");
    }
    /// <summary>
    /// Returns null for a missing player. Otherwise it combines the player's custom properties,
    /// nickname and actor number with the current room token.
    /// </summary>
    private static PlayerIdentity Identity(Player player)
    {
        if (player == null) return null;
        return IdentityResolver.FromPhoton(
            player.CustomProperties["UserID"]?.ToString(),
            player.CustomProperties["PlatformFamily"]?.ToString(),
            player.CustomProperties["SteamID"]?.ToString(),
            player.NickName, player.ActorNumber, Scope());
    }
    /// <summary>
    /// Compares the room by reference. Any change, including leaving so that CurrentRoom becomes
    /// null, starts a new token, so actor 3 in one room never resolves to the same identity as
    /// actor 3 in the next.
    /// </summary>
    private static string Scope()
    {
        if (scopedRoom != PhotonNetwork.CurrentRoom)
        {
            scopedRoom = PhotonNetwork.CurrentRoom;
            actorScope = Guid.NewGuid().ToString("N");
        }
        return actorScope;
    }
    /// <summary>
    /// Private camera fields read by reflection. They are null if the game renames them, which
    /// VerifyHooks treats as fatal.
    /// </summary>
    private static readonly FieldInfo HolderField = AccessTools.Field(typeof(VideoCamera), "m_playerView");
    private static readonly FieldInfo DataField = AccessTools.Field(typeof(VideoCamera), "m_instanceData");
    /// <summary>
    /// Runs after the game has handled a start-recording command. It returns quietly when the video
    /// or clip is not found. Otherwise it adds the camera id, holder and camera owner to the clip's
    /// status evidence, stores it on the clip's scope and queues it.
    /// </summary>
    internal static void Capture(StartRecordingCommandPackage package)
    {
        if (!RecordingsHandler.TryGetRecording(package.VideoID, out var recording)) return;
        Clip clip = recording.GetAllClips()
            .FirstOrDefault(c => c.clipID.Equals(package.ClipID));
        if (clip == null) return;
        // Order is the clip's position in the recording's clip list at this moment.
        ClipEvidence evidence = Status(clip, recording.GetAllClips().IndexOf(clip));
        evidence.CameraId = package.CameraDataGuid.ToString();
        if (CameraHandler.TryGetCamera(package.CameraDataGuid, out VideoCamera camera))
        {
            var holder = HolderField?.GetValue(camera) as PhotonView;
            evidence.Holder = Identity(holder != null ? holder.Owner : null);
            var data = DataField?.GetValue(camera) as ItemInstanceData;
            // Finds the data entry by its full type name string, so no compile-time reference to
            // that type is needed. The owner id is then read from its public plrID field.
            ItemDataEntry entry = data?.m_dataEntries.FirstOrDefault(
                candidate => candidate.GetType().FullName == "ContentPOVs.POVCamera");
            string ownerId = entry?.GetType()
                .GetField("plrID", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(entry) as string;
            // Matches a player either by the SteamID property, or by UserID when PlatformFamily
            // contains "Steam" in any case. This gives the camera owner's nickname when that
            // player is in the room.
            Player owner = PhotonNetwork.PlayerList.FirstOrDefault(player =>
                player.CustomProperties["SteamID"]?.ToString() == ownerId ||
                (player.CustomProperties["PlatformFamily"]?.ToString()
                    ?.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    player.CustomProperties["UserID"]?.ToString() == ownerId));
            evidence.CameraOwner = IdentityResolver.FromCameraOwner(ownerId, owner?.NickName);
        }
        // Status has normally created the scope already through ContextFor. Storing the evidence
        // here lets Describe and later refreshes reuse the camera owner and holder.
        ClipScopes.GetValue(clip, _ => new() { Context = evidence.Context }).Evidence = evidence;
        Plugin.Instance?.Enqueue(evidence);
    }
    /// <summary>
    /// Snapshot of clip flags. Encoder falls back to an identity built only from the actor number
    /// when no player with clip.ownerID is in the current room.
    /// </summary>
    private static ClipEvidence Status(Clip clip, int index) => new()
    {
        VideoId = clip.m_recording.videoHandle.id.ToString(),
        ClipId = clip.clipID.id.ToString(), Order = index,
        Context = ContextFor(clip),
        Encoder = Identity(PhotonNetwork.CurrentRoom?.GetPlayer(clip.ownerID))
            ?? IdentityResolver.FromPhoton(null, null, null, null,
               clip.ownerID, Scope()),
        IsRecording = clip.isRecording, IsEncoded = clip.encoded,
        IsReceived = clip.hasBeenRecieved, IsValid = clip.Valid,
    };
    /// <summary>
    /// The first lookup for a clip pins the session context current at that time. Later calls
    /// return the same context even after BeginMatch has moved on. The clip directory is registered
    /// with the plugin each time.
    /// </summary>
    private static ArchiveContext ContextFor(Clip clip)
    {
        ClipScope state = ClipScopes.GetValue(clip, _ => new() { Context = Plugin.Instance?.CurrentContext });
        Plugin.Instance?.RememberClip(clip.GetClipDirectory(), state.Context);
        return state.Context;
    }
    /// <summary>
    /// Fresh status combined with the camera owner and holder from Capture. Both stay null if
    /// Capture never ran for this clip, because the scope's Evidence is then null.
    /// </summary>
    internal static ClipEvidence Describe(Clip clip, int index)
    {
        ClipEvidence evidence = Status(clip, index);
        ClipEvidence known = ClipScopes.GetValue(clip, _ => new() { Context = evidence.Context }).Evidence;
        evidence.CameraOwner = known?.CameraOwner; evidence.Holder = known?.Holder;
        return evidence;
    }
    /// <summary>
    /// Re-queues the status of every clip in every recording while in a room, skipping recordings
    /// that the terminal reports as aliases. Enqueue merges these with earlier evidence, so
    /// captured owners survive.
    /// </summary>
    internal static void Refresh()
    {
        if (!PhotonNetwork.InRoom) return;
        foreach (CameraRecording recording in RecordingsHandler.GetRecordings().Values)
        {
            // Alias recordings are skipped, so clips held under an alias id are not queued again.
            if (ArchiveTerminal.Instance?.IsAlias(recording.videoHandle.id) == true)
                continue;
            for (int i = 0; i < recording.ClipCount; i++)
                Plugin.Instance?.Enqueue(Status(recording.GetClip(i), i));
        }
    }
}
/// <summary>
/// Exceptions are swallowed and only reported, so a failure to gather evidence never interrupts the
/// game's own recording start.
/// </summary>
[HarmonyPatch(typeof(RecordingsHandler), "OnStartRecording",
    [typeof(StartRecordingCommandPackage)])]
internal static class RecordingStartedPatch
{
    [HarmonyPostfix] private static void Postfix(StartRecordingCommandPackage package)
    {
        try { GameEvidence.Capture(package); }
        catch (Exception ex) { Plugin.Instance?.ReportIdentityError(ex); }
    }
}
/// <summary>
/// Entering the in-room state opens a new match context before the state's own logic runs.
/// </summary>
[HarmonyPatch(typeof(InRoomState), nameof(InRoomState.Enter))]
internal static class MatchEnteredPatch
{
    [HarmonyPrefix] private static void Prefix()
    {
        Plugin.Instance?.BeginMatch("InRoomState.Enter; room visit");
    }
}
/// <summary>
/// The lobby handler's Awake marks a scene arrival, which may record an underground visit.
/// </summary>
[HarmonyPatch(typeof(PhotonGameLobbyHandler), "Awake")]
internal static class IncursionArrivedPatch
{
    [HarmonyPostfix] private static void Postfix()
        => Plugin.Instance?.SceneArrived();
}
/// <summary>
/// A failed quota starts a new match context, separating archives across the campaign reset.
/// </summary>
[HarmonyPatch(typeof(SurfaceNetworkHandler), "RPC_QuotaFailed")]
internal static class CampaignResetPatch
{
    [HarmonyPostfix] private static void Postfix()
    {
        Plugin.Instance?.BeginMatch("RPC_QuotaFailed; campaign reset");
    }
}

/// <summary>
/// Plugin entry point. It owns configuration, the retention layer, the Harmony instance and the
/// archive worker, and exposes the entry points that hooks and wrappers call through Instance.
/// </summary>
[BepInPlugin(Id, "Recording Archiver", Version)]
[BepInProcess("Content Warning.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Version = "1.6.2";
    public const string Id = "local.contentwarning.recordingarchiver";
    internal static Plugin Instance;

    /// <summary>
    /// Evidence waiting for the worker, one entry per scope/video/clip key, so repeated updates
    /// between scans collapse into one.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClipEvidence> pending = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Signalled by hooks to end the worker's wait early. Being auto-reset, each signal releases
    /// one wait.
    /// </summary>
    private readonly AutoResetEvent wake = new(false);
    private readonly SessionTracker sessions = new();
    internal ArchiveContext CurrentContext => sessions.Current;
    /// <summary>
    /// Maps clip directories to their pinned contexts, with paths compared ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArchiveContext> clipContexts =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalizes the candidate to a full path without trailing separators, so "…\Rec\" matches the
    /// root "…\Rec". It is true for the root itself or any path ArchivePaths.Contains places under
    /// it.
    /// </summary>
    internal bool HandlesPath(string path)
    {
        string root = ArchivePaths.NormalizeRoot(RecordingsHandler.GetDirectory());
        string candidate = System.IO.Path.GetFullPath(path).TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            ArchivePaths.Contains(root, candidate);
    }
    internal KeyboardShortcut FolderKey { get; private set; }
    internal KeyboardShortcut TerminalKey { get; private set; }
    internal KeyboardShortcut PauseKey { get; private set; }
    internal KeyboardShortcut FinishKey { get; private set; }
    /// <summary>
    /// Lists the modifiers, then the main key, joined with "+", collapsing left and right variants.
    /// LeftControl with O gives "Ctrl+O".
    /// </summary>
    internal static string ShortcutLabel(KeyboardShortcut shortcut)
        => string.Join("+", shortcut.Modifiers.Concat([shortcut.MainKey]).Select(key =>
            key is KeyCode.LeftControl or KeyCode.RightControl ? "Ctrl" :
            key is KeyCode.LeftShift or KeyCode.RightShift ? "Shift" :
            key is KeyCode.LeftAlt or KeyCode.RightAlt ? "Alt" : key.ToString()));
    private string archiveDirectory = "";
    private SourceRetention retention;
    private Task worker;
    private Harmony harmony;
    private float nextRefresh;
    private bool debug;
    private bool quitting;

    /// <summary>
    /// Reads all configuration first. A disabled archiver returns before hooks, worker or shortcuts
    /// are set up, leaving Instance set but worker null, so Enqueue drops everything.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        bool enabled = Config.Bind("General", "Enabled", true,
            "Activar el archivador. Reiniciar el juego tras cambiar la configuración.").Value;

        // Falls back to a Videos folder under the user profile when the platform reports no videos
        // folder.
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrEmpty(videos))
            videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
        string output = Config.Bind("General", "OutputDirectory",
            Path.Combine(videos, "ContentWarning"),
            "Ruta absoluta persistente, fuera de Rec.").Value;
        // StabilitySeconds is clamped to at least 1 second and SnapshotAfterSeconds to at least
        // 30.
        var options = new ArchiveOptions
        {
            SourceDirectory = RecordingsHandler.GetDirectory(),
            OutputDirectory = Environment.ExpandEnvironmentVariables(output),
            ArchiveFragments = Config.Bind("General", "ArchiveFragments", true,
                "Conservar clips y archivos auxiliares, incluidos formatos desconocidos.").Value,
            ArchiveFullRecordings = Config.Bind("General", "ArchiveFullRecordings", true,
                "Conservar fullRecording.webm.").Value,
            GroupBySession = Config.Bind("Organization", "GroupBySession", true,
                "Agrupar por partida (visita a sala) e incursión observada.").Value,
            GroupByPlayer = Config.Bind("Organization", "GroupByPlayer", true,
                "Agrupar por dueño demostrado de cámara; Unknown si no existe evidencia.").Value,
            UseSteamId = Config.Bind("Organization", "UseSteamId", true,
                "Incluir ID en el nombre de carpeta; false usa una huella. Los metadatos conservan el ID.").Value,
            StabilityPeriod = TimeSpan.FromSeconds(Math.Max(1,
                Config.Bind("Processing", "StabilitySeconds", 5,
                "Tiempo sin cambios antes de copiar con exclusión de escritura.").Value)),
            SnapshotAfter = TimeSpan.FromSeconds(Math.Max(30,
                Config.Bind("Processing", "SnapshotAfterSeconds", 120,
                "Intervalo mínimo de copias parciales para archivos en escritura prolongada.").Value)),
        };
        double scanSeconds = Math.Max(1,
            Config.Bind("Processing", "ScanIntervalSeconds", 2, "Reconciliación periódica en segundo plano.").Value);
        // Snapshots never come sooner than stability. With StabilitySeconds 60 and
        // SnapshotAfterSeconds 30, both become 60 seconds.
        if (options.SnapshotAfter < options.StabilityPeriod) options.SnapshotAfter = options.StabilityPeriod;
        debug = Config.Bind("Logging", "EnableDebugLogging", false,
            "Registrar contadores de archivado, sin nombres ni identificadores personales.").Value;
        // Everything after this line, including shortcuts and the worker, is skipped when
        // disabled.
        if (!enabled) { Logger.LogInfo("Recording Archiver disabled by configuration."); return; }
        archiveDirectory = options.OutputDirectory;
        FolderKey = Config.Bind("Shortcuts", "OpenArchiveFolderShortcut",
            new KeyboardShortcut(KeyCode.O, KeyCode.LeftControl),
            "Abrir la carpeta de partidas. Ejemplo: O + LeftControl. None desactiva el atajo.").Value;
        TerminalKey = Config.Bind("Shortcuts", "OpenTerminalShortcut",
            new KeyboardShortcut(KeyCode.U, KeyCode.LeftControl),
            "Abrir o cerrar el archivo cerca de la tele.").Value;
        PauseKey = Config.Bind("Shortcuts", "PauseTelevisionShortcut",
            new KeyboardShortcut(KeyCode.P, KeyCode.LeftControl), "Pausar o reanudar la tele.").Value;
        FinishKey = Config.Bind("Shortcuts", "FinishTelevisionShortcut",
            new KeyboardShortcut(KeyCode.J, KeyCode.LeftControl), "Terminar la reproducción de la tele.").Value;
        bool terminalEnabled = Config.Bind("Terminal", "Enabled", true,
            "Activar terminal junto al equipo de subida. Todos los jugadores necesitan esta versión para sus discos compartidos.").Value;

        // Retention failure must never become a no-op archiver: the periodic worker
        // starts regardless; lifecycle/destroy hooks are best-effort guards whose
        // failure is logged.
        string stage = "validation";
        try
        {
            // The suffix is appended to the source path string, giving a directory beside the
            // recordings directory.
            options.RetentionDirectory = options.SourceDirectory + "_RA";
            retention = new SourceRetention(options.SourceDirectory, options.RetentionDirectory);
            // Checked before patching, so a changed game API aborts before any method is altered.
            GameEvidence.VerifyHooks();
            harmony = new Harmony(Id);
            // Applies every type in this assembly marked with HarmonyPatch. stage records the type
            // being patched for the diagnostic below.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
                if (Attribute.IsDefined(type, typeof(HarmonyPatch), false))
                {
                    stage = type.Name;
                    harmony.CreateClassProcessor(type).Patch();
                }
        }
        catch (Exception ex)
        {
            // Rolls back any patches already applied and drops retention. From then on Preserve
            // and CopyPreserving throw, and the terminal is not added.
            harmony?.UnpatchSelf(); retention = null;
            Logger.LogError("Lifecycle/protection hooks unavailable (" + ex.GetType().Name +
                "); periodic archiving continues WITHOUT cleanup/overwrite protection.");
            if (ex is HarmonyException)
                Logger.LogError("Hook diagnostic: " + stage + "; " + ex.Message +
                    " Cause: " + ex.GetBaseException().Message);
        }

        worker = Task.Run(() => RunWorker(options, scanSeconds, cancellation.Token));
        Logger.LogInfo("Recording Archiver " + Version + " loaded; Unity " + Application.unityVersion +
            ". Worker startup will be logged separately.");
        if (retention != null) Logger.LogInfo("Pre-delete and pre-overwrite retention hooks active.");
        if (terminalEnabled && retention != null)
            gameObject.AddComponent<ArchiveTerminal>().Initialize(options.SourceDirectory, options.OutputDirectory);
    }

    /// <summary>
    /// Ignored once the worker has stopped or cancellation has begun. On a key collision the newer
    /// status wins, but CameraOwner and Holder keep earlier non-null values, Encoder keeps the
    /// earliest non-null value, and an empty CameraId is taken from the previous entry.
    /// </summary>
    internal void Enqueue(ClipEvidence evidence)
    {
        if (worker == null || worker.IsCompleted || cancellation.IsCancellationRequested) return;
        pending.AddOrUpdate(
            evidence.Context?.ScopeKey + "/" + evidence.VideoId + "/" + evidence.ClipId, evidence,
            (_, previous) =>
            {
                evidence.CameraOwner = evidence.CameraOwner ?? previous.CameraOwner;
                evidence.Holder = evidence.Holder ?? previous.Holder;
                evidence.Encoder = previous.Encoder ?? evidence.Encoder;
                if (evidence.CameraId.Length == 0) evidence.CameraId = previous.CameraId;
                return evidence;
            });
        wake.Set();
    }
    /// <summary>
    /// Uses the current save id, or an empty string without a save, to start a new session, then
    /// notifies the terminal and wakes the worker.
    /// </summary>
    internal void BeginMatch(string evidence)
    {
        string save = SaveSystem.HaveCurrentSave ? SaveSystem.CurrentSave.GetSaveID().ToString() : "";
        sessions.BeginMatch(save, evidence);
        ArchiveTerminal.Instance?.MatchStarted(evidence);
        wake.Set();
    }
    /// <summary>
    /// Starts a session if this scene was reached without one. Underground scenes are recorded with
    /// their scene handle and the current day, or 0 without room stats.
    /// </summary>
    internal void SceneArrived()
    {
        if (sessions.Current == null) BeginMatch("scene-observed-after-join");
        if (!PhotonGameLobbyHandler.IsSurface)
            sessions.EnterUnderground(SceneManager.GetActiveScene().handle.ToString(),
                SurfaceNetworkHandler.RoomStats?.CurrentDay ?? 0);
        wake.Set();
    }

    /// <summary>
    /// Throws when retention is unavailable, so the caller's destructive operation never runs.
    /// Directories other than the recordings root are remembered with their clip's pinned context,
    /// or the current one. Failures are logged and rethrown for the same reason.
    /// </summary>
    internal void Preserve(string path, bool file)
    {
        if (retention == null) throw new IOException("Retention unavailable; destructive recording operation refused.");
        try
        {
            retention.Preserve(path, file, null);
            if (!file && !path.TrimEnd(Path.DirectorySeparatorChar).Equals(
                RecordingsHandler.GetDirectory().TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
                retention.Remember(path, clipContexts.TryGetValue(path, out ArchiveContext context)
                    ? context : CurrentContext);
        }
        catch (Exception ex)
        {
            Logger.LogError("Pre-delete/overwrite retention failed (" + ex.GetType().Name +
                "); destructive operation refused. Originals remain at their source.");
            throw;
        }
        wake.Set();
    }
    /// <summary>
    /// Null contexts are ignored. A directory that does not exist yet is also registered with
    /// retention, so it has a context when created.
    /// </summary>
    internal void RememberClip(string directory, ArchiveContext context)
    {
        if (context == null) return;
        clipContexts[directory] = context;
        if (!Directory.Exists(directory)) retention?.Remember(directory, context);
    }
    internal void RememberSource(string path, ArchiveContext context) => retention?.Remember(path, context);
    /// <summary>
    /// Registers a newly written clip directory under the recordings root, using its pinned context
    /// when known.
    /// </summary>
    internal void RecordingDirectoryReady(string path)
    { if (HandlesPath(path)) retention?.Remember(path, clipContexts.TryGetValue(path, out ArchiveContext context) ? context : CurrentContext); }
    /// <summary>
    /// Throws without retention, so the overwrite is refused rather than performed unguarded.
    /// </summary>
    internal void CopyPreserving(string source, string destination)
    {
        if (retention == null) throw new IOException("Retention unavailable.");
        retention.CopyPreserving(source, destination, CurrentContext);
        wake.Set();
    }
    internal void ReportIdentityError(Exception ex)
    {
        Logger.LogWarning("Recording identity unavailable (" + ex.GetType().Name +
            "); files remain eligible for Unknown archiving.");
    }
    internal void ReportExtractionError(Exception ex)
    {
        Logger.LogError("Extraction stopped (" + ex.GetType().Name +
            "); previous recording preserved. Check permissions, locks and free space.");
    }
    internal void ReportTerminalError(Exception ex)
    {
        Logger.LogWarning("Recording terminal operation failed (" + ex.GetType().Name +
            "). Check availability, synchronization and free space.");
    }
    /// <summary>
    /// Refuses link paths, creates the directory if needed and opens it through the shell. The
    /// listed exception types are logged and reported to the terminal; any other exception
    /// propagates.
    /// </summary>
    internal void OpenArchiveFolder()
    {
        try
        {
            string root = ArchivePaths.NormalizeRoot(archiveDirectory);
            ArchivePaths.RejectLinks(root, root);
            Directory.CreateDirectory(root);
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = root, UseShellExecute = true });
            ArchiveTerminal.Instance?.FolderOpenResult("Carpeta de partidas abierta.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Logger.LogWarning("No se pudo abrir la carpeta de grabaciones (" +
                ex.GetType().Name + "). Comprueba el destino configurado y sus permisos.");
            ArchiveTerminal.Instance?.FolderOpenResult("No se pudo abrir la carpeta. Comprueba el destino configurado y sus permisos.");
        }
    }
    /// <summary>
    /// The folder shortcut works only when an output directory was configured. The status refresh
    /// runs at most every 5 seconds of unscaled time, so game time scaling does not affect it.
    /// </summary>
    private void Update()
    {
        if (!string.IsNullOrEmpty(archiveDirectory) && FolderKey.IsDown()) OpenArchiveFolder();
        // Human status refresh is bounded independently of filesystem scanning.
        if (worker == null || worker.IsCompleted || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 5f;
        try { GameEvidence.Refresh(); } catch (Exception ex)
        { Logger.LogWarning("Recording status refresh failed (" + ex.GetType().Name + "); archiving continues."); }
    }

    /// <summary>
    /// The engine is built on the worker thread. If its constructor fails, for example because the
    /// output directory cannot be locked, the outer catch ends the worker. Listed I/O and
    /// serialization errors in a pass are logged and retried on the next pass.
    /// </summary>
    private void RunWorker(ArchiveOptions options, double interval, CancellationToken token)
    {
        try
        {
            using var engine = new ArchiveEngine(options, message => Logger.LogWarning(message));
            Logger.LogInfo("Archive worker ready; output directory locked successfully.");
            int lastLoggedCount = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    engine.SetContext(CurrentContext);
                    if (retention != null) engine.SetSourceContexts(retention.SnapshotContexts());
                    // Takes a snapshot of the keys, then removes each one. Evidence added during
                    // the drain stays queued for the next pass.
                    foreach (string key in pending.Keys.ToArray())
                        if (pending.TryRemove(key, out ClipEvidence evidence)) engine.Observe(evidence);
                    engine.Scan(DateTime.UtcNow, token);
                    if (debug)
                    {
                        int count = 0;
                        foreach (RecordingMetadata recording in engine.State.Recordings)
                            count += recording.Files.Count;
                        if (count != lastLoggedCount)
                            Logger.LogDebug("Archived file versions: " + count + ".");
                        lastLoggedCount = count;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    ArgumentException or System.Runtime.Serialization.SerializationException)
                {
                    Logger.LogError("Archive scan/persistence failed (" + ex.GetType().Name +
                        "); retrying. Check destination permissions, free space and state JSON. Originals remain untouched.");
                }
                // Sleeps up to the scan interval, waking at once on cancellation or a hook's
                // signal.
                WaitHandle.WaitAny([token.WaitHandle, wake], TimeSpan.FromSeconds(interval));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Logger.LogError("Archive worker stopped (" + ex.GetType().Name +
                "). Check output path, permissions, state JSON and concurrent instances; restart after correcting the problem. Originals remain untouched.");
        }
    }
    /// <summary>
    /// Outside an application quit, sources are retained and hooks removed here. The token source
    /// and wake event are disposed only after the worker finishes, so its WaitAny never sees
    /// disposed handles.
    /// </summary>
    private void OnDestroy()
    {
        if (!quitting) RetainOnShutdown();
        Instance = null;
        cancellation.Cancel();
        if (!quitting) harmony?.UnpatchSelf();
        if (worker != null)
            worker.ContinueWith(
                (Task _) => { cancellation.Dispose(); wake.Dispose(); },
                TaskScheduler.Default);
        else { cancellation.Dispose(); wake.Dispose(); }
    }
    /// <summary>
    /// Runs before OnDestroy on quit. The flag stops OnDestroy from retaining a second time and
    /// from unpatching.
    /// </summary>
    private void OnApplicationQuit()
    {
        quitting = true;
        RetainOnShutdown();
    }
    /// <summary>
    /// Passes the whole recordings directory through retention. A failure is only logged, leaving
    /// files in place for the next launch.
    /// </summary>
    private void RetainOnShutdown()
    {
        if (retention == null) return;
        try
        {
            retention.Preserve(RecordingsHandler.GetDirectory(), false, null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shutdown retention deferred (" + ex.GetType().Name +
                "); deletion guards keep remaining sources in Rec for the next launch.");
        }
    }
}

internal static class Preservation
{
    /// <summary>
    /// Without a plugin instance the deletion is refused by throwing. Paths outside the recordings
    /// root are deleted normally; paths inside go to Preserve instead of Delete.
    /// </summary>
    internal static void DeleteDirectory(DirectoryInfo directory, bool recursive)
    {
        Plugin instance = Plugin.Instance ?? throw new IOException("Archiver unavailable; deletion refused.");
        if (!instance.HandlesPath(directory.FullName)) { directory.Delete(recursive); return; }
        instance.Preserve(directory.FullName, false);
    }
    /// <summary>
    /// Without a plugin instance the overwrite is refused. Destinations under the recordings root
    /// are copied through retention; others use File.Copy unchanged.
    /// </summary>
    internal static void Copy(string source, string destination, bool overwrite)
    {
        Plugin instance = Plugin.Instance ?? throw new IOException("Archiver unavailable; overwrite refused.");
        if (!instance.HandlesPath(destination)) { File.Copy(source, destination, overwrite); return; }
        instance.CopyPreserving(source, destination);
    }
    /// <summary>
    /// Builds root/video/clip/output.webm from the receiver's private directory field and retains
    /// any existing file first. It skips the save when that fails, calls the private save method,
    /// then registers the clip directory once the file exists.
    /// </summary>
    internal static void SaveReceived(PhotonSendVideoHandler receiver, VideoChunk chunk)
    {
        var instance = Plugin.Instance ?? throw new IOException("Archiver unavailable; overwrite refused.");
        string root = (string)(AccessTools.Field(typeof(PhotonSendVideoHandler), "PATH_TO_VIDEO")
            .GetValue(receiver) ?? throw new IOException("Receive directory unavailable."));
        string destination = Path.Combine(root, chunk.VideoID.id.ToString(),
            chunk.ClipID.id.ToString(), "output.webm");
        if (instance.HandlesPath(destination))
        {
            try { instance.Preserve(destination, true); }
            // The save is skipped when the existing file could not be retained.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        }
        try { AccessTools.Method(typeof(PhotonSendVideoHandler), "TempSaveReceivedVideo")
                .Invoke(receiver, [chunk]); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        if (instance.HandlesPath(destination) && File.Exists(destination))
            instance.RecordingDirectoryReady(Path.GetDirectoryName(destination));
    }
    /// <summary>
    /// Rewrites each call to original into a static call to replacement. Because this is an
    /// iterator, the count check runs only after the last instruction is enumerated, and any count
    /// other than one fails the patch, which Awake reports and rolls back.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions, MethodInfo original, MethodInfo replacement)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(original)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = replacement; count++; }
            yield return instruction;
        }
        if (count != 1) throw new MissingMethodException("Expected exactly one verified recording filesystem operation.");
    }
}
