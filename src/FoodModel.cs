using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

namespace BurgerHouse
{
    /// <summary>
    /// Builds a food's model out of bits of the game's own models: a "[model]" list of
    /// donorPrefab x y z rx ry rz scale, a donor's look swapped in when there are none,
    /// and its icon, rendered. The donor stays where it is.
    /// </summary>
    public static class FoodModel
    {
        /// <summary>One donor piece, vanilla prefab name, position, rotation (degrees), scale.</summary>
        public class Part
        {
            public string donor;
            public Vector3 pos;
            public Vector3 rot;
            public Vector3 scale;
        }

        /// <summary>
        /// The holder's real icon is saved so it can be put back when a food has no model parts.
        /// </summary>
        private static readonly Dictionary<GameObject, Sprite[]> OriginalIcons = new Dictionary<GameObject, Sprite[]>();

        /// <summary>
        /// Rebuilds find and replace the previous model by this exact child name.
        /// </summary>
        private const string ModelChildName = "BurgerHouse_Model";

        public static Part ParsePart(string line, out string error)
        {
            error = null;
            // Parse skips blank lines, so t[0] is the donor name and the rest should be numbers.
            string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            var nums = new float[t.Length - 1];
            for (int i = 1; i < t.Length; i++)
            {
                if (!float.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i - 1]))
                { error = $"'{t[i]}' isn't a number"; return null; }
            }
            // With 7 numbers the scale is uniform: "X 0 0.1 0 0 90 0 1.5" gives scale (1.5, 1.5,
            // 1.5). With 9, each axis gets its own scale.
            if (nums.Length != 7 && nums.Length != 9)
            { error = $"expected: donorPrefab x y z rotX rotY rotZ scale (or sx sy sz), got {nums.Length} numbers"; return null; }

            return new Part
            {
                donor = t[0],
                pos = new Vector3(nums[0], nums[1], nums[2]),
                rot = new Vector3(nums[3], nums[4], nums[5]),
                scale = nums.Length == 7 ? Vector3.one * nums[6] : new Vector3(nums[6], nums[7], nums[8])
            };
        }

        /// <summary>Returns a line for the console about how it went.</summary>
        public static string Build(GameObject itemPrefab, FoodDef def)
        {
            var warnings = new List<string>();
            var shared = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // First build of this holder: remember its real icon before we overwrite it.
            if (!OriginalIcons.ContainsKey(itemPrefab)) { OriginalIcons[itemPrefab] = shared.m_icons; }

            // Tear the old model down. Destroying rather than deactivating, since
            // deactivated leftovers would end up in the render of the new one.
            var oldModel = itemPrefab.transform.Find(ModelChildName);
            // Destroyed immediately so the lookup and the render in this same call no longer see
            // it.
            if (oldModel) { GameObject.DestroyImmediate(oldModel.gameObject); }

            bool hasParts = def.Parts.Count > 0;
            // The base item's renderers are hidden only when parts replace them, and shown again
            // when parts are removed. This runs before the new model exists, so the new meshes are
            // never touched.
            foreach (var renderer in itemPrefab.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = !hasParts; }

            if (!hasParts)
            {
                // Without parts, the icon goes back to the base item's icon saved on the first
                // build.
                shared.m_icons = OriginalIcons[itemPrefab];
                return def.Id + ": no [model] parts, using the look of '" + def.Base + "'.";
            }

            var model = new GameObject(ModelChildName).transform;
            model.SetParent(itemPrefab.transform, false);

            int meshesTotal = 0;
            foreach (var part in def.Parts)
            {
                GameObject donor = PrefabManager.Instance.GetPrefab(part.donor);
                // An unknown donor is skipped with a warning and the other parts are still built.
                if (!donor) { warnings.Add($"unknown prefab '{part.donor}'"); continue; }

                // Each donor keeps its own position.
                var partRoot = new GameObject(part.donor).transform;
                partRoot.SetParent(model, false);
                partRoot.localPosition = part.pos;
                partRoot.localRotation = Quaternion.Euler(part.rot);
                partRoot.localScale = part.scale;

                int copied = CopyVisuals(donor.transform, partRoot);
                if (copied == 0) { warnings.Add($"'{part.donor}' has no visible meshes"); }
                meshesTotal += copied;
            }

            RenderIcon(shared, model, def.IconRotation, warnings);

            string summary = $"{def.Id}: {def.Parts.Count} part(s), {meshesTotal} mesh(es).";
            return warnings.Count == 0 ? summary : summary + " Warnings: " + string.Join("; ", warnings);
        }

        /// <summary>Wraps the donor's visible meshes in fresh holders. Hidden and disabled ones get left behind.</summary>
        private static int CopyVisuals(Transform donorRoot, Transform target)
        {
            int copied = 0;
            foreach (var renderer in donorRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Meshes are skipped when they or any parent up to the donor root are inactive, or
                // when the renderer is disabled.
                if (!IsVisibleInPrefab(renderer.transform, donorRoot) || !renderer.enabled) { continue; }
                // Skip distance versions. They would stack on the main one.
                if (Regex.IsMatch(renderer.name, @"_?LOD[1-9]")) { continue; }

                var meshFilter = renderer.GetComponent<MeshFilter>();
                if (!meshFilter || !meshFilter.sharedMesh) { continue; }

                var holder = new GameObject(renderer.name);
                holder.transform.SetParent(target, false);
                // Placement is taken relative to the donor root, so the donor prefab's own world
                // position has no effect.
                holder.transform.localPosition = donorRoot.InverseTransformPoint(renderer.transform.position);
                holder.transform.localRotation = Quaternion.Inverse(donorRoot.rotation) * renderer.transform.rotation;
                // Example: renderer lossy scale (2,2,2) under a root at (0.5,0.5,0.5) gives local
                // scale (4,4,4).
                holder.transform.localScale = Divide(renderer.transform.lossyScale, donorRoot.lossyScale);
                holder.layer = renderer.gameObject.layer;

                // Mesh and materials are shared with the donor, not duplicated.
                holder.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                holder.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
            return copied;
        }

        private static bool IsVisibleInPrefab(Transform t, Transform root)
        {
            // The walk stops at root, so the root's own active flag is not checked.
            for (; t && t != root; t = t.parent) { if (!t.gameObject.activeSelf) { return false; } }
            return true;
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0 ? a.x / b.x : a.x, b.y != 0 ? a.y / b.y : a.y, b.z != 0 ? a.z / b.z : a.z);

        /// <summary>Renders an off-screen copy of the model as the icon, isometric by default.</summary>
        private static void RenderIcon(ItemDrop.ItemData.SharedData shared, Transform model, Quaternion? rotation, List<string> warnings)
        {
            var staging = new GameObject("BurgerHouse_IconRender");
            try
            {
                // A copy is rendered so the prefab's own model is never moved. The staging object
                // is destroyed in finally, even when rendering throws.
                var copy = UnityEngine.Object.Instantiate(model.gameObject, staging.transform);
                copy.transform.localPosition = Vector3.zero;

                var request = new RenderManager.RenderRequest(staging)
                {
                    Rotation = rotation ?? RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128
                };
                Sprite sprite = RenderManager.Instance.Render(request);
                // If rendering fails, the previous icon stays in place.
                if (sprite) { shared.m_icons = new[] { sprite }; }
                else { warnings.Add("icon render returned nothing"); }
            }
            finally
            {
                GameObject.DestroyImmediate(staging);
            }
        }
    }
}
