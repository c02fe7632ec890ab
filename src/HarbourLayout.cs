using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// Pieces built once in a harbour, then stood in every Mistlands harbour.
    ///
    /// Like the vendor, each piece is kept against the harbour rather than in world meters,
    /// so it stands the same in every harbour however each is placed and turned. The layout
    /// is saved beside the foods folder, one piece a line in the form of a food's [model]
    /// line: prefabName x y z rotX rotY rotZ scale (or sx sy sz).
    /// </summary>
    public static class HarbourLayout
    {
        /// <summary>
        /// The copies are found again under this child of the harbour, so the name must stay
        /// unique there.
        /// </summary>
        public const string LayoutObjectName = "BurgerHouse_HarbourLayout";

        /// <summary>BepInEx/config/BurgerHouse/harbour_layout.txt</summary>
        public static string FilePath => Path.Combine(Paths.ConfigPath, "BurgerHouse", "harbour_layout.txt");

        private static List<FoodModel.Part> _pieces = new List<FoodModel.Part>();

        /// <summary>
        /// Reads the saved layout; no file means no pieces. A line that doesn't parse throws, naming
        /// the line, and the layout is left as it was.
        /// </summary>
        public static void Load()
        {
            var pieces = new List<FoodModel.Part>();
            string[] lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line == "" || line.StartsWith("#")) { continue; }

                var part = FoodModel.ParsePart(line, out string err);
                // 1-based, to match a text editor.
                if (part == null) { throw new FormatException($"{FilePath} line {i + 1}: {err}"); }
                pieces.Add(part);
            }
            _pieces = pieces;
        }

        /// <summary>
        /// Puts a copy of each layout piece into the harbour, rebuilding the ones already there.
        /// </summary>
        public static void SpawnIn(Transform harbour)
        {
            // Destroyed immediately so the new holder is the only one that Find sees afterwards.
            Transform old = harbour.Find(LayoutObjectName);
            if (old) { UnityEngine.Object.DestroyImmediate(old.gameObject); }

            // The holder is switched off while it fills, so the copies' network parts are stripped
            // before they ever wake, as the vendor's are in its blueprint.
            var holder = new GameObject(LayoutObjectName);
            holder.SetActive(false);
            holder.transform.SetParent(harbour, false);

            foreach (var part in _pieces)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(part.donor);
                // A piece the game doesn't have is skipped and the rest still stand.
                if (!prefab)
                {
                    BurgerHousePlugin.Log.LogWarning($"Harbour layout: unknown prefab '{part.donor}', skipped");
                    continue;
                }

                // The copies belong to the location, not the network.
                var copy = UnityEngine.Object.Instantiate(prefab, holder.transform);
                copy.name = part.donor;
                HarbourDecor.StripNetwork(copy);
                copy.transform.localPosition = part.pos;
                copy.transform.localRotation = Quaternion.Euler(part.rot);
                copy.transform.localScale = part.scale;
            }

            holder.SetActive(true);
        }

        /// <summary>
        /// Saves the local player's pieces in the harbour they're in as the layout of every harbour.
        /// </summary>
        public static string Capture(bool clear)
        {
            Location harbour = HarbourDecor.CurrentHarbour(out string error);
            if (!harbour)
            {
                return error;
            }

            Transform loc = harbour.transform;
            long me = Player.m_localPlayer.GetPlayerID();
            // The layout's own copies are left out: they stand in the harbour too.
            List<Piece> originals = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(p => p.GetCreator() == me && !IsLayoutCopy(p.transform) && Location.GetLocation(p.transform.position, false) == harbour)
                .ToList();
            if (originals.Count == 0)
            {
                return "You have no built pieces in this harbour; the layout is unchanged.";
            }

            // Rounded like the vendor's offsets, so the saved numbers reproduce the placement.
            _pieces = originals.Select(p => new FoodModel.Part
            {
                donor = p.name.Replace("(Clone)", "").Trim(),
                pos = Round(loc.InverseTransformPoint(p.transform.position)),
                rot = Round((Quaternion.Inverse(loc.rotation) * p.transform.rotation).eulerAngles),
                scale = Round(FoodModel.Divide(p.transform.lossyScale, loc.lossyScale))
            }).ToList();
            Save();
            int harbours = SpawnEverywhere();

            int removed = 0;
            if (clear)
            {
                foreach (Piece piece in originals)
                {
                    // Built pieces are networked, so they're removed through ZNetScene, owned first.
                    ZNetView view = piece.GetComponent<ZNetView>();
                    if (view && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(piece.gameObject);
                        removed++;
                    }
                }
            }

            return $"Captured {_pieces.Count} piece(s) as the harbour layout, saved to {FilePath}; {harbours} harbour(s) updated." +
                (clear ? $" Removed {removed} original(s)." : "");
        }

        /// <summary>
        /// Gives the layout piece that the local player looks at a new size in every harbour.
        /// </summary>
        public static string ScaleLookedAt(string size)
        {
            if (!float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) || !(s > 0f))
            {
                return "Usage: scalepiece <size>, a number above 0 (1 = normal), e.g. `scalepiece 2`.";
            }

            // What's hovered may be a part inside the copy, so walk up to the holder's child.
            GameObject hovered = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
            Transform copy = hovered ? hovered.transform : null;
            while (copy && !IsLayoutCopy(copy)) { copy = copy.parent; }
            if (!copy)
            {
                return "You're not looking at a harbour layout piece.";
            }

            // SpawnIn skips pieces the game doesn't have, so the copies line up with the rest.
            FoodModel.Part part = _pieces.Where(p => PrefabManager.Instance.GetPrefab(p.donor)).ElementAt(copy.GetSiblingIndex());
            part.scale = Vector3.one * s;
            Save();

            return $"{part.donor} is now size {s.ToString(CultureInfo.InvariantCulture)} in {SpawnEverywhere()} harbour(s).";
        }

        private static bool IsLayoutCopy(Transform t) => t.parent && t.parent.name == LayoutObjectName;

        private static Vector3 Round(Vector3 v) => new Vector3(HarbourDecor.Round(v.x), HarbourDecor.Round(v.y), HarbourDecor.Round(v.z));

        private static void Save()
        {
            var lines = new List<string> { "# Harbour layout, written by captureharbour: prefabName x y z rotX rotY rotZ scale (or sx sy sz)" };
            foreach (var p in _pieces)
            {
                float[] scale = p.scale.x == p.scale.y && p.scale.y == p.scale.z ? new[] { p.scale.x } : new[] { p.scale.x, p.scale.y, p.scale.z };
                var numbers = new[] { p.pos.x, p.pos.y, p.pos.z, p.rot.x, p.rot.y, p.rot.z }.Concat(scale);
                lines.Add(p.donor + " " + string.Join(" ", numbers.Select(n => n.ToString(CultureInfo.InvariantCulture))));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>Only harbours that exist in the scene right now are reached here.</summary>
        private static int SpawnEverywhere()
        {
            int count = 0;
            foreach (Location location in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (location.name.StartsWith(HarbourDecor.HarbourLocation))
                {
                    SpawnIn(location.transform);
                    count++;
                }
            }
            return count;
        }
    }
}
