using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// Turns the loaded food definitions into real, eatable, sellable foods,
    /// registered through Jotunn. A food's ID is also its prefab name.
    /// </summary>
    public static class Foods
    {
        /// <summary>Every food that made it in, keyed by ID.</summary>
        public static readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();

        /// <summary>The last set loaded from disk; the harbour vendor sells these.</summary>
        public static List<FoodDef> Defs = new List<FoodDef>();

        /// <summary>Which vanilla item each already-registered food uses for its model.</summary>
        private static readonly Dictionary<string, string> RegisteredBase = new Dictionary<string, string>();

        /// <summary>Foods marked for sale that are registered in the game.</summary>
        public static IEnumerable<(FoodDef def, CustomItem item)> ForSale =>
            Defs.Where(d => d.Sell && Items.ContainsKey(d.Id)).Select(d => (d, Items[d.Id]));

        /// <summary>
        /// Skip reasons from loading and from here go into one list and are logged as warnings only
        /// after every food has been tried, so one bad file never stops the rest.
        /// </summary>
        public static void RegisterAll()
        {
            var skipped = new List<string>();
            // Defs keeps foods that get skipped below too; ForSale filters them out by checking
            // Items.
            Defs = FoodDef.LoadAll(skipped);

            foreach (var def in Defs)
            {
                // The base has to be an existing item.
                var baseItem = PrefabManager.Instance.GetPrefab(def.Base);
                if (!baseItem || !baseItem.GetComponent<ItemDrop>())
                {
                    skipped.Add($"{def.Id}: base '{def.Base}' isn't an item (find names with `listitems`), skipped");
                    continue;
                }

                // The ID must not be taken yet.
                if (PrefabManager.Instance.GetPrefab(def.Id))
                {
                    skipped.Add($"{def.Id}: an item/prefab with that name already exists in the game; rename the file (e.g. BH_{def.Id}.txt), skipped");
                    continue;
                }

                var item = new CustomItem(def.Id, def.Base, new ItemConfig { Name = def.Name, Description = def.Description });

                // Stats are written into the new prefab's shared item data before Jotunn adds it.
                def.ApplyStats(item.ItemDrop.m_itemData.m_shared);

                if (!ItemManager.Instance.AddItem(item))
                {
                    skipped.Add($"{def.Id}: Jotunn refused to add the item (see the log above), skipped");
                    continue;
                }

                // Items and RegisteredBase are always set together, so every key in Items also has
                // a RegisteredBase entry; Reload relies on this.
                Items[def.Id] = item;
                RegisteredBase[def.Id] = def.Base;

                // A model failure doesn't undo the registration: the food stays in the game and
                // keeps the model of its base.
                try
                {
                    BurgerHousePlugin.Log.LogInfo(FoodModel.Build(item.ItemPrefab, def));
                }
                catch (Exception e)
                {
                    skipped.Add($"{def.Id}: model failed: {e.Message}");
                }

                BurgerHousePlugin.Log.LogInfo($"Added food '{def.Id}' ({def.Name}). Try: spawn {def.Id}");
            }

            foreach (var s in skipped)
            {
                BurgerHousePlugin.Log.LogWarning($"Foods: {s}");
            }
        }

        /// <summary>
        /// Reloads the foods folder without restarting: settings (and their visuals) are
        /// applied to the foods already in the game, brand-new foods need a restart, foods
        /// whose file is gone stay in the game until one, and the harbour vendor's menu is
        /// rebuilt. Previews are likewise dropped into the world.
        /// </summary>
        public static string Reload(string onlyId)
        {
            var lines = new List<string>();
            var skipped = new List<string>();

            // The config is reread first so changed vendor names and dialogue reach RefreshTraders
            // below.
            BurgerHousePlugin.Instance.Config.Reload();
            Defs = FoodDef.LoadAll(skipped);

            foreach (var def in Defs)
            {
                if (!Items.TryGetValue(def.Id, out CustomItem item))
                {
                    lines.Add($"{def.Id}: new food, restart the game to add it.");
                    continue;
                }

                // The prefab was cloned from the old base, so only a restart can switch models;
                // stats are still reapplied below.
                if (RegisteredBase[def.Id] != def.Base)
                {
                    lines.Add($"{def.Id}: base changed to '{def.Base}', takes effect after a restart.");
                }

                def.ApplyStats(item.ItemDrop.m_itemData.m_shared);

                try
                {
                    lines.Add(FoodModel.Build(item.ItemPrefab, def));
                }
                catch (Exception e)
                {
                    skipped.Add($"{def.Id}: model failed: {e.Message}");
                }
            }

            // Items is never pruned, so removed foods still get previews and stay out of ForSale
            // only because ForSale reads Defs.
            foreach (var id in Items.Keys.Where(id => Defs.All(d => d.Id != id)))
            {
                lines.Add($"{id}: file removed; it stays in the game until you restart.");
            }

            // This must come after Defs is replaced, because the vendor stock is read from
            // ForSale.
            HarbourDecor.RefreshTraders();
            lines.Add($"Harbour vendor updated ({ForSale.Count()} food(s) for sale).");

            DropPreviews(onlyId, lines);

            foreach (var s in skipped)
            {
                lines.Add($"Warning: {s}");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Puts one copy of each food (or just the one asked for) in front of the player,
        /// replacing the last preview of it nearby, so models can be checked.
        /// </summary>
        private static void DropPreviews(string onlyId, List<string> lines)
        {
            Player player = Player.m_localPlayer;
            // Without a local player, neither previews nor a message are added.
            if (!player)
            {
                return;
            }

            // An empty or null onlyId means every food; otherwise the ID is matched ignoring case.
            var drops = Items.Where(kv => string.IsNullOrEmpty(onlyId) || kv.Key.Equals(onlyId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (drops.Count == 0)
            {
                lines.Add($"No food with ID '{onlyId}'.");
                return;
            }

            // Dropped items are networked, so old previews are destroyed through ZNetScene.
            var ids = new HashSet<string>(drops.Select(kv => kv.Key));
            int removed = 0;
            foreach (var itemDrop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Spawned copies carry a "(Clone)" suffix; only previews within 15 m of the player
                // are replaced.
                if (!ids.Contains(itemDrop.name.Replace("(Clone)", "").Trim()) ||
                    Vector3.Distance(itemDrop.transform.position, player.transform.position) > 15f)
                {
                    continue;
                }

                ZNetView view = itemDrop.GetComponent<ZNetView>();
                if (view && view.IsValid())
                {
                    // This client takes ownership before destroying the drop through ZNetScene.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(itemDrop.gameObject);
                    removed++;
                }
            }

            Transform t = player.transform;
            for (int i = 0; i < drops.Count; i++)
            {
                // Spreads the drops in a row centred on the player, 0.7 m apart: 3 foods give
                // -0.7, 0 and 0.7; 2 foods give -0.35 and 0.35.
                float side = (i - (drops.Count - 1) / 2f) * 0.7f;
                // Each drop lands 1.5 m ahead of the player and 1 m up.
                UnityEngine.Object.Instantiate(drops[i].Value.ItemPrefab, t.position + t.forward * 1.5f + t.right * side + Vector3.up, Quaternion.identity);
            }

            lines.Add($"Dropped {drops.Count} fresh one(s) in front of you{(removed > 0 ? $" (removed {removed} old nearby)" : "")}.");
        }
    }
}
