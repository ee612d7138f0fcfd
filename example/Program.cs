/*
 * Drives the plug-in by hand under the host, with no game loop of its own. Each Engine.Frame call
 * is one frame, so the arc exists only after frames have run with the button held. The throw
 * happens only in the frame that runs after Release.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MycopunkThrowPreview.Example
{
    /// <summary>Holds the throw button over a few frames, prints the drawn arc, lets go, and prints the fire points.</summary>
    internal static class Program
    {
        private static void Main()
        {
            Host.Start();
            Host.Grenade("Frag");

            var throwButton = Host.Player.throwAction;
            throwButton.Press();
            for (int frame = 0; frame < 3; frame++)
                Engine.Frame();

            var line = GameObject.Find("MycoThrowArc").GetComponent<LineRenderer>();
            var marker = GameObject.Find("Landing marker center").GetComponent<LineRenderer>();
            Console.WriteLine("Arc drawn: " + line.positionCount + " points, ending at "
                + line.GetPosition(line.positionCount - 1) + ", landing marker " + (marker.enabled ? "shown" : "hidden") + ".");

            throwButton.Release();
            Engine.Frame();

            Console.WriteLine("Fire points:");
            // The file is read straight from disk, so it shows what the release frame wrote.
            Console.Write(File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.FireOffsetsFile)));
        }
    }
}
