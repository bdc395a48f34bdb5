/*
 * Schedules all transfers under a per-tick work budget and performs each single move between two
 * ports. Tick first delivers up to 16 queued inventory notifications. It then spends the rest of
 * the budget on a repeating 1024-step cycle that interleaves trash processing, player package
 * refills, the interstellar network and a round-robin walk over factory networks. Move reads both
 * ports, sizes the transfer by room and point capacity, optionally adds spray points bought
 * through the network, writes the destination before the source, and queues notifications for
 * later ticks. A network or refill step that throws is paused while the others keep running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace QuavaVex.QuantumConduit
{
    internal sealed class Engine
    {
        /// <summary>
        /// Credit persisted with the save: Reset(true) clears it and Import restores it.
        /// </summary>
        public readonly Options Options; public readonly SaveState State = new SaveState();
        public TrashIndex Trash = new TrashIndex();
        private readonly Action<string> log; private readonly WorkBudget budget = new WorkBudget();
        private Network[] networks = new Network[0]; private Network interstellar = new Network(null, true);
        private readonly MechaRefill mecha = new MechaRefill();
        private readonly Dictionary<int, MechaNotice> mechaNotices = new Dictionary<int, MechaNotice>();
        private readonly Queue<InventoryNotification> notifications = new Queue<InventoryNotification>();
        private readonly HashSet<StorageComponent> notifiedBoxes = new HashSet<StorageComponent>();
        /// <summary>
        /// factoryIndex and slice hold the round-robin position over factories; cycle selects which
        /// job a budget step runs.
        /// </summary>
        private int factoryIndex, slice, cycle;
        /// <summary>
        /// imported marks state that was just loaded, so the first bind to game data keeps it;
        /// bound is the game data the networks were built for.
        /// </summary>
        private bool imported; private GameData bound; private bool mechaFaulted;
        public long TotalMoved, TotalOperations, TickCount;
        public double LastMilliseconds, PeakMilliseconds, TotalMilliseconds; public int FaultCount; public int PendingNotifications { get { return notifications.Count; } }
        public int NotificationErrors;
        public Engine(Options options, Action<string> logger) { Options = options; log = logger; }
        public void Reset(bool clearCredit)
        {
            networks = new Network[0]; interstellar = new Network(null, true); Trash = new TrashIndex();
            notifications.Clear(); notifiedBoxes.Clear(); factoryIndex = slice = cycle = 0; mechaNotices.Clear();
            // imported is cleared here, so only the first rebind after Import keeps the loaded
            // credit.
            bound = null; imported = false; if (clearCredit) State.Clear(); mecha.Reset(); mechaFaulted = false;
        }
        public void Import(BinaryReader reader) { Reset(true); State.Import(reader); imported = true; }
        public void Export(BinaryWriter writer) { State.Export(writer); }
        public void Tick(GameData data, long tick)
        {
            if (data == null || !Options.Enabled) return;
            // A different GameData means a new session. The loaded credit survives only if Import
            // ran since the last rebind; otherwise the credit is cleared along with the cached
            // networks.
            if (!object.ReferenceEquals(bound, data)) { Reset(!imported); bound = data; }
            // The factory count is clamped to the array length so that a larger count cannot index
            // past it.
            int count = data.factories == null ? 0 : Math.Min(Math.Max(0, data.factoryCount), data.factories.Length);
            if (count == 0) return;
            // The array at least doubles and starts at four. Example: length 4 with 5 factories
            // gives 8, and length 0 with 5 factories gives 5.
            if (networks.Length < count) Array.Resize(ref networks, Math.Max(count, Math.Max(4, networks.Length * 2)));
            long started = Stopwatch.GetTimestamp(); budget.Begin(Options.OperationsPerTick, Options.MillisecondsPerTick);
            int notificationBudget = 16;
            // Each notification also costs one unit of work, and at most 16 run per tick, so
            // observers cannot starve transfers.
            while (notifications.Count > 0 && notificationBudget-- > 0 && budget.Spend())
            {
                InventoryNotification notice = notifications.Dequeue();
                // Removing the box before the call lets a later transfer queue that box again,
                // even if this notification throws.
                if (notice.Box != null) notifiedBoxes.Remove(notice.Box);
                try
                {
                    if (notice.Mecha == null) notice.Port.NotifyAfterCommit();
                    else
                    {
                        MechaNotice pending = notice.Mecha;
                        int notifiedCount = pending.Count, notifiedPoints = pending.Points;
                        // The accumulated totals are taken and zeroed before delivery, and
                        // clearing Pending lets further moves start a new queue entry.
                        pending.Pending = false; pending.Count = pending.Points = 0;
                        // Only the captured running player is accepted. Never reconstruct targeting
                        // from fields that can be commandeered, crater-teleported, or replaced.
                        if (object.ReferenceEquals(data.mainPlayer, pending.Player))
                            pending.Player.NotifyDeliveryPackageAddItem(pending.Item, notifiedCount, notifiedPoints);
                    }
                }
                catch (Exception exception)
                {
                    NotificationErrors++;
                    // Inventory notifications run after several commits. One misbehaving observer must
                    // not let the next logical target commit beneath the single-writer guard.
                    if (NotificationErrors == 1 && log != null)
                        log("An inventory notification failed after a completed transfer: " + exception);
                }
            }
            while (budget.Spend())
            {
                // cycle wraps at 1024. Every 16th step advances the trash index, and steps 1, 33,
                // 65 and so on refill the package when that is enabled. Of the rest, every 8th
                // runs the interstellar network, on steps 8, 24, 40 and so on, and the remaining
                // steps advance factory networks.
                cycle = cycle + 1 & 1023;
                if ((cycle & 15) == 0) Trash.Step(data);
                else if (Options.AutoFillMecha && !mechaFaulted && data.mainPlayer != null && (cycle & 31) == 1)
                {
                    // Mecha's player/package fields are global during factory Physics. Source only
                    // the centre whose device gate belongs to that running player; reconstructing
                    // another planet from the same prefix would be surprising and can be hijacked.
                    Player player = data.mainPlayer;
                    PlanetFactory playerFactory = player == null || player.planetData == null ? null : player.planetData.factory;
                    // The player's factory is used only if its index is in range and the same
                    // object sits at that index. Otherwise null is passed, and the refill resets
                    // its state.
                    Network local = playerFactory != null && Port.Has(networks, playerFactory.index) &&
                        Port.Has(data.factories, playerFactory.index) &&
                        object.ReferenceEquals(data.factories[playerFactory.index], playerFactory) ? networks[playerFactory.index] : null;
                    // A failure sets mechaFaulted, which only Reset clears, so package refills
                    // stay stopped until the game data changes or a save is imported.
                    try { mecha.Step(this, data, budget, local); }
                    catch (Exception exception)
                    {
                        // Device-global refills are useful, but their scan is not yet as budget-safe as
                        // planet-local Physics. A temporary pause must never disable every other transfer.
                        mechaFaulted = true; FaultCount++;
                        if (log != null) log("Mecha refills paused; planetary transfers remain enabled. " + exception);
                    }
                }
                else
                {
                    Network local;
                    if (Options.Interstellar && (cycle & 7) == 0) local = interstellar;
                    else
                    {
                        // The factory count can shrink between ticks, so the index also wraps here
                        // and not only when advancing.
                        if (factoryIndex >= count) factoryIndex = 0;
                        PlanetFactory factory = data.factories[factoryIndex];
                        // An empty factory slot still costs this budget step; it is skipped, and
                        // the slice count restarts for the next factory.
                        if (factory == null) { factoryIndex++; slice = 0; continue; }
                        local = networks[factoryIndex];
                        // A cached network is reused only while it was built for this exact
                        // factory object. Otherwise a new one replaces it, which also clears any
                        // fault.
                        if (local == null || !object.ReferenceEquals(local.Factory, factory)) networks[factoryIndex] = local = new Network(factory, false);
                        // Each factory gets 32 factory steps before the walk moves on. Example:
                        // with 3 factories, factory 0 gets 32 steps, then factory 1 gets 32.
                        if (++slice >= 32) { slice = 0; factoryIndex++; }
                    }
                    // A faulted network is skipped until it is replaced, so one failing factory
                    // does not stop the others.
                    if (!local.Faulted)
                    {
                        try { local.Step(this, data, tick, budget); }
                        catch (Exception exception)
                        {
                            local.Faulted = true; FaultCount++;
                            if (log != null) log("Transfers paused for " + (local.Interstellar ? "interstellar logistics" : "one factory") + ". No detached items are held. " + exception);
                        }
                    }
                }
            }
            // The timing covers the whole tick, including notifications.
            LastMilliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            PeakMilliseconds = Math.Max(PeakMilliseconds, LastMilliseconds); TotalMilliseconds += LastMilliseconds; TickCount++; TotalOperations += budget.Used;
        }

        /// <summary>
        /// Moves a fractionator's own fluid output back into its input, only on a planet network.
        /// Returns the count moved, or 0 when the index is not a live fractionator or no output
        /// fluid is waiting.
        /// </summary>
        internal int RecycleFractionator(Network network, int index, WorkBudget work)
        {
            PlanetFactory factory = network.Factory;
            FactorySystem system = factory == null ? null : factory.factorySystem;
            if (network.Interstellar || system == null ||
                index <= 0 || !Port.Has(system.fractionatorPool, index))
                return 0;
            FractionatorComponent f = system.fractionatorPool[index];
            // One unit of work is spent on this check itself, before Move spends any.
            if (f.id != index || f.fluidId <= 0 || f.fluidOutputCount <= 0 || !work.Spend()) return 0;

            Port source = new Port {
                Factory = factory, Kind = PortKind.FractionFluidOutput,
                Index = index, Item = f.fluidId
            };
            // The input side is capped by the configured fractionator stack.
            Port destination = new Port {
                Factory = factory, Kind = PortKind.FractionInput,
                Index = index, Item = f.fluidId, StackSize = Options.FractionatorStack
            };
            return Move(source, destination, network, work);
        }

        /// <summary>
        /// Reads a destination port, then withholds demand from a machine that a belt already
        /// feeds.
        /// </summary>
        internal static bool ReadDestination(Port from, Port to, Network network, out StackState state)
        {
            bool fractionCollector = (Port.IsOutput(from.Kind) && from.Kind != PortKind.Trash) ||
                from.Kind == PortKind.ExchangerEmpty || from.Kind == PortKind.ExchangerFull;
            // Stations on the same planet are read in collector mode when the source is a
            // production output other than trash, or an exchanger. The flag is never set on the
            // interstellar network.
            bool localStation = !network.Interstellar && fractionCollector && to.Kind == PortKind.Station &&
                object.ReferenceEquals(from.Factory, to.Factory);
            if (!to.Read(out state, localStation)) return false;
            // Only vanilla's conveyor-output gate counts. A station's input-slot belt can be back-feeding
            // the same belt; valid arms and outputs do not prove which traffic direction that belt has.
            if (state.Demand && state.Count < state.Limit && BeltInputs.HasInputBelt(to.Factory, state.MachineEntity))
                state.Demand = false;
            return true;
        }

        // Counts and points are checked together.
        public int Move(Port from, Port to, Network network, WorkBudget work)
        {
            // Returns the count moved, or 0 when nothing was written. Both ports must carry the
            // same item at different addresses.
            if (from.Item != to.Item || from.SameAddress(to)) return 0;
            // A fractionator's fluid output is a source only for recycling into that same
            // fractionator's input.
            bool recycle = from.Kind == PortKind.FractionFluidOutput && to.Kind == PortKind.FractionInput &&
                object.ReferenceEquals(from.Factory, to.Factory) && from.Index == to.Index;
            if (from.Kind == PortKind.FractionFluidOutput && !recycle) return 0;

            // Before a fractionator's input is filled on its own planet, its leftover fluid output
            // is returned to it. The move is refused while any output fluid remains.
            if (to.Kind == PortKind.FractionInput && !recycle && !network.Interstellar && object.ReferenceEquals(network.Factory, to.Factory))
            {
                // Return cancelled/replaced catalyst fluid to the active machine's own buffer first, and
                // stop while it recognizes that buffer. Destructive clears never return stored points.
                RecycleFractionator(network, to.Index, work);
                FactorySystem system = to.Factory == null ? null : to.Factory.factorySystem;
                if (system != null && Port.Has(system.fractionatorPool, to.Index) &&
                    system.fractionatorPool[to.Index].id == to.Index && system.fractionatorPool[to.Index].fluidOutputCount > 0) return 0;
            }

            StackState a, b;
            // Both ports are read fresh: the source must supply, and the destination must demand
            // and have room.
            if (!from.Read(out a, false) || !ReadDestination(from, to, network, out b) ||
                !a.Supply || !b.Demand || a.Available <= 0 || b.Count >= b.Limit) return 0;

            // Example: 30 available at the source and a destination holding 80 of 100 give 20.
            int available = Math.Min(a.Available, b.Limit - b.Count);
            // Unless the destination discards points, FitPoints may lower the count so the carried
            // points fit the destination's remaining point capacity.
            int count = b.DiscardPoints
                ? available
                : TransferMath.FitPoints(a.Count, a.Points, available, b.PointLimit - b.Points);
            if (count <= 0) return 0;
            // basePoints is the share of the source's points that leaves with count units, as
            // TransferMath.Split computes it.
            int basePoints = TransferMath.Split(a.Count, a.Points, count);
            int extra = 0, sprayTier = 2;
            if (Options.AutoSpray && !network.Interstellar && !b.DiscardPoints && network.Factory != null && network.Factory.planet != null)
            {
                // Items 1141 to 1143 request tiers 1 to 3, and any other item requests 0. Example:
                // item 1142 requests tier 2.
                int requested = from.Item >= 1141 && from.Item <= 1143 ? from.Item - 1141 + 1 : 0;
                sprayTier = network.SelectSprayTier(this, work, requested);
                // A negative tier means no spray. Otherwise the tier selects item 1141 plus the
                // tier, whose Ability bounds the points per unit.
                ItemProto spray = sprayTier < 0 ? null : LDB.items.Select(1141 + sprayTier);
                if (spray != null && spray.Ability > 0)
                {
                    // room is the smaller of two amounts: the destination's point capacity left
                    // after the base points, and what the spray's ability allows for count units
                    // beyond the points they already carry. Computing in long avoids overflow.
                    // Example: Ability 2, count 10, basePoints 5, PointLimit 100 and 50 points
                    // held give min(45, 15) = 15.
                    int room = (int)Math.Max(0L, Math.Min(b.PointLimit - (long)b.Points - basePoints, (long)spray.Ability * count - basePoints));
                    if (room > 0)
                    {
                        long credit = network.TopUp(room, this, work, sprayTier);
                        // TopUp can move items, so both ports are read again. The move is
                        // abandoned if count units no longer fit, and on that path nothing is
                        // written and no spray is spent.
                        if (!from.Read(out a, false) || !ReadDestination(from, to, network, out b) ||
                            !a.Supply || !b.Demand || a.Available < count || b.Limit - b.Count < count) return 0;
                        basePoints = TransferMath.Split(a.Count, a.Points, count);
                        if (b.Points + (long)basePoints > b.PointLimit) return 0;
                        // extra never exceeds the credit TopUp returned or the recomputed room.
                        extra = (int)Math.Min(credit, Math.Max(0L, Math.Min(b.PointLimit - (long)b.Points - basePoints, (long)spray.Ability * count - basePoints)));
                    }
                }
            }
            // The destination is written before the source, and spray is spent only after both
            // writes.
            to.Write(b, b.Count + count, b.DiscardPoints ? b.Points : b.Points + basePoints + extra);
            from.Write(a, a.Count - count, a.Points - basePoints);
            network.SpendSpray(this, extra, sprayTier);
            // Package deliveries are reported to the main player through a batched notice.
            if (to.Kind == PortKind.Mecha) QueueMechaNotification(to.Factory.gameData.mainPlayer, to.Item, count, basePoints + extra);
            TotalMoved += count; QueueNotification(from); QueueNotification(to);
            return count;
        }

        /// <summary>
        /// Queues at most one pending notification per storage box; trash objects are queued only
        /// once they are empty.
        /// </summary>
        public void QueueNotification(Port port)
        {
            // Items runs AIO's delayed save-data observer every half second. AIO still owns input rules.
            if (port.Kind == PortKind.AioInput && AioRouting.WriteBuffer != null) return;
            if (port.Kind == PortKind.Box || port.IsAio)
            {
                StorageComponent box = port.Factory.factoryStorage.storagePool[port.Index];
                // notifiedBoxes removes duplicates, so repeated moves on one box before its notice
                // runs enqueue it only once.
                if (box != null && notifiedBoxes.Add(box)) notifications.Enqueue(new InventoryNotification { Port = port, Box = box });
            }
            else if (port.Kind == PortKind.Trash && port.Factory.gameData.trashSystem.container.trashObjPool[port.Index].count == 0)
                notifications.Enqueue(new InventoryNotification { Port = port });
        }
        /// <summary>
        /// Running totals for one item delivered to one player, reported in a single notification.
        /// </summary>
        private sealed class MechaNotice
        {
            public Player Player;
            public int Item, Count, Points;
            public bool Pending;
        }
        private void QueueMechaNotification(Player player, int item, int count, int points)
        {
            MechaNotice notice;
            // A notice is reused for an item only while it belongs to the same player; a delivery
            // to another player starts a new one.
            if (!mechaNotices.TryGetValue(item, out notice) || !object.ReferenceEquals(notice.Player, player))
            {
                notice = new MechaNotice { Player = player, Item = item };
                mechaNotices[item] = notice;
            }
            // Totals saturate at int.MaxValue instead of wrapping.
            notice.Count = (int)Math.Min(int.MaxValue, notice.Count + (long)count);
            notice.Points = (int)Math.Min(int.MaxValue, notice.Points + (long)points);
            // A notice has only one queue entry while it is pending; later moves only add to its
            // totals.
            if (!notice.Pending)
            {
                notice.Pending = true;
                notifications.Enqueue(new InventoryNotification { Mecha = notice });
            }
        }

        /// <summary>
        /// Adds consumed spray to the factory's consumption register, saturating at int.MaxValue.
        /// Does nothing when the statistics or the register slot are missing.
        /// </summary>
        public void RecordSprayConsumption(PlanetFactory factory, int item, int count)
        {
            GameData data = factory.gameData;
            if (data == null || data.statistics == null || data.statistics.production == null) return;
            FactoryProductionStat[] stats = data.statistics.production.factoryStatPool;
            if (!Port.Has(stats, factory.index) || stats[factory.index] == null) return;
            int[] register = stats[factory.index].consumeRegister;
            if (Port.Has(register, item)) register[item] = (int)Math.Min(int.MaxValue, register[item] + (long)count);
        }
        /// <summary>
        /// A null Mecha means a port notification. Box, when set, is the key removed from
        /// notifiedBoxes on dequeue.
        /// </summary>
        private struct InventoryNotification { public Port Port; public StorageComponent Box; public MechaNotice Mecha; }
    }
}
