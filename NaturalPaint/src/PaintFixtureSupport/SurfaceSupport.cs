/*
 * Decides whether a paint kind may go on a renderer's material slot of a building piece, and picks
 * a better kind for fire fixtures. AcceptSlot checks the Unity objects, then passes normalized
 * names, the renderer's path under the piece, the shader name and the render queue to
 * SurfaceRules.Paintable. RefineKind reads kinds from names with SurfaceRules.LabelKind and keeps
 * a kind only when every slot that AcceptSlot accepts agrees on it. SurfaceRules works only on
 * strings, matching substrings after PrefabName strips "(Clone)", trims and lowercases. Kinds
 * cross the public methods as int and are cast to PaintMaterial.
 */
using System;
using UnityEngine;

namespace PaintFixtureSupport
{
    public static class SurfaceSupport
    {
        /// <summary>
        /// Builds the path from the renderer up to, but not including, the piece, and leaves a
        /// trailing slash: renderer "Top" under "Body" under the piece gives "Body/Top/".
        /// </summary>
        static string Path(Renderer renderer, Piece piece)
        {
            string path = "";
            var transform = renderer.transform;
            while (transform != null && transform != piece.transform) { path = transform.name + "/" + path; transform = transform.parent; }
            return path;
        }
        public static bool AcceptSlot(int kind, UnityEngine.Material material, Renderer renderer, Piece piece)
        {
            // Unity's bool conversion also rejects destroyed objects, not just null ones.
            if (!material || !material.shader || !renderer || !piece) return false;
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) return false;
            // The nearest Piece above the renderer must be this one, so renderers of a nested
            // piece are judged only by that piece.
            if (renderer.GetComponentInParent<Piece>() != piece) return false;
            return SurfaceRules.Paintable(kind, material.name, Path(renderer, piece), material.shader.name, material.renderQueue, piece.name);
        }
        /// <summary>
        /// Only pieces whose names read as fires, torches or lanterns change. A wood, stone or
        /// metal label in the piece name wins at once. Otherwise every mesh slot, inactive ones
        /// included, is scanned. Materials "iron_bowl" and "iron_legs" both give Metal, so Metal is
        /// returned. Iron with stone returns the original, and so does finding no labelled slot.
        /// </summary>
        public static int RefineKind(int original, Piece piece)
        {
            if (!piece || !SurfaceRules.Fixture(piece.name)) return original;
            PaintMaterial label = SurfaceRules.LabelKind(piece.name);
            if (SurfaceRules.IsMetal(label) || SurfaceRules.IsStone(label) || SurfaceRules.IsWood(label)) return (int)label;
            int inferred = 0;
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                foreach (var material in renderer.sharedMaterials)
                {
                    if (!material) continue;
                    var kind = SurfaceRules.LabelKind(material.name);
                    // An unlabelled material falls back to the renderer's own name.
                    if (kind == PaintMaterial.Unsupported) kind = SurfaceRules.LabelKind(renderer.name);
                    if (kind == PaintMaterial.Unsupported || !AcceptSlot((int)kind, material, renderer, piece)) continue;
                    // A second, different kind means the piece is mixed, so the caller's kind is
                    // kept.
                    if (inferred != 0 && inferred != (int)kind) return original;
                    inferred = (int)kind;
                }
            }
            return inferred != 0 ? inferred : original;
        }
    }

    internal static class SurfaceRules
    {
        /// <summary>
        /// Fragments that block painting when found in the material name or the renderer path.
        /// </summary>
        static readonly string[] Protected = { "snow", "wet", "flame", "particle", "smoke", "ember", "spark", "glow", "cloth", "fabric", "leather", "hide", "fur_", "pelt", "banner", "bone", "rope", "bulb", "flare" };
        static readonly string[] EffectShaders = { "particle", "flame", "smoke", "fire", "ember", "spark", "glow", "additive", "distort", "heat", "flare", "beam", "decal" };
        /// <summary>
        /// Underscores, spaces and hyphens are dropped first, so "Fire_Pit" matches "firepit".
        /// </summary>
        internal static bool Fixture(string name) { name = PrefabName(name).Replace("_", "").Replace(" ", "").Replace("-", ""); return name.Contains("firepit") || name.Contains("fireplace") || name.Contains("brazier") || name.Contains("hearth") || name.Contains("bonfire") || name.Contains("campfire") || name.Contains("torch") || name.Contains("sconce") || name.Contains("lantern"); }
        /// <summary>
        /// "flame" is ignored inside "flametal", so flametal parts stay paintable. vfx_ and fx_
        /// count at the start or after a path slash.
        /// </summary>
        static bool ProtectedName(string name) { foreach (var word in Protected) if (name.Contains(word) && (word != "flame" || !name.Contains("flametal"))) return true; return name.StartsWith("vfx_") || name.StartsWith("fx_") || name.Contains("/vfx_") || name.Contains("/fx_"); }
        /// <summary>
        /// The checks run in order, and the first one to fail rejects the slot. The order is: kind,
        /// protected names, effect shaders, render queue, fixture fuel, stray fire, then family
        /// match.
        /// </summary>
        internal static bool Paintable(int kind, string material, string rendererPath, string shader, int queue, string piece)
        {
            var target = (PaintMaterial)kind;
            if (target == PaintMaterial.Unsupported) return false;
            material = PrefabName(material); rendererPath = PrefabName(rendererPath); shader = PrefabName(shader);
            if (ProtectedName(material) || ProtectedName(rendererPath)) return false;
            foreach (var word in EffectShaders) if (shader.Contains(word)) return false;
            // Queue 3000 and up is Unity's transparent range, allowed only for Crystal and Ice
            // targets.
            if (queue >= 3000 && target != PaintMaterial.Crystal && target != PaintMaterial.Ice) return false;
            var fixture = Fixture(piece) || Fixture(material) || Fixture(rendererPath);
            // Wrapping the path in slashes matches "fire" only as a whole segment, so
            // "fire/flames/" matches and "firebox/" does not.
            if (fixture && (Fuel(material) || Fuel(rendererPath) || ("/" + rendererPath + "/").Contains("/fire/"))) return false;
            // Outside fixtures, any material with "fire" is rejected unless it also reads as
            // metal.
            if (material.Contains("fire") && !MetalLabel(material) && !fixture) return false;
            var actual = LabelKind(material);
            if (actual == PaintMaterial.Unsupported) actual = LabelKind(rendererPath);
            // An unlabelled slot accepts any kind. Wood, stone and metal targets accept any member
            // of their family, so Darkwood paint fits a "finewood" material. Crystal and Ice need
            // an exact match.
            return actual == PaintMaterial.Unsupported || (IsWood(target) ? IsWood(actual) : IsStone(target) ? IsStone(actual) : IsMetal(target) ? IsMetal(actual) : actual == target);
        }
        /// <summary>
        /// "logs" counts only as the whole name or as a path segment.
        /// </summary>
        static bool Fuel(string name) { return name.Contains("coal") || name.Contains("charred") || name.Contains("burning") || name.Contains("firewood") || name.Contains("fire_logs") || name.Contains("wood_logs") || name == "logs" || name.StartsWith("logs/") || name.Contains("/logs/"); }
        internal static string PrefabName(string name) { return (name ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant(); }
        internal static bool IsWood(PaintMaterial kind) { return kind == PaintMaterial.Wood || kind == PaintMaterial.CoreWood || kind == PaintMaterial.FineWood || kind == PaintMaterial.Darkwood || kind == PaintMaterial.Ashwood || kind == PaintMaterial.YggdrasilWood || kind == PaintMaterial.Timberwood || kind == PaintMaterial.Scalewood || kind == PaintMaterial.Thatch; }
        internal static bool IsStone(PaintMaterial kind) { return kind == PaintMaterial.Stone || kind == PaintMaterial.Marble || kind == PaintMaterial.Grausten; }
        internal static bool IsMetal(PaintMaterial kind) { return kind == PaintMaterial.Metal || kind == PaintMaterial.Flametal; }
        /// <summary>
        /// Thatch is not matched here. LabelKind catches it earlier and IsWood counts it as wood.
        /// </summary>
        internal static bool WoodLabel(string name) { name = PrefabName(name); return name.Contains("wood") || name.Contains("timber") || name.Contains("stave") || name.StartsWith("scale_") || name.Contains("furniture") || name.StartsWith("chair") || name.StartsWith("workbench") || name.StartsWith("table") || name.StartsWith("coppingblock"); }
        internal static bool StoneLabel(string name) { name = PrefabName(name); return name.Contains("stone") || name.Contains("marble") || name.Contains("grausten"); }
        static bool MetalLabel(string name) { return name.Contains("iron") || name.Contains("metal") || name.Contains("bronze") || name.Contains("copper") || name.Contains("silver") || name.Contains("gold") || name.Contains("chain") || name.Contains("nail") || name.Contains("cage"); }
        /// <summary>
        /// The first match wins, so the order matters. "marble_stone" gives Marble, not Stone.
        /// "flametal" gives Flametal before the metal test. "ironwood" gives Metal, because metal
        /// is tested before any wood.
        /// </summary>
        internal static PaintMaterial LabelKind(string name)
        {
            name = PrefabName(name);
            if (name.Contains("grausten") || name.Contains("ashstone")) return PaintMaterial.Grausten;
            if (name.Contains("marble")) return PaintMaterial.Marble;
            if (name.Contains("flametal")) return PaintMaterial.Flametal;
            if (name.Contains("crystal") || name.Contains("glass")) return PaintMaterial.Crystal;
            // "ice" counts only at the start or after an underscore or space.
            if (name.StartsWith("ice") || name.Contains("_ice") || name.Contains(" ice")) return PaintMaterial.Ice;
            if (MetalLabel(name)) return PaintMaterial.Metal;
            if (name.Contains("scalewood") || name.StartsWith("scale_")) return PaintMaterial.Scalewood;
            if (name.Contains("timberwood") || name.Contains("frostwood") || name.Contains("stave")) return PaintMaterial.Timberwood;
            if (name.Contains("yggdrasil")) return PaintMaterial.YggdrasilWood;
            if (name.Contains("ashwood") || name.Contains("blackwood")) return PaintMaterial.Ashwood;
            if (name.Contains("darkwood") || name.Contains("shingle")) return PaintMaterial.Darkwood;
            // Log prefixes and the exact name "roundlog" count as core wood.
            if (name.Contains("corewood") || name.StartsWith("wood_log") || name.StartsWith("wood_pole_log") || name.StartsWith("wood_wall_log") || name == "roundlog") return PaintMaterial.CoreWood;
            if (name.Contains("finewood")) return PaintMaterial.FineWood;
            if (name.Contains("thatch") || name.Contains("straw")) return PaintMaterial.Thatch;
            if (StoneLabel(name)) return PaintMaterial.Stone;
            if (WoodLabel(name)) return PaintMaterial.Wood;
            return PaintMaterial.Unsupported;
        }
    }
}
