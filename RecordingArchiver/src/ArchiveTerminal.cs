/*
 * Runs a shared recording archive terminal inside a Photon room. The master client turns a
 * selected recording snapshot into a disc definition and publishes it, together with a reward
 * ledger, as JSON room properties. Each client whose catalog holds the matching snapshot prepares
 * that disc's clip files on a background task and reports the prepared ids in a per-player ready
 * list. Once every player lists a waiting disc, the master receives a flash card in its inventory.
 * An epoch id in the room state ties together aliases, ledger and temporary playback folders, and
 * a new epoch discards all local preparations. A screen-space panel, built once from the game's
 * native modal, lists incursions, players and clips, and rebuilds its rows only when a signature
 * string changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RecordingArchiver.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Video;
using UnityEngine.UI;
using Zorro.Core;

namespace RecordingArchiver
{
    public sealed class ArchiveTerminal : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// A disc whose files finished preparing on this client: its definition, the directory
        /// returned by the preparation task, and the CameraRecording registered for it. ResetLocal
        /// removes that recording from the game's recordings table and destroys it.
        /// </summary>
        private sealed class PreparedAlias
        {
            public DiscDefinition Disc;
            public string Directory = "";
            public CameraRecording Recording;
        }

        /// <summary>
        /// A disc still being prepared on a background task. PollPreparations turns it into a
        /// PreparedAlias when the task completes, and uses the kept snapshot to register the
        /// recording.
        /// </summary>
        private sealed class Preparation
        {
            public DiscDefinition Disc;
            public TerminalSnapshot Snapshot;
            public Task<string> Task;
        }

        /// <summary>
        /// Room property holding the encoded DiscRoomState. Only a master client writes it, in
        /// PublishDefinitions.
        /// </summary>
        internal const string DefinitionsKey = "cwra.terminal.discs.v1";
        /// <summary>
        /// Room property holding the exported reward ledger. It is written beside the definitions,
        /// and AttachRewardReceipt also adds it to property tables built by callers.
        /// </summary>
        internal const string LedgerKey = "cwra.terminal.receipts.v1";
        /// <summary>
        /// Per-player property. AllClientsCompatible requires it to be the integer 3 on every
        /// player before a disc can start.
        /// </summary>
        private const string VersionKey = "cwra.terminal.version";
        /// <summary>
        /// Per-player property listing, as N-format GUID strings, the alias ids this client has
        /// prepared. FinishDisc waits until every player lists the waiting disc.
        /// </summary>
        private const string ReadyKey = "cwra.terminal.ready.v1";

        /// <summary>
        /// Local index of recording snapshots, fed by Capture and Refresh. It is cleared on each
        /// match start and on every reset.
        /// </summary>
        private readonly TerminalCatalog catalog = new TerminalCatalog();
        private readonly Dictionary<Guid, PreparedAlias> aliases = new Dictionary<Guid, PreparedAlias>();
        private readonly Dictionary<Guid, Preparation> preparations = new Dictionary<Guid, Preparation>();
        /// <summary>
        /// Ids whose preparation threw. PrepareDefinitions skips them until the refresh button or a
        /// reset clears the set.
        /// </summary>
        private readonly HashSet<Guid> failedPreparations = new HashSet<Guid>();
        /// <summary>
        /// Shared by every preparation task started in the current epoch. ResetLocal cancels and
        /// replaces it, so tasks started later get a fresh token.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private string sourceRoot = "";
        private string outputRoot = "";
        private string playbackRoot = "";
        /// <summary>
        /// Background workspace tasks, recovery and epoch removal, that OnDestroy hands to
        /// workspace.Close together with any pending preparations.
        /// </summary>
        private readonly List<Task> cleanups = new List<Task>();
        private DiscRoomState roomState;
        private RewardLedger ledger;
        private PlaybackWorkspace workspace;
        private bool initialized;
        /// <summary>
        /// Unscaled time of the next one-second tick. Setting it to 0 makes the next Update tick at
        /// once.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Alias id the master waits on after StartDisc. Only one disc can be pending at a time,
        /// and waitingUntil ends the wait after 60 seconds.
        /// </summary>
        private Guid? waitingDisc;
        private float waitingUntil;
        /// <summary>
        /// Message shown under the lists. Most steps overwrite it with their outcome.
        /// </summary>
        private string status = "Abre una partida para consultar sus grabaciones.";
        internal static ArchiveTerminal Instance;
        private UploadVideoStation station;
        private WorldArchiveTerminal worldTerminal;
        private bool isOpen;
        /// <summary>
        /// Frame in which the panel last closed. BlocksInput and CanOpenTerminal read it, so the
        /// key press that closed the panel cannot reopen it in the same frame.
        /// </summary>
        private int closedFrame = -1;
        /// <summary>
        /// Options copied into the next DiscDefinition. allowRepeat only takes effect while
        /// payPending is on.
        /// </summary>
        private bool payPending = true;
        private bool allowRepeat;
        /// <summary>
        /// Current panel selection. The value -1 and empty strings mean nothing is selected at that
        /// level.
        /// </summary>
        private int selectedIncursion = -1;
        private string selectedKey = "";
        private string selectedPlayer = "";
        private GameObject uiRoot;
        private GameObject panel;
        private GameObject ownedEventSystem;
        private TMP_Text hint;
        private TMP_Text statusLabel;
        private TMP_Text detailLabel;
        private TMP_Text paymentLabel;
        private TMP_Text summaryLabel;
        private RectTransform incursionList;
        private RectTransform recordingList;
        private Toggle pendingToggle;
        private Toggle repeatToggle;
        private Button prepareButton;
        private Button closeButton;
        private Modal nativeModal;
        private GameObject nativeButton;
        /// <summary>
        /// Filled in BuildUi from the game's UI colour database and the native button prefab.
        /// </summary>
        private Color Ink;
        private Color Paper;
        private Color Accent;
        /// <summary>
        /// Signatures of what each panel section last showed. RenderUi rebuilds a section only when
        /// its signature differs, so clearing one forces a redraw.
        /// </summary>
        private string renderedRows = "";
        private string renderedIncursions = "";
        private string renderedDetails = "";

        /// <summary>
        /// Must run first: Update, LateUpdate and the room callbacks do nothing while initialized
        /// is false. It normalizes both roots, opens a PlaybackWorkspace under the system temp
        /// folder, and recovers workspaces left by earlier runs on a thread-pool task kept in
        /// cleanups. OnJoinedRoom does not fire when the object starts inside a room, so Joined is
        /// called directly in that case.
        /// </summary>
        internal void Initialize(string source, string output)
        {
            Instance = this;
            sourceRoot = ArchivePaths.NormalizeRoot(source);
            outputRoot = ArchivePaths.NormalizeRoot(output);
            var temp = Path.Combine(Path.GetTempPath(), "CWRA_Terminal");
            var logger = Plugin.Instance;
            // Workspace errors are reported through the plugin instance captured here. When that
            // instance was null, reports are dropped.
            Action<Exception> report = ex => logger?.ReportTerminalError(ex);
            workspace = new PlaybackWorkspace(temp, report);
            playbackRoot = workspace.Root;
            cleanups.Add(Task.Run(() => PlaybackWorkspace.RecoverAbandoned(temp, report)));
            initialized = true;
            if (PhotonNetwork.InRoom) Joined();
        }

        /// <summary>
        /// True for ids prepared on this client and also for ids defined in the room state that
        /// this client has not finished preparing.
        /// </summary>
        internal bool IsAlias(Guid id)
        {
            return aliases.ContainsKey(id) || roomState != null && roomState.Discs.Any(d => Guid.Parse(d.AliasId) == id);
        }

        /// <summary>
        /// Rewards need both a room state and a ledger. CreateRoomState and ReadRoomState set them
        /// together, and read failures and OnLeftRoom clear both.
        /// </summary>
        internal bool RewardsReady => ledger != null && roomState != null;
        /// <summary>
        /// Without a room state, each call returns a new random value, so two calls never agree.
        /// </summary>
        internal string RewardEpoch => roomState?.Epoch ?? Guid.NewGuid().ToString("N");

        /// <summary>
        /// Prefers the locally prepared alias and otherwise searches the room state. Returns null
        /// when neither knows the id or no room state exists.
        /// </summary>
        internal DiscDefinition Definition(Guid id)
        {
            return aliases.TryGetValue(id, out var alias)
                ? alias.Disc
                : roomState?.Discs.FirstOrDefault(d => Guid.Parse(d.AliasId) == id);
        }

        /// <summary>
        /// Null when the disc has not been prepared on this client.
        /// </summary>
        internal string AliasDirectory(Guid id)
        {
            return aliases.TryGetValue(id, out var alias) ? alias.Directory : null;
        }

        internal void Capture(CameraRecording recording, bool fullProduced = false)
        {
            catalog.Capture(recording, fullProduced);
        }

        internal void FolderOpenResult(string message)
        {
            status = message;
        }

        /// <summary>
        /// Every client closes the panel and drops its selection and catalog. Only a master whose
        /// evidence starts with RPC_QuotaFailed also resets local preparations and publishes a
        /// state with a fresh epoch. Other clients then reset when ReadRoomState sees the changed
        /// epoch.
        /// </summary>
        internal void MatchStarted(string evidence)
        {
            Close();
            selectedIncursion = -1;
            selectedPlayer = "";
            selectedKey = "";
            allowRepeat = false;
            payPending = true;
            catalog.Clear();
            if (evidence.StartsWith("RPC_QuotaFailed", StringComparison.Ordinal) && PhotonNetwork.IsMasterClient)
            {
                ResetLocal();
                CreateRoomState();
            }
        }

        public override void OnJoinedRoom()
        {
            if (initialized) Joined();
        }

        /// <summary>
        /// ResetLocal runs before roomState is cleared because it needs the current epoch to
        /// schedule removal of that epoch's playback folder.
        /// </summary>
        public override void OnLeftRoom()
        {
            ResetLocal();
            roomState = null;
            ledger = null;
        }

        /// <summary>
        /// Advertises protocol version 3 and an empty ready list. A master in a room without
        /// definitions then creates the state; otherwise the published state is read, accepting any
        /// author because the master may have changed since it was written.
        /// </summary>
        private void Joined()
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
            {
                [VersionKey] = 3,
                [ReadyKey] = Array.Empty<string>()
            });
            // A definitions value that is not a string counts as missing, and the master replaces
            // it with a new state.
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom.CustomProperties[DefinitionsKey] is not string)
                CreateRoomState();
            else
                ReadRoomState(true);
            nextTick = 0f;
        }

        /// <summary>
        /// Starts a new epoch with an empty disc list and an empty ledger for that epoch, then
        /// publishes both. Publishing does nothing if this client is no longer master, but the
        /// local state is kept.
        /// </summary>
        private void CreateRoomState()
        {
            roomState = new DiscRoomState
            {
                Epoch = Guid.NewGuid().ToString("N"),
                AuthorActor = PhotonNetwork.LocalPlayer.ActorNumber
            };
            ledger = new RewardLedger(roomState.Epoch);
            PublishDefinitions();
        }

        /// <summary>
        /// Cancels every preparation of the current epoch and discards prepared discs, failures,
        /// catalog and selection. The task handles are collected before the dictionary is cleared
        /// so they can go to RemoveEpoch with the epoch.
        /// </summary>
        private void ResetLocal()
        {
            Close();
            RemoveWorldTerminal();
            selectedIncursion = -1;
            selectedPlayer = "";
            selectedKey = "";
            allowRepeat = false;
            payPending = true;
            var tasks = preparations.Values.Select(p => p.Task).ToArray();
            // Cancelling before replacing the source ensures that tasks holding the old token see
            // cancellation, and new preparations get a fresh token.
            cancellation.Cancel();
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            foreach (var alias in aliases.Values)
            {
                if (alias.Recording != null)
                {
                    // The alias is removed from the game's recordings table only while in a room,
                    // but its object is destroyed either way.
                    if (PhotonNetwork.InRoom) RecordingsHandler.GetRecordings().Remove(alias.Recording.videoHandle);
                    UnityEngine.Object.Destroy(alias.Recording.gameObject);
                }
            }
            // Folder removal needs the epoch of the state being discarded, so callers that replace
            // roomState must call this first.
            if (roomState != null && workspace != null) cleanups.Add(workspace.RemoveEpoch(roomState.Epoch, tasks));
            aliases.Clear();
            preparations.Clear();
            failedPreparations.Clear();
            catalog.Clear();
            waitingDisc = null;
            status = "Sin grabaciones preparadas en esta visita a la sala.";
        }

        /// <summary>
        /// The master skips re-reading definitions and ledger because it writes them. Other clients
        /// re-read with changingMaster false, so only state authored by the current master is
        /// accepted. Any property change forces a tick.
        /// </summary>
        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            if (!initialized || !PhotonNetwork.InRoom) return;
            if (!PhotonNetwork.IsMasterClient && (propertiesThatChanged.ContainsKey(DefinitionsKey) ||
                                                  propertiesThatChanged.ContainsKey(LedgerKey)))
            {
                ReadRoomState(false);
            }
            nextTick = 0f;
        }

        /// <summary>
        /// Reads with changingMaster true so state authored by the previous master is accepted. If
        /// the local client became master, it claims authorship and republishes, so later reads by
        /// others pass the author check.
        /// </summary>
        public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            if (!initialized || !PhotonNetwork.InRoom) return;
            ReadRoomState(true);
            if (newMasterClient.IsLocal && roomState != null)
            {
                roomState.AuthorActor = newMasterClient.ActorNumber;
                PublishDefinitions();
            }
        }

        /// <summary>
        /// Decodes and validates the state, then restores the ledger from its own property or
        /// starts an empty one for the epoch. A missing definitions property leaves the current
        /// state untouched. Any listed decode, validation or epoch-mismatch error leaves both state
        /// and ledger null, which stops preparation and rewards until a later read succeeds.
        /// </summary>
        private void ReadRoomState(bool changingMaster)
        {
            try
            {
                var json = PhotonNetwork.CurrentRoom.CustomProperties[DefinitionsKey] as string;
                if (json == null) return;
                var next = TerminalProtocol.Decode<DiscRoomState>(json);
                next.Validate();
                // Outside a master switch, state whose author is not the current master is
                // ignored.
                if (!changingMaster && next.AuthorActor != PhotonNetwork.MasterClient.ActorNumber) return;
                // A different epoch is a new set of discs, so aliases and preparations from the
                // old epoch are discarded while roomState still holds the old epoch.
                if (roomState != null && next.Epoch != roomState.Epoch) ResetLocal();
                roomState = next;
                var receipts = PhotonNetwork.CurrentRoom.CustomProperties[LedgerKey] as string;
                if (receipts != null)
                {
                    var restored = RewardLedger.Restore(TerminalProtocol.Decode<RewardLedgerState>(receipts));
                    // A ledger from another epoch could credit payments to the wrong discs, so it
                    // is rejected together with the state.
                    if (restored.Epoch != next.Epoch) throw new InvalidDataException("Reward epoch mismatch.");
                    ledger = restored;
                }
                else
                {
                    ledger = new RewardLedger(next.Epoch);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or SerializationException)
            {
                status = "No se pudo validar la sincronización del terminal. No se prepararán discos.";
                Plugin.Instance?.ReportTerminalError(ex);
                roomState = null;
                ledger = null;
            }
        }

        /// <summary>
        /// Writes state and ledger in one SetCustomProperties call. Returns false, with a status
        /// message, when the client is not master, state is missing, or Photon refuses the call.
        /// StartDisc relies on that result to roll back the definition it just added.
        /// </summary>
        private bool PublishDefinitions()
        {
            if (!PhotonNetwork.IsMasterClient || roomState == null || ledger == null) return false;
            roomState.AuthorActor = PhotonNetwork.LocalPlayer.ActorNumber;
            roomState.Validate();
            var ok = PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                [DefinitionsKey] = TerminalProtocol.Encode(roomState),
                [LedgerKey] = TerminalProtocol.Encode(ledger.Export())
            });
            if (!ok) status = "No se pudo enviar la preparación del disco. Reintenta cuando vuelva la conexión.";
            return ok;
        }

        /// <summary>
        /// Lets a caller's own room update carry the current receipts. Nothing is added before
        /// state and ledger exist.
        /// </summary>
        internal void AttachRewardReceipt(Hashtable properties)
        {
            if (ledger != null && roomState != null)
                properties[LedgerKey] = TerminalProtocol.Encode(ledger.Export());
        }

        /// <summary>
        /// Without a ledger, a ticket passes only when its token names no known disc, so terminal
        /// disc tickets are refused until rewards are ready. Ledger errors refuse the reward rather
        /// than risk recording it twice.
        /// </summary>
        internal bool ApplyReward(RewardTicket ticket, RewardPhase phase)
        {
            if (ledger == null) return Definition(Guid.Parse(ticket.Token)) == null;
            try
            {
                return ledger.TryApply(ticket, phase);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException)
            {
                status = "No se pudo registrar el cobro; se ha impedido para evitar duplicarlo.";
                Plugin.Instance?.ReportTerminalError(ex);
                return false;
            }
        }

        /// <summary>
        /// False whenever no ledger exists. ApplyReward, by contrast, can return true without a
        /// ledger for tokens that are not terminal discs.
        /// </summary>
        internal bool CanReward(RewardTicket ticket, RewardPhase phase) => ledger?.CanApply(ticket, phase) ?? false;

        /// <summary>
        /// Input is handled every frame, while networked work runs at most once per second of
        /// unscaled time. The order matters: finished preparations are collected before new ones
        /// start, and FinishDisc sees aliases added in the same tick. The listed exception types
        /// become a status message, and the next tick runs normally.
        /// </summary>
        private void Update()
        {
            if (!initialized) return;
            HandleInput();
            if (!PhotonNetwork.InRoom)
            {
                if (isOpen) Close();
                return;
            }
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            try
            {
                // Looked up each tick, so NearStation and ReconcileWorldTerminal use the station
                // present now, or null when none exists.
                station = FindFirstObjectByType<UploadVideoStation>();
                catalog.Refresh();
                PollPreparations();
                PrepareDefinitions();
                FinishDisc();
                ReconcileWorldTerminal();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException or SerializationException)
            {
                status = "No se pudo actualizar el terminal. Revisa el registro y pulsa Actualizar.";
                Plugin.Instance?.ReportTerminalError(ex);
            }
        }

        /// <summary>
        /// For each defined disc that is already prepared, this only makes sure its recording is in
        /// the game's table. Otherwise, unless the disc is in progress or has failed, preparation
        /// starts once the catalog has a matching snapshot. Discs whose source this client lacks
        /// are checked again each tick until the snapshot appears.
        /// </summary>
        private void PrepareDefinitions()
        {
            if (roomState == null) return;
            foreach (var disc in roomState.Discs)
            {
                var id = Guid.Parse(disc.AliasId);
                if (aliases.TryGetValue(id, out var alias))
                {
                    // Re-adds the alias recording whenever the game's recordings table no longer
                    // holds its handle.
                    if (!RecordingsHandler.GetRecordings().ContainsKey(alias.Recording.videoHandle))
                        RecordingsHandler.GetRecordings().Add(alias.Recording.videoHandle, alias.Recording);
                    continue;
                }
                if (preparations.ContainsKey(id) || failedPreparations.Contains(id)) continue;
                var snapshot = catalog.Find(disc);
                if (snapshot == null) continue;
                // This local string shadows the workspace field inside the loop. Files go under a
                // folder named after the epoch, the same epoch ResetLocal later passes to
                // RemoveEpoch.
                var workspace = Path.Combine(playbackRoot, Guid.Parse(roomState.Epoch).ToString("N"));
                // Captured now so that a later ResetLocal cancels this task even after the
                // cancellation source has been replaced.
                var token = cancellation.Token;
                preparations.Add(id, new Preparation
                {
                    Disc = disc,
                    Snapshot = snapshot,
                    Task = Task.Run(() => TerminalMedia.Prepare(disc, snapshot.Files, sourceRoot, outputRoot,
                        workspace, token, snapshot.FullRecording), token)
                });
            }
        }

        /// <summary>
        /// Keeps one world terminal bound to the current upload station while the client is on the
        /// surface in a room. It is recreated when the station object changes and removed in every
        /// other case.
        /// </summary>
        internal void ReconcileWorldTerminal()
        {
            if (!PhotonNetwork.InRoom || !PhotonGameLobbyHandler.IsSurface || station == null)
            {
                RemoveWorldTerminal();
                return;
            }
            if (worldTerminal != null && worldTerminal.Station == station) return;
            RemoveWorldTerminal();
            worldTerminal = WorldArchiveTerminal.Create(this, station);
        }

        private void RemoveWorldTerminal()
        {
            if (worldTerminal != null)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame, and
                // this hides it immediately.
                worldTerminal.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(worldTerminal.gameObject);
            }
            worldTerminal = null;
        }

        /// <summary>
        /// A completed task leaves the pending set whether it succeeded or failed. Success
        /// registers a game recording and stores an alias; the listed failures, including
        /// cancellation, mark the id as failed so it is not retried automatically. When anything
        /// new succeeded, the full list of prepared ids is republished as this player's ready list.
        /// </summary>
        private void PollPreparations()
        {
            var changed = false;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (var pair in preparations.ToArray())
            {
                if (!pair.Value.Task.IsCompleted) continue;
                preparations.Remove(pair.Key);
                try
                {
                    var preparation = pair.Value;
                    // GetResult rethrows the task's own exception instead of an
                    // AggregateException, which the type filter below depends on.
                    var directory = preparation.Task.GetAwaiter().GetResult();
                    aliases.Add(pair.Key, new PreparedAlias
                    {
                        Disc = preparation.Disc,
                        Directory = directory,
                        Recording = TerminalCatalog.Register(preparation.Disc, preparation.Snapshot, directory)
                    });
                    changed = true;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or InvalidOperationException)
                {
                    failedPreparations.Add(pair.Key);
                    status = "No se pudo preparar un clip; el disco no se entregará hasta que todos tengan los archivos.";
                    Plugin.Instance?.ReportTerminalError(ex);
                }
            }
            if (changed)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                {
                    [ReadyKey] = aliases.Keys.Select(id => id.ToString("N")).ToArray()
                });
        }

        /// <summary>
        /// Checks every player in the room, including the local one. A player without the property
        /// fails the check.
        /// </summary>
        private bool AllClientsCompatible()
        {
            return PhotonNetwork.PlayerList.All(p => p.CustomProperties[VersionKey] is int v && v == 3);
        }

        /// <summary>
        /// Master only, with one disc pending at a time. It checks compatibility, the cap of 32
        /// definitions per epoch, and that inventory slot 3 is empty. It then adds a definition
        /// built from the snapshot and publishes it, removing the definition again if publishing
        /// fails. On success it waits up to 60 seconds for every client to prepare the disc.
        /// </summary>
        private void StartDisc(TerminalSnapshot snapshot)
        {
            if (!PhotonNetwork.IsMasterClient || roomState == null || ledger == null || waitingDisc != null) return;
            if (!AllClientsCompatible())
            {
                status = "Todos los jugadores deben tener Recording Archiver 1.6.1 con el terminal activado.";
                return;
            }
            if (roomState.Discs.Count >= 32)
            {
                status = "Esta partida ya tiene 32 discos del terminal. No se crearán más definiciones.";
                return;
            }
            if (Player.localPlayer == null || !Player.localPlayer.TryGetInventory(out var inventory) ||
                !inventory.TryGetSlot(3, out var flashSlot) || flashSlot.ItemInSlot.item != null)
            {
                status = "Deja libre la ranura del disco antes de prepararlo.";
                return;
            }
            var disc = new DiscDefinition
            {
                AliasId = Guid.NewGuid().ToString("N"),
                SourceVideoId = snapshot.VideoId,
                ClipIds = snapshot.Files.Select(f => f.ClipId).ToList(),
                PayPending = payPending,
                AllowRepeat = payPending && allowRepeat
            };
            disc.Validate();
            roomState.Discs.Add(disc);
            if (!PublishDefinitions())
            {
                roomState.Discs.Remove(disc);
                return;
            }
            waitingDisc = Guid.Parse(disc.AliasId);
            waitingUntil = Time.unscaledTime + 60f;
            status = "Preparando clips y esperando la confirmación de todos los jugadores…";
            // Forces an immediate tick so local preparation starts without waiting up to a second.
            nextTick = 0f;
        }

        /// <summary>
        /// Runs each tick on the master while a disc is waiting. Until every player lists the disc
        /// and the master holds its own alias, it only checks the 60-second deadline, after which
        /// the wait ends with no item given. Once ready, it puts a flash card whose data points at
        /// the alias id into the master's inventory and selects that slot.
        /// </summary>
        private void FinishDisc()
        {
            if (waitingDisc == null || !PhotonNetwork.IsMasterClient) return;
            var id = waitingDisc.Value;
            var token = id.ToString("N");
            var everyoneReady = PhotonNetwork.PlayerList.All(p =>
                p.CustomProperties[ReadyKey] is string[] ready && ready.Contains(token));
            if (!everyoneReady || !aliases.ContainsKey(id))
            {
                if (Time.unscaledTime >= waitingUntil)
                {
                    waitingDisc = null;
                    status = "Preparación cancelada: faltan clips o confirmaciones de otros clientes. No se ha entregado ningún disco.";
                }
                return;
            }
            var machine = FindFirstObjectByType<ExtractVideoMachine>();
            if (machine == null || Player.localPlayer == null ||
                !Player.localPlayer.TryGetInventory(out var inventory))
            {
                waitingDisc = null;
                status = "No se encontró el equipo de extracción o el inventario.";
                return;
            }
            // A fresh item instance id. The flash card's video handle is the alias id, which
            // IsAlias and Definition recognise.
            var data = new ItemInstanceData(Guid.NewGuid());
            data.AddDataEntry(new FlashcardEntry { videoID = new VideoHandle(id) });
            if (!inventory.TryAddItem(new ItemDescriptor(machine.m_flashCardItem, data), out var slot))
            {
                waitingDisc = null;
                status = "La ranura del disco se ha ocupado. Libérala y vuelve a preparar un disco.";
                return;
            }
            // The RPC targets the owner of the local player's own view, so the slot change runs on
            // this client.
            Player.localPlayer.refs.view.RPC("RPC_SelectSlot", Player.localPlayer.refs.view.Owner, slot.SlotID);
            waitingDisc = null;
            // Resets the repeat option so the next disc starts with it off.
            allowRepeat = false;
            status = "Disco preparado en tu inventario. Llévalo al equipo de subida para reproducirlo y evaluar sus visitas originales.";
        }

        /// <summary>
        /// Cancels preparations and hands their tasks, along with the cleanup tasks, to the
        /// workspace's Close. The static Instance is cleared only if it still points to this
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            RemoveWorldTerminal();
            cancellation.Cancel();
            cancellation.Dispose();
            var tasks = preparations.Values.Select(p => p.Task).Concat(cleanups).ToArray();
            if (workspace != null) workspace.Close(tasks);
            if (uiRoot != null) UnityEngine.Object.Destroy(uiRoot);
            if (ownedEventSystem != null) UnityEngine.Object.Destroy(ownedEventSystem);
            if (Instance == this) Instance = null;
        }

        internal bool IsOpen => isOpen;
        /// <summary>
        /// Also true during the frame in which the panel closed, so that frame's input still counts
        /// as taken by the terminal.
        /// </summary>
        internal bool BlocksInput => isOpen || Time.frameCount == closedFrame;

        /// <summary>
        /// Requires the player to be alive on the surface in a room, and within 4 units of either
        /// the station or the world terminal, measured from the head position.
        /// </summary>
        private bool NearStation()
        {
            return PhotonNetwork.InRoom && PhotonGameLobbyHandler.IsSurface && station != null &&
                   Player.localPlayer != null && !Player.localPlayer.data.dead &&
                   (Vector3.Distance(Player.localPlayer.HeadPosition(), station.transform.position) <= 4f ||
                    worldTerminal != null && Vector3.Distance(Player.localPlayer.HeadPosition(), worldTerminal.transform.position) <= 4f);
        }

        /// <summary>
        /// Escape, or moving out of range, closes the panel and ends input handling for the frame.
        /// Tab and Shift+Tab cycle focus. The terminal key toggles the panel, and a close records
        /// the frame so the same press cannot reopen it.
        /// </summary>
        private void HandleInput()
        {
            if (isOpen && (!NearStation() || Input.GetKeyDown(KeyCode.Escape))) { Close(); return; }
            if (isOpen && Input.GetKeyDown(KeyCode.Tab))
                MoveFocus(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1);
            if (!Plugin.Instance.TerminalKey.IsDown()) return;
            if (isOpen) Close();
            else OpenTerminal();
        }

        internal bool CanOpenTerminal => initialized && !isOpen && Time.frameCount != closedFrame && NearStation();

        /// <summary>
        /// Refused while the game's escape menu or native modal is open. Opening resets the payment
        /// options to their defaults and clears the detail signature; the panel itself becomes
        /// visible in LateUpdate.
        /// </summary>
        internal void OpenTerminal()
        {
            if (!CanOpenTerminal) return;
            var menu = FindFirstObjectByType<EscapeMenu>();
            if ((menu != null && menu.Open) || (nativeModal != null && nativeModal.Open)) return;
            isOpen = true;
            payPending = true;
            allowRepeat = false;
            nextTick = 0f;
            renderedDetails = "";
            status = "Selecciona una incursión, un jugador y sus clips.";
        }

        /// <summary>
        /// Cycles through interactable controls in hierarchy order and wraps at both ends. With
        /// nothing focused, FindIndex returns -1, so direction 1 gives the first control and -1
        /// gives the second to last: with 5 controls, (-1 - 1 + 5) % 5 = 3.
        /// </summary>
        private void MoveFocus(int direction)
        {
            if (panel == null || EventSystem.current == null) return;
            var controls = panel.GetComponentsInChildren<Selectable>().Where(s => s.IsInteractable()).ToArray();
            if (controls.Length == 0) return;
            var current = Array.FindIndex(controls, s => s.gameObject == EventSystem.current.currentSelectedGameObject);
            var next = controls[(current + direction + controls.Length) % controls.Length];
            next.Select();
            next.GetComponent<EscapeMenuButton>()?.OnSelected();
            var scroll = next.GetComponentInParent<ScrollRect>();
            if (scroll != null && scroll.content.rect.height > scroll.viewport.rect.height)
            {
                // rowTop is the row's distance below the content top, turned into a fraction of
                // the scrollable height, where 1 means the top. For content 600 high in a 380
                // viewport and a row 110 down, the position becomes 1 - 110/220 = 0.5.
                var rowTop = -((RectTransform)next.transform).anchoredPosition.y;
                scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(rowTop / (scroll.content.rect.height - scroll.viewport.rect.height));
            }
        }

        /// <summary>
        /// Records the frame only when the panel was actually open, so extra calls from resets do
        /// not block an open in that frame.
        /// </summary>
        private void Close()
        {
            if (isOpen) closedFrame = Time.frameCount;
            isOpen = false;
            if (panel != null) panel.SetActive(false);
        }

        internal void CloseFromGameMenu() => Close();

        /// <summary>
        /// Builds the UI on first use and closes the panel if the native modal opens over it. It
        /// updates the proximity hint, which shows TV controls while playback is active. While the
        /// panel is open it frees the cursor, ensures an event system exists, and on the first
        /// visible frame focuses Close before rendering.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized) return;
            if (uiRoot == null) BuildUi();
            if (isOpen && nativeModal.Open) Close();
            hint.gameObject.SetActive(!isOpen && NearStation());
            var complete = station != null ? station.m_uploadCompleteUI : null;
            var television = complete != null ? complete.GetComponent<TelevisionPlayback>() : null;
            hint.text = television?.Active == true
                ? !television.AllClientsCompatible
                    ? $"Controles de la tele: todos necesitan Recording Archiver 1.3 · {Plugin.ShortcutLabel(Plugin.Instance.TerminalKey)} Archivo"
                    : television.CanControl
                        ? $"{Plugin.ShortcutLabel(Plugin.Instance.PauseKey)} · {(television.Paused ? "Reanudar" : "Pausar")}   {Plugin.ShortcutLabel(Plugin.Instance.FinishKey)} · Terminar   Interactuar · Terminar\n{Plugin.ShortcutLabel(Plugin.Instance.TerminalKey)} · Archivo de grabaciones"
                        : $"El anfitrión controla la reproducción · {Plugin.ShortcutLabel(Plugin.Instance.TerminalKey)} Archivo"
                : $"{Plugin.ShortcutLabel(Plugin.Instance.TerminalKey)} · Archivo de grabaciones";
            hint.text += " · v" + Plugin.Version;
            // Computed before SetActive so that the first frame of an open can be told apart from
            // later frames.
            var openedThisFrame = isOpen && !panel.activeSelf;
            panel.SetActive(isOpen);
            if (!isOpen) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Buttons need an EventSystem for clicks and focus. The one created here survives
            // scene loads and is destroyed in OnDestroy.
            if (EventSystem.current == null && ownedEventSystem == null)
            {
                ownedEventSystem = new GameObject("RecordingArchiver EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
                DontDestroyOnLoad(ownedEventSystem);
            }
            if (openedThisFrame)
            {
                renderedDetails = "";
                closeButton.Select();
                closeButton.GetComponent<EscapeMenuButton>()?.OnSelected();
            }
            RenderUi();
        }

        /// <summary>
        /// Anchors and pivots the new child at the parent's top-left, so x moves right and y moves
        /// down, matching the coordinates used throughout BuildUi.
        /// </summary>
        private RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Rich text is off so names and titles appear literally, and long text ends in an
        /// ellipsis. The font comes from nativeModal, so BuildUi must set that first.
        /// </summary>
        private TMP_Text Label(Transform parent, string text, float x, float y, float width, float height, int size = 18)
        {
            var label = Rect(parent, "Text", x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = nativeModal.BodyText.font;
            label.fontSharedMaterial = nativeModal.BodyText.fontSharedMaterial;
            label.text = text;
            label.fontSize = size;
            label.color = Ink;
            label.richText = false;
            label.raycastTarget = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// Clones the game's modal button prefab and places it top-left like Rect. The arrow sprite
        /// is pinned to the right edge and every other image is stretched over the button. A
        /// CanvasGroup is added so callers can dim the button.
        /// </summary>
        private Button Button(Transform parent, string text, float x, float y, float width, float height, Action action, string controlName = null)
        {
            var gameObject = UnityEngine.Object.Instantiate(nativeButton, parent, false);
            gameObject.name = controlName ?? text;
            var rect = (RectTransform)gameObject.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            var button = gameObject.GetComponent<Button>();
            // A new event discards any listeners the prefab carried, so only the given action runs
            // on click.
            button.onClick = new Button.ButtonClickedEvent();
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            button.navigation = navigation;
            var label = gameObject.GetComponentInChildren<TMP_Text>(true);
            label.text = text;
            label.richText = false;
            label.fontSize = 19;
            label.enableAutoSizing = false;
            label.alignment = TextAlignmentOptions.Left;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(12f, 4f);
            label.rectTransform.offsetMax = new Vector2(-30f, -4f);
            foreach (var image in gameObject.GetComponentsInChildren<Image>(true))
            {
                var imageRect = image.rectTransform;
                if (image.sprite != null && image.sprite.name == "arrow_right")
                {
                    imageRect.anchorMax = imageRect.anchorMin = new Vector2(1f, 0.5f);
                    imageRect.pivot = new Vector2(1f, 0.5f);
                    imageRect.anchoredPosition = new Vector2(-10f, 0f);
                    imageRect.sizeDelta = new Vector2(16f, 16f);
                }
                else
                {
                    imageRect.anchorMin = Vector2.zero;
                    imageRect.anchorMax = Vector2.one;
                    imageRect.offsetMin = imageRect.offsetMax = Vector2.zero;
                }
            }
            gameObject.AddComponent<CanvasGroup>();
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Adds a 4-unit accent bar along the button's left edge, as tall as the button's current
        /// rect. The bar does not take clicks.
        /// </summary>
        private void MarkSelected(Button button)
        {
            var marker = Rect(button.transform, "Current selection", 0f, 0f, 4f,
                ((RectTransform)button.transform).rect.height).gameObject.AddComponent<Image>();
            marker.color = Accent;
            marker.raycastTarget = false;
        }

        /// <summary>
        /// Builds a toggle row: a bordered box whose X label is the toggle graphic, visible only
        /// while on, plus a caption to its right. The row's transparent image gives the whole row
        /// an area that receives clicks.
        /// </summary>
        private Toggle Check(Transform parent, string text, float y, bool initial, Action<bool> changed)
        {
            var row = Rect(parent, text, 0f, y, 416f, 46f);
            row.gameObject.AddComponent<Image>().color = Color.clear;
            var box = Rect(row, "Box", 0f, 10f, 24f, 24f).gameObject.AddComponent<Image>();
            box.color = Ink;
            Rect(box.transform, "Inside", 2f, 2f, 20f, 20f).gameObject.AddComponent<Image>().color = Paper;
            var mark = Label(box.transform, "X", 2f, 1f, 20f, 22f, 20);
            mark.alignment = TextAlignmentOptions.Center;
            var toggle = row.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = mark;
            toggle.isOn = initial;
            Label(row, text, 34f, 0f, 382f, 46f, 20);
            row.gameObject.AddComponent<CanvasGroup>();
            toggle.onValueChanged.AddListener(value => changed(value));
            return toggle;
        }

        /// <summary>
        /// Returns the content rect, not the viewport. Children added there stack vertically with 6
        /// units of spacing, the content grows to fit them, and the viewport mask clips anything
        /// outside.
        /// </summary>
        private RectTransform Scroll(Transform parent, string name, float x, float y, float width, float height)
        {
            var viewport = Rect(parent, name, x, y, width, height);
            viewport.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.025f);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var content = Rect(viewport, "Content", 0f, 0f, width - 4f, 0f);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlHeight = false;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return content;
        }

        /// <summary>
        /// Builds the panel once, borrowing the native modal's button prefab, fonts and background
        /// images plus the UI colour database. White is used for text and black for fills; the
        /// accent comes from the button's SELECT image, or the text colour if that image is absent.
        /// The canvas sorts at 30000, scales from a 1000 by 740 reference, and starts hidden.
        /// </summary>
        private void BuildUi()
        {
            nativeModal = RetrievableResourceSingleton<Modal>.Instance;
            nativeButton = nativeModal.m_buttonPrefab;
            Ink = SingletonAsset<UIColorDatabase>.Instance.WhiteColor;
            Paper = SingletonAsset<UIColorDatabase>.Instance.BlackColor;
            var nativeImages = nativeButton.GetComponentsInChildren<Image>(true);
            Accent = nativeImages.FirstOrDefault(image => image.name == "SELECT")?.color ?? Ink;
            uiRoot = new GameObject("RecordingArchiver Terminal", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(uiRoot);
            var canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            var scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1000f, 740f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            var root = Rect(uiRoot.transform, "Panel", 0f, 0f, 960f, 700f);
            root.anchorMax = root.anchorMin = root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            panel = root.gameObject;
            // Copies each non-button image of the native modal as a full-panel background layer,
            // in hierarchy order.
            foreach (var nativeImage in nativeModal.GetComponentsInChildren<Image>(true)
                         .Where(image => !image.transform.IsChildOf(nativeModal.ButtonContainer)).ToArray())
            {
                var background = Rect(root, "Native background", 0f, 0f, 960f, 700f).gameObject.AddComponent<Image>();
                background.sprite = nativeImage.sprite;
                background.type = nativeImage.type;
                background.color = nativeImage.color;
                background.raycastTarget = false;
            }
            panel.AddComponent<Image>().color = Color.clear;
            var title = Label(root, "Archivo de grabaciones", 28f, 22f, 730f, 56f, 42);
            title.font = nativeModal.TitleText.font;
            title.fontSharedMaterial = nativeModal.TitleText.fontSharedMaterial;
            summaryLabel = Label(root, "Partida actual", 28f, 88f, 850f, 28f, 18);
            closeButton = Button(root, "Cerrar · Esc", 785f, 28f, 150f, 42f, Close);
            closeButton.GetComponentInChildren<TMP_Text>().text = "Cerrar";
            var divider = Rect(root, "Divider", 28f, 128f, 904f, 1f).gameObject.AddComponent<Image>();
            divider.color = new Color(1f, 1f, 1f, 0.3f);
            divider.raycastTarget = false;
            Label(root, "Incursión", 28f, 143f, 145f, 30f, 20);
            Label(root, "Jugadores y clips", 196f, 143f, 298f, 30f, 20);
            Label(root, "Preparar disco", 516f, 143f, 416f, 30f, 20);
            incursionList = Scroll(root, "Incursiones", 26f, 180f, 145f, 380f);
            recordingList = Scroll(root, "Grabaciones", 188f, 180f, 306f, 380f);
            var detail = Rect(root, "Detalles", 516f, 180f, 416f, 380f);
            detailLabel = Label(detail, "", 0f, 0f, 416f, 68f, 20);
            paymentLabel = Label(detail, "", 0f, 76f, 416f, 30f, 20);
            // Turning pending payment off also unticks the repeat option silently, because a
            // repeat requires pending payment.
            pendingToggle = Check(detail, "Cobrar visitas e ingresos pendientes", 112f, true, value =>
            {
                payPending = value;
                if (!value)
                {
                    allowRepeat = false;
                    repeatToggle.SetIsOnWithoutNotify(false);
                }
            });
            Label(detail, "Clips y secuencias de una cámara comparten el mismo pago original.", 0f, 163f, 416f, 48f, 17);
            repeatToggle = Check(detail, "Permitir un cobro adicional con este disco", 216f, false, value =>
            {
                allowRepeat = value && payPending;
            });
            Label(detail, "Autoriza otro pago, una vez por disco. Reintentar el mismo disco no vuelve a cobrar.", 0f, 267f, 416f, 48f, 17);
            // Looks the selection up at click time, so a snapshot that has left the catalog does
            // nothing.
            prepareButton = Button(detail, "Preparar disco en el inventario", 0f, 330f, 416f, 48f, () =>
            {
                var selected = catalog.Snapshots.FirstOrDefault(s => s.SelectionKey == selectedKey);
                if (selected != null) StartDisc(selected);
            });
            statusLabel = Label(root, "", 28f, 578f, 904f, 48f, 18);
            // Clears the failure set so failed discs are attempted again, and forces a tick.
            Button(root, "Actualizar grabaciones", 28f, 642f, 250f, 38f, () =>
            {
                failedPreparations.Clear();
                nextTick = 0f;
                status = "Actualizando grabaciones y archivos disponibles…";
            }).GetComponentInChildren<TMP_Text>().text = "Actualizar";
            Button(root, "Carpeta de partidas · " + Plugin.ShortcutLabel(Plugin.Instance.FolderKey), 300f, 642f, 340f, 38f,
                () => Plugin.Instance?.OpenArchiveFolder());
            // The hint sits on the canvas root rather than the panel, so it stays visible while
            // the panel is hidden.
            hint = Label(uiRoot.transform, Plugin.ShortcutLabel(Plugin.Instance.TerminalKey) + " · Archivo de grabaciones", 20f, 20f, 940f, 64f, 18);
            hint.color = Color.white;
            hint.outlineColor = Paper;
            hint.outlineWidth = 0.2f;
            panel.SetActive(false);
        }

        /// <summary>
        /// Each child is deactivated before Destroy, which only removes it at the end of the frame,
        /// so layout groups stop counting it at once.
        /// </summary>
        private static void ClearChildren(RectTransform parent)
        {
            foreach (Transform child in parent)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Runs every frame while the panel is open. It keeps a valid incursion selected, then
        /// rebuilds the incursion list, recording list and detail text, each only when its
        /// signature changes. Interactable states and the status text are refreshed on every call.
        /// </summary>
        private void RenderUi()
        {
            var directSnapshots = catalog.Snapshots.ToArray();
            // The summary counts individual clips only and leaves sequence snapshots out.
            var directClipCount = directSnapshots.Count(s => !s.IsSequence);
            summaryLabel.text = $"Partida actual · {directClipCount} {(directClipCount == 1 ? "clip" : "clips")} · {Plugin.ShortcutLabel(Plugin.Instance.FolderKey)} Carpeta de partidas";
            var listedIncursions = directSnapshots.Select(s => s.Incursion).Distinct().OrderBy(n => n).ToArray();
            // If the chosen incursion is gone, this falls back to the lowest listed incursion, or
            // -1 when none are listed, and clears the player and clip selection.
            if (!listedIncursions.Contains(selectedIncursion))
            {
                selectedIncursion = listedIncursions.Length == 0 ? -1 : listedIncursions[0];
                selectedPlayer = "";
                selectedKey = "";
            }
            var incursionSignature = selectedIncursion + ":" + string.Join(",", listedIncursions);
            if (renderedIncursions != incursionSignature)
            {
                renderedIncursions = incursionSignature;
                ClearChildren(incursionList);
                foreach (var number in listedIncursions)
                {
                    // Incursion 0 is shown as the surface in a taller row; other numbers are
                    // zero-padded to three digits, so 7 becomes I_007.
                    var row = Button(incursionList, number == 0 ? "I_000\nSuperficie" : "I_" + number.ToString("D3"), 0f, 0f, 140f,
                        number == 0 ? 66 : 44, () =>
                        {
                            selectedIncursion = number;
                            selectedPlayer = "";
                            selectedKey = "";
                            allowRepeat = false;
                        });
                    if (number == selectedIncursion) MarkSelected(row);
                }
            }
            var visibleSnapshots = directSnapshots.Where(s => s.Incursion == selectedIncursion).ToArray();
            // A player with no snapshots left in this incursion is deselected, which returns the
            // list to the player view.
            if (!visibleSnapshots.Any(s => s.PlayerId == selectedPlayer)) selectedPlayer = "";
            // Includes every visible key and player, so the list is rebuilt when snapshots arrive
            // or names change.
            var signature = $"{selectedIncursion}:{selectedPlayer}:{selectedKey}:{string.Join(",",
                visibleSnapshots.Select(s => s.SelectionKey + s.PlayerId + s.PlayerName))}";
            if (renderedRows != signature)
            {
                renderedRows = signature;
                ClearChildren(recordingList);
                if (visibleSnapshots.Length == 0) Label(recordingList, "Todavía no hay clips listos. Espera a su codificación y recepción.", 0f, 0f, 270f, 130f, 18);
                // With no player chosen, the list shows one button per player; otherwise it shows
                // that player's clip and sequence rows.
                if (selectedPlayer.Length == 0)
                {
                    foreach (var group in visibleSnapshots.GroupBy(s => s.PlayerId))
                    {
                        var id = group.Key;
                        var directCount = group.Count(s => !s.IsSequence);
                        Button(recordingList, group.First().PlayerName + "\n" + directCount +
                            (directCount == 1 ? " clip" : " clips"), 0f, 0f, 280f, 76f, () =>
                        {
                            selectedPlayer = id;
                            selectedKey = "";
                            allowRepeat = false;
                        }, "Player");
                    }
                }
                else
                {
                    Button(recordingList, "Volver a jugadores", 0f, 0f, 280f, 44f, () =>
                    {
                        selectedPlayer = "";
                        selectedKey = "";
                    }, "BackToPlayers");
                    var playerSnapshots = visibleSnapshots.Where(s => s.PlayerId == selectedPlayer).ToArray();
                    // playerSnapshots has at least one entry here because the check above clears
                    // selectedPlayer when no visible snapshot matches it.
                    Label(recordingList, playerSnapshots[0].PlayerName, 0f, 0f, 280f, 38f, 20);
                    var recordings = playerSnapshots.Select(s => s.VideoId).Distinct().ToArray();
                    // The notice appears when any recording of this player has no sequence
                    // snapshot among its rows.
                    if (playerSnapshots.GroupBy(s => s.VideoId).Any(g => g.All(s => !s.IsSequence)))
                        Label(recordingList, "Más de 128 clips en una grabación: prepara clips individuales.", 0f, 0f, 280f, 80f, 17);
                    foreach (var row in playerSnapshots)
                    {
                        // Rows carry a recording number only when the player has more than one
                        // recording, numbered in order of first appearance.
                        var prefix = recordings.Length > 1 ? "Grabación " + (Array.IndexOf(recordings, row.VideoId) + 1) + " · " : "";
                        var title = row.IsSequence ? "Todos seguidos · " + row.Clips.Count + (row.Clips.Count == 1 ? " clip" : " clips") :
                            "Clip " + row.ClipNumber;
                        var selectable = Button(recordingList, prefix + title, 0f, 0f, 280f, 62f, () =>
                        {
                            selectedKey = row.SelectionKey;
                            allowRepeat = false;
                            payPending = true;
                            renderedDetails = "";
                        }, "Recording");
                        if (row.SelectionKey == selectedKey) MarkSelected(selectable);
                    }
                }
            }
            // The snapshot must also match the current incursion and player, so a key left over
            // from another view shows no details.
            var snapshot = directSnapshots.FirstOrDefault(s => s.SelectionKey == selectedKey &&
                s.Incursion == selectedIncursion && s.PlayerId == selectedPlayer);
            // Gives the count of paid phases for the recording. The value 3 is shown as fully
            // paid, 0 as pending, and anything else as partial.
            var paid = snapshot == null || ledger == null ? 0 : ledger.PaidPhases(TerminalProtocol.PaymentKey(snapshot.VideoId));
            // Text and toggle states are rewritten only when the selection, paid count or options
            // change.
            var detailSignature = $"{selectedKey}:{paid}:{payPending}:{allowRepeat}";
            if (renderedDetails != detailSignature)
            {
                renderedDetails = detailSignature;
                // Titles longer than 110 characters are cut to 107 characters plus an ellipsis.
                var title = snapshot == null ? "" : snapshot.Title.Length > 110 ?
                    snapshot.Title.Substring(0, 107) + "…" : snapshot.Title;
                detailLabel.text = snapshot == null ? "Selecciona una incursión, un jugador y sus clips." :
                    title + "\nI_" + snapshot.Incursion.ToString("D3") + " · " +
                    (!snapshot.IsSequence ? "Clip " + snapshot.ClipNumber : "Todos seguidos · " + snapshot.Clips.Count + " clips");
                paymentLabel.text = snapshot == null ? "" : paid == 3 ?
                    "Pago original: realizado" : paid == 0 ? "Pago original: pendiente" : "Pago original: parcialmente realizado";
                pendingToggle.SetIsOnWithoutNotify(payPending);
                repeatToggle.SetIsOnWithoutNotify(allowRepeat && payPending);
            }
            pendingToggle.interactable = snapshot != null;
            repeatToggle.interactable = snapshot != null && payPending;
            pendingToggle.GetComponent<CanvasGroup>().alpha = pendingToggle.interactable ? 1f : 0.45f;
            repeatToggle.GetComponent<CanvasGroup>().alpha = repeatToggle.interactable ? 1f : 0.45f;
            // Only the master can prepare, and only while a room state exists and no other disc is
            // waiting.
            prepareButton.interactable = snapshot != null && PhotonNetwork.IsMasterClient &&
                roomState != null && !waitingDisc.HasValue;
            prepareButton.GetComponent<CanvasGroup>().alpha = prepareButton.interactable ? 1f : 0.45f;
            // Non-master clients see a reminder that the host prepares discs, placed above the
            // current status.
            statusLabel.text = !PhotonNetwork.IsMasterClient
                ? "El anfitrión prepara los discos. Todos necesitan el mod y los clips.\n" + status
                : status;
        }
    }
}
