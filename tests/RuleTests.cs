/*
 * Checks the edge cases behind the jobs: how food files and model lines are parsed and warned
 * about, which donor meshes a model takes, which foods registration refuses, what a live reload
 * reports, and how console commands refuse bad input. Every test shares the one game from Game, so
 * most of them change shared files or game lists and restore them in a finally block, often ending
 * with reloadfoods.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Xunit;

namespace BurgerHouse.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    [Collection("game")]
    public class RuleTests
    {
        [Fact]
        public void FoodFilesFollowTheirRules()
        {
            // FoodDef.Folder follows Paths.ConfigPath, so pointing it at a new subfolder gives
            // this test an empty folder of its own.
            string saved = Paths.ConfigPath;
            Paths.ConfigPath = Path.Combine(Game.ConfigPath, "rules");
            try
            {
                // The shipped files go into a folder with no .txt only.
                Assert.Equal(2, FoodDef.LoadAll(new List<string>()).Count);
                // The shipped files are removed so only the files written below are read.
                foreach (string f in Directory.GetFiles(FoodDef.Folder)) { File.Delete(f); }
                File.WriteAllLines(Path.Combine(FoodDef.Folder, "BH_Rules.txt"), new[]
                {
                    "# a comment", "NAME = Burger #1", "Description = One\\nTwo # still text", "Health = 5 # five", "sell = No",
                    "price = 0", "buy_stack = 99999999999", "icon = 1 2", "colour = red", "[model]", "Bread 0 0 0 0 0 0 x"
                });
                // "sell = maybe" draws no warning and leaves Sell true, and a three-number icon is
                // accepted.
                File.WriteAllText(Path.Combine(FoodDef.Folder, "BH_Sold.txt"), "sell = maybe\nicon = 0 90 0");
                // This name starts with a digit, so the file is refused with a warning.
                File.WriteAllText(Path.Combine(FoodDef.Folder, "1bad.txt"), "name = skipped");

                var warnings = new List<string>();
                List<FoodDef> defs = FoodDef.LoadAll(warnings);
                // Only the two valid files load, BH_Rules before BH_Sold.
                Assert.Equal(new[] { "BH_Rules", "BH_Sold" }, defs.Select(d => d.Id));
                FoodDef d = defs[0];
                // Setting names ignore case. A # ends a number value but stays in text, and \n in
                // text becomes a line break. The price of 0 and the overflowing buy_stack fall
                // back to 25 and 1.
                Assert.Equal(("Burger #1", "One\nTwo # still text", 5f, false, 25, 1), (d.Name, d.Description, d.Health, d.Sell, d.Price, d.BuyStack));
                // A two-number icon is rejected whole, leaving no rotation.
                Assert.Null(d.IconRotation);
                // The bad model line adds no part.
                Assert.Empty(d.Parts);
                Assert.True(defs[1].Sell);
                Assert.Equal(90f, defs[1].IconRotation.Value.eulerAngles.y, 2);
                // Warnings come in file order, then line order, each naming its file and line.
                Assert.Equal(new[]
                {
                    "1bad.txt: file name must be letters/digits/underscores (it becomes the item ID), skipped",
                    "BH_Rules.txt line 6: '0' isn't valid for price (must be 1 or more), using the default",
                    "BH_Rules.txt line 7: '99999999999' is too big for buy_stack, using the default",
                    "BH_Rules.txt line 8: icon needs 3 numbers (rotX rotY rotZ)",
                    "BH_Rules.txt line 9: unknown setting 'colour'",
                    "BH_Rules.txt line 11: 'x' isn't a number"
                }, warnings);
            }
            finally
            {
                Paths.ConfigPath = saved;
            }
        }

        [Fact]
        public void ModelLinesTakeSevenOrNineNumbers()
        {
            // Seven numbers mean position, rotation and one scale for all axes.
            FoodModel.Part uniform = FoodModel.ParsePart("Bread 1 2 3 0 90 0 1.5", out _);
            Assert.Equal((new Vector3(1f, 2f, 3f), new Vector3(0f, 90f, 0f), new Vector3(1.5f, 1.5f, 1.5f)), (uniform.pos, uniform.rot, uniform.scale));
            // Nine numbers give a separate scale for each axis.
            Assert.Equal(new Vector3(1f, 2f, 3f), FoodModel.ParsePart("Bread 0 0 0 0 0 0 1 2 3", out _).scale);
            // Six numbers give null, and the error says how many numbers it found.
            Assert.Null(FoodModel.ParsePart("Bread 0 0 0 0 0 0", out string error));
            Assert.Equal("expected: donorPrefab x y z rotX rotY rotZ scale (or sx sy sz), got 6 numbers", error);
            // A word that isn't a number is named in the error.
            Assert.Null(FoodModel.ParsePart("Bread 0 0 zero 0 0 0 1", out error));
            Assert.Equal("'zero' isn't a number", error);
        }

        [Fact]
        public void ModelsTakeOnlyTheDonorsVisibleMeshes()
        {
            var donor = new GameObject("TestDonor");
            // Kept inactive so the donor never shows in the scene while it sits in the prefab
            // list.
            donor.SetActive(false);
            // Four children test the filters: a normal mesh, an inactive one, one with its
            // renderer off and a LOD copy; only "shown" should be taken.
            foreach (string mesh in new[] { "shown", "hidden", "off", "shown_LOD1" })
            {
                var child = new GameObject(mesh);
                child.transform.SetParent(donor.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                child.AddComponent<MeshRenderer>().enabled = mesh != "off";
                child.SetActive(mesh != "hidden");
            }
            // Build looks donors up by name in ZNetScene's prefab list, so the test donor is added
            // there.
            ZNetScene.instance.m_prefabs.Add(donor);
            // An inactive holder with an ItemDrop and a known icon gives Build an item to dress.
            var holder = new GameObject("TestHolder");
            holder.SetActive(false);
            var icon = new Sprite();
            var shared = holder.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_icons = new[] { icon };
            try
            {
                var def = new FoodDef { Id = "BH_Test" };
                def.Parts.Add(FoodModel.ParsePart("TestDonor 0 0 0 0 0 0 1", out _));
                def.Parts.Add(FoodModel.ParsePart("Nope 0 0 0 0 0 0 1", out _));
                // The unknown donor is reported but doesn't stop the known one from being used.
                Assert.Equal("BH_Test: 2 part(s), 1 mesh(es). Warnings: unknown prefab 'Nope'", FoodModel.Build(holder, def));
                Assert.Equal(new[] { "shown" }, holder.transform.Find("BurgerHouse_Model").GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name));

                // No parts give back the base item's own look and icon.
                def.Parts.Clear();
                // With no parts, Build falls back to the base item, CookedMeat, since this def
                // names no other base.
                Assert.Equal("BH_Test: no [model] parts, using the look of 'CookedMeat'.", FoodModel.Build(holder, def));
                // The very same icon object is back, not a rendered one.
                Assert.Same(icon, shared.m_icons[0]);
                Assert.Null(holder.transform.Find("BurgerHouse_Model"));
            }
            finally
            {
                // Removed from the list before being destroyed, so no later lookup finds a dead
                // prefab.
                ZNetScene.instance.m_prefabs.Remove(donor);
                Object.Destroy(donor);
                Object.Destroy(holder);
            }
        }

        [Fact]
        public void RegistrationSkipsABaseThatIsNoItemAndATakenId()
        {
            // One file bases a food on a building piece, and the other reuses a game item's name.
            string[] files = { Path.Combine(FoodDef.Folder, "BH_AOnAPiece.txt"), Path.Combine(FoodDef.Folder, "Bread.txt") };
            File.WriteAllText(files[0], "base = woodwall");
            File.WriteAllText(files[1], "name = More bread");
            try
            {
                // Registration runs again over every file, including the shipped ones already
                // registered at start.
                string log = Game.Output(Foods.RegisterAll);
                Assert.Contains("Foods: BH_AOnAPiece: base 'woodwall' isn't an item (find names with `listitems`), skipped", log);
                Assert.Contains("Foods: Bread: an item/prefab with that name already exists in the game", log);
                // The files after the bad one were still tried.
                Assert.Contains("Foods: BH_SeekerBurger: an item/prefab with that name already exists", log);
                // The game's own Bread keeps its name, so the clash left it untouched.
                Assert.Equal("Bread", ObjectDB.instance.m_items.Single(i => i.name == "Bread").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            }
            finally
            {
                foreach (string f in files) { File.Delete(f); }
                // Defs is reloaded so that later tests see only the shipped foods.
                Foods.Defs = FoodDef.LoadAll(new List<string>());
            }
        }

        [Fact]
        public void ReloadReportsNewRemovedAndRebasedFoodsAndReplacesNearbyPreviews()
        {
            string folder = FoodDef.Folder;
            string rings = File.ReadAllText(Path.Combine(folder, "BH_HoneyOnionRings.txt"));
            File.WriteAllText(Path.Combine(folder, "BH_Fresh.txt"), "name = Fresh");
            // Three changes at once: a new file, a new base for the rings, and the burger's file
            // moved aside.
            File.WriteAllText(Path.Combine(folder, "BH_HoneyOnionRings.txt"), rings.Replace("base = Onion", "base = Bread"));
            File.Move(Path.Combine(folder, "BH_SeekerBurger.txt"), Path.Combine(folder, "BH_SeekerBurger.off"));
            try
            {
                // The 15-unit check below is measured from this spot, where the drops land.
                Game.Stand(Game.Temple, new Vector3(0f, 0f, -10f), 180f);
                // The burger is reloaded twice; the second run removes the first drop, so only one
                // stays.
                string report = Game.Cheat("reloadfoods BH_SeekerBurger", "reloadfoods BH_SeekerBurger", "reloadfoods nope");
                Assert.Contains("BH_Fresh: new food, restart the game to add it.", report);
                Assert.Contains("BH_HoneyOnionRings: base changed to 'Bread', takes effect after a restart.", report);
                Assert.Contains("BH_SeekerBurger: file removed; it stays in the game until you restart.", report);
                // Only the rings remain for sale: the new file isn't registered and the burger's
                // file is gone.
                Assert.Contains("Harbour vendor updated (1 food(s) for sale).", report);
                Assert.Contains("Dropped 1 fresh one(s) in front of you (removed 1 old nearby).", report);
                Assert.Contains("No food with ID 'nope'.", report);
                Vector3 me = Player.m_localPlayer.transform.position;
                Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None),
                    i => i.name == "BH_SeekerBurger(Clone)" && Vector3.Distance(i.transform.position, me) <= 15f);
            }
            finally
            {
                File.Delete(Path.Combine(folder, "BH_Fresh.txt"));
                File.WriteAllText(Path.Combine(folder, "BH_HoneyOnionRings.txt"), rings);
                // The files are put back and reloaded so the shipped foods return for other tests.
                File.Move(Path.Combine(folder, "BH_SeekerBurger.off"), Path.Combine(folder, "BH_SeekerBurger.txt"));
                Game.Cheat("reloadfoods");
            }
        }

        [Fact]
        public void VendorLinesAreSplitOnBarsAndPlacingNeedsAHarbour()
        {
            Game.Stand(Game.Temple, Vector3.zero, 0f);
            // The first reply line comes from turning dev commands on, so the refusal is the
            // second line; it names the location the player is in.
            Assert.Equal("You're not inside a Mistlands_Harbour1 (found: StartTemple(Clone)).", Game.Cheat("placevendor").Split('\n')[1].Trim());

            string cfgPath = Path.Combine(Game.ConfigPath, "com.sydavik.burgerhouse.cfg");
            string cfg = File.ReadAllText(cfgPath);
            // Blank entries between bars and a trailing bar are dropped, and spaces around entries
            // are trimmed, so "Hi | |Bye|" gives two greetings.
            File.WriteAllText(cfgPath, Regex.Replace(cfg, "(?m)^Greetings = .*$", "Greetings = Hi | |Bye|"));
            try
            {
                // reloadfoods also rereads the vendor settings from the config.
                Game.Cheat("reloadfoods");
                Assert.All(Game.Harbours, h => Assert.Equal(new[] { "Hi", "Bye" },
                    h.Find(HarbourDecor.VendorObjectName).GetComponent<Trader>().m_randomGreets));
            }
            finally
            {
                File.WriteAllText(cfgPath, cfg);
                Game.Cheat("reloadfoods");
            }
        }

        [Fact]
        public void ConsoleCommandsKeepTheirRules()
        {
            Game.Stand(Game.Temple, Vector3.zero, 0f);
            // Without dev commands, tpharbour does not teleport.
            Assert.DoesNotContain("Teleporting", Game.Run("tpharbour"));

            // Null, disabled and repeated entries are left out.
            string locations = Game.Run("listlocations");
            Assert.Contains("3 location(s).", locations);
            Assert.DoesNotContain("Hildir_camp", locations);
            // Two harbours exist, but the name is printed once.
            Assert.Single(Regex.Matches(locations, "Mistlands_Harbour1"));

            // 250 made-up items go past the listing cap.
            var junk = Enumerable.Range(0, 250).Select(i => new GameObject($"Junk{i:000}")).ToList();
            ObjectDB.instance.m_items.AddRange(junk);
            try
            {
                string items = Game.Run("listitems junk");
                // Only the first 200 are printed, but the count covers all 250.
                Assert.Equal(200, Regex.Matches(items, "  Junk").Count);
                Assert.Contains("250 item(s) matching 'junk' (showing first 200; add a filter).", items);
            }
            finally
            {
                // Removed by reference before they are destroyed.
                ObjectDB.instance.m_items.RemoveAll(junk.Contains);
                junk.ForEach(Object.Destroy);
            }
        }

        [Fact]
        public void LayoutCommandsExplainWhatIsMissing()
        {
            File.WriteAllText(HarbourLayout.FilePath, "woodwall 0 0 8 0 0 0 1\n\n# a note\nwoodwall 1 2\n");
            // Loading directly throws on a bad line, unlike the start, which only logged it.
            var broken = Assert.Throws<System.FormatException>(HarbourLayout.Load);
            Assert.EndsWith("harbour_layout.txt line 4: expected: donorPrefab x y z rotX rotY rotZ scale (or sx sy sz), got 2 numbers", broken.Message);

            Game.Stand(Game.Temple, Vector3.zero, 0f);
            Assert.Contains("You're not inside a Mistlands_Harbour1", Game.Cheat("captureharbour"));
            Game.Stand(Game.Harbours[0], Vector3.zero, 0f);
            // The player is inside the west harbour at its origin, with no player-built pieces
            // there.
            Assert.Contains("You have no built pieces in this harbour; the layout is unchanged.", Game.Cheat("captureharbour"));

            // An empty, zero or non-number size each give the usage line.
            foreach (string size in new[] { "", "0", "big" })
            {
                Assert.Contains("Usage: scalepiece <size>", Game.Cheat("scalepiece " + size));
            }
            // The vendor isn't a layout piece, so looking at him is refused.
            Assert.Contains("You're not looking at a harbour layout piece.", Game.Cheat("look BurgerHouse_HarbourVendor", "scalepiece 2"));
        }
    }
}
