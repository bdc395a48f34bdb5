/*
 * Checks whether an idle fractionator may take a given fractionation recipe slot, and returns that
 * recipe only when every check passes. The machine must hold no fluid or product, and the slot's
 * recipe must be well formed and the first slot for its input item. Any product already fixed must
 * match, and the recipe must be unlocked, with a live entity and known items.
 */
namespace QuavaVex.QuantumConduit
{
    // Authenticate vanilla fractionation before trusting either common fluid or RecipeProto.Type.
    // Mods can legally produce the same one-in/one-out shape for another machine, so duplicate
    // protos and tampered products are disqualified.
    internal static class FractionatorRouting
    {
        internal static bool Candidate(PlanetFactory factory, FractionatorComponent fractionator,
            int slot, out RecipeProto recipe)
        {
            recipe = null;
            // Any fluid, output, product or points already in the machine rule it out, so only
            // empty machines are offered.
            if (fractionator.fluidId != 0 || fractionator.fluidInputCount != 0 || fractionator.fluidOutputCount != 0 ||
                fractionator.productOutputCount != 0 || fractionator.fluidInputInc != 0 || fractionator.fluidOutputInc != 0) return false;

            RecipeProto[] slots = RecipeProto.fractionatorRecipes;
            if (!Port.Has(slots, slot)) return false;
            RecipeProto proto = slots[slot];
            if (proto == null || proto.ID <= 0 || proto.Items == null || proto.Items.Length == 0 ||
                proto.Results == null || proto.Results.Length == 0 || proto.ItemCounts == null ||
                proto.ItemCounts.Length == 0 || proto.ResultCounts == null || proto.ResultCounts.Length == 0 ||
                proto.Items[0] <= 0 || proto.Results[0] <= 0 || proto.ItemCounts[0] <= 0 || proto.ResultCounts[0] <= 0) return false;

            // An earlier slot with the same input item disqualifies this one. Example: if slots 0
            // and 2 share an input, only slot 0 can pass.
            for (int i = 0; i < slot; i++)
            {
                RecipeProto other = slots[i];
                if (other != null && other.Items != null && other.Items.Length > 0 && other.Items[0] == proto.Items[0]) return false;
            }

            // If another planet already fixed this global cut, never manufacture the opposite split.
            if (fractionator.productId > 0 && fractionator.productId != proto.Results[0]) return false;

            GameData data = factory.gameData;
            GameHistoryData history = data == null ? null : data.history;
            if (history == null || history.recipeUnlocked == null || !history.RecipeUnlocked(proto.ID) ||
                fractionator.entityId <= 0 || !Port.Has(factory.entitySignPool, fractionator.entityId) ||
                LDB.items.Select(proto.Items[0]) == null || LDB.items.Select(proto.Results[0]) == null) return false;

            recipe = proto;
            return true;
        }
    }
}
