/*
 * Turns each .txt file in the foods folder into a FoodDef. Simple key = value lines come first,
 * and everything after a "[model]" header is read as model parts by FoodModel.ParsePart. The first
 * time the folder has no food files, the defaults embedded in the assembly are written to it. Bad
 * lines, values and files go into the caller's warnings list rather than stopping the load, and
 * the affected fields keep their earlier values. ApplyStats then copies the parsed values onto an
 * item's shared data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// One food loaded from a plain text file in BepInEx/config/BurgerHouse/foods
    /// (the file name is the food's item ID). Add a food by dropping a new .txt
    /// file in that folder; `reloadfoods` picks it up live.
    /// </summary>
    public class FoodDef
    {
        /// <summary>
        /// Set from the file name. Name starts out equal to it and is only replaced by a "name"
        /// line.
        /// </summary>
        public string Id;
        public string Name;
        public string Description = "";
        /// <summary>Another food or item to copy from: its model and its eating effect.</summary>
        public string Base = "CookedMeat";
        /// <summary>
        /// Defaults that apply whenever a file leaves a setting out.
        /// </summary>
        public bool Sell = true;
        public int Price = 25;
        public int BuyStack = 1;

        public float Health = 30f;
        public float Stamina = 10f;
        public float Eitr = 0f;
        public float Regen = 2f;
        public float Duration = 1200f;
        /// <summary>
        /// Weight and MaxStack stay null unless given, and ApplyStats then leaves those shared
        /// values untouched.
        /// </summary>
        public float? Weight;
        public int? MaxStack;
        /// <summary>Override the icon angle (degrees tilt/turn/roll), when the auto one looks wrong.</summary>
        public Quaternion? IconRotation;

        public List<FoodModel.Part> Parts = new List<FoodModel.Part>();

        /// <summary>BepInEx/config/BurgerHouse/foods - where the food files live.</summary>
        public static string Folder => Path.Combine(Paths.ConfigPath, "BurgerHouse", "foods");

        /// <summary>
        /// Invariant culture, so "1.5" parses the same whatever the system locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Embedded resources whose names start with this prefix are default food files, and the
        /// rest of the name becomes the file name. For example, "BurgerHouse.foods.Cheese.txt" is
        /// written as "Cheese.txt".
        /// </summary>
        private const string ResourcePrefix = "BurgerHouse.foods.";

        /// <summary>Reads every food file in the folder, adding the shipped defaults the first time.</summary>
        public static List<FoodDef> LoadAll(List<string> warnings)
        {
            WriteDefaultsIfMissing();
            var defs = new List<FoodDef>();

            // Sorted case-insensitively so foods load in a stable order.
            foreach (string path in Directory.GetFiles(Folder, "*.txt").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string id = Path.GetFileNameWithoutExtension(path);
                // The ID must start with a letter. "2burger" or "big burger" would be skipped.
                if (!Regex.IsMatch(id, @"^[A-Za-z][A-Za-z0-9_]*$"))
                {
                    warnings.Add($"{id}.txt: file name must be letters/digits/underscores (it becomes the item ID), skipped");
                    continue;
                }
                // Read errors become warnings. A file with bad lines still produces a def, which
                // keeps defaults for those lines.
                try { defs.Add(Parse(id, File.ReadAllLines(path), warnings)); }
                catch (Exception e) { warnings.Add($"{id}.txt: {e.Message}"); }
            }
            return defs;
        }

        private static void WriteDefaultsIfMissing()
        {
            // Replacing files would wipe a server owner's tweaks. Delete the folder and rejoin to get fresh copies.
            if (Directory.Exists(Folder) && Directory.GetFiles(Folder, "*.txt").Length > 0) { return; }

            // Only reached when the folder is missing or holds no .txt files.
            Directory.CreateDirectory(Folder);
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames().Where(r => r.StartsWith(ResourcePrefix)))
            {
                using (Stream s = asm.GetManifestResourceStream(res))
                { File.WriteAllText(Path.Combine(Folder, res.Substring(ResourcePrefix.Length)), new StreamReader(s).ReadToEnd()); }
            }
        }

        /// <summary>
        /// Once "[model]" is seen, every later line is read as a part, so settings placed after the
        /// header are treated as parts and are not applied. If a key repeats, the last value wins.
        /// </summary>
        private static FoodDef Parse(string id, string[] lines, List<string> warnings)
        {
            var d = new FoodDef { Id = id, Name = id };
            bool inModel = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = StripComment(lines[i]).Trim();
                if (line == "") { continue; }
                // Line numbers in warnings are 1-based.
                string where = $"{id}.txt line {i + 1}";

                if (line.Equals("[model]", StringComparison.OrdinalIgnoreCase)) { inModel = true; continue; }

                if (inModel)
                {
                    var part = FoodModel.ParsePart(line, out string err);
                    if (part != null) { d.Parts.Add(part); }
                    else { warnings.Add($"{where}: {err}"); }
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq < 0) { warnings.Add($"{where}: expected 'key = value'"); continue; }

                // Keys are lowercased, so "Price" works too. The split is at the first '=', so the
                // value may contain '='.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();

                try
                {
                    switch (key)
                    {
                        case "name": d.Name = value; break;
                        // A literal backslash-n in the file becomes a real line break.
                        case "description": d.Description = value.Replace("\\n", "\n"); break;
                        case "base": d.Base = value; break;
                        // Only a whole value of no, false or 0 (any case) turns selling off, so
                        // "off" still means true.
                        case "sell": d.Sell = !Regex.IsMatch(value, @"^(no|false|0)$", RegexOptions.IgnoreCase); break;
                        // Positive throws FormatException below 1, and the catch keeps the field's
                        // previous value.
                        case "price": d.Price = Positive(value); break;
                        case "buy_stack": d.BuyStack = Positive(value); break;
                        case "health": d.Health = ParseFloat(value); break;
                        case "stamina": d.Stamina = ParseFloat(value); break;
                        case "eitr": d.Eitr = ParseFloat(value); break;
                        case "regen": d.Regen = ParseFloat(value); break;
                        case "duration": d.Duration = ParseFloat(value); break;
                        case "weight": d.Weight = ParseFloat(value); break;
                        case "max_stack": d.MaxStack = Positive(value); break;
                        case "icon":
                            // A bad number makes ParseFloat throw, which the FormatException
                            // handler reports.
                            float[] angles = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseFloat).ToArray();
                            if (angles.Length == 3) { d.IconRotation = Quaternion.Euler(angles[0], angles[1], angles[2]); }
                            else { warnings.Add($"{where}: icon needs 3 numbers (rotX rotY rotZ)"); }
                            break;
                        default: warnings.Add($"{where}: unknown setting '{key}'"); break;
                    }
                }
                catch (FormatException e) { warnings.Add($"{where}: '{value}' isn't valid for {key}{(e.Message.StartsWith("must") ? " (" + e.Message + ")" : "")}, using the default"); }
                catch (OverflowException) { warnings.Add($"{where}: '{value}' is too big for {key}, using the default"); }
            }
            return d;
        }

        private static string StripComment(string line)
        {
            // Name and description keep their own '#'.
            var t = line.TrimStart();
            // A line that starts with '#' is dropped entirely.
            if (t.StartsWith("#")) { return ""; }
            string key = t.ToLowerInvariant();
            // This is a prefix test, so any line beginning with "name" or "description" keeps its
            // '#'.
            if (key.StartsWith("name") || key.StartsWith("description")) { return line; }

            int h = line.IndexOf('#');
            // For example, "price = 30 # cheap" becomes "price = 30 " and is trimmed by the
            // caller.
            return h < 0 ? line : line.Substring(0, h);
        }

        /// <summary>
        /// Accepts exponents and decimal points in invariant format.
        /// </summary>
        private static float ParseFloat(string s) => float.Parse(s, NumberStyles.Float, Inv);
        private static int Positive(string s)
        {
            int n = int.Parse(s, NumberStyles.Integer, Inv);
            if (n < 1) { throw new FormatException("must be 1 or more"); }
            return n;
        }

        /// <summary>The numbers shared by every food - same effect, weight, stack and description.</summary>
        public void ApplyStats(ItemDrop.ItemData.SharedData shared)
        {
            // Overwrites the name, description and food values every time, so a live reload
            // replaces them in place.
            shared.m_name = Name;
            shared.m_description = Description;
            shared.m_food = Health;
            shared.m_foodStamina = Stamina;
            shared.m_foodEitr = Eitr;
            shared.m_foodRegen = Regen;
            shared.m_foodBurnTime = Duration;
            if (Weight.HasValue) { shared.m_weight = Weight.Value; }
            if (MaxStack.HasValue) { shared.m_maxStackSize = MaxStack.Value; }
        }
    }
}
