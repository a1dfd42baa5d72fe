/*
 * Decides whether a dream text comes from the DreamTexts being shown right now and is an ordinary
 * vanilla entry. Only then may a shared dream replace it. Source is set only around
 * SleepText.ShowDreamText by DreamPresentationPatch, which restores the previous value in a
 * finalizer. Allows answers false for any mismatch, pending or playing cinematic, missing data or
 * exception.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using WhySleepAlone.Model;

namespace WhySleepAlone.Text
{
    internal static class VanillaDreamGuard
    {
        /// <summary>
        /// Null when the field is absent, which makes Allows always return false.
        /// </summary>
        private static readonly FieldInfo PendingCinematic =
            AccessTools.Field(typeof(CinematicsManager), "m_dreamCinematic");

        internal static DreamTexts Source;

        internal static bool Allows(DreamTexts source, DreamTexts.DreamText result)
        {
            try
            {
                if (Source != source || result == null || PendingCinematic == null ||
                    !CinematicsManager.s_instance)
                {
                    return false;
                }
                // A non-empty pending cinematic name means a scripted dream is queued.
                if (CinematicsManager.IsStartedPlaying() || CinematicsManager.IsPlaying() ||
                    !string.IsNullOrEmpty(PendingCinematic.GetValue(null) as string))
                {
                    return false;
                }
                if (result.m_trueKeys == null || result.m_falseKeys == null ||
                    source.m_texts == null)
                {
                    return false;
                }
                if (!VanillaDreamPolicy.IsOrdinary(result.m_text, result.m_chanceToDream,
                        result.m_trueKeys.Count, result.m_falseKeys.Count))
                {
                    return false;
                }
                // Reference equality proves the result is one of the source's own entries, not a
                // substituted copy.
                foreach (DreamTexts.DreamText text in source.m_texts)
                {
                    if (ReferenceEquals(text, result))
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SleepText), "ShowDreamText")]
    internal static class DreamPresentationPatch
    {
        static void Prefix(SleepText __instance, out DreamTexts __state)
        {
            // The previous Source is saved so the finalizer restores it even if ShowDreamText
            // throws.
            __state = VanillaDreamGuard.Source;
            VanillaDreamGuard.Source = __instance.m_dreamTexts;
        }

        static System.Exception Finalizer(System.Exception __exception, DreamTexts __state)
        {
            VanillaDreamGuard.Source = __state;
            return __exception;
        }
    }
}
