using HarmonyLib;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using MelonLoader;
using UnityEngine;

namespace FlatPlayer
{
    /// In flat mode the OpenXR loader is skipped: it reports itself as done right away.
    [HarmonyPatch(typeof(XRApi), nameof(XRApi.InitializeXRLoader))]
    internal static class SkipXRLoaderPatch
    {
        /// <summary>
        /// Returning false skips the real loader; the completed task lets anything awaiting it
        /// carry on at once.
        /// </summary>
        private static bool Prefix(ref UniTask __result)
        {
            if (!Prefs.On) return true;
            MelonLogger.Msg("[FlatPlayer] skipping the OpenXR loader (flat mode)");
            __result = UniTask.CompletedTask;
            return false;
        }
    }

    /// In flat mode "no headset" counts as taken off, and SLZ's TimeManager pauses the game for it.
    /// So TimeManager.PAUSE is ignored in flat mode.
    [HarmonyPatch(typeof(TimeManager), nameof(TimeManager.PAUSE))]
    internal static class NoHeadsetPausePatch
    {
        private static bool _said;

        private static bool Prefix()
        {
            // Outside flat mode the game's own pause runs unchanged.
            if (!Prefs.On) return true;
            // The pause can fire repeatedly, so only the first one is logged.
            if (!_said)
            {
                _said = true;
                MelonLogger.Msg("[FlatPlayer] ignored a headset-off pause");
            }
            return false;
        }
    }

    public static class Unpause
    {
        /// If something paused the game (TimeManager sets _isPaused, the engine
        /// sets timeScale 0), unpause.
        public static void Check()
        {
            if (TimeManager._isPaused || Time.timeScale == 0f)
            {
                MelonLogger.Msg("[FlatPlayer] game was paused for the missing headset - resuming");
                // An exception from UNPAUSE is ignored, and the time scale and audio below are
                // still restored.
                try { TimeManager.UNPAUSE(); } catch { }
                if (Time.timeScale == 0f) Time.timeScale = 1f;
                AudioListener.pause = false;
            }
        }
    }
}
