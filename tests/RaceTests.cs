/*
 * Checks cooperation with a loaded race plugin through RaceCompat: height is left to the race,
 * while weight and muscle are folded into the race's own body shape, which is rebuilt only when
 * the values change and handed back intact when Apply receives null.
 */
using System.Linq;
using RacePlugin;
using UnityEngine;
using Xunit;

namespace ValheimPlayerScaling.Tests
{
    public class RaceTests : GameTest
    {
        [Fact]
        public void WithARacePluginHeightStaysTheRacesAndTheShapeGoesIntoTheRacesBody()
        {
            Load(typeof(RacePlugin.RacePlugin));
            Player p = Player.SpawnLocal();
            PlayerCustomizaton pc = OpenScreen(p);
            ScaleValues.SetPlayerData(p, "1|1.2|0.5|0");
            Engine.Step(35);

            // Height stays the race's, so the visual keeps 1, no BodyShaper is added and the
            // height row is hidden; our factors multiply the race's hips, waist and chest,
            // BellyOut is added, and EarLength is untouched.
            RaceShape race = new RaceShape(), shape = p.GetComponent<RaceBodyShape>().Shape;
            BodyShape ours = BodyShape.From(0.5f, 0f);
            Assert.True(Plugin.RaceMod);
            Assert.Equal(1f, Visual(p).localScale.y);
            Assert.Null(p.GetComponent<BodyShaper>());
            Assert.False(Panel(pc).Find("Row_0").gameObject.activeSelf);
            Assert.Equal(race.Hips * ours.Hips, shape.Hips, 4);
            Assert.Equal(race.Waist * ours.Waist, shape.Waist, 4);
            Assert.Equal(race.BellyOut + ours.BellyOut, shape.BellyOut, 4);
            Assert.Equal(race.EarLength, shape.EarLength);
            Assert.Equal(race.Chest * ours.Chest, Bone(p, "Spine2").localScale.x, 4);
        }

        [Fact]
        public void RaceShapeIsRebuiltOnlyOnChangeFollowsTheRaceAndComesBackAtNeutral()
        {
            Load(typeof(RacePlugin.RacePlugin));
            Player p = Player.SpawnLocal();
            Engine.Step(2);
            Transform ears = new GameObject("Ears").transform;
            ears.SetParent(Bone(p, "Head"), false);
            p.GetComponent<RaceBodyShape>().HideEars(ears, new Mesh());
            BodyShape ours = BodyShape.From(0.5f, 0f);

            // Applying an equal shape twice keeps the same RaceBodyShape instance and its private
            // ear state instead of rebuilding them.
            RaceCompat.Apply(p.gameObject, ours);
            RaceBodyShape built = p.GetComponent<RaceBodyShape>();
            RaceCompat.Apply(p.gameObject, BodyShape.From(0.5f, 0f));
            Assert.Same(built, p.GetComponent<RaceBodyShape>());
            Assert.Same(ears, typeof(RaceBodyShape).GetField("_earSpace", Any).GetValue(built));

            // A shape set from outside becomes the new base, so hips become 1.2 times ours;
            // applying null hands back that exact instance and leaves a single component.
            RaceShape own = new RaceShape { Hips = 1.2f };
            built.Shape = own;
            RaceCompat.Apply(p.gameObject, ours);
            Assert.Equal(1.2f * ours.Hips, p.GetComponent<RaceBodyShape>().Shape.Hips, 4);

            RaceCompat.Apply(p.gameObject, null);
            Assert.Same(own, p.GetComponent<RaceBodyShape>().Shape);
            Assert.Single(p.GetComponents<RaceBodyShape>());
        }
    }
}
