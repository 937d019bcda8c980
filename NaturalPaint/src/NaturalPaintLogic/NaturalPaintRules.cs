/*
 * Small pure rules for batch painting and for deciding whether a building's saved finish needs
 * clearing.
 */
namespace NaturalPaintLogic {
    internal static class BatchPaintRules {
        internal const int MaxPieces = 500;
        const int NoFinish = 0;
        const float NoOpacity = -1f;

        /// <summary>
        /// PaintMaterial.None never matches, even against itself.
        /// </summary>
        internal static bool SameClearMaterial(PaintMaterial selected,
            PaintMaterial candidate) {
            return selected != PaintMaterial.None && selected == candidate;
        }

        internal static float Opacity(int finish, bool crystal,
            float chosen, float original) {
            // Without a finish, the -1 no-opacity sentinel is returned; a crystal finish gets the
            // chosen value normalized, and any other finish keeps the original.
            if (finish != NoFinish) return crystal
                ? CrystalOpacity.Normalize(chosen) : original;
            return NoOpacity;
        }

        internal static bool InScope(float targetDistanceSquared,
            float playerDistanceSquared) {
            // Both arguments are squared distances, so the target must lie within 64 units and the
            // player within 96.
            return targetDistanceSquared <= 64f * 64f &&
                playerDistanceSquared <= 96f * 96f;
        }
    }

    internal static class BuildingClearRules {
        const int NoFinish = 0;
        const float NoOpacity = -1f;

        // A saved none/no-opacity pair is the intrinsic Valheim state;
        // only a mod-applied finish should be cleared explicitly.
        internal static bool Changed(int finish, float opacity) {
            return finish != NoFinish || opacity != NoOpacity;
        }

        internal static bool Matches(int currentFinish, float currentOpacity,
            int expectedFinish, float expectedOpacity) {
            // Exact float equality, so the -1 sentinel matches only itself.
            return currentFinish == expectedFinish &&
                currentOpacity == expectedOpacity;
        }
    }
}
