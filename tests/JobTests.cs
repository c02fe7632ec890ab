/*
 * Drives each plug-in job end to end through console commands and checks both the printed reply
 * and the game state it leaves, using the shared game from Game. Several tests move the player,
 * rewrite the layout or food files, or re-place the vendor. Because the game and its files are
 * never reset between tests, each test puts back what the others rely on, such as the vendor
 * offsets and the food files.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BurgerHouse.Tests
{
    /// <summary>One test a job, driven the way a user runs it.</summary>
    [Collection("game")]
    public class JobTests
    {
        /// <summary>
        /// Single throws if the item is missing or registered twice, so a duplicate registration
        /// also fails the test here.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string id) =>
            ObjectDB.instance.m_items.Single(i => i.name == id).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Looks only at the harbour's direct children, so the vendor must be parented straight
        /// under the harbour.
        /// </summary>
        private static Trader Vendor(Transform harbour) =>
            harbour.Cast<Transform>().Single(t => t.name == HarbourDecor.VendorObjectName).GetComponent<Trader>();

        [Fact]
        public void StartLogsTheLoadSavesTheSettingsAddsTheCommandsAndOnlyLogsABrokenLayout()
        {
            Assert.Contains("[Info   :BurgerHouse] Hello, Valheim! BurgerHouse is loading.", Game.StartLog);
            string cfg = File.ReadAllText(Path.Combine(Game.ConfigPath, "com.sydavik.burgerhouse.cfg"));
            Assert.Contains("[HarbourVendor]", cfg);
            Assert.Contains("Name = Burger Master", cfg);
            // These are the vendor defaults; EveryHarbourHasTheVendorSellingTheFoods relies on the
            // same offsets.
            Assert.Contains("OffsetZ = -16.78", cfg);
            // The broken layout saved by Game is only reported; the help check below shows the
            // start still finished and added the commands.
            Assert.Contains("harbour_layout.txt line 2: 'x' isn't a number", Game.StartLog);

            string help = Game.Run("help");
            foreach (string command in new[] { "listlocations", "tpharbour", "placevendor", "captureharbour", "scalepiece", "reloadfoods", "listitems" })
            {
                Assert.Contains(command + " - ", help);
            }
        }

        [Fact]
        public void FoodsBecomeItemsWithTheirStatsModelAndIcon()
        {
            Assert.True(File.Exists(Path.Combine(FoodDef.Folder, "BH_SeekerBurger.txt")));
            var burger = Shared("BH_SeekerBurger");
            Assert.Equal(("Seeker Burger", 60f, 20f, 1800f, 0.5f, 10), (burger.m_name, burger.m_food, burger.m_foodStamina, burger.m_foodBurnTime, burger.m_weight, burger.m_maxStackSize));
            Assert.Equal("Hand-caught in the Mistlands. Mind the pincers.\nBest eaten warm.", burger.m_description);
            Assert.Equal("BurgerHouse_IconRender", burger.m_icons[0].name);
            Assert.Equal(4, ObjectDB.instance.m_items.Single(i => i.name == "BH_SeekerBurger").transform.Find("BurgerHouse_Model").childCount);

            // Without [model] the base's look, icon, weight and stack stay; the base itself is untouched.
            var rings = Shared("BH_HoneyOnionRings");
            Assert.Equal(("Onion_icon", 15f, 20), (rings.m_icons[0].name, rings.m_weight, rings.m_maxStackSize));
            Assert.Equal(("Cooked meat", 30f), (Shared("CookedMeat").m_name, Shared("CookedMeat").m_food));

            Game.Stand(Game.Temple, Vector3.zero, 0f);
            // The reply shows that the item can be spawned and that its name and description come
            // from the food file.
            Assert.Contains("Seeker Burger: Hand-caught", Game.Cheat("spawn BH_SeekerBurger", "look BH_SeekerBurger"));
        }

        [Fact]
        public void EveryHarbourHasTheVendorSellingTheFoods()
        {
            foreach (Transform harbour in Game.Harbours)
            {
                Trader vendor = Vendor(harbour);
                // The vendor sits at the configured offsets in harbour space, so each harbour gets
                // him in its own frame.
                Game.Near(harbour.TransformPoint(new Vector3(2.05f, 1.98f, -16.78f)), vendor.transform.position);
                // The expected yaw is the harbour's yaw plus the configured 177.46, wrapped into 0
                // to 360 to match eulerAngles; for example, a harbour at 300 gives 117.46. It is
                // compared to one decimal place.
                Assert.Equal(Mathf.Repeat(harbour.eulerAngles.y + 177.46f, 360f), vendor.transform.eulerAngles.y, 1);
                // Neither a network view nor a transform sync may sit anywhere under the vendor.
                Assert.Null(vendor.GetComponentInChildren<ZNetView>(true));
                Assert.Null(vendor.GetComponentInChildren<ZSyncTransform>(true));
                Assert.Equal("Burger Master", vendor.m_name);
                // The stock order is rings first, then the burger, each with its configured stack
                // and price.
                Assert.Equal(new[] { "BH_HoneyOnionRings x5 for 40", "BH_SeekerBurger x1 for 120" },
                    vendor.m_items.Select(i => $"{i.m_prefab.name} x{i.m_stack} for {i.m_price}"));
                Assert.Contains("Mind the mist.", vendor.m_randomGreets[1]);
            }

            Game.Stand(Game.Harbours[0], Vector3.zero, 0f);
            // use opens the looked-at trader, and the reply lists the stock with prices.
            string shop = Game.Run("look BurgerHouse_HarbourVendor", "use");
            Assert.Contains("Trader: Burger Master", shop);
            Assert.Contains("Seeker Burger x1: 120 coins", shop);
        }

        [Fact]
        public void TheLayoutStandsInAWakingHarbourTurningWithIt()
        {
            // A rotated, scaled wall and an unknown prefab; the unknown one must be skipped
            // without stopping the rest.
            File.WriteAllText(HarbourLayout.FilePath, "woodwall 1 0 4 0 90 0 1.5\nno_such_piece 0 0 0 0 0 0 1\n");
            // Load must run before the harbour is created so that the new file is used.
            HarbourLayout.Load();
            GameObject harbour = null;
            // The layout is built while the harbour prefab is instantiated, so the log is captured
            // around Instantiate itself.
            string log = Game.Output(() => harbour = Object.Instantiate(ZoneSystem.instance.m_locations[2].m_prefab.Asset, new Vector3(300f, 0f, 300f), Quaternion.Euler(0f, 120f, 0f)));
            try
            {
                Transform wall = harbour.transform.Find(HarbourLayout.LayoutObjectName).Find("woodwall");
                Game.Near(harbour.transform.TransformPoint(new Vector3(1f, 0f, 4f)), wall.position);
                // A harbour yaw of 120 plus the piece's yaw of 90 gives 210.
                Assert.Equal(210f, wall.eulerAngles.y, 1);
                Assert.Equal(1.5f, wall.lossyScale.x, 3);
                Assert.Null(wall.GetComponent<ZNetView>());
                Assert.Contains("unknown prefab 'no_such_piece', skipped", log);
            }
            finally
            {
                // Destroyed so the extra harbour doesn't stay in the shared scene for other tests.
                Object.Destroy(harbour);
            }
        }

        [Fact]
        public void ListLocationsFiltersIgnoringCase()
        {
            string listed = Game.Run("listlocations HARBOUR");
            // Only one name is listed although two harbours stand in the world; dropping \r makes
            // the check ignore the platform's line endings.
            Assert.Equal("  Mistlands_Harbour1\n1 location(s) matching 'HARBOUR'.\n", listed.Replace("\r", ""));
        }

        [Fact]
        public void TpHarbourGoesToTheNearestHarbour()
        {
            // The nearest harbour is measured from the temple, where the player now stands.
            Game.Stand(Game.Temple, Vector3.zero, 0f);
            Assert.Contains("Teleporting to Mistlands_Harbour1", Game.Cheat("tpharbour"));
            Game.Near(new Vector3(1500f, 4f, 900f), Player.m_localPlayer.transform.position);
            Assert.Contains("No 'Nowhere' found", Game.Cheat("tpharbour Nowhere"));
        }

        [Fact]
        public void PlaceVendorMovesHimToThePlayerAndSavesTheOffsets()
        {
            Transform harbour = Game.Harbours[0];
            Game.Stand(harbour, new Vector3(3f, 0.5f, -5f), 40f);
            // The offsets are the player's spot in harbour space; here the saved rotation is his
            // yaw plus 180, so 40 gives 220.
            Assert.Contains("Saved OffsetX=3 OffsetY=0.5 OffsetZ=-5 RotationY=220", Game.Cheat("placevendor"));
            Game.Near(Player.m_localPlayer.transform.position, Vendor(harbour).transform.position);
            Assert.Contains("OffsetX = 3", File.ReadAllText(Path.Combine(Game.ConfigPath, "com.sydavik.burgerhouse.cfg")));

            // Put him back where the other tests expect him.
            Game.Stand(harbour, new Vector3(2.05f, 1.98f, -16.78f), -2.54f);
            // -2.54 plus 180 gives back the default 177.46.
            Assert.Contains("RotationY=177.46", Game.Cheat("placevendor"));
        }

        [Fact]
        public void CaptureHarbourMakesThePlayersPiecesTheLayoutOfEveryHarbour()
        {
            Transform[] harbours = Game.Harbours;
            Game.Stand(harbours[0], new Vector3(4f, 0f, 6f), 90f);
            // build puts a woodwall in front of the player, and captureharbour then reads the
            // player-built pieces in this harbour.
            string captured = Game.Cheat("build woodwall", "captureharbour");
            Assert.Contains("Captured 1 piece(s) as the harbour layout", captured);
            Assert.Contains("2 harbour(s) updated.", captured);
            // Facing yaw 90, the wall landed three units along local x, so 4 becomes 7; the first
            // piece is on the file's second line.
            Assert.Equal("woodwall 7 0 6 0 90 0 1", File.ReadAllLines(HarbourLayout.FilePath)[1]);
            Transform copy = harbours[1].Find(HarbourLayout.LayoutObjectName).Find("woodwall");
            // The capture taken in the west harbour was copied into the east one at the same local
            // spot.
            Game.Near(harbours[1].TransformPoint(new Vector3(7f, 0f, 6f)), copy.position);

            // clear captures as before, then removes the player's pieces, so none with a creator
            // is left.
            Assert.Contains("Captured 1 piece(s)", Game.Cheat("captureharbour clear"));
            Assert.DoesNotContain(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.GetCreator() != 0);
        }

        [Fact]
        public void ScalePieceResizesTheLookedAtPieceInEveryHarbour()
        {
            File.WriteAllText(HarbourLayout.FilePath, "woodwall 0 0 8 0 0 0 1\n");
            HarbourLayout.Load();
            // Spawned by hand so that both harbours hold the new one-wall layout.
            foreach (Transform harbour in Game.Harbours) { HarbourLayout.SpawnIn(harbour); }

            Game.Stand(Game.Harbours[1], Vector3.zero, 0f);
            // Looking at the copy in one harbour scales the matching piece in both.
            Assert.Contains("woodwall is now size 2 in 2 harbour(s).", Game.Cheat("look woodwall", "scalepiece 2"));
            Assert.All(Game.Harbours, h => Assert.Equal(2f, h.Find(HarbourLayout.LayoutObjectName).Find("woodwall").lossyScale.y, 3));
            // The new size is also written back to the layout file.
            Assert.Contains("woodwall 0 0 8 0 0 0 2", File.ReadAllText(HarbourLayout.FilePath));
        }

        [Fact]
        public void ReloadFoodsAppliesChangedFilesLive()
        {
            string path = Path.Combine(FoodDef.Folder, "BH_SeekerBurger.txt");
            string original = File.ReadAllText(path);
            File.WriteAllText(path, original.Replace("health = 60", "health = 99").Replace("price = 120", "price = 150"));
            try
            {
                Game.Stand(Game.Temple, Vector3.zero, 0f);
                string report = Game.Cheat("reloadfoods");
                Assert.Contains("Harbour vendor updated (2 food(s) for sale).", report);
                Assert.Contains("Dropped 2 fresh one(s) in front of you", report);
                Assert.Equal(99f, Shared("BH_SeekerBurger").m_food);
                // Index 1 is the burger, following the stock order checked earlier.
                Assert.All(Game.Harbours, h => Assert.Equal(150, Vendor(h).m_items[1].m_price));
            }
            finally
            {
                // Restored and reloaded so that other tests see the shipped values.
                File.WriteAllText(path, original);
                Game.Cheat("reloadfoods");
            }
        }

        [Fact]
        public void ListItemsFiltersTheItemNames()
        {
            Assert.Equal("  Bread\n1 item(s) matching 'bread'.\n", Game.Run("listitems bread").Replace("\r", ""));
        }
    }
}
