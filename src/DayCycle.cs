/*
 * Reshapes the time-of-day curve so the daytime part of each cycle follows a configured share.
 * Three EnvMan prefixes replace vanilla entirely. RescaleDayFraction maps the raw day fraction
 * into the clock, and GetMorningStartSec puts dawn at the same offset. SkipToMorning uses that
 * offset to pick its target time. All three read Morning, so a change to DayShare moves dawn and
 * dusk consistently.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    /// <summary>
    /// Changes the daytime share of the day cycle: RescaleDayFraction maps [morning, 1 - morning]
    /// onto the daytime range 0.25-0.75, and the morning start used when sleeping follows the same
    /// share. Skipping to morning always targets the next morning and takes 12 seconds.
    /// </summary>
    internal static class DayCycle
    {
        /// <summary>
        /// (1 - 0.7) / 2 = 0.15.
        /// </summary>
        private const float VanillaMorning = 0.15f; // vanilla 70% day share

        public static ConfigEntry<float> DayShare;

        public static void Init()
        {
            DayShare = ConfigHelper.BindSynced("Day Cycle", "DayShare", 0.8f,
                "Share of the day cycle (20 real minutes) that is daytime, 06:00-18:00 on the clock. " +
                "0.7 = vanilla (14 min day / 6 min night), 0.8 = 16 min day / 4 min night. Less night " +
                "also means less time for night spawns and night cold.",
                new AcceptableValueRange<float>(0.5f, 0.95f));
        }

        /// <summary>
        /// Half the night share falls at each end of the cycle. A share of 0.8 gives 0.1: night
        /// until 0.1, then day until 0.9.
        /// </summary>
        private static float Morning => (1f - Mathf.Clamp(DayShare.Value, 0.5f, 0.95f)) / 2f;

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.RescaleDayFraction))]
        private static class RescalePatch
        {
            private static bool Prefix(float fraction, ref float __result)
            {
                var morning = Morning;
                var night = 1f - morning;
                // With morning 0.1, fraction 0.5 maps to 0.25 + 0.4 / 0.8 × 0.5 = 0.5; fraction
                // 0.05 maps to 0.125, and fraction 0.95 to 0.875.
                if (fraction >= morning && fraction <= night)
                {
                    __result = 0.25f + (fraction - morning) / (night - morning) * 0.5f;
                }
                else if (fraction < morning)
                {
                    __result = fraction / morning * 0.25f;
                }
                else
                {
                    __result = 0.75f + (fraction - night) / morning * 0.25f;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetMorningStartSec))]
        private static class MorningStartPatch
        {
            private static bool Prefix(EnvMan __instance, int day, ref double __result)
            {
                // A day's dawn is its start plus the morning share of its length. With 1200 s days
                // at share 0.8, day 3's morning starts at 3600 + 120 = 3720 s.
                __result = day * __instance.m_dayLengthSec + __instance.m_dayLengthSec * (double)Morning;
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
        private static class SkipToMorningPatch
        {
            private static bool Prefix(EnvMan __instance)
            {
                var t = ZNet.instance.GetTimeSeconds();
                // Shifting back by the morning offset makes a time before dawn count as the
                // previous day, so day + 1 is the upcoming dawn rather than one a full day later.
                var lastMorning = t - __instance.m_dayLengthSec * (double)Morning;
                var day = __instance.GetDay(lastMorning);
                var target = __instance.GetMorningStartSec(day + 1); // next morning, even before dawn
                __instance.m_skipTime = true;
                __instance.m_skipToTime = target;
                // The speed is the remaining seconds divided by 12, so the gap is covered in 12
                // seconds.
                __instance.m_timeSkipSpeed = (target - t) / 12.0;
                ZLog.Log($"Time {t}, day:{day}    nextm:{target}  skipspeed:{__instance.m_timeSkipSpeed}");
                return false;
            }
        }
    }
}
