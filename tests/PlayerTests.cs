/*
 * Checks the stored per-player values from parsing to display: the pipe-separated string is
 * parsed, clamped and applied to the player's visual only, published to other clients once the
 * customization screen's Apply is clicked, and copied to the ragdoll on death.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimPlayerScaling.Tests
{
    public class PlayerTests : GameTest
    {
        [Fact]
        public void StoredHeightScalesTheVisualFromItsBaseWithoutCompounding()
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.1|0|0");
            Engine.Step(2);
            // Reapplying over 40 more frames must leave 1.1 at 1.1 rather than compound it to
            // 1.21, and the root transform stays at 1 because only the visual is scaled.
            ScaleBody.Of(p).MarkDirty();
            Engine.Step(40);

            Assert.Equal(1.1f, Visual(p).localScale.y, 4);
            Assert.Equal(1f, p.transform.localScale.y);
        }

        /// <summary>
        /// 1.5 is above the default bound and clamps to 1.15; empty data, an unknown version 2, an
        /// unparseable height or a missing field all give the default 1.
        /// </summary>
        [Theory]
        [InlineData("1|1.5|0|0", 1.15f)]
        [InlineData("", 1f)]
        [InlineData("2|1.1|0|0", 1f)]
        [InlineData("1|abc|0.3|0", 1f)]
        [InlineData("1|1.1|0", 1f)]
        public void StoredHeightIsClampedAndBadDataGivesTheDefault(string data, float height)
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, data);
            Engine.Step(2);

            Assert.Equal(height, Visual(p).localScale.y, 4);
        }

        [Fact]
        public void ValuesSnapAndDefaultStoresNothing()
        {
            // Height snaps to 0.01, weight to the nearest 0.05 (0.37 becomes 0.35) and muscle
            // clamps to -1; default values serialize to an empty string.
            ScaleValues v = new ScaleValues { Height = 1.234f, Weight = 0.37f, Muscle = -2f };
            Assert.Equal("1|1.23|0.35|-1", v.Serialize());
            Assert.Equal("", ScaleValues.Default.Serialize());
            // With both config entries cleared, clamping falls back to the 0.85 to 1.15 range.
            Plugin.CfgMinHeight = null;
            Plugin.CfgMaxHeight = null;
            Assert.Equal(1.15f, ScaleValues.ClampHeight(2f));
            Assert.Equal(0.85f, ScaleValues.ClampHeight(0.1f));
        }

        [Fact]
        public void OwnerPublishesAfterEditingAndOtherClientsSeeIt()
        {
            Load();
            Player local = Player.SpawnLocal();
            Player other = Player.SpawnRemote(local.GetComponent<ZNetView>().GetZDO());
            PlayerCustomizaton pc = OpenScreen(local);
            SliderOf(pc, 0).value = 1.12f;
            SliderOf(pc, 1).value = 0.5f;
            Engine.Step(40);

            // Moving the sliders alone publishes nothing, so the other client still sees 1.
            Assert.Equal("", Published(local));
            Assert.Equal(1f, Visual(other).localScale.y, 4);

            GameButton(pc, "Apply").Click();
            Engine.Step(70);

            // After Apply, the remote copy is shaped from the published string, gets a BodyShaper
            // for weight 0.5, and its own m_customData stays empty.
            Assert.Equal("1|1.12|0.5|0", Published(local));
            Assert.Equal(1.12f, Visual(other).localScale.y, 4);
            Assert.NotNull(other.GetComponent<BodyShaper>());
            Assert.Empty(other.m_customData);
        }

        [Fact]
        public void RagdollKeepsThePlayersHeight()
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.12|0.5|0");
            Engine.Step(2);
            p.Die();
            Engine.Step(2);

            Ragdoll ragdoll = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single();
            Assert.Equal("1|1.12|0.5|0", Published(ragdoll));
            // The scaled node is the body model's parent, not the ragdoll root, and the ragdoll
            // gets no BodyShaper.
            Transform node = ragdoll.GetComponent<VisEquipment>().m_bodyModel.transform.parent;
            Assert.NotEqual(ragdoll.transform, node);
            Assert.Equal(1.12f, node.localScale.y, 4);
            Assert.Null(ragdoll.GetComponent<BodyShaper>());
        }
    }
}
