// Stand-in for the race plugin (GUID galvomex.valheimracesfantasy): a BepInEx plugin that gives every
// player its race's body shape through a RaceBodyShape component.
using BepInEx;
using UnityEngine;

namespace RacePlugin
{
    [BepInPlugin("galvomex.valheimracesfantasy", "RacePlugin", "1.0.0")]
    public class RacePlugin : BaseUnityPlugin
    {
        private void Update()
        {
            foreach (Player p in FindObjectsByType<Player>(FindObjectsSortMode.None))
            {
                if (p.GetComponent<RaceBodyShape>() != null) continue;
                p.gameObject.AddComponent<RaceBodyShape>().ApplyNow();
            }
        }
    }

    // The race's proportions: multipliers named like the body parts, BellyOut an offset.
    public class RaceShape
    {
        public float Hips = 0.95f, Waist = 0.9f, Chest = 1.05f, Thigh = 0.95f, Shoulder = 0.9f, BellyOut = 0f;
        public float EarLength = 1.3f;
    }

    // Applies its shape in a plain way: each part scales its bone across the body (x and z).
    public class RaceBodyShape : MonoBehaviour
    {
        public RaceShape Shape = new RaceShape();
        private Transform _earSpace;
        private Mesh _earMesh;

        public void HideEars(Transform earSpace, Mesh earMesh)
        {
            _earSpace = earSpace;
            _earMesh = earMesh;
            earSpace.gameObject.SetActive(false);
        }

        public void ApplyNow()
        {
            Scale("Hips", Shape.Hips);
            Scale("Spine1", Shape.Waist * (1f + Shape.BellyOut));
            Scale("Spine2", Shape.Chest);
            Scale("LeftUpLeg", Shape.Thigh);
            Scale("RightUpLeg", Shape.Thigh);
            Scale("LeftShoulder", Shape.Shoulder);
            Scale("RightShoulder", Shape.Shoulder);
        }

        private void Scale(string bone, float f)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == bone) t.localScale = new Vector3(f, 1f, f);
        }
    }
}
