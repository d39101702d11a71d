// Stand-in for the MagicaCloth2 cloth asset the game ships: the manager's frame step, the cloth component
// and the cloth colliders.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public static class MagicaManager
    {
        public static Action OnPreSimulation;
        internal static readonly List<MagicaCloth> Cloths = new List<MagicaCloth>();
        private static int s_frame = -1;

        // Once a frame, from any cloth's LateUpdate: the pre-simulation callbacks, then each cloth's step.
        internal static void Step()
        {
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;
            OnPreSimulation?.Invoke();
            foreach (MagicaCloth cloth in Cloths.ToArray())
                if (cloth != null && cloth.isActiveAndEnabled) cloth.Simulate();
        }
    }

    public class MagicaCloth : MonoBehaviour
    {
        // Where the cloth's bones stood at the last step, as the simulation reads them.
        public Vector3[] bonePositions = new Vector3[0];

        private void OnEnable() => MagicaManager.Cloths.Add(this);

        private void OnDisable() => MagicaManager.Cloths.Remove(this);

        private void LateUpdate() => MagicaManager.Step();

        // The plain cloth step: read the renderer's bones in world space.
        internal void Simulate()
        {
            SkinnedMeshRenderer r = GetComponentInChildren<SkinnedMeshRenderer>(true);
            Transform[] bones = r != null ? r.bones : new Transform[0];
            bonePositions = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++) bonePositions[i] = bones[i] != null ? bones[i].position : Vector3.zero;
        }
    }

    // A capsule: size is (start radius, end radius, length); a change takes effect at UpdateParameters.
    public class ColliderComponent : MonoBehaviour
    {
        [SerializeField] internal Vector3 size;
        public Vector3 appliedSize;

        private void OnEnable() => UpdateParameters();

        public void UpdateParameters() => appliedSize = size;
    }
}
