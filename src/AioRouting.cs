/*
 * Bridges to an optional logistics plugin found by reflection and turns its per-item rules into
 * transfer state for storage ports. Bind looks up the plugin's public methods by name and stores
 * them as delegates. Every other member checks those delegates for null, so no rule is consulted
 * until Bind has succeeded. Read fills a StackState for an AIO input or output port from the
 * rule's reserve and the box's grids, and Write commits a chosen count and point total back into
 * one grid. ReadOutputGrid, IsTrackedStorage and IsConfiguredOutput answer narrower questions from
 * the same delegates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuavaVex.QuantumConduit
{
    // Optional contract with Logistics Stars All-in-One. The dependency stays soft, but
    // public storage and input-buffer reserves must become Quantum guarantees.
    internal static class AioRouting
    {
        /// <summary>
        /// Returns the buffered count for an item and reports its points through the out parameter.
        /// </summary>
        internal delegate int BufferReader(PlanetFactory factory, StorageComponent storage, int item, out int points);
        /// <summary>
        /// Returns whether a rule exists for the item, with its reserve amount and whether the box
        /// is configured as an output.
        /// </summary>
        internal delegate bool Rule(PlanetFactory factory, StorageComponent storage, int item, out int reserve, out bool output);
        internal static BufferReader ReadBuffer;
        internal static Action<PlanetFactory, StorageComponent, int, int, int> WriteBuffer;
        internal static Rule GetRule;
        /// <summary>
        /// Keeps the plain logistics rule after GetRule is replaced by the ingredient-buffer rule,
        /// so Read can still fetch the reserve held in physical storage.
        /// </summary>
        private static Rule getPhysicalReserve;
        internal static Func<PlanetFactory, StorageComponent, IReadOnlyList<int>> GetItems;

        internal static void Bind(Type plugin)
        {
            if (plugin == null) return;
            MethodInfo getItems = plugin.GetMethod("GetLogisticsItems");
            MethodInfo getRule = plugin.GetMethod("GetLogisticsRule");
            // Both core methods must exist; otherwise every delegate stays null and the plugin is
            // treated as absent.
            if (getItems == null || getRule == null) return;
            GetItems = (Func<PlanetFactory, StorageComponent, IReadOnlyList<int>>)Delegate.CreateDelegate(typeof(Func<PlanetFactory, StorageComponent, IReadOnlyList<int>>), getItems);
            GetRule = (Rule)Delegate.CreateDelegate(typeof(Rule), getRule);
            getPhysicalReserve = GetRule;

            MethodInfo readBuffer = plugin.GetMethod("ReadIngredientBuffer");
            MethodInfo writeBuffer = plugin.GetMethod("WriteIngredientBuffer");
            MethodInfo getBufferRule = plugin.GetMethod("GetIngredientLogisticsRule");
            // The three ingredient-buffer methods bind all or nothing. When they bind, GetRule
            // switches to the buffer rule while getPhysicalReserve keeps the storage rule.
            if (readBuffer != null && writeBuffer != null && getBufferRule != null)
            {
                ReadBuffer = (BufferReader)Delegate.CreateDelegate(typeof(BufferReader), readBuffer);
                WriteBuffer = (Action<PlanetFactory, StorageComponent, int, int, int>)Delegate.CreateDelegate(typeof(Action<PlanetFactory, StorageComponent, int, int, int>), writeBuffer);
                GetRule = (Rule)Delegate.CreateDelegate(typeof(Rule), getBufferRule);
            }
        }

        internal static bool Read(Port port, StorageComponent box, ref StackState state)
        {
            // The box must be the one the port addresses and must have grids, and a rule source
            // must be bound.
            if (port.Item <= 0 || box == null || box.id != port.Index || box.grids == null || GetRule == null) return false;
            int reserve;
            bool output;
            bool input = port.Kind == PortKind.AioInput;
            bool hasRule = GetRule(port.Factory, box, port.Item, out reserve, out output);
            // An input port needs a rule with a positive reserve. An output port needs either the
            // output flag or a box the plugin tracks; it may then have no rule at all, in which
            // case the reserve counts as zero.
            if (input ? !hasRule || reserve <= 0 : (!output && !IsTrackedStorage(port.Factory, box))) return false;
            if (!hasRule) reserve = 0;

            state.Demand = input;
            state.Supply = !input;
            state.Grid = -1;
            int points;
            // When a buffer reader is bound and the reserve is positive, an input reports the
            // buffer itself: count and points from the plugin, limit equal to the reserve, and no
            // grid.
            if (ReadBuffer != null && reserve > 0)
            {
                int buffer = ReadBuffer(port.Factory, box, port.Item, out points);
                if (input)
                {
                    state.Count = buffer;
                    state.Points = points;
                    state.Limit = reserve;
                    return true;
                }
                // Prefer the module's physical reserve: initial storage can exceed a configured
                // input buffer, and reading the configuration first double-protects the item.
                if (getPhysicalReserve != null)
                {
                    bool physicalOutput;
                    getPhysicalReserve(port.Factory, box, port.Item, out reserve, out physicalOutput);
                }
                else reserve = Math.Max(0, reserve - buffer);
            }

            // Only grids that both exist and fall inside the box's size are scanned.
            int limit = Math.Min(box.size, box.grids.Length);
            int used = box.GetItemCount(port.Item);
            // For an input the surplus is the shortfall below the reserve; for an output it is the
            // amount above it. Example: reserve 100 with 30 stored gives an input surplus of 70,
            // and 130 stored gives an output surplus of 30.
            int surplus = input ? reserve - used : used - reserve;
            if (surplus <= 0)
            {
                // A valid port with nothing to do reports zero room and no grid rather than
                // failing.
                state.Limit = 0;
                return true;
            }

            // Inputs skip the banned grids at the end of the box; outputs may take from any grid.
            int scanLimit = input ? Math.Max(0, limit - box.bans) : limit;
            ItemProto proto = input ? LDB.items.Select(port.Item) : null;
            int emptyGrid = -1;
            int emptyStack = 0;
            for (int gridIndex = 0; gridIndex < scanLimit; gridIndex++)
            {
                StorageComponent.GRID grid = box.grids[gridIndex];
                // Grids with a negative count or negative points are skipped, as are grids holding
                // another item. Inputs also consider empty grids.
                if (grid.count < 0 || grid.inc < 0 || (grid.itemId != port.Item && (!input || grid.itemId != 0))) continue;
                if (input)
                {
                    // Items And Storage Control: never place a guarantee onto a grid filtered
                    // for another item in this public storage component.
                    if (grid.filter != 0 && grid.filter != port.Item) continue;
                    int stack = grid.stackSize > 0 ? grid.stackSize : (proto == null ? 0 : proto.StackSize);
                    // Full stacks are skipped, and an empty grid qualifies only when both its
                    // count and its points are zero.
                    if (grid.count >= stack || (grid.itemId == 0 && (grid.count != 0 || grid.inc != 0))) continue;
                    if (grid.itemId == 0)
                    {
                        // Only the first clean empty grid is kept, as a fallback for when no
                        // partial stack of the item is found.
                        if (emptyGrid >= 0) continue;
                        emptyGrid = gridIndex;
                        emptyStack = stack;
                        continue;
                    }
                    // The limit fills the partial stack by at most the surplus. Example: count 40,
                    // stack 100 and surplus 70 give a limit of 100; surplus 20 gives 60.
                    state.Limit = grid.count + Math.Min(surplus, stack - grid.count);
                }
                else
                {
                    if (grid.count == 0) continue;
                    // The source reports the whole grid's count and points but makes available
                    // only what exceeds the reserve.
                    state.Available = Math.Min(grid.count, surplus);
                }
                state.Grid = gridIndex;
                state.Count = grid.count;
                state.Points = grid.inc;
                break;
            }
            // Without a partial stack, an input falls back to the empty grid. If none was found,
            // the grid stays -1 and the limit works out to zero because emptyStack is still zero.
            if (state.Grid < 0)
            {
                state.Grid = emptyGrid;
                state.Limit = Math.Min(surplus, emptyStack);
            }
            return true;
        }

        /// <summary>
        /// Writes an absolute count and point total into one grid; callers pass values taken from
        /// an earlier Read.
        /// </summary>
        internal static void Write(StorageComponent box, int gridIndex, int item, int count, int points)
        {
            StorageComponent.GRID grid = box.grids[gridIndex];
            grid.count = count;
            grid.inc = points;
            // An emptied grid reverts to its filter item. A filtered slot therefore keeps its item
            // id, while an unfiltered one becomes empty and drops its stack size.
            grid.itemId = count > 0 ? item : grid.filter;
            if (count == 0 && grid.filter == 0) grid.stackSize = 0;
            else if (grid.stackSize <= 0) grid.stackSize = LDB.items.Select(item).StackSize;
            box.grids[gridIndex] = grid;
            box.changed = true;
            // Resetting these cached search fields after a direct grid write keeps them from
            // describing the layout as it was before the write.
            box.lastFullItem = box.lastEmptyItem = -1;
            box.searchStart = 0;
        }

        /// <summary>
        /// Reads one caller-chosen grid as an output source, with no reserve check and no point
        /// ceiling.
        /// </summary>
        internal static bool ReadOutputGrid(Port port, StorageComponent box, int index, out StackState state)
        {
            state = default(StackState);
            // Only exact AIO hardware exposes this caller-issued read, and only for a box
            // that AIO currently tracks.
            if (port.Kind != PortKind.AioOutput || box == null || box.id != port.Index ||
                index < 0 || index >= box.size || !Port.Has(box.grids, index) || !IsTrackedStorage(port.Factory, box))
                return false;
            StorageComponent.GRID grid = box.grids[index];
            if (grid.itemId != port.Item || grid.count <= 0 || grid.inc < 0) return false;
            state.Grid = index;
            state.Count = grid.count;
            state.Points = grid.inc;
            state.PointLimit = int.MaxValue;
            return true;
        }

        // Boxes that AIO currently tracks, as opposed to ordinary boxes that merely have output configured.
        internal static bool IsTrackedStorage(PlanetFactory factory, StorageComponent box)
        {
            // A non-null item list from the plugin is what marks a box as tracked.
            return box != null && GetItems != null && GetItems(factory, box) != null;
        }

        // Configured outputs are surplus request hints; reserve inputs are guarantees.
        internal static bool IsConfiguredOutput(Port port)
        {
            // Uses whichever rule GetRule is bound to, so after buffer binding this asks the
            // ingredient-buffer rule.
            StorageComponent[] list = port.Factory.factoryStorage.storagePool;
            int reserve;
            bool output;
            return GetRule != null && Port.Has(list, port.Index) && GetRule(port.Factory, list[port.Index], port.Item, out reserve, out output) && output;
        }
    }
}
