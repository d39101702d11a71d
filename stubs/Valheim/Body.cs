// Stand-in for the game (Valheim): the player model's body: a T-pose skeleton (Y up, facing +Z, the left
// side at -X, 1.8 tall), its readable skinned mesh and the armour meshes fitted to it, made in code.
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

/// <summary>
/// Builds in code the skeleton and skinned meshes worn by a player's or ragdoll's visual. Dress
/// creates one transform per entry of Names, parented by Parents and placed at its joint minus its
/// parent's joint, so Joints stay in the visual's space. Dress builds the body mesh only on its
/// first call, using bind poses from that first skeleton, and puts two cloth colliders on Spine1
/// and LeftUpLeg. MakeMesh turns each chain into 8-vertex rings, each vertex weighted fully to its
/// ring's bone, and joins only consecutive kept rings. Chest and Helmet read the cached body's bind
/// poses, so Dress must run before them. Cape builds its mesh once, so later calls ignore their
/// bones and renderer.
/// </summary>
internal static class BodyKit
{
    private const int Sides = 8;

    private static readonly string[] Names =
    {
        "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head",
        "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand",
        "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase"
    };
    private static readonly int[] Parents = { -1, 0, 1, 2, 3, 4, 3, 6, 7, 8, 3, 10, 11, 12, 0, 14, 15, 16, 0, 18, 19, 20 };
    // Rest joints in the visual's space.
    private static readonly Vector3[] Joints =
    {
        new Vector3(0f, 1f, 0f), new Vector3(0f, 1.1f, 0f), new Vector3(0f, 1.22f, 0f), new Vector3(0f, 1.36f, 0f),
        new Vector3(0f, 1.52f, 0f), new Vector3(0f, 1.62f, 0f),
        new Vector3(-0.06f, 1.46f, 0f), new Vector3(-0.18f, 1.46f, 0f), new Vector3(-0.46f, 1.46f, 0f), new Vector3(-0.72f, 1.46f, 0f),
        new Vector3(0.06f, 1.46f, 0f), new Vector3(0.18f, 1.46f, 0f), new Vector3(0.46f, 1.46f, 0f), new Vector3(0.72f, 1.46f, 0f),
        new Vector3(-0.1f, 0.95f, 0f), new Vector3(-0.1f, 0.52f, 0f), new Vector3(-0.1f, 0.09f, 0f), new Vector3(-0.1f, 0.02f, 0.14f),
        new Vector3(0.1f, 0.95f, 0f), new Vector3(0.1f, 0.52f, 0f), new Vector3(0.1f, 0.09f, 0f), new Vector3(0.1f, 0.02f, 0.14f)
    };

    // Rings of vertices along an axis: each at Origin + Axis * At, radius Ru across and Rv along Side.
    private sealed class Chain
    {
        public Vector3 Origin, Axis, Side;
        public (string Bone, float At, float Ru, float Rv)[] Rings;
    }

    private static readonly List<Chain> Chains = MakeChains();
    private static Mesh s_body, s_chest, s_helmet, s_cape;

    private static Chain C(Vector3 origin, Vector3 axis, Vector3 side, params (string, float, float, float)[] rings)
        => new Chain { Origin = origin, Axis = axis, Side = side, Rings = rings };

    // The torso (elliptical: wider across X than deep in Z) up through the head, then the round, thinner limbs.
    private static List<Chain> MakeChains()
    {
        List<Chain> chains = new List<Chain>
        {
            C(Vector3.zero, Vector3.up, Vector3.forward, ("Hips", 0.86f, 0.15f, 0.1f), ("Hips", 0.98f, 0.17f, 0.115f),
                ("Spine", 1.1f, 0.165f, 0.11f), ("Spine1", 1.22f, 0.16f, 0.105f), ("Spine1", 1.3f, 0.162f, 0.11f),
                ("Spine2", 1.38f, 0.185f, 0.12f), ("Spine2", 1.46f, 0.2f, 0.11f), ("Neck", 1.52f, 0.065f, 0.06f),
                ("Neck", 1.59f, 0.06f, 0.055f), ("Head", 1.63f, 0.085f, 0.09f), ("Head", 1.71f, 0.095f, 0.1f),
                ("Head", 1.78f, 0.07f, 0.075f), ("Head", 1.81f, 0.02f, 0.02f))
        };
        foreach (string s in new[] { "Left", "Right" })
        {
            float x = s == "Left" ? -1f : 1f;
            chains.Add(C(new Vector3(0f, 1.46f, 0f), new Vector3(x, 0f, 0f), Vector3.forward, (s + "Shoulder", 0.12f, 0.06f, 0.06f),
                (s + "Arm", 0.18f, 0.058f, 0.058f), (s + "Arm", 0.25f, 0.055f, 0.055f), (s + "Arm", 0.36f, 0.05f, 0.05f),
                (s + "ForeArm", 0.46f, 0.043f, 0.043f), (s + "ForeArm", 0.59f, 0.04f, 0.04f), (s + "Hand", 0.72f, 0.032f, 0.032f),
                (s + "Hand", 0.8f, 0.02f, 0.045f), (s + "Hand", 0.88f, 0.01f, 0.03f)));
            chains.Add(C(new Vector3(0.1f * x, 1f, 0f), new Vector3(0f, -1f, 0f), Vector3.forward, (s + "UpLeg", 0.05f, 0.085f, 0.085f),
                (s + "UpLeg", 0.16f, 0.08f, 0.08f), (s + "UpLeg", 0.32f, 0.07f, 0.07f), (s + "Leg", 0.48f, 0.055f, 0.055f),
                (s + "Leg", 0.64f, 0.055f, 0.055f), (s + "Leg", 0.86f, 0.04f, 0.04f)));
            chains.Add(C(new Vector3(0.1f * x, 0.05f, 0f), Vector3.forward, Vector3.up, (s + "Foot", -0.05f, 0.04f, 0.04f),
                (s + "Foot", 0.06f, 0.045f, 0.045f), (s + "ToeBase", 0.14f, 0.045f, 0.03f), (s + "ToeBase", 0.22f, 0.03f, 0.015f)));
        }
        return chains;
    }

