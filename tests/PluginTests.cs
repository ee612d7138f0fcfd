/*
 * Exercises the loaded plug-in through the host. Each test equips a grenade under a name of its
 * own, presses the throw button and runs frames. It then reads the arc and landing-marker line
 * renderers, or the grenade's charge, to tell whether the game threw. All tests share one plug-in,
 * player and camera, so Dispose lets go and turns aiming back on, and a test that turns the camera
 * puts it back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MycopunkShared;
using MycopunkThrowPreview.Example;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MycopunkThrowPreview.Tests
{
    /// <summary>The plug-in loaded once for the run, as the example loads it, with one fire point stored.</summary>
    public sealed class Loaded
    {
        public static readonly Vector3 StoredOffset = new Vector3(0.1f, -0.2f, 0.3f);

        public Loaded()
        {
            // The folder and the stored point must exist before Host.Start, because the first test
            // expects the Stored grenade's arc to begin at this point.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(OffsetsPath, "Stored\t0.100\t-0.200\t0.300\n");
            Host.Start();
        }

        public static string OffsetsPath => Path.Combine(Paths.ConfigPath, Plugin.FireOffsetsFile);
    }

    [CollectionDefinition("Plug-in")]
    public sealed class PluginCollection : ICollectionFixture<Loaded>
    {
    }

    /// <summary>Each grenade has a name of its own, so what one test teaches the plug-in does not reach another.</summary>
    [Collection("Plug-in")]
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Looked up on every use, because a scene load destroys the arc object and the next aim
        /// builds a new one.
        /// </summary>
        private static LineRenderer Line => GameObject.Find("MycoThrowArc").GetComponent<LineRenderer>();
        private static LineRenderer Marker => GameObject.Find("Landing marker center").GetComponent<LineRenderer>();
        private static Vector3 End => Line.GetPosition(Line.positionCount - 1);

        private static void Press() => Host.Player.throwAction.Press();

        private static void Release()
        {
            Host.Player.throwAction.Release();
            Engine.Frame();
        }

        /// <summary>
        /// The change runs before the press so the aim starts with it, and one frame lets the
        /// plug-in react to the held button and draw.
        /// </summary>
        private static GrenadeGear Aim(string name, Action<GrenadeGear> change = null)
        {
            var grenade = Host.Grenade(name);
            change?.Invoke(grenade);
            Press();
            Engine.Frame();
            return grenade;
        }

        private static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

        public void Dispose()
        {
            Release();
            Plugin.GrenadeAim.Value = true;
        }

        [Fact]
        public void StartBindsTheSettingsReadsTheFirePointsAndPatchesTheThrow()
        {
            Assert.True(Plugin.GrenadeAim.Value);
            // Counts only methods whose patches are owned by the plug-in's GUID, so patches the
            // tests add under their own id are left out.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));

            Aim("Stored");

            // The stored offset is in camera space: it is rotated by the camera's rotation, then
            // added to the camera's position.
            AssertNear(PlayerLook.Position + PlayerLook.Rotation * Loaded.StoredOffset, Line.GetPosition(0));
            Assert.Equal(0.05f, Line.startWidth, 4);
        }

        [Fact]
        public void HoldingTheButtonKeepsAChargedGrenadeInHand()
        {
            var grenade = Aim(nameof(HoldingTheButtonKeepsAChargedGrenadeInHand));
            Engine.Frame();

            Assert.True(GrenadeAim.Aiming);
            // A charge still at 1 after a second held frame shows the game has not thrown.
            Assert.Equal(1f, grenade.Charge);
        }

        [Fact]
        public void WithAimingOffOrAnUnchargedGrenadeTheGameThrowsAtOnce()
        {
            Plugin.GrenadeAim.Value = false;
            var grenade = Aim("AimOff");
            Assert.False(GrenadeAim.Aiming);
            Assert.Equal(0f, grenade.Charge);

            Release();
            Plugin.GrenadeAim.Value = true;
            // A grenade that is only half charged is not held for aiming.
            Aim("Uncharged", g => g.Charge = 0.5f);
            Assert.False(GrenadeAim.Aiming);
        }

        [Fact]
        public void LettingGoThrowsOnceThroughTheGamesThrow()
        {
            var grenade = Aim(nameof(LettingGoThrowsOnceThroughTheGamesThrow));
            Release();
            Assert.False(GrenadeAim.Aiming);
            Assert.Equal(0f, grenade.Charge);

            // Recharging and running a frame with the button up must leave the charge alone, which
            // shows the release threw once and left nothing to throw again.
            grenade.Charge = 1f;
            Engine.Frame();
            Assert.Equal(1f, grenade.Charge);
        }

        [Fact]
        public void AGrenadeThatStopsBeingReadyEndsTheAimWithoutAThrow()
        {
            var grenade = Aim(nameof(AGrenadeThatStopsBeingReadyEndsTheAimWithoutAThrow));
            grenade.Active = true;
            Engine.Frame();
            Assert.False(GrenadeAim.Aiming);

            // With the grenade no longer active, the release must not throw, so its charge stays
            // at 1.
            grenade.Active = false;
            Release();
            Assert.Equal(1f, grenade.Charge);
        }

        [Fact]
        public void WhileAimingTheArcRunsFromTheFirePointToTheGroundAndIsDrawnAgainAfterASceneLoad()
        {
            Aim("Arc");
            Assert.True(Line.enabled);
            Assert.True(Line.positionCount > 2);
            // This name has no stored point, so the arc starts at this default offset from the
            // camera and ends on the ground at y = 0.
            AssertNear(PlayerLook.Position + PlayerLook.Rotation * new Vector3(0.05f, -0.25f, 0.03f), Line.GetPosition(0));
            Assert.Equal(0f, End.y, 3);
            Assert.True(Marker.enabled);
            // The marker spans at least 0.08 to either side, along the camera's right axis.
            var across = Marker.GetPosition(1) - Marker.GetPosition(0);
            Assert.True(across.magnitude >= 0.16f, across.ToString());
            AssertNear(PlayerLook.Instance.transform.right, across.normalized);

            Release();
            Assert.False(Line.enabled);

            SceneManager.LoadScene("Next");
            // Loading a scene removes the arc object, and aiming again builds it anew.
            Assert.Null(GameObject.Find("MycoThrowArc"));
            Aim("ArcAfterSceneLoad");
            Assert.True(Line.enabled);
        }

        [Fact]
        public void AThrowStoresTheHandsOffsetAndTheNextArcStartsThere()
        {
            var grenade = Aim("Thrown");
            Release();
            // The offset is written with three decimals as a tab-separated record under the
            // grenade's name.
            Assert.Contains("Thrown\t0.200\t-0.300\t0.400", File.ReadAllLines(Loaded.OffsetsPath));

            grenade.Charge = 1f;
            Press();
            Engine.Frame();
            // Once the offset is stored, the next arc starts where the grenade is held.
            AssertNear(grenade.transform.position, Line.GetPosition(0));
        }

        [Fact]
        public void AfterAThrowTheArcFollowsWhatTheThrowCarriedEvenWhenGunDataChanges()
        {
            var grenade = Aim("Learned");
            Release();
            grenade.Charge = 1f;
            Press();
            Engine.Frame();
            var end = End;

            grenade.gunData.bullet.speed *= 2f;
            Engine.Frame();
            // Doubling the bullet speed after a throw leaves the end of the arc where it was.
            AssertNear(end, End);
        }

        [Fact]
        public void ABounceCarriesTheArcOnToASecondLanding()
        {
            Aim("Bouncing", g => g.gunData.bullet.maxBounces = 1);

            var points = Enumerable.Range(0, Line.positionCount).Select(Line.GetPosition).ToList();
            // Two points lie at ground height: the first landing, where the bounce begins, and the
            // final one.
            Assert.Equal(2, points.Count(p => Math.Abs(p.y) < 1e-3f));
            Assert.Equal(0f, End.y, 3);
            Assert.True(Marker.enabled);
        }

        [Fact]
        public void AnArcThatGoesOutOfRangeHasNoMarker()
        {
            Aim("ShortRange", g => g.gunData.bullet.range.maxDamageRange = 5f);

            Assert.True(Line.enabled);
            // A range of 5 ends the arc above the ground, so there is no landing to mark.
            Assert.True(End.y > 0f);
            Assert.False(Marker.enabled);
        }

        [Fact]
        public void WithoutASurfaceMaskTheArcLandsOnThePlayersGroundLayers()
        {
            Aim("NoMask", g => g.gunData.bullet.surfaceCollisionMask = 0);

            Assert.Equal(0f, End.y, 3);
            Assert.True(Marker.enabled);
        }

        [Fact]
        public void DashThreeAndGapOneLightNinetySixOfTheTexturesPixels()
        {
            Aim("Dashed");

            var texture = (Texture2D)Line.sharedMaterial.GetTexture("_MainTex");
            Assert.Equal(96, Enumerable.Range(0, texture.width).Count(x => texture.GetPixel(x, 0).a > 0f));
        }

        [Fact]
        public void ALandingPointBehindTheCameraShowsNoMarker()
        {
            var camera = PlayerLook.Instance.transform;
            var rotation = camera.rotation;
            // Turning -90 degrees about the right axis points the camera straight up, so the arc
            // comes down behind it.
            camera.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
            try
            {
                Aim("StraightUp");
                Assert.True(Line.enabled);
                Assert.False(Marker.enabled);
            }
            finally
            {
                // Put back because every test shares the camera.
                camera.rotation = rotation;
            }
        }

        /// <summary>
        /// A prefix that returns false makes Harmony skip Player.TryThrow, so if this patch stayed
        /// in place, the game could not throw.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryThrow")]
        private static class BlockThrow
        {
            private static bool Prefix() => false;
        }

        /// <summary>
        /// Targets a method that Player does not have, so patching this class throws.
        /// </summary>
        [HarmonyPatch(typeof(Player), "NoSuchMethod")]
        private static class Missing
        {
            private static void Prefix() { }
        }

        [Fact]
        public void PatchTogetherRemovesWhatItAppliedWhenOneClassFails()
        {
            var harmony = new Harmony("tests.patch-together");
            Assert.ThrowsAny<Exception>(() => ModSetup.PatchTogether(harmony, typeof(BlockThrow), typeof(Missing)));

            Plugin.GrenadeAim.Value = false;
            var grenade = Aim("AfterFailedPatch");
            // With aiming off, the game throws at once, and a charge of 0 shows that BlockThrow
            // was removed after the failure.
            Assert.Equal(0f, grenade.Charge);
        }
    }
}
