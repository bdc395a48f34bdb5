/*
 * Stand-in for the AIO Assembler plugin (QuavaVex.AIOAssembler): the logistics rules that it keeps
 * for the storages of its assemblers, and the ingredient buffer of each. The host part sets the
 * rules in Storages; the public static methods are those that other plugins bind to by name.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace QuavaVex.AIOAssembler
{
    [BepInPlugin("QuavaVex.AIOAssembler", "AIO Assembler", "1.0.0")]
    public sealed class AioAssemblerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// One item's rule on one storage: the reserve kept in the storage, whether what lies above
        /// it is offered as output, the reserve kept in the ingredient buffer and what that buffer
        /// holds.
        /// </summary>
        public sealed class Rule { public int Reserve, BufferReserve, BufferCount, BufferPoints; public bool Output; }
        /// <summary>
        /// The storages that the plugin tracks, each with its rules by item.
        /// </summary>
        public static readonly Dictionary<StorageComponent, Dictionary<int, Rule>> Storages = new Dictionary<StorageComponent, Dictionary<int, Rule>>();
        static Rule Find(StorageComponent storage, int item)
        {
            return storage != null && Storages.TryGetValue(storage, out Dictionary<int, Rule> rules) && rules.TryGetValue(item, out Rule rule) ? rule : null;
        }
        public static IReadOnlyList<int> GetLogisticsItems(PlanetFactory factory, StorageComponent storage)
        {
            return storage != null && Storages.TryGetValue(storage, out Dictionary<int, Rule> rules) ? rules.Keys.ToList() : null;
        }
        public static bool GetLogisticsRule(PlanetFactory factory, StorageComponent storage, int item, out int reserve, out bool output)
        {
            Rule rule = Find(storage, item);
            reserve = rule == null ? 0 : rule.Reserve; output = rule != null && rule.Output;
            return rule != null;
        }
        public static bool GetIngredientLogisticsRule(PlanetFactory factory, StorageComponent storage, int item, out int reserve, out bool output)
        {
            Rule rule = Find(storage, item);
            reserve = rule == null ? 0 : rule.BufferReserve; output = rule != null && rule.Output;
            return rule != null;
        }
        public static int ReadIngredientBuffer(PlanetFactory factory, StorageComponent storage, int item, out int points)
        {
            Rule rule = Find(storage, item);
            points = rule == null ? 0 : rule.BufferPoints;
            return rule == null ? 0 : rule.BufferCount;
        }
        public static void WriteIngredientBuffer(PlanetFactory factory, StorageComponent storage, int item, int count, int points)
        {
            Rule rule = Find(storage, item);
            if (rule != null) { rule.BufferCount = count; rule.BufferPoints = points; }
        }
    }
}