    internal static Transform Node(string name, Transform parent, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    internal static Vector3 Joint(string bone) => Joints[Array.IndexOf(Names, bone)];

    // Body renderer "body" and skeleton "Armature" under the body node, the model list and the cloth colliders.
    internal static void Dress(VisEquipment vis, Transform node)
    {
        Transform body = Node("body", node, Vector3.zero), armature = Node("Armature", node, Vector3.zero);
        Transform[] bones = new Transform[Names.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            int p = Parents[i];
            bones[i] = Node(Names[i], p < 0 ? armature : bones[p], Joints[i] - (p < 0 ? Vector3.zero : Joints[p]));
        }
        if (s_body == null)
        {
            Matrix4x4[] bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix * body.localToWorldMatrix;
            s_body = MakeMesh("body", bind, 1f, b => true);
        }
        SkinnedMeshRenderer r = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        r.bones = bones;
        r.rootBone = bones[0];
        r.sharedMesh = s_body;
        vis.m_bodyModel = r;
        vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = s_body } };
        vis.m_clothColliders = new[] { Collider(bones[2], new Vector3(0.15f, 0.15f, 0.3f)), Collider(bones[14], new Vector3(0.08f, 0.065f, 0.4f)) };
    }

    // A capsule (start radius, end radius, length) on a child of the bone.
    private static ColliderComponent Collider(Transform bone, Vector3 size)
    {
        ColliderComponent c = Node("ClothCollider", bone, Vector3.zero).gameObject.AddComponent<ColliderComponent>();
        c.size = size;
        return c;
    }

    // Armour shares the body's bones and bind poses: the chest rings a bit wider, the helmet around the head.
    internal static Mesh Chest => s_chest != null ? s_chest : s_chest = MakeMesh("chest", s_body.bindposes, 1.12f, b => b == "Hips" || b.StartsWith("Spine"));

    internal static Mesh Helmet => s_helmet != null ? s_helmet : s_helmet = MakeMesh("helmet", s_body.bindposes, 1.15f, b => b == "Head");

    // Triangles join consecutive kept rings of a chain; each vertex is weighted to its ring's bone.
    private static Mesh MakeMesh(string name, Matrix4x4[] bind, float grow, Func<string, bool> keep)
    {
        List<Vector3> v = new List<Vector3>();
        List<BoneWeight> w = new List<BoneWeight>();
        List<int> t = new List<int>();
        foreach (Chain c in Chains)
        {
            Vector3 u = Vector3.Cross(c.Axis, c.Side);
            int prev = -1;
            foreach ((string bone, float at, float ru, float rv) in c.Rings)
            {
                if (!keep(bone)) { prev = -1; continue; }
                int start = v.Count, index = Array.IndexOf(Names, bone);
                for (int k = 0; k < Sides; k++)
                {
                    float a = k * 2f * Mathf.PI / Sides;
                    v.Add(c.Origin + c.Axis * at + u * (Mathf.Cos(a) * ru * grow) + c.Side * (Mathf.Sin(a) * rv * grow));
                    w.Add(new BoneWeight { boneIndex0 = index, weight0 = 1f });
                }
                for (int k = 0; prev >= 0 && k < Sides; k++)
                {
                    int a0 = prev + k, a1 = prev + (k + 1) % Sides, b0 = start + k, b1 = start + (k + 1) % Sides;
                    t.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
                }
                prev = start;
            }
        }
        return Finish(name, v, w, t, bind);
    }

    // The cape: a strip hanging behind the back, its top row on the shoulders (left, Spine2, right), the rest
    // on Cape_1 and Cape_2; bind poses from where the cape's own transforms stand.
    internal static Mesh Cape(Transform[] bones, Transform renderer)
    {
        if (s_cape != null) return s_cape;
        Matrix4x4[] bind = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix * renderer.localToWorldMatrix;
        float[,] rows = { { 1.47f, -0.13f, 0.2f }, { 1.2f, -0.16f, 0.22f }, { 0.92f, -0.18f, 0.24f }, { 0.62f, -0.2f, 0.26f } };
        List<Vector3> v = new List<Vector3>();
        List<BoneWeight> w = new List<BoneWeight>();
        List<int> t = new List<int>();
        for (int r = 0; r < 4; r++)
        {
            for (int k = 0; k < 3; k++)
            {
                v.Add(new Vector3((k - 1) * rows[r, 2], rows[r, 0], rows[r, 1]));
                w.Add(r == 0 ? new BoneWeight { boneIndex0 = k == 0 ? 1 : k == 1 ? 0 : 2, weight0 = 1f }
                    : r == 2 ? new BoneWeight { boneIndex0 = 3, weight0 = 0.5f, boneIndex1 = 4, weight1 = 0.5f }
                    : new BoneWeight { boneIndex0 = r == 1 ? 3 : 4, weight0 = 1f });
                if (r > 0 && k < 2)
                {
                    int a = (r - 1) * 3 + k, b = r * 3 + k;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
        }
        return s_cape = Finish("cape", v, w, t, bind);
    }

    private static Mesh Finish(string name, List<Vector3> v, List<BoneWeight> w, List<int> t, Matrix4x4[] bind)
    {
        Mesh m = new Mesh { name = name };
        m.vertices = v.ToArray();
        m.triangles = t.ToArray();
        m.boneWeights = w.ToArray();
        m.bindposes = bind;
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
