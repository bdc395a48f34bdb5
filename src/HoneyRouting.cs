/*
 * Reads optional double-buffer answers from another plugin to size the input limits of recipes and
 * exchangers. Falls back to the normal limits when the plugin's methods are absent or have a
 * different signature.
 */
using System;
using System.Reflection;

namespace QuavaVex.QuantumConduit
{
    // Honey Ambrosia holds two charges per lane. Its helper has changed signature, so bind
    // without throwing on a mismatch and fail closed to the conservative normal limit.
    internal static class HoneyRouting
    {
        private static Func<RecipeExecuteData, bool> usesDoubleInputBuffer;
        private static Func<PlanetFactory, int, bool> usesDoubleChargeInputBuffer;

        internal static void Bind(Type plugin)
        {
            MethodInfo recipe = plugin.GetMethod("UsesDoubleInputBuffer", BindingFlags.Public | BindingFlags.Static);
            MethodInfo exchanger = plugin.GetMethod("UsesDoubleChargeInputBuffer", BindingFlags.Public | BindingFlags.Static);
            // Passing false makes CreateDelegate return null on a signature mismatch instead of
            // throwing, which leaves the normal limit in place.
            usesDoubleInputBuffer = recipe == null ? null : (Func<RecipeExecuteData, bool>)Delegate.CreateDelegate(typeof(Func<RecipeExecuteData, bool>), recipe, false);
            usesDoubleChargeInputBuffer = exchanger == null ? null : (Func<PlanetFactory, int, bool>)Delegate.CreateDelegate(typeof(Func<PlanetFactory, int, bool>), exchanger, false);
        }

        internal static int InputLimit(RecipeExecuteData recipe, int slot)
        {
            // Example: a requireCount of 2 gives 6 normally and 12 with the double buffer.
            int charges = usesDoubleInputBuffer != null && usesDoubleInputBuffer(recipe) ? 6 : 3;
            return TransferMath.Multiply(recipe.requireCounts[slot], charges);
        }

        internal static int ExchangerLimit(PlanetFactory factory, int entityId, bool chargingInput)
        {
            int extra = chargingInput && usesDoubleChargeInputBuffer != null && usesDoubleChargeInputBuffer(factory, entityId) ? 1 : 0;
            // Only the charging input can double: the limit is 20 normally and 40 when the plugin
            // says so.
            return 20 * (1 + extra);
        }
    }
}
