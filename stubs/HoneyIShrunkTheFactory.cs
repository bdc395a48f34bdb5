/*
 * Stand-in for the Honey I Shrunk The Factory plugin (QuavaVex.HoneyIShrunkTheFactory): whether a
 * recipe, or an exchanger's charging input, holds a double input buffer. The host part marks them in
 * DoubleRecipes and DoubleChargeEntities.
 */
using System.Collections.Generic;
using BepInEx;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    [BepInPlugin("QuavaVex.HoneyIShrunkTheFactory", "Honey I Shrunk The Factory", "1.0.0")]
    public sealed class HoneyPlugin : BaseUnityPlugin
    {
        public static readonly HashSet<RecipeExecuteData> DoubleRecipes = new HashSet<RecipeExecuteData>();
        public static readonly HashSet<(PlanetFactory, int)> DoubleChargeEntities = new HashSet<(PlanetFactory, int)>();
        public static bool UsesDoubleInputBuffer(RecipeExecuteData recipe) { return DoubleRecipes.Contains(recipe); }
        public static bool UsesDoubleChargeInputBuffer(PlanetFactory factory, int entityId) { return DoubleChargeEntities.Contains((factory, entityId)); }
    }
}
