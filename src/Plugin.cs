using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MycopunkThrowPreview
{
    /// <summary>
    /// The plug-in the mod loader starts: binds the settings, reads the stored fire points, patches the throw,
    /// and each frame lets the aim go on and draws or hides its arc.
    /// </summary>
    [BepInPlugin(GUID, GUID, "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = nameof(MycopunkThrowPreview);
        /// <summary>The fire points, in the mod loader's config folder.</summary>
        public const string FireOffsetsFile = GUID + ".fire-points.tsv";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> GrenadeAim;

        private ConfigEntry<Color> _color;
        private ConfigEntry<float> _thickness;
        private ConfigEntry<float> _dashLength;
        private ConfigEntry<float> _gapLength;

        private readonly ArcDrawer _arc = new ArcDrawer();
        private readonly List<Vector3> _points = new List<Vector3>();

        private void Awake()
        {
            Log = Logger;
            GrenadeAim = Config.Bind("Grenade", "Aim", true, "Hold the throw button to aim a ready grenade along its drawn arc; let go to throw.");
            _color = Config.Bind("Arc", "Color", new Color(1f, 1f, 1f, 0.8f), "Colour of the arc and its landing marker.");
            _thickness = Config.Bind("Arc", "Thickness", 5f, "Line width in hundredths of a unit.");
            _dashLength = Config.Bind("Arc", "DashLength", 3f, "Length of each dash, against GapLength.");
            _gapLength = Config.Bind("Arc", "GapLength", 1f, "Length of each gap, against DashLength.");

            MycopunkThrowPreview.GrenadeAim.LoadOffsets(Path.Combine(Paths.ConfigPath, FireOffsetsFile));
            MycopunkThrowPreview.GrenadeAim.Install(new Harmony(GUID));
            // A new scene drops the drawer's objects; the next Draw rebuilds them.
            SceneManager.sceneLoaded += (scene, mode) => _arc.Destroy();
        }

        private void Update()
        {
            MycopunkThrowPreview.GrenadeAim.Tick();
            if (MycopunkThrowPreview.GrenadeAim.Fill(_points))
                _arc.Draw(_points, MycopunkThrowPreview.GrenadeAim.HasEnd, _color.Value, _thickness.Value, _dashLength.Value, _gapLength.Value);
            else
                _arc.Hide();
        }
    }
}
