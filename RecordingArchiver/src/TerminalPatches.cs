/*
 * Harmony patches that fit the archive terminal into the game's own flows. While the terminal is
 * open it takes over the escape menu, input, look and cursor. Alias recordings get their directory
 * from the terminal, are kept from clip disposal, and hide desktop export unless a full recording
 * exists. The payment patches carry a RewardTicket in a thread-static slot: playback callbacks and
 * delayed calls are wrapped so the ticket is still current when the game later adds quota or
 * money. The master client then asks the terminal whether that phase may pay. Other patches attach
 * a reward receipt to room property writes and clear the failed-extraction flag while alias videos
 * are evaluated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using RecordingArchiver.Core;
using UnityEngine;

namespace RecordingArchiver
{
    /// <summary>
    /// Targets the parameterless Toggle; while the terminal is open, Escape closes it and the game
    /// menu does not open.
    /// </summary>
    [HarmonyPatch(typeof(EscapeMenu), nameof(EscapeMenu.Toggle), new Type[0])]
    static class TerminalEscapeMenuPatch { [HarmonyPrefix] static bool Prefix() { if (ArchiveTerminal.Instance?.IsOpen != true) return true; ArchiveTerminal.Instance.CloseFromGameMenu(); return false; } }
    /// <summary>
    /// Alias recordings take their directory from the terminal; a null answer lets the game compute
    /// the usual path.
    /// </summary>
    [HarmonyPatch(typeof(CameraRecording), nameof(CameraRecording.GetDirectory))]
    static class AliasDirectoryPatch { [HarmonyPrefix] static bool Prefix(CameraRecording __instance, ref string __result) { var value = ArchiveTerminal.Instance?.AliasDirectory(__instance.videoHandle.id); if (value == null) return true; __result = value; return false; } }
    /// <summary>
    /// Alias recordings are never disposed; others are captured into the catalog first, and a
    /// capture error is reported without stopping disposal.
    /// </summary>
    [HarmonyPatch(typeof(CameraRecording), nameof(CameraRecording.DisposeClips))]
    static class PreservePlaybackSnapshotPatch { [HarmonyPrefix] static bool Prefix(CameraRecording __instance) { var archive = ArchiveTerminal.Instance; if (archive == null) return true; if (archive.IsAlias(__instance.videoHandle.id)) return false; try { archive.Capture(__instance); } catch (Exception exception) { Plugin.Instance?.ReportTerminalError(exception); } return true; } }
    /// <summary>
    /// This postfix can only turn input off, never turn it on.
    /// </summary>
    [HarmonyPatch(typeof(GlobalInputHandler), nameof(GlobalInputHandler.CanTakeInput))]
    static class TerminalInputPatch { [HarmonyPostfix] static void Postfix(ref bool __result) { if (ArchiveTerminal.Instance?.BlocksInput == true) __result = false; } }
    /// <summary>
    /// Only the local player's look is locked.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HasLockedInput))]
    static class TerminalLookPatch { [HarmonyPostfix] static void Postfix(Player __instance, ref bool __result) { if (__instance == Player.localPlayer && ArchiveTerminal.Instance?.BlocksInput == true) __result = true; } }
    /// <summary>
    /// Runs after the handler's Update, so these cursor settings win each frame while the terminal
    /// is open.
    /// </summary>
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    static class TerminalCursorPatch { [HarmonyPostfix] static void Postfix() { if (ArchiveTerminal.Instance?.IsOpen == true) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; } } }
    /// <summary>
    /// The export button is hidden only for alias recordings that lack fullRecording.webm; a null
    /// or non-alias recording keeps it visible.
    /// </summary>
    [HarmonyPatch(typeof(SaveVideoToDesktopInteractable), "SetRecording")]
    static class AliasExportAvailabilityPatch { [HarmonyPostfix] static void Postfix(SaveVideoToDesktopInteractable __instance, CameraRecording recording) { var directory = recording == null ? null : ArchiveTerminal.Instance?.AliasDirectory(recording.videoHandle.id); __instance.gameObject.SetActive(directory == null || File.Exists(Path.Combine(directory, "fullRecording.webm"))); } }
    static class TerminalPayments
    {
        /// <summary>
        /// ThreadStatic, so each thread has its own current ticket, set inside Wrap or by the
        /// extraction patch.
        /// </summary>
        [ThreadStatic] internal static RewardTicket Current;
        /// <summary>
        /// The previous ticket is restored in finally, so nested wraps and exceptions leave the
        /// outer ticket in place.
        /// </summary>
        internal static Action Wrap(Action callback, RewardTicket ticket) => () => { var previous = Current; Current = ticket; try { callback(); } finally { Current = previous; } };
        /// <summary>
        /// A disc alias uses the disc's payment key, its alias id in "N" form and its pending and
        /// repeat flags; any other recording derives the key from its video id and, with no
        /// terminal, gets a fresh random epoch.
        /// </summary>
        internal static RewardTicket Ticket(CameraRecording recording)
        {
            var disc = ArchiveTerminal.Instance?.Definition(recording.videoHandle.id);
            return disc != null ? new RewardTicket { Epoch = ArchiveTerminal.Instance.RewardEpoch, SourceKey = disc.PaymentKey, Token = Guid.Parse(disc.AliasId).ToString("N"), PayPending = disc.PayPending, AllowRepeat = disc.AllowRepeat } : new RewardTicket { Epoch = ArchiveTerminal.Instance?.RewardEpoch ?? Guid.NewGuid().ToString("N"), SourceKey = TerminalProtocol.PaymentKey(recording.videoHandle.id.ToString()), Token = recording.videoHandle.id.ToString("N") };
        }
        /// <summary>
        /// With no ticket, no terminal or on a non-master client the native add goes ahead;
        /// otherwise the terminal decides, and false skips the add.
        /// </summary>
        internal static bool Apply(RewardPhase phase) => Current == null || ArchiveTerminal.Instance == null || !PhotonNetwork.IsMasterClient || ArchiveTerminal.Instance.ApplyReward(Current, phase);
    }
    /// <summary>
    /// Wraps only when rewards are ready or the video is an alias, so onPlayed runs later with this
    /// video's ticket current.
    /// </summary>
    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideos))]
    static class NativePlaybackPaymentPatch { [HarmonyPrefix] static void Prefix(CameraRecording playableVideo, ref Action onPlayed) { if (onPlayed != null && ArchiveTerminal.Instance is var archive && archive != null && (archive.RewardsReady || archive.IsAlias(playableVideo.videoHandle.id))) onPlayed = TerminalPayments.Wrap(onPlayed, TerminalPayments.Ticket(playableVideo)); } }
    /// <summary>
    /// A delayed call made while a ticket is current carries that ticket, since the thread-static
    /// slot would be restored before the call runs.
    /// </summary>
    [HarmonyPatch(typeof(MonoFunctions), nameof(MonoFunctions.DelayCall))]
    static class DeferredPaymentPatch { [HarmonyPrefix] static void Prefix(ref Action actionToDo) { if (actionToDo != null && TerminalPayments.Current != null) actionToDo = TerminalPayments.Wrap(actionToDo, TerminalPayments.Current); } }
    /// <summary>
    /// Per phase, score or money is set to 0 when the terminal would not pay that phase for this
    /// video.
    /// </summary>
    [HarmonyPatch(typeof(UploadCompleteState), nameof(UploadCompleteState.PlayVideo))]
    static class NativePaymentAmountsPatch { [HarmonyPrefix] static void Prefix(CameraRecording recording, ref int score, ref int money) { var archive = ArchiveTerminal.Instance; if (archive == null || !archive.RewardsReady && !archive.IsAlias(recording.videoHandle.id)) return; var ticket = TerminalPayments.Ticket(recording); if (!archive.CanReward(ticket, RewardPhase.Quota)) score = 0; if (!archive.CanReward(ticket, RewardPhase.Money)) money = 0; } }
    /// <summary>
    /// Only "$" amounts are rewritten to "$0", and only when the terminal answers false; with no
    /// terminal the text is left.
    /// </summary>
    [HarmonyPatch(typeof(UserInterface), nameof(UserInterface.ShowMoneyNotification))]
    static class ActualPaymentNotificationPatch { [HarmonyPrefix] static void Prefix(ref string money) { if (TerminalPayments.Current != null && money != null && money.StartsWith("$", StringComparison.Ordinal) && ArchiveTerminal.Instance?.CanReward(TerminalPayments.Current, RewardPhase.Money) == false) money = "$0"; } }
    /// <summary>
    /// Returning false skips the game's quota add.
    /// </summary>
    [HarmonyPatch(typeof(RoomStatsHolder), nameof(RoomStatsHolder.AddQuota))]
    static class NativeQuotaPaymentPatch { [HarmonyPrefix] static bool Prefix() => TerminalPayments.Apply(RewardPhase.Quota); }
    /// <summary>
    /// Returning false skips the game's money add.
    /// </summary>
    [HarmonyPatch(typeof(RoomStatsHolder), nameof(RoomStatsHolder.AddMoney))]
    static class NativeMoneyPaymentPatch { [HarmonyPrefix] static bool Prefix() => TerminalPayments.Apply(RewardPhase.Money); }
    /// <summary>
    /// On the master client, for the current room, a write that holds both "m" and "cq" gets the
    /// terminal's receipt added, so it goes out in the same property update.
    /// </summary>
    [HarmonyPatch(typeof(Photon.Realtime.Room), nameof(Photon.Realtime.Room.SetCustomProperties))]
    static class AtomicRewardReceiptPatch { [HarmonyPrefix] static void Prefix(Photon.Realtime.Room __instance, ExitGames.Client.Photon.Hashtable propertiesToSet) { if (PhotonNetwork.IsMasterClient && ReferenceEquals(__instance, PhotonNetwork.CurrentRoom) && propertiesToSet != null && propertiesToSet.ContainsKey("m") && propertiesToSet.ContainsKey("cq")) ArchiveTerminal.Instance?.AttachRewardReceipt(propertiesToSet); } }
    /// <summary>
    /// __state keeps the prior ticket; for a failed extraction by the master client itself with
    /// rewards ready, the ticket of the machine's video, read by reflection, is made current, and
    /// Finalizer restores the prior one even if the RPC throws.
    /// </summary>
    [HarmonyPatch(typeof(ExtractVideoMachine), nameof(ExtractVideoMachine.RPC_ExtractDone))]
    static class FailedExtractionPaymentPatch { [HarmonyPrefix] static void Prefix(ExtractVideoMachine __instance, int playerID, bool success, out RewardTicket __state) { __state = TerminalPayments.Current; if (!PhotonNetwork.IsMasterClient || success || playerID != PhotonNetwork.MasterClient.ActorNumber || ArchiveTerminal.Instance?.RewardsReady != true) return; var field = AccessTools.Field(typeof(ExtractVideoMachine), "m_videoHandle"); if (RecordingsHandler.TryGetRecording((VideoHandle)field.GetValue(__instance), out var recording)) TerminalPayments.Current = TerminalPayments.Ticket(recording); } [HarmonyFinalizer] static void Finalizer(RewardTicket __state) => TerminalPayments.Current = __state; }
    [HarmonyPatch]
    static class AliasEvaluationPatch
    {
        /// <summary>
        /// Carries the machine and its original flag from prefix to finalizer.
        /// </summary>
        private sealed class ExtractionFlag { internal ExtractVideoMachine Machine; internal bool Value; }
        [HarmonyTargetMethods] static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets() { yield return AccessTools.Method(typeof(UploadVideoStation), nameof(UploadVideoStation.RPC_UploadFlashcard)); yield return AccessTools.Method(typeof(UploadVideoStation), nameof(UploadVideoStation.RPC_OnEvaluationComplete)); }
        /// <summary>
        /// The 16-byte check guards the Guid constructor; for an alias video, m_failedExtraction is
        /// cleared for the call and its prior value is kept.
        /// </summary>
        [HarmonyPrefix] static void Prefix(UploadVideoStation __instance, byte[] videoHandleData, out ExtractionFlag __state) { __state = new ExtractionFlag(); if (videoHandleData == null || videoHandleData.Length != 16 || ArchiveTerminal.Instance?.IsAlias(new Guid(videoHandleData)) != true) return; var extractor = AccessTools.Field(typeof(UploadVideoStation), "m_extractVideoMachine").GetValue(__instance) as ExtractVideoMachine; if (extractor == null) return; __state.Machine = extractor; var field = AccessTools.Field(typeof(ExtractVideoMachine), "m_failedExtraction"); __state.Value = (bool)field.GetValue(extractor); field.SetValue(extractor, false); }
        /// <summary>
        /// Restores the flag after the call, even on an exception; does nothing when the prefix
        /// recorded no machine.
        /// </summary>
        [HarmonyFinalizer] static void Finalizer(ExtractionFlag __state) { if (__state?.Machine != null) AccessTools.Field(typeof(ExtractVideoMachine), "m_failedExtraction").SetValue(__state.Machine, __state.Value); }
    }
}
