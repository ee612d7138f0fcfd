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
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "throw-preview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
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
        private static LineRenderer Line => GameObject.Find("MycoThrowArc").GetComponent<LineRenderer>();
        private static LineRenderer Marker => GameObject.Find("Landing marker center").GetComponent<LineRenderer>();
        private static Vector3 End => Line.GetPosition(Line.positionCount - 1);

        private static void Press() => Host.Player.throwAction.Press();

        private static void Release()
        {
            Host.Player.throwAction.Release();
            Engine.Frame();
        }

        private static GrenadeGear Aim(string name, Action<BulletData> change = null)
        {
            var grenade = Host.Grenade(name);
            change?.Invoke(grenade.gunData.bullet);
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
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));

            Aim("Stored");

            AssertNear(PlayerLook.Position + PlayerLook.Rotation * Loaded.StoredOffset, Line.GetPosition(0));
            Assert.Equal(0.05f, Line.startWidth, 4);
        }
    }
}
