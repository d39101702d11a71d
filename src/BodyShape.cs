/*
 * Turns two additive sliders, weight and muscle, into per-region scale multipliers plus a belly
 * offset. From splits each slider into positive and negative halves and blends fixed per-region
 * targets for each. Neutral reports when the result changes nothing, and Key joins every value
 * into one string that is built on first read and reused afterward.
 */
using UnityEngine;

namespace ValheimPlayerScaling
{
    /// Per-region body scale multipliers, derived from our additive creation
    /// sliders. All multipliers default 1; BellyOut is an offset that defaults 0.
    internal class BodyShape
    {
        internal float Hips = 1, Butt = 1, Waist = 1, Belly = 1, BellyOut = 0,
                       Chest = 1, ChestFront = 1, Back = 1,
                       Thigh = 1, Knee = 1, Calf = 1, Ankle = 1, Foot = 1,
                       Shoulder = 1, Biceps = 1, Elbow = 1, ForeArm = 1,
                       Wrist = 1, Hand = 1, FrontLow = 1, FrontHips = 1;

        /// <summary>
        /// Exact float equality holds for the default state: From(0, 0) makes each term 1f plus
        /// zero products, so every multiplier is exactly 1 and BellyOut exactly 0.
        /// </summary>
        internal bool Neutral =>
            BellyOut == 0f && Hips == 1f && Waist == 1f && Belly == 1f &&
            Chest == 1f && ChestFront == 1f && Back == 1f && Butt == 1f &&
            Thigh == 1f && Knee == 1f && Calf == 1f && Ankle == 1f && Foot == 1f &&
            Shoulder == 1f && Biceps == 1f && Elbow == 1f && ForeArm == 1f &&
            Wrist == 1f && Hand == 1f && FrontLow == 1f && FrontHips == 1f;

        /// Build from the additive weight (-1..1) and muscle (-1..1) sliders.
        /// Each slider fans out into per-axis multipliers with a different
        /// strength/tie, so fat/muscle changes its own parts more than others.
        internal static BodyShape From(float weight, float muscle)
        {
            // Each slider splits into two non-negative halves, and only one of them can be
            // nonzero: weight 0.5 gives fat 0.5 and thin 0, while weight -1 gives thin 1.
            float fat = Mathf.Max(weight, 0f),
                  thin = Mathf.Max(-weight, 0f),
                  mus = Mathf.Max(muscle, 0f),
                  weak = Mathf.Max(-muscle, 0f);
            // V moves linearly from 1 toward each column's target by its half's amount. For Waist,
            // weight 0.5 gives 1 + 0.38 × 0.5 = 1.19, and weight -1 gives 0.82. Fat and muscle
            // terms add, so both sliders at 1 give Waist 1 + 0.38 - 0.06 = 1.32.
            float V(float f, float t, float m, float w) =>
                1f + (f - 1f) * fat + (t - 1f) * thin + (m - 1f) * mus + (w - 1f) * weak;
            return new BodyShape
            {
                //   fat,   thin,  muscle, weak
                Hips = V(1.22f, .90f, 1.00f, .97f),
                Butt = V(1.20f, .90f, 1.08f, .96f),
                Waist = V(1.38f, .82f, .94f, .95f),
                Belly = V(1.50f, .86f, .92f, .96f),
                BellyOut = 0.5f * fat,
                Chest = V(1.18f, .88f, 1.10f, .92f),
                ChestFront = V(1.32f, .90f, 1.28f, .93f),
                Back = V(1.14f, .90f, 1.20f, .93f),
                Thigh = V(1.30f, .83f, 1.25f, .90f),
                Knee = V(1.12f, .90f, 1.05f, .95f),
                Calf = V(1.22f, .84f, 1.25f, .90f),
                Ankle = V(1.08f, .90f, 1.03f, .96f),
                Foot = V(1.05f, .96f, 1.00f, 1.00f),
                Shoulder = V(1.12f, .90f, 1.32f, .90f),
                Biceps = V(1.28f, .80f, 1.50f, .85f),
                Elbow = V(1.12f, .88f, 1.10f, .94f),
                ForeArm = V(1.24f, .82f, 1.38f, .86f),
                Wrist = V(1.10f, .88f, 1.06f, .94f),
                Hand = V(1.06f, .95f, 1.06f, .98f),
                FrontLow = V(1.10f, .95f, 1.00f, 1.00f),
                FrontHips = V(1.16f, .95f, 1.02f, 1.00f),
            };
        }

        /// <summary>
        /// Holds the joined string; null until Key is first read.
        /// </summary>
        private string _key;
        internal string Key
        {
            get
            {
                if (_key != null) return _key;
                // Fields are joined in a fixed order with pipes, so shapes with equal values give
                // equal strings; number text follows the current culture.
                return _key = string.Join("|",
                    Hips, Butt, Waist, Belly, BellyOut, Chest, ChestFront, Back,
                    Thigh, Knee, Calf, Ankle, Foot, Shoulder, Biceps, Elbow,
                    ForeArm, Wrist, Hand, FrontLow, FrontHips);
            }
        }
    }
}
