/*
 * Adds a Photon-synchronised controller to the upload-complete TV screen, letting the master
 * client pause, resume, finish early or replay the shown recording. Patches attach the component
 * when the screen wakes and wrap the playback and evaluation coroutines so they can be held or
 * ended. They also redirect the replay and station interactions and their hover text. Controls
 * engage only when every player in the room advertises version 1 through a custom player property;
 * otherwise the game's behaviour runs unchanged. Each playback is a Playback record holding a
 * video id, a generation and a revision, which the RPC handler uses to drop stale or reordered
 * commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace RecordingArchiver {
    /// <summary>
    /// Attaching on Awake also publishes the local version property early, before any playback
    /// needs every client to be compatible.
    /// </summary>
    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.Awake))]
    internal static class TelevisionCreatedPatch {
        [HarmonyPostfix]
        private static void Postfix(UploadCompleteUI __instance) => TelevisionPlayback.Get(__instance);
    }

    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideosAsync))]
    internal static class TelevisionPlaybackPatch {
        [HarmonyPostfix]
        private static void Postfix(UploadCompleteUI __instance, CameraRecording playableVideo, ref IEnumerator __result) =>
            __result = TelevisionPlayback.Get(__instance).Begin(playableVideo, __result);
    }

    [HarmonyPatch(typeof(UploadCompleteUI), "DisplayVideoEval")]
    internal static class TelevisionEvaluationPatch {
        /// <summary>
        /// DisplayVideoEval's coroutine gets the same pause and terminate handling as the main
        /// playback, but as a non-main wrapper it never clears Active.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(UploadCompleteUI __instance, ref IEnumerator __result) =>
            __result = TelevisionPlayback.Get(__instance).Evaluation(__result);
    }

    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.Replay))]
    internal static class TelevisionReplayPatch {
        /// <summary>
        /// With a recording and every client compatible, pressing replay during playback finishes
        /// it, and pressing it afterwards requests a networked replay. Returning false skips the
        /// game's own Replay. In every other case the game handles the press.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(UploadCompleteUI __instance) {
            TelevisionPlayback playback = __instance.GetComponent<TelevisionPlayback>();
            if (playback == null || !playback.HasRecording || !playback.AllClientsCompatible) return true;
            if (playback.Active) playback.RequestFinish();
            else playback.RequestReplay();
            return false;
        }
    }

    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideo))]
    internal static class TelevisionLostFootagePatch {
        /// <summary>
        /// Before PlayVideo runs, any tracked playback is terminated and dropped, so HasRecording
        /// stays false until Begin creates a new one.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(UploadCompleteUI __instance) =>
            __instance.GetComponent<TelevisionPlayback>()?.Forget();
    }

    [HarmonyPatch(typeof(UploadVideoStation), nameof(UploadVideoStation.IsValid))]
    internal static class TelevisionInteractionAvailablePatch {
        /// <summary>
        /// During active playback, the station stays usable for the player who can control it, so
        /// interacting can finish the video.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(UploadVideoStation __instance, ref bool __result) {
            TelevisionPlayback playback = __instance.m_uploadCompleteUI?.GetComponent<TelevisionPlayback>();
            if (playback?.Active == true && playback.CanControl) __result = true;
        }
    }

    [HarmonyPatch(typeof(UploadVideoStation), nameof(UploadVideoStation.Interact))]
    internal static class TelevisionFinishInteractionPatch {
        [HarmonyPrefix]
        private static bool Prefix(UploadVideoStation __instance) {
            TelevisionPlayback playback = __instance.m_uploadCompleteUI?.GetComponent<TelevisionPlayback>();
            if (playback?.Active != true || !playback.AllClientsCompatible) return true;
            playback.RequestFinish();
            return false;
        }
    }

    [HarmonyPatch(typeof(Interactable), "get_hoverText")]
    internal static class TelevisionInteractionTextPatch {
        [HarmonyPostfix]
        private static void Postfix(Interactable __instance, ref string __result) {
            UploadCompleteUI screen = (__instance as UploadVideoStation)?.m_uploadCompleteUI ??
                (__instance as ReplayVideoInteractable)?.m_uploadCompleteUI;
            TelevisionPlayback playback = screen?.GetComponent<TelevisionPlayback>();
            if (playback?.Active == true && playback.CanControl)
                __result = $"Terminar reproducción · {Plugin.ShortcutLabel(Plugin.Instance.FinishKey)}";
        }
    }

    [HarmonyPatch(typeof(Interactable), nameof(Interactable.IsValid))]
    internal static class TelevisionReplayAvailablePatch {
        [HarmonyPostfix]
        private static void Postfix(Interactable __instance, ref bool __result) {
            if (!(__instance is ReplayVideoInteractable replay)) return;
            TelevisionPlayback playback = replay.m_uploadCompleteUI?.GetComponent<TelevisionPlayback>();
            if (playback?.HasRecording == true && playback.AllClientsCompatible) __result &= playback.CanControl;
        }
    }

    public sealed class TelevisionPlayback : MonoBehaviourPun {
        private UploadCompleteUI ui;
        private UploadVideoStation station;
        private Playback playback;
        private int issuedRevision;
        private const string VersionKey = "cwra.tv.version";
        /// <summary>
        /// The RPC handler rejects any command byte outside the range Pause to Replay.
        /// </summary>
        private const byte Pause = 1, Resume = 2, Finish = 3, Replay = 4;

        internal bool Active => playback?.Active ?? false;
        internal bool HasRecording => playback != null;
        internal bool Paused => playback?.Paused ?? false;
        /// <summary>
        /// False outside a room, and false if any player lacks the property or holds a value other
        /// than the int 1.
        /// </summary>
        internal bool AllClientsCompatible => PhotonNetwork.InRoom && PhotonNetwork.PlayerList.All(p =>
            p.CustomProperties[VersionKey] is int version && version == 1);

        /// <summary>
        /// Restricted to the master client, alive and on the surface, whose head is within 4 units
        /// of the screen point.
        /// </summary>
        internal bool CanControl =>
            AllClientsCompatible && PhotonNetwork.IsMasterClient && Player.localPlayer != null &&
            !Player.localPlayer.data.dead && PhotonGameLobbyHandler.IsSurface &&
            Vector3.Distance(Player.localPlayer.HeadPosition(), screenPoint.position) <= 4f;
        /// <summary>
        /// Looks up the first UploadVideoStation while none is cached, and uses it only if it shows
        /// this screen; otherwise it falls back to this component's own transform.
        /// </summary>
        private Transform screenPoint {
            get {
                if (station == null) station = FindFirstObjectByType<UploadVideoStation>();
                return station != null && station.m_uploadCompleteUI == ui ? station.transform : transform;
            }
        }

        internal static TelevisionPlayback Get(UploadCompleteUI screen) {
            TelevisionPlayback component = screen.GetComponent<TelevisionPlayback>() ??
                screen.gameObject.AddComponent<TelevisionPlayback>();
            component.ui = screen;
            // Sets the property only when it is not already 1, so repeated calls do not send
            // repeated property updates.
            if (PhotonNetwork.InRoom &&
                !(PhotonNetwork.LocalPlayer.CustomProperties[VersionKey] is int version && version == 1)) {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [VersionKey] = 1 });
            }
            PhotonView view = screen.GetComponent<PhotonView>();
            if (view == null) return component;
            // Lets the PhotonView discover RPC_ControlRecording on a component that may have just
            // been added.
            view.RefreshRpcMonoBehaviourCache();
            return component;
        }

        internal IEnumerator Begin(CameraRecording recording, IEnumerator original) {
            // Replaying the same video bumps the generation, for example 3 to 4; a different
            // video, or none before, starts at 1. checked throws rather than wrapping past
            // int.MaxValue.
            int generation = playback?.Video == recording.videoHandle.id ? checked(playback.Generation + 1) : 1;
            // The old playback is marked terminated so its Drive loop stops at its next step, and
            // the revision counter restarts for the new generation.
            if (playback != null) playback.Terminated = true;
            // Stops coroutines already running on the screen. The enumerator returned below is
            // started by the caller afterwards, so it is not affected.
            ui.StopAllCoroutines();
            Playback current = playback = new Playback {
                Video = recording.videoHandle.id,
                Generation = generation
            };
            issuedRevision = 0;
            return Drive(original, current, true);
        }

        internal IEnumerator Evaluation(IEnumerator original) {
            return playback == null ? original : Drive(original, playback, false);
        }

        internal void Forget() {
            if (playback != null) playback.Terminated = true;
            playback = null;
        }

        /// <summary>
        /// While paused, this yields null each frame without advancing the wrapped enumerator.
        /// Termination is noticed at the next loop check. Only the main wrapper clears Active when
        /// it ends, for any reason.
        /// </summary>
        private static IEnumerator Drive(IEnumerator original, Playback current, bool main) {
            try {
                while (!current.Terminated) {
                    if (current.Paused) {
                        yield return null;
                        continue;
                    }
                    if (!original.MoveNext()) yield break;
                    yield return original.Current;
                }
            } finally {
                (original as IDisposable)?.Dispose();
                if (main) current.Active = false;
            }
        }

        private void Update() {
            if (!Active) return;
            // Re-pauses the video player if it started playing while this playback is paused.
            if (Paused && ui.m_videoPlayer.isPlaying) ui.m_videoPlayer.Pause();
            if (!CanControl || ArchiveTerminal.Instance?.IsOpen == true) return;
            if (Plugin.Instance.PauseKey.IsDown()) Request(Paused ? Resume : Pause);
            if (Plugin.Instance.FinishKey.IsDown()) RequestFinish();
        }

        internal void RequestFinish() {
            if (Active) Request(Finish);
        }

        internal void RequestReplay() {
            if (!Active && playback != null) Request(Replay);
        }

        /// <summary>
        /// The new revision is one past the larger of the last issued and last applied, for example
        /// issued 2 and applied 5 gives 6. Requests stop once int.MaxValue is reached. AllViaServer
        /// means the master applies its own command through the same handler as everyone else.
        /// </summary>
        private void Request(byte command) {
            if (!CanControl || playback == null || issuedRevision == int.MaxValue) return;
            issuedRevision = Math.Max(issuedRevision, playback.Revision) + 1;
            photonView.RPC(nameof(RPC_ControlRecording), RpcTarget.AllViaServer,
                command, playback.Generation, issuedRevision, playback.Video.ToByteArray());
        }

        [PunRPC]
        private void RPC_ControlRecording(byte command, int generation, int revision, byte[] video, PhotonMessageInfo info) {
            Playback current = playback;
            // Accepted only from the current master, for the current video's 16-byte id, the
            // current generation and a strictly newer revision.
            if (!PhotonNetwork.InRoom || info.Sender != PhotonNetwork.MasterClient || current == null ||
                video == null || video.Length != 16 || current.Video != new Guid(video) ||
                generation != current.Generation || revision <= current.Revision ||
                command is < Pause or > Replay) return;
            if (command == Replay) {
                // Replay is accepted only after playback has ended; the other commands need it
                // still active.
                if (current.Active) return;
                current.Revision = revision;
                // Every client receives the RPC, so each one invokes the screen's private
                // RPCA_Replay locally.
                AccessTools.Method(typeof(UploadCompleteUI), "RPCA_Replay").Invoke(ui, Array.Empty<object>());
                return;
            }
            if (!current.Active) return;
            // The revision is recorded before the pause and resume checks, so a redundant command
            // still advances it.
            current.Revision = revision;
            if (command == Finish) Complete(current);
            else if (command == Pause) {
                if (current.Paused) return;
                current.Paused = true;
                ui.m_videoPlayer.Pause();
            } else {
                if (!current.Paused) return;
                current.Paused = false;
                // Resumes the video player only when the screen's m_canWatchVideo flag is true.
                if ((bool)AccessTools.Field(typeof(UploadCompleteUI), "m_canWatchVideo").GetValue(ui)) ui.m_videoPlayer.Play();
            }
        }

        private void Complete(Playback current) {
            // Takes the m_onPlayed callback out of the screen and clears the field, then invokes
            // it once below, after the views text is updated.
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(UploadCompleteUI), "m_onPlayed");
            Action original = field.GetValue(ui) as Action;
            field.SetValue(ui, null);
            current.Active = false;
            current.Terminated = true;
            current.Paused = false;
            ui.StopAllCoroutines();
            ui.m_videoPlayer.Stop();
            try {
                string viewsTitle = (string)AccessTools.Field(typeof(UploadCompleteUI), "m_ViewsText").GetValue(ui);
                int replayViews = (int)AccessTools.Field(typeof(UploadCompleteUI), "m_replayViews").GetValue(ui);
                ui.m_views.text = viewsTitle + ": " + BigNumbers.ViewsToString(replayViews);
                // Only the master sets the next objective.
                if (PhotonNetwork.IsMasterClient && PhotonGameLobbyHandler.Instance != null)
                    PhotonGameLobbyHandler.Instance.SetCurrentObjective(new GoToBedSuccessObjective());
                original?.Invoke();
            } catch (Exception ex) {
                Plugin.Instance?.ReportTerminalError(ex);
            } finally {
                ui.m_saveToDesktopGroup.gameObject.SetActive(true);
                ui.m_saveToDesktopGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Marks the playback ended so any wrapped coroutine stops at its next step.
        /// </summary>
        private void OnDisable() {
            if (playback == null) return;
            playback.Active = false;
            playback.Terminated = true;
        }

        /// <summary>
        /// A new record starts Active, unpaused, at revision 0.
        /// </summary>
        private sealed class Playback {
            internal Guid Video;
            internal bool Active = true, Paused, Terminated;
            internal int Generation, Revision;
        }
    }
}
