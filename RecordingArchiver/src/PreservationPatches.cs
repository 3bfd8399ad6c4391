/*
 * Harmony patches that stop the game's recording code from deleting or overwriting recording
 * files, and that report extraction failures instead of letting them escape. Several patches
 * rewrite method bodies so that calls to DirectoryInfo.Delete, File.Copy and TempSaveReceivedVideo
 * go to methods on Preservation. The ExtractRecording patches wrap both the completion callback
 * and the returned coroutine: a successful extraction is captured into the archive terminal, while
 * IO and access failures end the coroutine and report false. Stitching first preserves the
 * existing output files, and afterwards records which context produced the new recording.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RecordingArchiver.Core;
using Zorro.Recorder;

namespace RecordingArchiver {
    [HarmonyPatch]
    internal static class RecordingDeletionPatch {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> Targets() {
            // Each of these four methods calls DirectoryInfo.Delete(bool) somewhere in its body,
            // so all four get the same transpiler.
            yield return AccessTools.Method(typeof(RecordingsHandler), "OnCreated");
            yield return AccessTools.Method(typeof(RecordingsHandler), "DeleteDirectory");
            yield return AccessTools.Method(typeof(MainMenuHandler), "DeleteTempFolder");
            yield return AccessTools.Constructor(typeof(RecordingPipe), new[] { typeof(int), typeof(int), typeof(string) });
        }

        /// <summary>
        /// Hands Preservation.Replace the instruction stream, the Delete(bool) call to look for,
        /// and Preservation.DeleteDirectory as its substitute.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) =>
            Preservation.Replace(instructions,
                AccessTools.Method(typeof(DirectoryInfo), nameof(DirectoryInfo.Delete), new[] { typeof(bool) }),
                AccessTools.Method(typeof(Preservation), "DeleteDirectory"));
    }

    [HarmonyPatch]
    internal static class ExtractionCopyPatch {
        /// <summary>
        /// ExtractRecording is an iterator, so its File.Copy call runs inside the enumerator's
        /// MoveNext, and MoveNext is the method patched here.
        /// </summary>
        [HarmonyTargetMethod]
        private static MethodBase Target() =>
            AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RecordingsHandler), "ExtractRecording"));

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) =>
            Preservation.Replace(instructions,
                AccessTools.Method(typeof(File), nameof(File.Copy), new[] { typeof(string), typeof(string), typeof(bool) }),
                AccessTools.Method(typeof(Preservation), "Copy"));
    }

    [HarmonyPatch(typeof(RecordingsHandler), "ExtractRecording")]
    internal static class ExtractionFailurePatch {
        /// <summary>
        /// Replaces the callback argument with a wrapper. When extraction succeeds, the wrapper
        /// captures the recording first, and any error from that capture is reported rather than
        /// thrown. It then always forwards the same success value to the game's original callback.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CameraRecording recording, ref Action<bool> callback) {
            Action<bool> original = callback;
            callback = success => {
                if (success) {
                    try {
                        ArchiveTerminal.Instance?.Capture(recording, true);
                    } catch (Exception ex) {
                        Plugin.Instance?.ReportTerminalError(ex);
                    }
                }
                original(success);
            };
        }

        /// <summary>
        /// Receives the callback argument after the prefix has swapped it, so a failure reported by
        /// Guard also passes through the wrapper, which skips capture when the value is false.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Action<bool> callback, ref IEnumerator __result) =>
            __result = Guard(__result, callback);

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are turned into a reported failure plus
        /// callback(false). Other exceptions propagate unchanged, and the finally block disposes
        /// the wrapped enumerator whether it finishes, fails or is abandoned early.
        /// </summary>
        private static IEnumerator Guard(IEnumerator original, Action<bool> callback) {
            try {
                while (true) {
                    bool moved = false;
                    Exception failure = null;
                    // C# does not allow a yield inside a try that has a catch clause, so the
                    // exception is stored here and acted on after the try block.
                    try {
                        moved = original.MoveNext();
                    } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                        failure = ex;
                    }
                    if (failure != null) {
                        Plugin.Instance?.ReportExtractionError(failure);
                        callback(false);
                        yield break;
                    }
                    if (!moved) yield break;
                    yield return original.Current;
                }
            } finally {
                (original as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs after the constructor, once the pipe exists, and hands its directory argument to the
    /// plugin.
    /// </summary>
    [HarmonyPatch(typeof(RecordingPipe), MethodType.Constructor, new[] { typeof(int), typeof(int), typeof(string) })]
    internal static class RecordingPipeReadyPatch {
        [HarmonyPostfix]
        private static void Postfix(string directory) => Plugin.Instance?.RecordingDirectoryReady(directory);
    }

    [HarmonyPatch(typeof(PhotonSendVideoHandler), "RecieveClipChunk")]
    internal static class ReceivedClipWritePatch {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) =>
            Preservation.Replace(instructions,
                AccessTools.Method(typeof(PhotonSendVideoHandler), "TempSaveReceivedVideo"),
                AccessTools.Method(typeof(Preservation), "SaveReceived"));
    }

    [HarmonyPatch(typeof(LibVEStitcher), "StitchVideos")]
    internal static class StitchOverwritePatch {
        [HarmonyPrefix]
        private static bool Prefix(string outputDirectory, ref bool __result, out ArchiveContext __state) {
            Plugin plugin = Plugin.Instance ?? throw new IOException("Archiver unavailable; stitching refused.");
            __state = plugin.CurrentContext;
            if (!plugin.HandlesPath(outputDirectory)) {
                __state = null;
                return true;
            }
            try {
                plugin.Preserve(Path.Combine(outputDirectory, "fullRecording.webm"), true);
                plugin.Preserve(Path.Combine(outputDirectory, "videoList.txt"), true);
                return true;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                __state = null;
                __result = false;
                return false;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(string outputDirectory, bool __result, ArchiveContext __state) {
            // The new file's source is recorded only when the prefix handled this path, preserved
            // successfully and the stitch wrote the file.
            if (__state != null && __result)
                Plugin.Instance?.RememberSource(Path.Combine(outputDirectory, "fullRecording.webm"), __state);
        }
    }
}
