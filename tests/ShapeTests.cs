/*
 * Checks how weight and muscle deform the player: body and armour meshes are swapped for shared
 * deformed copies, bones and cloth colliders are adjusted, and neutral values put every original
 * back. Other tests cover the body-part factors derived from the sliders, meshes the plugin leaves
 * alone (unreadable, mismatched bind poses, too many or orphan extra bones), restoring the bone
 * map when cloth setup throws, and capes that follow proxy bones instead of being reshaped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimPlayerScaling.Tests
{
    public class ShapeTests : GameTest
    {
        /// <summary>
        /// Widest absolute x among vertices whose first bone weight is Spine1, used as a waist
        /// measure.
        /// </summary>
        private static float Waist(SkinnedMeshRenderer body)
        {
            int spine1 = Array.FindIndex(body.bones, b => b.name == "Spine1");
            BoneWeight[] w = body.sharedMesh.boneWeights;
            return body.sharedMesh.vertices.Where((v, i) => w[i].boneIndex0 == spine1).Max(v => Mathf.Abs(v.x));
        }

        /// <summary>
        /// First skinned renderer, inactive ones included, whose name starts with the given prefix.
        /// </summary>
        private static SkinnedMeshRenderer Item(Player p, string name)
            => p.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name.StartsWith(name));

        /// <summary>
        /// Reads a field named size by reflection from a collider passed as a plain Component.
        /// </summary>
        private static Vector3 Size(Component collider) => (Vector3)collider.GetType().GetField("size", Any).GetValue(collider);

        /// <summary>
        /// Stores the data, forces the scaler to reapply and runs one frame.
        /// </summary>
        private static void Shape(Player p, string data)
        {
            ScaleValues.SetPlayerData(p, data);
            ScaleBody.Of(p).MarkDirty();
            Engine.Step(1);
        }

        // The console lines the plugin writes while run runs.
        private static string[] Logged(Action run)
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(console); }
            return log.ToString().Split('\n');
        }

        [Fact]
        public void WeightAndMuscleReshapeBodyAndArmourButNotTheHelmetAndNeutralRestoresAll()
        {
            Load();
            Player p = Player.SpawnLocal();
            VisEquipment vis = p.GetComponent<VisEquipment>();
            vis.SetChestItem("chest");
            vis.SetHelmetItem("helmet");
            // The body copy gets recalculated tangents so the test can see the reshape rewrite
            // them, and m_models[0] points at the same mesh so the two can be checked to stay in
            // step.
            Mesh withTangents = UnityEngine.Object.Instantiate(vis.m_bodyModel.sharedMesh);
            withTangents.RecalculateTangents();
            vis.m_bodyModel.sharedMesh = vis.m_models[0].m_mesh = withTangents;
            Engine.Step(2);
            Mesh body = vis.m_bodyModel.sharedMesh, chest = Item(p, "chest").sharedMesh, helmet = Item(p, "helmet").sharedMesh;
            Vector3[] bodyVertices = body.vertices;
            float waist = Waist(vis.m_bodyModel);
            Transform arm = Bone(p, "LeftArm");
            Vector3 armRest = arm.localPosition;

            Shape(p, "1|1|1|0.5");
            Engine.Step(2);

            // A deformed copy replaces the body mesh while the original's vertices stay as they
            // were; the waist widens by over a fifth, the arm bone moves, the chest is reshaped
            // and the helmet keeps its mesh.
            Assert.EndsWith("_VPS_Shape", vis.m_bodyModel.sharedMesh.name);
            Assert.Equal(bodyVertices, body.vertices);
            Assert.NotEqual(body.tangents, vis.m_bodyModel.sharedMesh.tangents);
            Assert.Same(vis.m_bodyModel.sharedMesh, vis.m_models[0].m_mesh);
            Assert.True(Waist(vis.m_bodyModel) > waist * 1.2f);
            Assert.True(Vector3.Distance(arm.localPosition, armRest) > 0.005f);
            Assert.EndsWith("_VPS_Shape", Item(p, "chest").sharedMesh.name);
            Assert.Same(helmet, Item(p, "helmet").sharedMesh);

            // Neutral values remove BodyShaper and put back every original mesh and the arm's rest
            // position.
            Shape(p, "1|1|0|0");

            Assert.Null(p.GetComponent<BodyShaper>());
            Assert.Same(body, vis.m_bodyModel.sharedMesh);
            Assert.Same(body, vis.m_models[0].m_mesh);
            Assert.Same(chest, Item(p, "chest").sharedMesh);
            Assert.Equal(armRest, arm.localPosition);
        }

        [Fact]
        public void SlidersFanOutIntoBodyParts()
        {
            // From(0.5, 0) gives hips 1.11 and BellyOut 0.25, From(-1, 1) gives biceps 1.30; only
            // exactly zero is neutral, and the key differs for a 0.05 muscle step but not for
            // equal inputs.
            BodyShape fat = BodyShape.From(0.5f, 0f), mixed = BodyShape.From(-1f, 1f);
            Assert.Equal(1.11f, fat.Hips, 4);
            Assert.Equal(0.25f, fat.BellyOut, 4);
            Assert.Equal(1.30f, mixed.Biceps, 4);
            Assert.True(BodyShape.From(0f, 0f).Neutral);
            Assert.False(BodyShape.From(0f, -0.05f).Neutral);
            Assert.Equal(fat.Key, BodyShape.From(0.5f, 0f).Key);
            Assert.NotEqual(fat.Key, BodyShape.From(0.5f, 0.05f).Key);
        }

        [Fact]
        public void PlayersWithTheSameShapeShareOneDeformedMesh()
        {
            Load();
            Player a = Player.SpawnLocal(), b = Player.SpawnLocal();
            Shape(a, "1|1|0.5|0");
            Shape(b, "1|1|0.5|0");

            // Both players end up with the very same deformed mesh instance, not two equal copies.
            Assert.Same(a.GetComponent<VisEquipment>().m_bodyModel.sharedMesh, b.GetComponent<VisEquipment>().m_bodyModel.sharedMesh);
        }

        [Fact]
        public void AMeshThatCantBeReadOrWhoseBindPosesDontMatchIsLeftWithOneWarning()
        {
            Load();
            Player p = Player.SpawnLocal();
            VisEquipment vis = p.GetComponent<VisEquipment>();
            vis.SetChestItem("chest");
            Engine.Step(2);
            SkinnedMeshRenderer chest = Item(p, "chest");
            Mesh odd = UnityEngine.Object.Instantiate(chest.sharedMesh);
            // Dropping the first bind pose leaves the chest's poses out of line with its bones;
            // the chest is left alone while the body is still reshaped, and shaping twice logs the
            // warning only once.
            odd.bindposes = odd.bindposes.Skip(1).ToArray();
            chest.sharedMesh = odd;
            string[] log = Logged(() => { Shape(p, "1|1|0.5|0"); Shape(p, "1|1|0.6|0"); });

            Assert.Same(odd, chest.sharedMesh);
            Assert.EndsWith("_VPS_Shape", vis.m_bodyModel.sharedMesh.name);
            Assert.Single(log, l => l.Contains("poses de osso"));

            Player q = Player.SpawnLocal();
            SkinnedMeshRenderer body = q.GetComponent<VisEquipment>().m_bodyModel;
            Mesh closed = UnityEngine.Object.Instantiate(body.sharedMesh);
            // UploadMeshData(true) frees the CPU copy and makes the mesh unreadable; it is kept as
            // is and warned about once across several frames.
            closed.UploadMeshData(true);
            body.sharedMesh = q.GetComponent<VisEquipment>().m_models[0].m_mesh = closed;
            log = Logged(() => { Shape(q, "1|1|0.5|0"); Engine.Step(3); });
            Assert.Same(closed, body.sharedMesh);
            Assert.Single(log, l => l.Contains("não é legível"));
        }

        // Bones the body lacks ride as extras on their nearest body ancestor; more than a quarter of them, or
        // one with no body ancestor, leaves the piece as it is.
        [Theory]
        [InlineData(7, true, true)]
        [InlineData(8, true, false)]
        [InlineData(1, false, false)]
        public void ExtraBonesAreFollowedOnlyWhenFewAndUnderTheBody(int extras, bool underBody, bool reshaped)
        {
            Load();
            Player p = Player.SpawnLocal();
            Engine.Step(1);
            SkinnedMeshRenderer body = p.GetComponent<VisEquipment>().m_bodyModel;
            SkinnedMeshRenderer r = new GameObject("strap").AddComponent<SkinnedMeshRenderer>();
            r.transform.SetParent(body.transform.parent, false);
            Transform[] more = Enumerable.Range(0, extras).Select(i => new GameObject("Extra" + i).transform).ToArray();
            // Extras sit under Spine2 or at the scene root, and their bind poses are built from
            // their current placement so the mesh matches its bones.
            foreach (Transform t in more) t.SetParent(underBody ? Bone(p, "Spine2") : null, false);
            Mesh mesh = UnityEngine.Object.Instantiate(body.sharedMesh);
            mesh.bindposes = mesh.bindposes.Concat(more.Select(t => t.worldToLocalMatrix * r.transform.localToWorldMatrix)).ToArray();
            r.bones = body.bones.Concat(more).ToArray();
            r.sharedMesh = mesh;
            Shape(p, "1|1|0.5|0");

            // Reshaping shows up as a new mesh on the strap renderer.
            Assert.Equal(reshaped, r.sharedMesh != mesh);
        }

        [Fact]
        public void BoneMapIsRestoredEvenWhenSetupClothThrows()
        {
            Load();
            Player p = Player.SpawnLocal();
            VisEquipment vis = p.GetComponent<VisEquipment>();
            Shape(p, "1|1|1|0");
            HarmonyLib.Harmony h = new HarmonyLib.Harmony("tests.throwing");
            // The patch runs last and throws during cloth setup; afterwards every bone map entry
            // must again point to a transform of its own name, so any swap made for the setup was
            // undone.
            h.Patch(typeof(VisEquipment).GetMethod("SetupCloth", Any),
                new HarmonyLib.HarmonyMethod(typeof(ShapeTests).GetMethod(nameof(Throw), Any)) { priority = HarmonyLib.Priority.Last });
            try
            {
                vis.SetShoulderItem("cape");
                Engine.Step(1);
            }
            finally { h.UnpatchAll("tests.throwing"); }

            var map = (Dictionary<string, Transform>)typeof(VisEquipment).GetField("m_boneMap", Any).GetValue(vis);
            Assert.All(map, kv => Assert.Equal(kv.Key, kv.Value.name));
        }

        // Runs after the plugin's prefix has swapped the bone map in.
        private static void Throw() => throw new InvalidOperationException("cloth setup failed");

        [Fact]
        public void EquipmentWhileShapedIsReshapedCapesFollowProxiesAndCollidersGrow()
        {
            Load();
            Player p = Player.SpawnLocal();
            VisEquipment vis = p.GetComponent<VisEquipment>();
            Component[] colliders = vis.m_clothColliders.Cast<Component>().ToArray();
            Vector3[] sizes = colliders.Select(Size).ToArray();
            Shape(p, "1|1|1|1");
            // Items equipped after shaping are reshaped as they arrive.
            vis.SetChestItem("chest");
            vis.SetShoulderItem("cape");
            Engine.Step(3);

            Assert.EndsWith("_VPS_Shape", Item(p, "chest").sharedMesh.name);
            // The cape under MagicaCloth keeps its mesh but is bound to proxy bones ending in
            // _VPS_Cape, which stay out of the bone map, and a pre-simulation hook is registered.
            SkinnedMeshRenderer cape = p.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.GetComponentInParent<MagicaCloth2.MagicaCloth>(true) != null);
            Assert.DoesNotContain("_VPS_Shape", cape.sharedMesh.name);
            Assert.Contains(cape.bones, b => b.name.EndsWith("_VPS_Cape"));
            var map = (Dictionary<string, Transform>)typeof(VisEquipment).GetField("m_boneMap", Any).GetValue(vis);
            Assert.DoesNotContain(map.Values, t => t.name.EndsWith("_VPS_Cape"));
            Assert.NotNull(MagicaCloth2.MagicaManager.OnPreSimulation);
            // Each cloth collider grows in x while shaped, and neutral values restore the exact
            // original sizes.
            Assert.All(colliders.Zip(sizes), c => Assert.True(Size(c.First).x > c.Second.x));

            Shape(p, "1|1|0|0");
            Assert.Equal(sizes, colliders.Select(Size));
        }
    }
}
