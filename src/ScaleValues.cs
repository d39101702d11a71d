/*
 * Holds a player's height, weight and muscle values and stores them as a versioned, pipe-separated
 * string under one key in the player's custom data. Values are snapped to fixed ranges and steps
 * both before saving and after parsing, so stored and loaded values agree. Default values are
 * never stored: they serialize to an empty string, and writing that removes the key.
 */
using System.Globalization;
using UnityEngine;

namespace ValheimPlayerScaling
{
    /// <summary>
    /// A player's scale, stored in the game's own per-player custom data
    /// (Player.m_customData).
    /// </summary>
    internal struct ScaleValues
    {
        internal const string CustomDataKey = "ValheimPlayerScaling";

        internal const string ZdoKey = "ValheimPlayerScaling_Data";
        private const string Version = "1";

        internal float Height;
        internal float Weight;
        internal float Muscle;

        internal static ScaleValues Default => new ScaleValues { Height = 1f };

        /// <summary>
        /// Height is compared approximately, but weight and muscle must be exactly zero; snapping
        /// makes small non-zero shapes exact multiples of 0.05.
        /// </summary>
        internal bool IsDefault => Mathf.Approximately(Height, 1f) && Weight == 0f && Muscle == 0f;

        internal bool HasShape => Weight != 0f || Muscle != 0f;

        internal ScaleValues Snapped()
        {
            // Height is clamped to 0.5–1.5 in 0.01 steps, and weight and muscle to -1–1 in 0.05
            // steps; for example, 0.37 becomes 7.4, then 7, then 0.35.
            return new ScaleValues
            {
                Height = Mathf.Round(Mathf.Clamp(Height, 0.5f, 1.5f) * 100f) / 100f,
                Weight = Mathf.Round(Mathf.Clamp(Weight, -1f, 1f) * 20f) / 20f,
                Muscle = Mathf.Round(Mathf.Clamp(Muscle, -1f, 1f) * 20f) / 20f,
            };
        }

        internal bool Same(ScaleValues o)
        {
            return Mathf.Approximately(Height, o.Height)
                && Mathf.Approximately(Weight, o.Weight)
                && Mathf.Approximately(Muscle, o.Muscle);
        }

        internal string Serialize()
        {
            ScaleValues s = Snapped();
            if (s.IsDefault) return "";
            // For example, height 1.1, weight -0.25 and muscle 0 give "1|1.1|-0.25|0".
            return string.Join("|", Version, F(s.Height), F(s.Weight), F(s.Muscle));
        }

        internal static ScaleValues Parse(string data)
        {
            ScaleValues v = Default;
            if (string.IsNullOrEmpty(data)) return v;
            var p = data.Split('|');
            // Fewer than four fields or a different version yields defaults; fields beyond the
            // fourth are ignored.
            if (p.Length < 4 || p[0] != Version) return v;
            // Each field that fails to parse falls back to its own default without affecting the
            // others.
            v.Height = P(p[1], 1f);
            v.Weight = P(p[2], 0f);
            v.Muscle = P(p[3], 0f);
            return v.Snapped();
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator, matching how P reads it back.
        /// </summary>
        private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        private static float P(string s, float def)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
        }

        internal static string GetPlayerData(Player p)
        {
            return p != null && p.m_customData != null && p.m_customData.TryGetValue(CustomDataKey, out var s) ? s ?? "" : "";
        }

        internal static void SetPlayerData(Player p, string data)
        {
            if (p == null || p.m_customData == null) return;
            if (string.IsNullOrEmpty(data)) p.m_customData.Remove(CustomDataKey);
            else p.m_customData[CustomDataKey] = data;
        }

        internal static float ClampHeight(float h)
        {
            float lo = Plugin.CfgMinHeight != null ? Plugin.CfgMinHeight.Value : 0.85f;
            float hi = Plugin.CfgMaxHeight != null ? Plugin.CfgMaxHeight.Value : 1.15f;
            // Each bound is widened to include 1, so a configured minimum of 1.1 and maximum of
            // 1.3 clamp to [1, 1.3].
            return Mathf.Clamp(h, Mathf.Min(lo, 1f), Mathf.Max(hi, 1f));
        }
    }
}
