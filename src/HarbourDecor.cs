using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// Adds a shopkeeper to the Mistlands harbour, with our food on sale.
    ///
    /// The shopkeeper is a copy of Haldor. Where he stands is measured against the
    /// harbour rather than written in world meters, so he's in the same place at
    /// every harbour and nothing needs redoing when the harbour is moved.
    ///
    /// In game, `placevendor` moves him to wherever you're standing inside a harbour, and
    /// prints the numbers that put him there (also saving them), so nothing needs to be
    /// retyped. The numbers can also be typed into the .cfg by hand.
    /// </summary>
    public static class HarbourDecor
    {
        /// <summary>
        /// Matched with StartsWith, so instance names with a suffix such as "(Clone)" still count.
        /// </summary>
        public const string HarbourLocation = "Mistlands_Harbour1";
        /// <summary>
        /// The vendor is found again by this child name under the harbour, so the name must stay
        /// unique there.
        /// </summary>
        public const string VendorObjectName = "BurgerHouse_HarbourVendor";

        private static ConfigEntry<float> _x;
        private static ConfigEntry<float> _y;
        private static ConfigEntry<float> _z;
        private static ConfigEntry<float> _rotY;
        private static ConfigEntry<string> _name;
        private static ConfigEntry<string> _greets;
        private static ConfigEntry<string> _goodbyes;
        private static ConfigEntry<string> _startTrade;
        private static ConfigEntry<string> _buy;
        private static ConfigEntry<string> _talk;

        /// <summary>Kept switched off, holds the prefab copied from vanilla Haldor; each added vendor is a copy of it.</summary>
        private static GameObject _vendorBlueprint;

        /// <summary>Inactive parent that keeps the blueprint out of the world.</summary>
        private static GameObject _blueprintContainer;

        /// <summary>
        /// Must run before any harbour wakes, since SpawnVendorIn and ApplyTraderSettings read
        /// these entries.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            _name = config.Bind("HarbourVendor", "Name", "Burger Master", "The shopkeeper's name");
            _greets = config.Bind("HarbourVendor", "Greetings",
                "Ah, a surface-dweller! Hungry?|Welcome to the grill, friend. Mind the mist.|You look like a Seeker chased you here. Have a burger!|Smell that? That's this morning's catch.",
                "Said when you walk up. Separate multiple lines with |  (one is picked at random). `reloadfoods` applies changes live.");
            _goodbyes = config.Bind("HarbourVendor", "Goodbyes",
                "Come back if the mist doesn't eat you first!|Watch the skies. Gjall don't share.|Tell the Seekers I said hello. I cooked their cousins.",
                "Said when you walk away. Separate multiple lines with |  (one is picked at random). `reloadfoods` applies changes live.");
            _startTrade = config.Bind("HarbourVendor", "OpenShop",
                "Fresh off the grill! Mostly dead.|Everything on this menu tried to kill me once.|Seeker patties, hand-caught! Mind the pincers.",
                "Said when you open the shop. Separate multiple lines with |  (one is picked at random). `reloadfoods` applies changes live.");
            _buy = config.Bind("HarbourVendor", "Bought",
                "A fine choice! Chew fast, it may still twitch.|Good! Now you eat like a Dvergr.|The crunchy bits are legs. Very nutritious.",
                "Said when you buy something. Separate multiple lines with |  (one is picked at random). `reloadfoods` applies changes live.");
            _talk = config.Bind("HarbourVendor", "Idle",
                "Burgers! Fresh Seeker burgers!|Lost two fingers catching today's special. Worth it.|The mist hides many things. Most taste good on a bun.|Ticks make a lovely sauce, once you pry them off.|A Gjall burger? Ha! One day...",
                "Said now and then while you're nearby. Separate multiple lines with |  (one is picked at random). `reloadfoods` applies changes live.");

            // Offsets are in the harbour's local space, not world meters.
            _x = config.Bind("HarbourVendor", "OffsetX", 2.05f, "Position relative to the harbour's center (set in game with `placevendor`)");
            _y = config.Bind("HarbourVendor", "OffsetY", 1.98f, "Height relative to the harbour's center");
            _z = config.Bind("HarbourVendor", "OffsetZ", -16.78f, "Position relative to the harbour's center");
            _rotY = config.Bind("HarbourVendor", "RotationY", 177.46f, "Facing direction (degrees) relative to the harbour");
        }

        /// <summary>
        /// A copy of vanilla Haldor (model, colliders, animations etc.) that opens our shop.
        /// </summary>
        private static Transform SpawnVendorIn(Transform harbour)
        {
            // If the harbour already has a vendor, no second one is added; the existing one is
            // returned without being moved.
            Transform existing = harbour.Find(VendorObjectName);
            if (existing)
            {
                return existing;
            }

            // The blueprint is built on first use and cached. If no Haldor is found, null is
            // returned and the build is tried again the next time.
            if (!_vendorBlueprint)
            {
                _vendorBlueprint = BuildVendor();
            }

            if (!_vendorBlueprint)
            {
                return null;
            }

            // As a child of the harbour, the copy moves and rotates with it, and the offsets apply
            // in its space.
            var vendor = UnityEngine.Object.Instantiate(_vendorBlueprint, harbour);
            vendor.name = VendorObjectName;
            vendor.transform.localPosition = new Vector3(_x.Value, _y.Value, _z.Value);
            vendor.transform.localRotation = Quaternion.Euler(0f, _rotY.Value, 0f);

            return vendor.transform;
        }

        private static GameObject BuildVendor()
        {
            GameObject haldor = FindHaldor();
            if (!haldor)
            {
                BurgerHousePlugin.Log.LogError("Couldn't find a vanilla trader (Haldor) to copy.");
                return null;
            }

            if (!_blueprintContainer)
            {
                _blueprintContainer = new GameObject("BurgerHouse_Blueprints");
                // The container is switched off before anything goes into it, so the Haldor copy's
                // own Awake never runs while it sits there as the blueprint.
                _blueprintContainer.SetActive(false);
                // Kept across scene loads. If it is destroyed anyway, the Unity null checks above
                // rebuild it.
                UnityEngine.Object.DontDestroyOnLoad(_blueprintContainer);
            }

            // Beneath an inactive parent the copy stays switched off.
            var vendor = UnityEngine.Object.Instantiate(haldor, _blueprintContainer.transform);
            vendor.name = VendorObjectName;

            StripNetwork(vendor);

            // FindHaldor only returns objects that carry a Trader, so this is not null.
            Trader trader = vendor.GetComponentInChildren<Trader>(true);

            // Empties Haldor's own hand-in items and conditional lines so only the settings
            // applied below remain.
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();

            ApplyTraderSettings(trader);
            return vendor;
        }

        /// <summary>
        /// The copy isn't networked: strip its ZSync* components and its ZNetView.
        /// </summary>
        internal static void StripNetwork(GameObject copy)
        {
            foreach (var component in copy.GetComponentsInChildren<Component>(true).Where(c => c && c.GetType().Name.StartsWith("ZSync")))
            {
                // DestroyImmediate rather than Destroy: a copy is instantiated from this blueprint
                // in the same frame, and a deferred destroy would still leave these components on
                // that copy.
                UnityEngine.Object.DestroyImmediate(component);
            }

            foreach (var view in copy.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(view);
            }
        }

        /// <summary>
        /// Applies the name, stock and dialogue from the .cfg and the loaded foods to a
        /// vendor; also what `reloadfoods` reruns.
        /// </summary>
        private static void ApplyTraderSettings(Trader trader)
        {
            trader.m_name = _name.Value;
            // Builds a fresh list each call from foods that are both marked for sale and
            // registered. An empty ForSale leaves the shop with nothing to sell.
            trader.m_items = Foods.ForSale.Select(f => new Trader.TradeItem
            {
                m_prefab = f.item.ItemDrop,
                m_stack = f.def.BuyStack,
                m_price = f.def.Price,
                m_requiredGlobalKey = ""
            }).ToList();

            // These lists are rebuilt from the config every time, so a live reload replaces them
            // outright.
            trader.m_randomGreets = Lines(_greets);
            trader.m_randomGoodbye = Lines(_goodbyes);
            trader.m_randomStartTrade = Lines(_startTrade);
            trader.m_randomBuy = Lines(_buy);
            trader.m_randomTalk = Lines(_talk);
        }

        /// <summary>"a|b | c" → a list without empty lines.</summary>
        private static List<string> Lines(ConfigEntry<string> entry)
        {
            // "Hi | |Bye|" becomes ["Hi", "Bye"]. A value with no text gives an empty list.
            return entry.Value
                .Split('|')
                .Select(s => s.Trim())
                .Where(s => s != "")
                .ToList();
        }

        /// <summary>
        /// Re-copies the prices, stock and dialogue of every open copy of the vendor off
        /// the current lines, and of the hidden master copy they're made from, so changed
        /// foods and greetings take effect without restarting.
        /// </summary>
        public static void RefreshTraders()
        {
            // The blueprint is updated too, so vendors in harbours that wake later start with the
            // new stock and lines.
            if (_vendorBlueprint)
            {
                ApplyTraderSettings(_vendorBlueprint.GetComponentInChildren<Trader>(true));
            }

            // Only harbours that exist in the scene right now are reached here.
            foreach (Location location in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (!location.name.StartsWith(HarbourLocation))
                {
                    continue;
                }

                Transform vendor = location.transform.Find(VendorObjectName);
                Trader trader = vendor ? vendor.GetComponentInChildren<Trader>(true) : null;
                if (trader)
                {
                    ApplyTraderSettings(trader);
                }
            }
        }

        /// <summary>
        /// A vanilla trader to copy: from the Haldor prefab, or else from the
        /// Black Forest vendor location.
        /// </summary>
        private static GameObject FindHaldor()
        {
            GameObject haldor = PrefabManager.Instance.GetPrefab("Haldor");
            Trader trader = haldor ? haldor.GetComponentInChildren<Trader>(true) : null;
            if (trader)
            {
                return trader.gameObject;
            }

            ZoneSystem.ZoneLocation zone = ZoneManager.Instance.GetZoneLocation("Vendor_BlackForest");
            if (zone == null)
            {
                return null;
            }

            // The Black Forest location prefab has to be loaded before its asset can be searched.
            zone.m_prefab.Load();
            trader = zone.m_prefab.Asset.GetComponentInChildren<Trader>(true);
            return trader ? trader.gameObject : null;
        }

        /// <summary>The harbour the local player is inside, or null with an explanation.</summary>
        public static Location CurrentHarbour(out string error)
        {
            error = null;

            Player player = Player.m_localPlayer;
            if (!player)
            {
                error = "No local player.";
                return null;
            }

            Location location = Location.GetLocation(player.transform.position, false);
            if (!location || !location.name.StartsWith(HarbourLocation))
            {
                error = $"You're not inside a {HarbourLocation} (found: {(location ? location.name : "nothing")}).";
                return null;
            }

            return location;
        }

        /// <summary>
        /// Moves the vendor to wherever the local player is standing inside a harbour and
        /// saves where they now are relative to the harbour.
        /// </summary>
        public static string PlaceVendorAtPlayer()
        {
            Location harbour = CurrentHarbour(out string error);
            if (!harbour)
            {
                return error;
            }

            Transform loc = harbour.transform;
            // CurrentHarbour has already checked that the local player exists.
            Transform player = Player.m_localPlayer.transform;

            // Where the player is, and which way they face, measured against the harbour.
            Vector3 local = loc.InverseTransformPoint(player.position);
            // The vendor faces the opposite way to the player, measured against the harbour and
            // kept within 0 to 360. With the player at 90° and the harbour at 30°, 90 + 180 − 30 =
            // 240.
            float relRot = Mathf.Repeat(player.eulerAngles.y + 180f - loc.eulerAngles.y, 360f);

            // The rounded values are also the ones applied below, so the saved numbers reproduce
            // the placement exactly.
            _x.Value = Round(local.x);
            _y.Value = Round(local.y);
            _z.Value = Round(local.z);
            _rotY.Value = Round(relRot);

            // This also adds a vendor if the harbour lacks one. An existing vendor isn't moved by
            // SpawnVendorIn, which is why its position is set again here.
            Transform vendor = SpawnVendorIn(loc);
            if (vendor)
            {
                vendor.localPosition = new Vector3(_x.Value, _y.Value, _z.Value);
                vendor.localRotation = Quaternion.Euler(0f, _rotY.Value, 0f);
            }

            return $"Vendor placed. Saved OffsetX={_x.Value} OffsetY={_y.Value} OffsetZ={_z.Value} RotationY={_rotY.Value}";
        }

        /// <summary>
        /// Rounds to two decimals: 2.0468 becomes 2.05.
        /// </summary>
        internal static float Round(float v) => Mathf.Round(v * 100f) / 100f;

        /// <summary>
        /// Spawns the vendor and the layout inside every Mistlands harbour when the location wakes up.
        /// </summary>
        [HarmonyPatch(typeof(Location), "Awake")]
        private static class LocationAwakePatch
        {
            private static void Postfix(Location __instance)
            {
                if (!__instance.name.StartsWith(HarbourLocation))
                {
                    return;
                }

                // The vendor and the layout are wrapped separately, so a failure in one neither
                // skips the other nor escapes the location's Awake.
                try
                {
                    // A null result, when there's no Haldor to copy, simply leaves the harbour
                    // without a vendor.
                    HarbourDecor.SpawnVendorIn(__instance.transform);
                }
                catch (Exception e)
                {
                    BurgerHousePlugin.Log.LogError($"Failed to add harbour vendor: {e}");
                }

                try
                {
                    HarbourLayout.SpawnIn(__instance.transform);
                }
                catch (Exception e)
                {
                    BurgerHousePlugin.Log.LogError($"Failed to add harbour layout: {e}");
                }
            }
        }
    }
}
