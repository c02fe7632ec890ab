/*
 * Builds the one shared game that every test runs against: xUnit creates a single Game through the
 * "game" collection fixture, which points the plug-in's config at a fresh temp folder, saves a
 * harbour layout with a bad line and loads the plug-in while recording everything it prints. All
 * console output goes into one StringWriter, and Output cuts off just the text an action added, so
 * Run and Cheat hand back the reply of the commands they ran.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BurgerHouse;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BurgerHouse.Tests
{
    /// <summary>
    /// The plug-in keeps static state, so every test shares one game, started once as the
    /// start does, with a broken harbour layout saved.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// A fresh folder name each run keeps settings and layouts from earlier runs out.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "burgerhouse-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter Out = new StringWriter();
        public static string StartLog;

        public Game()
        {
            // Redirected before the load so the start-up log lands in Out.
            System.Console.SetOut(Out);
            Paths.ConfigPath = ConfigPath;
            Directory.CreateDirectory(Path.Combine(ConfigPath, "BurgerHouse"));
            // The second line has 'x' where a number belongs; the start test expects it to be
            // logged without stopping the load.
            File.WriteAllText(HarbourLayout.FilePath, "# saved\nwoodwall 1 2 x 0 0 0 1\n");
            StartLog = Output(() =>
            {
                Chainloader.Load(typeof(BurgerHousePlugin).Assembly);
                TinyWorld.Load();
            });
        }

        public static string Output(Action action)
        {
            // Out only grows, so the text an action wrote is everything past the length seen
            // before it; this holds because tests don't run in parallel.
            int mark = Out.GetStringBuilder().Length;
            action();
            return Out.GetStringBuilder().ToString(mark, Out.GetStringBuilder().Length - mark);
        }

        public static string Run(params string[] lines) => Output(() => Array.ForEach(lines, Console.instance.TryRunCommand));

        /// <summary>Runs the lines with dev commands on, then turns them off again.</summary>
        public static string Cheat(params string[] lines) => Run(lines.Prepend("devcommands").Append("devcommands").ToArray());

        /// <summary>The two harbours, west first.</summary>
        public static Transform[] Harbours => Locations("Mistlands_Harbour1");

        public static Transform Temple => Locations("StartTemple")[0];

        /// <summary>
        /// Matches by name prefix because placed locations carry a suffix such as (Clone); sorting
        /// by x gives a stable order.
        /// </summary>
        private static Transform[] Locations(string name) => UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None)
            .Where(l => l.name.StartsWith(name)).Select(l => l.transform).OrderBy(t => t.position.x).ToArray();

        public static void Stand(Transform place, Vector3 local, float yaw)
        {
            Transform me = Player.m_localPlayer.transform;
            me.position = place.TransformPoint(local);
            // The yaw is relative to the place, so 0 faces along the place's own forward axis.
            me.rotation = place.rotation * Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Positions within 0.01 units count as equal.
        /// </summary>
        public static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game>
    {
    }
}
