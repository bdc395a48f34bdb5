/*
 * Moves items for one planet factory, or between the stellar stations of every factory when
 * Interstellar is set, doing one small piece of work on each Step call. A scan walks every entity
 * kind slot by slot into a spare Plan and then swaps it with Active. Routing then walks Active
 * item by item, moving stock from producers to consumers, from stores to consumers and from
 * producers to stores, and shifts its start points each round. On planet networks, one step in
 * eight each goes to station spraying, combined-storage output spraying and fractionator
 * recycling, and two go to refilling combined-storage inputs. Spraying is paid from a per-planet,
 * per-tier points account that TopUp fills by consuming spray items found through Active.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.QuantumConduit
{
    internal sealed class Network
    {
        public readonly PlanetFactory Factory;
        public readonly bool Interstellar;
        /// <summary>
        /// Plan read by routing and maintenance; it is replaced whole when a scan completes, so a
        /// running scan never disturbs it.
        /// </summary>
        public Plan Active = new Plan();
        /// <summary>
        /// Plan being filled by the running scan; after the swap it holds the old Active and is
        /// cleared item by item before the next scan fills it.
        /// </summary>
        Plan building = new Plan();
        /// <summary>
        /// Starts true so the first Step begins a scan at once.
        /// </summary>
        bool scanning = true;
        bool hasPlan;
        /// <summary>
        /// Next building item to clear before scanning; -1 once this scan's clearing is done.
        /// </summary>
        int clearIndex;
        /// <summary>
        /// Scan cursors: stage is the PortKind being walked, index the entity (starting at 1,
        /// matching Bound's lower limit) and slot the position within it.
        /// </summary>
        int stage = 0, index = 1, slot;
        int scanFactory;
        /// <summary>
        /// Routing cursors: group indexes Active.Items; phase 0 pairs producers with consumers, 1
        /// stores with consumers, 2 producers with stores, and 3 and 4 are the overflow pass;
        /// source and target count attempts within a phase.
        /// </summary>
        int group, phase, source, target;
        /// <summary>
        /// Added to source and target indexes so each pass starts at a different supplier and
        /// destination; it grows after every full pass and every scan.
        /// </summary>
        uint round;
        int step;
        long nextScan;
        int maintenanceStep, stationSpraySlot, aioSprayPort, aioSprayGrid, nextAioInput;
        int stationSprayIndex = 1, fractionatorIndex = 1;
        /// <summary>
        /// Per-tier cursors into the producers and stores of the spray item routes, used by
        /// FindSpraySource; they are cleared with each new round.
        /// </summary>
        int[] spraySource = new int[3], sprayStore = new int[3];
        /// <summary>
        /// Full tank found in overflow phase 3 and rechecked in phase 4.
        /// </summary>
        Port overflowTank;
        public int ScanPasses;
        public bool Faulted;

        public Network(PlanetFactory factory, bool interstellar) { Factory = factory; Interstellar = interstellar; }

        public void Step(Engine engine, GameData data, long tick, WorkBudget budget)
        {
            if (Faulted) return;
            if (hasPlan && !Interstellar)
            {
                // Cycles 0 to 7: 0 sprays stations, 2 sprays combined-storage outputs, 3 and 7
                // refill inputs, 4 recycles a fractionator. Values 1, 5 and 6, a disabled option,
                // no combined storage, or a refill that moved nothing fall through to scanning or
                // routing.
                int due = maintenanceStep = (maintenanceStep + 1) & 7;
                if (due == 0 && engine.Options.AutoSpray) { SprayStationStep(engine, budget); return; }
                if (due == 2 && engine.Options.AutoSpray && Active.AioStorage.Count > 0) { SprayAioOutputStep(engine, budget); return; }
                if ((due & 3) == 3 && RefillAioInput(engine, budget)) return;
                if (due == 4)
                {
                    FactorySystem system = Factory == null ? null : Factory.factorySystem;
                    // Bound gives the exclusive end of the fractionator ids, e.g. cursor 0 gives
                    // 1, so nothing is recycled.
                    int bound = system == null ? 1 : Bound(system.fractionatorPool, system.fractionatorCursor);
                    if (fractionatorIndex >= bound) fractionatorIndex = 1;
                    if (fractionatorIndex < bound) engine.RecycleFractionator(this, fractionatorIndex++, budget);
                    return;
                }
            }
            // A due rescan resets the scan cursors; Active keeps serving routing until the new
            // plan is swapped in.
            if (!scanning && tick >= nextScan) { scanning = true; clearIndex = 0; stage = 0; index = 1; slot = 0; scanFactory = 0; }
            // Without a plan every step scans; once one exists, only one step in four scans and
            // the rest route.
            if (scanning && (!hasPlan || (++step & 3) == 0))
            {
                // Clears one stale item per call so the cost of clearing is spread over many
                // ticks.
                if (clearIndex >= 0 && clearIndex < building.Items.Count) { building.Items[clearIndex++].Clear(); return; }
                // Runs once per scan because clearIndex becomes -1.
                if (clearIndex >= 0) { building.Items.Clear(); building.AioStorage.Clear(); building.AioInputs.Clear(); clearIndex = -1; }
                if (!Scan(engine, data)) return;
                Plan p = Active; Active = building; building = p;
                // Routing and spray cursors index the old plan's lists, so they restart at zero.
                scanning = false; hasPlan = true; nextScan = tick + 60;
                group = phase = source = target = 0;
                Array.Clear(spraySource, 0, 3); Array.Clear(sprayStore, 0, 3);
                ++round; ++ScanPasses;
                return;
            }
            if (hasPlan) RouteStep(engine, budget);
        }
        /// <summary>
        /// Serves one combined-storage input per call, in turn, from the suppliers of its item:
        /// stores first, then producers. It tries up to three suppliers and returns whether
        /// anything moved; false lets Step route instead.
        /// </summary>
        internal bool RefillAioInput(Engine engine, WorkBudget budget)
        {
            List<AioRefill> targets = Active.AioInputs;
            if (targets.Count == 0) return false;
            if (nextAioInput >= targets.Count) nextAioInput = 0;
            // The turn advances even when this target is skipped below, so one full or unreadable
            // input cannot stall the rest.
            int turn = nextAioInput++;
            AioRefill refill = targets[turn];
            StackState room;
            if (!refill.Target.Read(out room, false) || !room.Demand || room.Count >= room.Limit) return false;
            ItemRoute item = refill.Route;
            // Positions run over stores, then producers; e.g. 2 stores and 3 producers give
            // positions 0–1 for stores and 2–4 for producers.
            int candidates = item.Stores.Count + item.ProducerCount;
            if (candidates == 0) return false;
            // first holds the starting position so the loop stops after one full wrap.
            bool moved = false; int first = refill.NextSupplier;
            for (int i = 0; i < 3; i++)
            {
                // The first try is free; the second and third each spend budget.
                if (i > 0 && !budget.Spend()) break;
                int position = refill.NextSupplier;
                Port supplier = position < item.Stores.Count ? item.Stores[position] : item.ProducerAt(position - item.Stores.Count, 0);
                int count = engine.Move(supplier, refill.Target, this, budget);
                if (count > 0)
                {
                    moved = true;
                    if (!refill.Target.Read(out room, false) || room.Count >= room.Limit) break;
                    StackState state;
                    // A combined-storage output that still has stock stays the current supplier;
                    // continue skips advancing NextSupplier.
                    if (supplier.Kind == PortKind.AioOutput && supplier.Read(out state, false) && state.Available > 0) continue;
                }
                refill.NextSupplier = (position + 1) % candidates;
                if (refill.NextSupplier == first) break;
            }
            // Writes the refill back into the list so the advanced NextSupplier is kept for the
            // next turn.
            targets[turn] = refill; return moved;
        }
        /// <summary>
        /// Makes one transfer attempt per call and moves the cursors by the result, so a full pass
        /// over Active spans many calls.
        /// </summary>
        void RouteStep(Engine engine, WorkBudget budget)
        {
            if (Active.Items.Count == 0) return;
            // After the last group, the pass restarts with round raised by one, so rotation shifts
            // the start points.
            if (group >= Active.Items.Count) { group = phase = source = target = 0; Array.Clear(spraySource, 0, 3); Array.Clear(sprayStore, 0, 3); ++round; return; }
            ItemRoute item = Active.Items[group];
            if (phase >= 3) { OverflowStep(item, engine); return; }
            int supplierCount = phase == 1 ? item.Stores.Count : item.ProducerCount;
            List<Port> destinations = phase == 2 ? item.Stores : item.Consumers;
            // A phase ends when either side runs out.
            if (source >= supplierCount || target >= destinations.Count)
            {
                // In the producer-to-store phase of the hydrogen route, running out of stores
                // while producers remain starts the overflow pass.
                if (phase == 2 && !Interstellar && engine.Options.SmartTankHydrogenOverflow && Active.Map.TryGetValue(Port.Hydrogen, out ItemRoute hydrogen) && item == hydrogen && source < supplierCount && target >= destinations.Count)
                { target = 0; overflowTank = default(Port); phase = 3; return; }
                source = target = 0;
                if (++phase > 2) { phase = 0; ++group; }
                return;
            }
            // (source + round) modulo count picks a rotated index, e.g. round 5, 3 stores, source
            // 1 gives store 0. The uint casts keep the result non-negative once round passes
            // int.MaxValue and (int)round turns negative.
            Port supplier = phase == 1 ? item.Stores[(int)((uint)(source + (int)round) % (uint)supplierCount)] : item.ProducerAt(source, round), place = destinations[(int)((uint)(target + (int)round) % (uint)destinations.Count)];
            // Only configured combined-storage outputs may feed stores.
            if (phase == 2 && supplier.Kind == PortKind.AioOutput && !AioRouting.IsConfiguredOutput(supplier)) { ++source; return; }
            StackState haveState;
            if (!supplier.Read(out haveState, false) || !haveState.Supply || haveState.Available <= 0) { ++source; return; }
            StackState room;
            // Skips to the next destination when it cannot be read, wants nothing or is full.
            if (!Engine.ReadDestination(supplier, place, this, out room) || !room.Demand || room.Count >= room.Limit) { ++target; return; }
            // Interstellar routing moves goods only between different factories.
            if (Interstellar && ReferenceEquals(supplier.Factory, place.Factory)) { ++target; return; }
            int moved = engine.Move(supplier, place, this, budget);
            // Move returns the count moved; zero treats this destination as unusable for the
            // supplier.
            if (moved <= 0) { ++target; return; }
            StackState supplierState, destinationState;
            // The supplier is used up when the move took all it had, except a combined-storage
            // output that still reads stock.
            if (moved >= haveState.Available) { if (supplier.Kind != PortKind.AioOutput || !supplier.Read(out supplierState, false) || supplierState.Available <= 0) ++source; }
            // Example: available 50, room 20 (limit 100, count 80), 20 moved: the target advances
            // because 20 fills the room, and the source stays because 20 is less than 50.
            if (place.Kind == PortKind.AioInput) { if (!place.Read(out destinationState, false) || destinationState.Count >= destinationState.Limit) ++target; }
            else if (moved >= room.Limit - room.Count || moved < haveState.Available) ++target;
        }
        /// <summary>
        /// Phase 3 visits each store once; any store with room ends the pass, and a full tank is
        /// remembered. Phase 4 then visits each producer while that tank stays full and empties
        /// qualifying outputs.
        /// </summary>
        void OverflowStep(ItemRoute item, Engine engine)
        {
            // Leaves for the next group when the option is off or every producer has been visited.
            if (!engine.Options.SmartTankHydrogenOverflow || source >= item.ProducerCount) { source = target = phase = 0; ++group; return; }
            if (phase == 3) {
                if (target == item.Stores.Count) { phase = 4; return; }
                // target advances here, so a store that fails the checks below is not visited
                // again.
                Port tank = item.Stores[(int)((uint)(target++ + (int)round) % (uint)item.Stores.Count)]; StackState state;
                if (!tank.Read(out state, true) || !state.Demand) return;
                if (state.Count < state.Limit) { source = target = phase = 0; ++group; return; }
                // Only a Tank with a positive limit qualifies; other full stores let the scan go
                // on.
                if (tank.Kind == PortKind.Tank && state.Limit > 0) overflowTank = tank; return;
            }
            // Ends the pass when no full tank was found or the tank has gained room.
            if (!overflowTank.Read(out StackState check, false) || !check.Demand || check.Limit <= 0 || check.Count < check.Limit) { source = target = phase = 0; ++group; return; }
            Port hydrogen = item.ProducerAt(source++, round);
            if (hydrogen.Kind != PortKind.AssemblerOutput || hydrogen.Item != Port.Hydrogen) return;
            StackState produced; if (!hydrogen.Read(out produced, false) || produced.Count <= 0) return;
            int[] products = Factory.factorySystem.assemblerPool[hydrogen.Index].recipeExecuteData.products;
            // Only assembler outputs of hydrogen from recipes with more than one product are
            // emptied by writing count and points 0; single-product recipes are left alone.
            if (products.Length > 1) hydrogen.Write(produced, 0, 0);
        }
        /// <summary>
        /// Sprays one station slot per call, walking slots and then station ids, and wrapping to id
        /// 1 at the pool bound.
        /// </summary>
        void SprayStationStep(Engine engine, WorkBudget budget)
        {
            PlanetTransport transport = Factory == null ? null : Factory.transport;
            if (transport == null || transport.stationPool == null) return;
            int bound = Math.Min(transport.stationCursor, transport.stationPool.Length);
            if (stationSprayIndex >= bound) { stationSprayIndex = 1; stationSpraySlot = 0; return; }
            StationComponent station = transport.stationPool[stationSprayIndex];
            // Skipped stations and ended slot lists move to the next id with slot 0.
            if (station == null || station.id != stationSprayIndex || station.isCollector || station.isVeinCollector || station.storage == null || stationSpraySlot >= station.storage.Length) { ++stationSprayIndex; stationSpraySlot = 0; return; }
            // Slot is post-incremented, so the item is read from the slot just taken.
            Port port = new Port { Factory = Factory, Kind = PortKind.Station, Index = stationSprayIndex, Slot = stationSpraySlot++, Item = station.storage[stationSpraySlot - 1].itemId };
            SprayStation(engine, port, budget);
        }
        /// <summary>
        /// Sprays one station slot only on a planet network, for a live, non-collector station of
        /// this factory; returns the points added.
        /// </summary>
        internal int SprayStation(Engine engine, Port port, WorkBudget budget)
        {
            if (!engine.Options.AutoSpray || Interstellar || Factory == null || Factory.planet == null || port.Kind != PortKind.Station || !ReferenceEquals(port.Factory, Factory)) return 0;
            PlanetTransport transport = Factory.transport;
            if (transport == null || !Port.Has(transport.stationPool, port.Index)) return 0;
            StationComponent station = transport.stationPool[port.Index];
            if (station == null || station.id != port.Index || station.isCollector || station.isVeinCollector) return 0;
            return SprayStoredStack(engine, port, budget, -1, 0);
        }
        /// <summary>
        /// Sprays one grid of one tracked storage per call, walking grids and then storages.
        /// </summary>
        internal void SprayAioOutputStep(Engine engine, WorkBudget budget)
        {
            if (Active.AioStorage.Count == 0) return;
            if (aioSprayPort >= Active.AioStorage.Count) { aioSprayPort = 0; aioSprayGrid = 0; }
            int storageIndex = Active.AioStorage[aioSprayPort];
            StorageComponent[] pool = Factory.factoryStorage.storagePool;
            StorageComponent box = Port.Has(pool, storageIndex) ? pool[storageIndex] : null;
            if (box == null || box.grids == null || aioSprayGrid >= Math.Min(box.size, box.grids.Length)) { ++aioSprayPort; aioSprayGrid = 0; return; }
            int grid = aioSprayGrid++, item = box.grids[grid].itemId;
            // The grid cursor has already advanced, so an empty grid just passes its turn.
            if (item <= 0 || box.grids[grid].count <= 0) return;
            Port port = new Port { Factory = Factory, Kind = PortKind.AioOutput, Index = storageIndex, Item = item };
            // Items 1141 to 1143 use at least the tier of their own offset, e.g. item 1142 takes
            // tier 1 or 2; other items accept any tier.
            int preferred = item >= 1141 && item <= 1143 ? item - 1141 : 0;
            if (SprayStoredStack(engine, port, budget, grid, preferred) > 0) engine.QueueNotification(port);
        }
        /// <summary>
        /// Port-level read for negative grid; otherwise reads one grid of the storage through
        /// AioRouting.
        /// </summary>
        static bool ReadSprayTarget(Port port, int grid, out StackState state)
        {
            if (grid < 0) return port.Read(out state, false);
            StorageComponent[] pool = port.Factory.factoryStorage.storagePool;
            StorageComponent box = Port.Has(pool, port.Index) ? pool[port.Index] : null;
            return AioRouting.ReadOutputGrid(port, box, grid, out state);
        }
        /// <summary>
        /// Adds points to a stack up to what it can still hold, charging the account of the chosen
        /// tier, and returns the points added. Example: count 10, points 5, Ability 4 and a higher
        /// PointLimit give wanted 40 - 5 = 35.
        /// </summary>
        int SprayStoredStack(Engine engine, Port port, WorkBudget budget, int grid, int minimumTier)
        {
            if (!ReadSprayTarget(port, grid, out StackState stack) || stack.Count <= 0) return 0;
            int tier = SelectSprayTier(engine, budget, minimumTier);
            if (tier < 0) return 0;
            ItemProto proto = LDB.items.Select(1141 + tier);
            if (proto == null || proto.Ability <= 0) return 0;
            long wanted = Math.Min((long)stack.PointLimit - stack.Points, (long)proto.Ability * stack.Count - stack.Points);
            // A call adds at most 4096 points to a port or 65536 to a grid.
            int wantedPoints = (int)Math.Min(grid < 0 ? 4096L : 65536L, Math.Max(0L, wanted));
            if (wantedPoints <= 0) return 0;
            // TopUp returns the tier's balance, not the amount just added.
            long gained = TopUp(wantedPoints, engine, budget, tier);
            // TopUp writes to source ports, so the stack is read again and the amount recomputed
            // before writing.
            if (!ReadSprayTarget(port, grid, out stack) || stack.Count <= 0) return 0;
            wanted = Math.Min((long)stack.PointLimit - stack.Points, (long)proto.Ability * stack.Count - stack.Points);
            // cap never exceeds the balance, so SpendSpray below cannot push the account negative.
            int cap = (int)Math.Min(wantedPoints, Math.Min(gained, Math.Max(0L, wanted)));
            if (cap <= 0) return 0;
            // Keeps the count and raises only the points.
            port.Write(stack, stack.Count, stack.Points + cap);
            SpendSpray(engine, cap, tier);
            return cap;
        }
        /// <summary>
        /// Finds a port that supplies the spray item of this tier, trying producers before stores
        /// and spending budget on each probe. Cursors stop on a hit, so later calls reuse the same
        /// port until it runs dry.
        /// </summary>
        bool FindSpraySource(int tier, WorkBudget budget, out Port port, out StackState state)
        {
            port = new Port(); state = new StackState();
            // The route must exist in Active and be marked active.
            if (!Active.Map.TryGetValue(1141 + tier, out ItemRoute route) || !route.Active) return false;
            while (spraySource[tier] < route.ProducerCount || sprayStore[tier] < route.Stores.Count) {
                if (!budget.Spend()) return false;
                bool producer = spraySource[tier] < route.ProducerCount;
                port = producer ? route.ProducerAt(spraySource[tier], 0) : route.Stores[sprayStore[tier]];
                if (port.Read(out state, false) && state.Supply && state.Available > 0) return true;
                if (producer) ++spraySource[tier]; else ++sprayStore[tier];
            }
            return false;
        }
        /// <summary>
        /// Returns the highest tier from 2 down to minimumTier that has a positive balance or, when
        /// HpMax is positive, a findable source; -1 if none, or if this is not a planet network.
        /// </summary>
        public int SelectSprayTier(Engine engine, WorkBudget budget, int minimumTier = 0)
        {
            if (Interstellar || Factory == null || Factory.planet == null) return -1;
            SprayAccount account = engine.State.ForPlanet(Factory.planet.id);
            for (int tier = 2; tier >= Math.Max(0, minimumTier); --tier) {
                ItemProto proto = LDB.items.Select(1141 + tier);
                if (proto == null || proto.Ability <= 0) continue;
                if (account.Get(tier) > 0) return tier;
                if (proto.HpMax > 0 && FindSpraySource(tier, budget, out _, out _)) return tier;
            }
            return -1;
        }
        /// <summary>
        /// Consumes spray items from sources until the tier's balance reaches wanted or sources run
        /// out, and returns the balance. The balance is kept below SaveState.MaximumCredit.
        /// </summary>
        public long TopUp(long wanted, Engine engine, WorkBudget budget, int tier = 2)
        {
            if (Interstellar || Factory == null || Factory.planet == null) return 0;
            SprayAccount account = engine.State.ForPlanet(Factory.planet.id);
            ItemProto proto = LDB.items.Select(1141 + tier);
            if (account.Get(tier) >= wanted || proto == null || proto.Ability <= 0 || proto.HpMax <= 0) return account.Get(tier);
            while (account.Get(tier) < wanted && FindSpraySource(tier, budget, out Port port, out StackState state)) {
                long boosted = (long)proto.HpMax * proto.Ability; if (boosted <= 0 || boosted > SaveState.MaximumCredit) return account.Get(tier);
                // Whole items needed, rounded up, at most what the source holds. Example: wanted
                // 1000, balance 100, HpMax 60, Ability 5: boosted 300, so ceil(900 / 300) = 3
                // items.
                int choose = (int)Math.Min(state.Available, Math.Max(1L, (wanted - account.Get(tier) + boosted - 1) / boosted));
                while (true) {
                    // points is the share of the stack's points carried by the chosen items; level
                    // is their average points per item, used to index incTable.
                    int points = TransferMath.Split(state.Count, state.Points, choose), level = choose == 0 ? 0 : points / choose;
                    int inc = Cargo.incTable != null && level >= 0 && level < Cargo.incTable.Length ? Math.Max(0, Cargo.incTable[level]) : 0;
                    // incTable gives a bonus per thousand, added with +100 before dividing by
                    // 1000; e.g. HpMax 60, inc 250 gives 60 + 15100 / 1000 = 75.
                    long effectiveHp = proto.HpMax + ((long)proto.HpMax * inc + 100) / 1000; if (effectiveHp > SaveState.MaximumCredit / proto.Ability) return account.Get(tier);
                    long gain = effectiveHp * proto.Ability;
                    // Limits the items so the balance stays under SaveState.MaximumCredit.
                    int affordable = (int)Math.Min(choose, (SaveState.MaximumCredit - account.Get(tier)) / Math.Max(1, gain));
                    if (affordable <= 0) return account.Get(tier);
                    // Removes the items and their points from the source, credits gain per item,
                    // records the use and notifies.
                    if (affordable == choose) { port.Write(state, state.Count - choose, state.Points - points); account.Set(tier, account.Get(tier) + gain * choose); engine.RecordSprayConsumption(port.Factory, 1141 + tier, choose); engine.QueueNotification(port); break; }
                    // A smaller count changes the points share, so the split is recomputed on the
                    // next pass.
                    choose = affordable; if (!budget.Spend()) return account.Get(tier);
                }
            }
            return account.Get(tier);
        }
        /// <summary>
        /// Deducts points with no floor; SprayStoredStack, shown above, caps points by the balance.
        /// </summary>
        public void SpendSpray(Engine engine, int points, int tier = 2) { if (points > 0) { SprayAccount account = engine.State.ForPlanet(Factory.planet.id); account.Set(tier, account.Get(tier) - points); } }
        /// <summary>
        /// Advances the scan by one slot or cursor move per call and returns true only when every
        /// kind (planet) or every factory (interstellar) is done. Interstellar scans visit only
        /// stations.
        /// </summary>
        bool Scan(Engine engine, GameData data)
        {
            PlanetFactory factory = Factory; PortKind kind;
            if (Interstellar) {
                if (data.factories == null || scanFactory >= Math.Min(data.factoryCount, data.factories.Length)) return true;
                factory = data.factories[scanFactory]; kind = PortKind.Station;
                if (factory == null) { ++scanFactory; index = 1; slot = 0; return false; }
            } else if (stage >= (int)PortKind.Count) return true;
            else kind = (PortKind)stage;
            int end = End(factory, kind, engine);
            // Past the last entity, the scan moves to the next kind or factory and restarts at
            // index 1.
            if (index >= end) { if (Interstellar) ++scanFactory; else ++stage; index = 1; slot = 0; return false; }
            int slots = Slots(factory, kind, index);
            // Each storage with grids is listed once, on its first slot, for output spraying.
            if (kind == PortKind.AioOutput && slot == 0 && slots > 0) building.AioStorage.Add(index);
            if (slot >= slots) { ++index; slot = 0; return false; }
            Port port = Make(factory, kind, index, slot++, engine.Options.FractionatorStack, engine);
            if (Interstellar && factory.transport != null && Port.Has(factory.transport.stationPool, index))
            {
                StationComponent station = factory.transport.stationPool[index];
                if (station != null && station.isStellar && Port.Has(station.storage, port.Slot))
                    port.RemoteRole = station.storage[port.Slot].remoteLogic == ELogisticStorage.Demand ? 2 : (station.storage[port.Slot].remoteLogic == ELogisticStorage.Supply ? 1 : 0);
                // Slots with no remote role, including those of non-stellar stations, are left
                // out.
                if (port.RemoteRole == 0) return false;
            }
            StackState state;
            // Only slots that supply or demand are added.
            if (port.Read(out state, false) && (state.Supply || state.Demand)) building.Add(port, state);
            if (kind == PortKind.AioInput) {
                port.Kind = PortKind.AioOutput;
                // The same slot is also tried as a configured output, and added without the supply
                // or demand check.
                if (AioRouting.IsConfiguredOutput(port) && port.Read(out state, false)) building.Add(port, state);
            }
            return false;
        }
        /// <summary>
        /// Exclusive end of ids: 1 for a null pool, else the cursor (at least 1) limited by the
        /// pool length; e.g. length 8 and cursor 20 give 8.
        /// </summary>
        static int Bound<T>(T[] pool, int cursor) { return pool == null ? 1 : Math.Min(pool.Length, Math.Max(1, cursor)); }
        static int End(PlanetFactory f, PortKind kind, Engine engine)
        {
            if (f == null) return 1;
            FactorySystem s = f.factorySystem; PowerSystem ps = f.powerSystem; FactoryStorage sp = f.factoryStorage;
            switch (kind) {
                case PortKind.AssemblerInput: case PortKind.AssemblerOutput: return s == null ? 1 : Bound(s.assemblerPool, s.assemblerCursor);
                case PortKind.LabInput: case PortKind.LabOutput: case PortKind.ResearchInput: return s == null ? 1 : Bound(s.labPool, s.labCursor);
                case PortKind.MinerOutput: return s == null ? 1 : Bound(s.minerPool, s.minerCursor);
                case PortKind.Fuel: case PortKind.Catalyst: case PortKind.GammaOutput: return ps == null ? 1 : Bound(ps.genPool, ps.genCursor);
                case PortKind.ExchangerEmpty: case PortKind.ExchangerFull: return ps == null ? 1 : Bound(ps.excPool, ps.excCursor);
                case PortKind.FractionInput: case PortKind.FractionFluidOutput: case PortKind.FractionProductOutput: return s == null ? 1 : Bound(s.fractionatorPool, s.fractionatorCursor);
                case PortKind.Ejector: return s == null ? 1 : Bound(s.ejectorPool, s.ejectorCursor);
                case PortKind.Silo: return s == null ? 1 : Bound(s.siloPool, s.siloCursor);
                case PortKind.Turret: return f.defenseSystem == null || f.defenseSystem.turrets == null ? 1 : Bound(f.defenseSystem.turrets.buffer, f.defenseSystem.turrets.cursor);
                case PortKind.Box: return sp == null ? 1 : Bound(sp.storagePool, sp.storageCursor);
                case PortKind.AioInput: case PortKind.AioOutput: return sp == null || AioRouting.GetItems == null ? 1 : Bound(sp.storagePool, sp.storageCursor);
                case PortKind.Tank: return sp == null ? 1 : Bound(sp.tankPool, sp.tankCursor);
                case PortKind.Station: case PortKind.Warper: return f.transport == null ? 1 : Bound(f.transport.stationPool, f.transport.stationCursor);
                // Trash ids run from 1, so the end is the list count plus 1; Make maps id n to
                // list entry n - 1.
                case PortKind.Trash: var list = engine.Trash.ForPlanet(f.planet == null ? 0 : f.planet.id); return list == null ? 1 : list.Count + 1;
            } return 1;
        }
        /// <summary>
        /// Number of slots of entity n: one per recipe input or output, matrix, candidate fuel,
        /// catalyst or fractionator recipe, box or storage grid, listed input item or station
        /// storage. Zero skips the entity, and kinds without a case have one slot.
        /// </summary>
        static int Slots(PlanetFactory f, PortKind kind, int n)
        {
            FactorySystem s = f.factorySystem;
            switch (kind) {
                case PortKind.AssemblerInput: case PortKind.AssemblerOutput: { if (s.assemblerPool[n].id != n || s.assemblerPool[n].recipeId <= 0) return 0; int[] values = kind == PortKind.AssemblerInput ? s.assemblerPool[n].recipeExecuteData.requires : s.assemblerPool[n].recipeExecuteData.products; return values == null ? 0 : values.Length; }
                case PortKind.LabInput: case PortKind.LabOutput: { if (s.labPool[n].id != n || s.labPool[n].researchMode || s.labPool[n].recipeId <= 0) return 0; int[] values = kind == PortKind.LabInput ? s.labPool[n].recipeExecuteData.requires : s.labPool[n].recipeExecuteData.products; return values == null ? 0 : values.Length; }
                case PortKind.ResearchInput: return s.labPool[n].id == n && s.labPool[n].researchMode && s.labPool[n].matrixServed != null ? s.labPool[n].matrixServed.Length : 0;
                // A fractionator with a fluid set has one slot; otherwise one per fractionator
                // recipe, each tried as a candidate by Make.
                case PortKind.FractionInput: return s.fractionatorPool[n].id != n ? 0 : (s.fractionatorPool[n].fluidId > 0 ? 1 : (RecipeProto.fractionatorRecipes == null ? 0 : RecipeProto.fractionatorRecipes.Length));
                // A set or burning fuel gives one slot; otherwise one per fuel the mask accepts.
                case PortKind.Fuel: { PowerGeneratorComponent g = f.powerSystem.genPool[n]; if (g.id != n || g.fuelMask <= 0) return 0; if (g.fuelId > 0 || g.curFuelId > 0) return 1; return Port.Has(ItemProto.fuelNeeds, g.fuelMask) && ItemProto.fuelNeeds[g.fuelMask] != null ? ItemProto.fuelNeeds[g.fuelMask].Length : 0; }
                case PortKind.Catalyst: { PowerGeneratorComponent g = f.powerSystem.genPool[n]; if (g.id != n || !g.gamma) return 0; if (g.catalystCount > 0) return 1; int[] values = Port.CatalystItems(g.catalystMask); return values == null ? 0 : values.Length; }
                // Only standalone boxes count, one slot per grid.
                case PortKind.Box: { StorageComponent b = f.factoryStorage.storagePool[n]; return b != null && b.id == n && b.grids != null && Port.IsStandaloneBox(f, b) ? b.grids.Length : 0; }
                case PortKind.AioInput: { IReadOnlyList<int> items = AioRouting.GetItems(f, f.factoryStorage.storagePool[n]); return items == null ? 0 : items.Count; }
                case PortKind.AioOutput: { StorageComponent b = f.factoryStorage.storagePool[n]; return AioRouting.IsTrackedStorage(f, b) && b.grids != null ? Math.Min(b.size, b.grids.Length) : 0; }
                case PortKind.Station: { var station = f.transport.stationPool[n]; return station != null && station.id == n && station.storage != null ? station.storage.Length : 0; }
            } return 1;
        }
        /// <summary>
        /// Builds the port for slot s of entity n, filling Item and, where it applies, Recipe.
        /// </summary>
        static Port Make(PlanetFactory f, PortKind kind, int n, int s, int stack, Engine engine)
        {
            Port p = new Port { Factory = f, Kind = kind, Index = n, Slot = s, StackSize = Math.Max(1, stack) };
            FactorySystem sys = f.factorySystem; PowerSystem ps = f.powerSystem;
            switch (kind) {
                case PortKind.AssemblerInput: case PortKind.AssemblerOutput: p.Item = (kind == PortKind.AssemblerInput ? sys.assemblerPool[n].recipeExecuteData.requires : sys.assemblerPool[n].recipeExecuteData.products)[s]; p.Recipe = sys.assemblerPool[n].recipeId; break;
                case PortKind.LabInput: case PortKind.LabOutput: p.Item = (kind == PortKind.LabInput ? sys.labPool[n].recipeExecuteData.requires : sys.labPool[n].recipeExecuteData.products)[s]; p.Recipe = sys.labPool[n].recipeId; break;
                case PortKind.ResearchInput: p.Item = Port.Has(LabComponent.matrixIds, s) ? LabComponent.matrixIds[s] : 0; p.Recipe = sys.labPool[n].techId; break;
                case PortKind.MinerOutput: p.Item = sys.minerPool[n].productId; break;
                case PortKind.Fuel: PowerGeneratorComponent g = ps.genPool[n]; p.Item = g.fuelId > 0 ? g.fuelId : (g.curFuelId > 0 ? g.curFuelId : ItemProto.fuelNeeds[g.fuelMask][s]); break;
                case PortKind.Catalyst: PowerGeneratorComponent c = ps.genPool[n]; p.Item = c.catalystCount > 0 ? c.catalystId : Port.CatalystItems(c.catalystMask)[s]; break;
                case PortKind.GammaOutput: p.Item = ps.genPool[n].productId; break;
                case PortKind.ExchangerEmpty: p.Item = ps.excPool[n].emptyId; break;
                case PortKind.ExchangerFull: p.Item = ps.excPool[n].fullId; break;
                // With no fluid set, the candidate recipe for slot s supplies the item and recipe.
                case PortKind.FractionInput: FractionatorComponent input = sys.fractionatorPool[n]; RecipeProto preview; p.Item = input.fluidId; if (p.Item == 0 && FractionatorRouting.Candidate(f, input, s, out preview)) { p.Item = preview.Items[0]; p.Recipe = preview.ID; } break;
                case PortKind.FractionFluidOutput: p.Item = sys.fractionatorPool[n].fluidId; break;
                case PortKind.FractionProductOutput: p.Item = sys.fractionatorPool[n].productId; break;
                case PortKind.Ejector: p.Item = sys.ejectorPool[n].bulletId; break;
                case PortKind.Silo: p.Item = sys.siloPool[n].bulletId; break;
                case PortKind.Turret: p.Item = f.defenseSystem.turrets.buffer[n].itemId; break;
                // Item order: the cell's item, then its filter, then hydrogen.
                case PortKind.Box: StorageComponent.GRID cell = f.factoryStorage.storagePool[n].grids[s]; p.Item = cell.itemId > 0 ? cell.itemId : (cell.filter > 0 ? cell.filter : Port.Hydrogen); break;
                case PortKind.AioInput: IReadOnlyList<int> items = AioRouting.GetItems(f, f.factoryStorage.storagePool[n]); if (items != null && s < items.Count) p.Item = items[s]; break;
                case PortKind.AioOutput:
                    // Only the first grid holding an item gets it; later grids with the same item
                    // return with no item. Outputs that IsConfiguredOutput accepts also lose their
                    // item, since Scan adds those through the combined-storage input pass.
                    StorageComponent.GRID[] grids = f.factoryStorage.storagePool[n].grids; if (grids[s].count > 0) { int item = grids[s].itemId; for (int prior = 0; prior < s; prior++) if (grids[prior].itemId == item && grids[prior].count > 0) return p; p.Item = item; if (AioRouting.IsConfiguredOutput(p)) p.Item = 0; }
                    break;
                // Empty tanks fall back to hydrogen.
                case PortKind.Tank: TankComponent tank = f.factoryStorage.tankPool[n]; p.Item = tank.fluidId > 0 ? tank.fluidId : Port.Hydrogen; break;
                case PortKind.Station: p.Item = f.transport.stationPool[n].storage[s].itemId; break;
                case PortKind.Warper: p.Item = 1210; break;
                case PortKind.Trash: var list = engine.Trash.ForPlanet(f.planet == null ? 0 : f.planet.id); if (list != null && n - 1 < list.Count) { p.Index = list[n - 1]; GameData data = f.gameData; if (data != null && data.trashSystem != null && data.trashSystem.container != null && Port.Has(data.trashSystem.container.trashObjPool, p.Index)) p.Item = data.trashSystem.container.trashObjPool[p.Index].item; } break;
            } return p;
        }
    }
}
