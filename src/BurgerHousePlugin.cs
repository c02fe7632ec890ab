/*
 * Sets up a BepInEx plugin that, on load, hooks food registration to Jotunn's vanilla-prefabs
 * event and initialises the harbour decor from the plugin's config. It then applies every Harmony
 * patch in the assembly, registers the console commands and loads the harbour layout. The command
 * classes parse console arguments and pass the work on to HarbourDecor, HarbourLayout or Foods.
 * Each command prints its result through ListLocationsCommand.Print.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// Jotunn's compatibility check requires every peer to run this mod, with Minor strictness
    /// comparing the major and minor version numbers.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BurgerHousePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.sydavik.burgerhouse";
        public const string PluginName = "BurgerHouse";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Both statics are set at the start of Awake and stay null until Awake runs.
        /// </summary>
        public static ManualLogSource Log;
        public static BurgerHousePlugin Instance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Log.LogInfo("Hello, Valheim! BurgerHouse is loading.");

            // Foods must be added once all vanilla prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += AddFoods;

            // HarbourDecor gets the BepInEx config file before any command that reads its settings
            // can run.
            HarbourDecor.Init(Config);

            // The plugin GUID serves as the Harmony instance id, and PatchAll applies every patch
            // class in this assembly.
            new Harmony(PluginGUID).PatchAll();

            CommandManager.Instance.AddConsoleCommand(new ListLocationsCommand());
            CommandManager.Instance.AddConsoleCommand(new TpHarbourCommand());
            CommandManager.Instance.AddConsoleCommand(new PlaceVendorCommand());
            CommandManager.Instance.AddConsoleCommand(new CaptureHarbourCommand());
            CommandManager.Instance.AddConsoleCommand(new ScalePieceCommand());
            CommandManager.Instance.AddConsoleCommand(new ReloadFoodsCommand());
            CommandManager.Instance.AddConsoleCommand(new ListItemsCommand());

            // This runs after the commands are registered, so a layout that fails to load is only
            // logged and the commands still work.
            try { HarbourLayout.Load(); }
            catch (Exception e) { Logger.LogError($"Couldn't load the harbour layout: {e}"); }
        }

        /// <summary>
        /// Any exception from RegisterAll is caught, so the handler below is always removed, even
        /// after a failed load.
        /// </summary>
        private void AddFoods()
        {
            try { Foods.RegisterAll(); }
            catch (Exception e) { Logger.LogError($"Couldn't load foods: {e}"); }

            // Foods must be loaded once. Live reloads rebuild them in place.
            PrefabManager.OnVanillaPrefabsAvailable -= AddFoods;
        }
    }

    // Console helper: find location names you can teleport to.
    public class ListLocationsCommand : ConsoleCommand
    {
        public override string Name => "listlocations";
        public override string Help => "[filter] List location names (e.g. `listlocations mistlands`)";

        public override void Run(string[] args)
        {
            // This uses Unity's implicit bool, which is false before a world's ZoneSystem exists.
            if (!ZoneSystem.instance) { Print("Load a world first."); return; }

            // Arguments are joined so a filter can contain spaces. An empty filter matches every
            // name because IndexOf("") returns 0.
            string filter = args.Length > 0 ? string.Join(" ", args) : "";
            // Keeps enabled locations, removes duplicate prefab names, matches the filter as a
            // case-insensitive substring and sorts alphabetically.
            List<string> names = ZoneSystem.instance.m_locations
                .Where(l => l != null && l.m_enable)
                .Select(l => l.m_prefabName)
                .Distinct()
                .Where(n => n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n)
                .ToList();

            foreach (string n in names) { Print("  " + n); }
            // The count covers only the names that passed the filter.
            Print($"{names.Count} location(s){(filter != "" ? " matching '" + filter + "'" : "")}.");
        }

        /// <summary>
        /// Shared console printer that the other commands call too.
        /// </summary>
        internal static void Print(string s) => Console.instance.Print(s);
    }

    // Console helper: teleport to a location (defaults to the nearest harbour).
    public class TpHarbourCommand : ConsoleCommand
    {
        public override string Name => "tpharbour";
        public override string Help => "[locationName] Teleport to the nearest Mistlands_Harbour1 (or other location)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (!player || !ZoneSystem.instance) { ListLocationsCommand.Print("Load a world first."); return; }

            // Only the first argument is used, so a location name can't contain spaces. Without an
            // argument it falls back to HarbourDecor.HarbourLocation.
            string name = args.Length > 0 ? args[0] : HarbourDecor.HarbourLocation;
            if (!ZoneSystem.instance.FindClosestLocation(name, player.transform.position, out ZoneSystem.LocationInstance loc))
            {
                ListLocationsCommand.Print($"No '{name}' found in this world. (Check the name with `listlocations`.)");
                return;
            }

            // The player lands 2 units above the location's origin.
            Vector3 pos = loc.m_position + Vector3.up * 2f;
            player.TeleportTo(pos, player.transform.rotation, true);
            ListLocationsCommand.Print($"Teleporting to {name} at {pos:F0} ({Vector3.Distance(player.transform.position, pos):F0}m away).");
        }
    }

    // Harbour vendor helpers.
    public class PlaceVendorCommand : ConsoleCommand
    {
        public override string Name => "placevendor";
        public override string Help => "Move the harbour vendor to where you're standing (saved to config)";
        public override bool IsCheat => true;

        public override void Run(string[] args) => ListLocationsCommand.Print(HarbourDecor.PlaceVendorAtPlayer());
    }

    // The harbour layout is changed by moving/rotating pieces there in-game.
    public class CaptureHarbourCommand : ConsoleCommand
    {
        public override string Name => "captureharbour";
        public override string Help => "[clear] Save your built pieces in this harbour as the layout for every harbour. `clear` also removes your originals.";
        public override bool IsCheat => true;

        /// <summary>
        /// "clear" can appear anywhere among the arguments, in any case, and all other arguments
        /// are ignored.
        /// </summary>
        public override void Run(string[] args) =>
            ListLocationsCommand.Print(HarbourLayout.Capture(args.Any(a => a.Equals("clear", StringComparison.OrdinalIgnoreCase))));
    }

    // Foods are files, so after editing one, reload without restarting the game.
    public class ReloadFoodsCommand : ConsoleCommand
    {
        public override string Name => "reloadfoods";
        public override string Help => "[foodId] Re-read the food files (config/BurgerHouse/foods) and harbour vendor settings, update everything live, and drop fresh copies in front of you";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // args[0] is the optional food id.
            string report = Foods.Reload(args.FirstOrDefault());
            // The report can span several lines, and Print is called once per line.
            foreach (string line in report.Split('\n')) { ListLocationsCommand.Print(line); }
        }
    }

    // Item model helper.
    public class ListItemsCommand : ConsoleCommand
    {
        public override string Name => "listitems";
        public override string Help => "[filter] List item prefab names (e.g. `listitems honey`), for use as a food's base or [model] parts";

        public override void Run(string[] args)
        {
            // ObjectDB.instance is only present once a world is loaded, so this guards the item
            // list.
            if (!ObjectDB.instance) { ListLocationsCommand.Print("Load a world first."); return; }

            string filter = args.Length > 0 ? string.Join(" ", args) : "";
            // Where(i => i) uses Unity's bool conversion to drop null or destroyed prefabs.
            List<string> names = ObjectDB.instance.m_items
               .Where(i => i)
               .Select(i => i.name)
               .Distinct()
               .Where(n => n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
               .OrderBy(n => n)
               .ToList();

            // The console output is capped at 200 names, but the count covers every match. For
            // example, 350 matches print 200 names and then "350 item(s) ... (showing first 200;
            // add a filter)".
            foreach (string n in names.Take(200)) { ListLocationsCommand.Print("  " + n); }
            ListLocationsCommand.Print($"{names.Count} item(s){(filter != "" ? " matching '" + filter + "'" : "")}" +
                (names.Count > 200 ? " (showing first 200; add a filter)" : "") + ".");
        }
    }

    // Resize a piece without a hammer.
    public class ScalePieceCommand : ConsoleCommand
    {
        public override string Name => "scalepiece";
        public override string Help => "[size] Resize the harbour layout piece you're looking at in every harbour, e.g. `scalepiece 2` (1 = normal)";
        public override bool IsCheat => true;

        /// <summary>
        /// The first argument goes through unparsed and is null when none is given, so
        /// ScaleLookedAt handles parsing and defaults.
        /// </summary>
        public override void Run(string[] args) => ListLocationsCommand.Print(HarbourLayout.ScaleLookedAt(args.FirstOrDefault()));
    }
}
