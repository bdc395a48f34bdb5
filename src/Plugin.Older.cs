/*
 * Runs an item-transfer engine at the end of every game factory frame and keeps per-planet spray
 * credit in the save through the save library's hooks. Awake binds the config entries, builds the
 * Engine and applies the Harmony patches unless a plugin with the multiplayer GUID is loaded.
 * After that, the FactoryEnd postfix copies the current config values into the engine's shared
 * Options each frame and calls Engine.Tick with a rising tick counter. Any exception latches
 * runtimeFailed so that later frames skip the engine. Port addresses one slot of one building,
 * container or the player's delivery package: Read checks it against live game state, and Write
 * puts counts and proliferator points back. SaveState stores the credit, TransferMath splits
 * points in proportion, and WorkBudget caps the work done in one tick by count and time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using HarmonyLib;

namespace QuavaVex.QuantumConduit
{
    /// <summary>
    /// BepInEx loads this plugin only when the save-library dependency is present and refuses it
    /// when the listed incompatible plugin id is loaded; the IModCanSave interface supplies the
    /// Export, Import and IntoOtherSave hooks below.
    /// </summary>
    [BepInPlugin(Guid, "Quantum Conduit", "0.1.1")]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("essium.DSP.PlanetWormhole")]
    public sealed class Plugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// The same string is the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        public const string Guid = "QuavaVex.QuantumConduit";
        /// <summary>
        /// The Harmony postfix is static and reaches the live plugin only through this field;
        /// OnDestroy clears it only if it still points at this object.
        /// </summary>
        private static Plugin instance;
        private Engine engine;
        /// <summary>
        /// Pre-incremented before each Tick, so the first tick number is 1; neither Import nor
        /// IntoOtherSave resets it.
        /// </summary>
        private long factoryTicks;
        /// <summary>
        /// Set when Tick throws and checked first in the postfix; only a successful Import or
        /// IntoOtherSave clears it, so loading a save is what brings transfers back.
        /// </summary>
        private bool runtimeFailed;
        private Harmony harmony;
        /// <summary>
        /// The postfix reads these entries again on every frame, so config edits take effect
        /// without a restart.
        /// </summary>
        private ConfigEntry<bool> transfersEnabled;
        private ConfigEntry<bool> autoSpray;
        private ConfigEntry<bool> interstellar;
        private ConfigEntry<bool> autoFillMecha;
        private ConfigEntry<int> operations;
        private ConfigEntry<int> stack;
        private ConfigEntry<double> milliseconds;

        private void Awake()
        {
            transfersEnabled = Config.Bind("General", "Enabled", true,
                "Enable automatic planetary item transfers.");
            autoSpray = Config.Bind("Logistics", "AutomaticSpraying", true,
                "Use available Proliferator Mk.III on this planet. Existing spray points always travel with items. Remaining spray credit is saved by DSPModSave.");
            interstellar = Config.Bind("Logistics", "EnableInterstellar", false,
                "Also connect ILS remote Supply to remote Demand on different planets. Planetary transfers ignore local slot modes and preserve all slot settings.");
            autoFillMecha = Config.Bind("Logistics", "AutoFillMechaLogistics", true,
                "Refill assigned, enabled Icarus logistics slots from production and storage on the current planet. Respects requested quantities, slot capacity, and incoming drone reservations. Does not recycle items or directly fill normal inventory.");
            // AcceptableValueRange keeps the bound value inside 64..65536; the Options default of
            // 2048 matches this entry's default.
            operations = Config.Bind("Performance", "OperationsPerTick", 2048,
                new ConfigDescription("Maximum discovery/route probes per factory tick. Higher values improve transfer responsiveness at additional CPU cost.",
                new AcceptableValueRange<int>(64, 65536)));
            milliseconds = Config.Bind("Performance", "TimeBudgetMilliseconds", 0.75,
                new ConfigDescription("Soft CPU time budget per factory tick. Checks run periodically; an individual operation or another mod's notification can overrun this budget.",
                new AcceptableValueRange<double>(0.1, 10.0)));
            stack = Config.Bind("Compatibility", "FractionatorStackSize", 4,
                new ConfigDescription("Items per virtual fractionator cargo. Default 4 matches PlanetWormhole; adjust only if your fractionator/stacking setup requires it.",
                new AcceptableValueRange<int>(1, 64)));
            // The Engine is built before the multiplayer check so that the save hooks still have
            // an engine to export, import or reset even when no patches are applied.
            engine = new Engine(new Options(), delegate(string message) { Logger.LogError(message); });
            instance = this;
            // On this early return harmony stays null, so the postfix is never installed, and
            // OnDestroy skips UnpatchSelf; instance is still assigned.
            if (Chainloader.PluginInfos.ContainsKey("dsp.nebula-multiplayer"))
            {
                Logger.LogError("Quantum Conduit 0.1.1 supports single-player only. Transfers are disabled while Nebula Multiplayer is loaded.");
                return;
            }
            harmony = new Harmony(Guid);
            // PatchAll scans the assembly for [HarmonyPatch] classes, which picks up the nested
            // FactoryEnd class.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Quantum Conduit 0.1.1 ready. Planetary transfers preserve physical inventories and proliferation.");
        }

        private void OnDestroy()
        {
            // harmony is null when Awake returned early, which is why the check is needed.
            if (harmony != null) harmony.UnpatchSelf();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Export has no try/catch, so an exception from engine.Export reaches the caller.
        /// </summary>
        public void Export(BinaryWriter writer) { engine.Export(writer); }

        /// <summary>
        /// A failed read leaves runtimeFailed at its earlier value; only a clean read clears it.
        /// </summary>
        public void Import(BinaryReader reader)
        {
            try
            {
                engine.Import(reader);
                runtimeFailed = false;
            }
            catch (Exception exception)
            {
                // A damaged credit record must never alter items. Start the planet accounts fresh.
                engine.Reset(true);
                Logger.LogError("Quantum Conduit could not read its spray credits. Physical game inventories were not changed. " + exception);
            }
        }

        /// <summary>
        /// Resets all engine state for the newly loaded save and re-enables the tick path after an
        /// earlier failure.
        /// </summary>
        public void IntoOtherSave()
        {
            engine.Reset(true);
            runtimeFailed = false;
        }

        /// <summary>
        /// The postfix runs after GameLogic.OnFactoryFrameEnd; Priority.Last orders it after other
        /// postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(GameLogic), "OnFactoryFrameEnd")]
        private static class FactoryEnd
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPostfix]
            private static void Postfix(GameLogic __instance)
            {
                Plugin plugin = instance;
                // Skips when the plugin is gone, a failure is latched, the game objects are
                // missing, or the main game is the menu demo.
                if (plugin == null || plugin.runtimeFailed || __instance == null || __instance.main == null || __instance.main.isMenuDemo) return;
                // Options is the engine's own object and is changed in place, so Tick always sees
                // this frame's config values.
                Options options = plugin.engine.Options;
                options.Enabled = plugin.transfersEnabled.Value;
                options.AutoSpray = plugin.autoSpray.Value;
                options.Interstellar = plugin.interstellar.Value;
                options.OperationsPerTick = plugin.operations.Value;
                options.AutoFillMecha = plugin.autoFillMecha.Value;
                options.MillisecondsPerTick = plugin.milliseconds.Value;
                options.FractionatorStack = plugin.stack.Value;
                try { plugin.engine.Tick(__instance.data, ++plugin.factoryTicks); }
                catch (Exception exception)
                {
                    // The guard above returns before Options is refreshed again, so this Enabled =
                    // false stays until runtimeFailed is cleared by Import or IntoOtherSave.
                    options.Enabled = false;
                    plugin.runtimeFailed = true;
                    plugin.Logger.LogError("Quantum Conduit stopped after an unexpected error. Committed items remain in game inventories. " + exception);
                }
            }
        }
    }

    /// <summary>
    /// A value-type address of one slot in the game's pools; Read checks every field against the
    /// live object each time, so a Port kept from an earlier frame is rejected once the entity is
    /// removed or reconfigured.
    /// </summary>
    internal struct Port
    {
        public PlanetFactory Factory;
        public PortKind Kind;
        /// <summary>
        /// Pool index of the component; Read requires it to be positive and, for most kinds, equal
        /// to the component's id.
        /// </summary>
        public int Index;
        /// <summary>
        /// Array position within the component, such as a recipe input, matrix, grid or station
        /// storage slot; kinds that have a single buffer ignore it.
        /// </summary>
        public int Slot;
        public int Item;
        /// <summary>
        /// Expected recipe id, or tech id for ResearchInput; a mismatch makes Read fail.
        /// </summary>
        public int Recipe;
        /// <summary>
        /// 0 accepts any station slot; 1 requires remote Supply and makes the port supply-only; 2
        /// requires remote Demand and makes it demand-only.
        /// </summary>
        public int RemoteRole;
        /// <summary>
        /// Items per fractionator cargo, used only by FractionInput to convert between item counts
        /// and cargo counts; values below 1 are treated as 1.
        /// </summary>
        public int StackSize;

        /// <summary>
        /// Null-safe bounds check used before every array access in Read and NotifyAfterCommit.
        /// </summary>
        internal static bool Has<T>(T[] values, int index) { return values != null && index >= 0 && index < values.Length; }
        /// <summary>
        /// These kinds start as supply-only in Read; the exchanger, box, tank, station and mecha
        /// cases then set Supply and Demand themselves.
        /// </summary>
        internal static bool IsOutput(PortKind kind) { return kind == PortKind.AssemblerOutput || kind == PortKind.LabOutput || kind == PortKind.MinerOutput || kind == PortKind.GammaOutput || kind == PortKind.FractionFluidOutput || kind == PortKind.FractionProductOutput || kind == PortKind.Trash; }
        private static bool Match(int[] items, int slot, int item) { return Has(items, slot) && items[slot] == item; }

        /// <summary>
        /// Fails when counts lacks Slot, or when a points array is given but lacks Slot; a null
        /// points array (output buffers) gives zero points.
        /// </summary>
        private bool Values(int[] counts, int[] points, int limit, ref StackState value)
        {
            if (!Has(counts, Slot) || (points != null && !Has(points, Slot))) return false;
            value.Count = counts[Slot];
            value.Points = points == null ? 0 : points[Slot];
            value.Limit = limit;
            return true;
        }

        /// <summary>
        /// Fills a StackState from the live component, with Count, Points, Limit (the largest Count
        /// allowed), PointLimit and the Supply and Demand roles. It returns false when any id,
        /// item, recipe, mode or range check fails. Limit and PointLimit start unbounded, and each
        /// case narrows them.
        /// </summary>
        public bool Read(out StackState value)
        {
            value = new StackState { Limit = int.MaxValue, PointLimit = int.MaxValue };
            if (Factory == null || Item <= 0 || Index <= 0) return false;
            value.Supply = IsOutput(Kind); value.Demand = !value.Supply;
            FactorySystem factorySystem = Factory.factorySystem; PowerSystem powerSystem = Factory.powerSystem; FactoryStorage storage = Factory.factoryStorage;
            switch (Kind)
            {
                case PortKind.AssemblerInput: case PortKind.AssemblerOutput:
                    if (factorySystem == null || !Has(factorySystem.assemblerPool, Index)) return false;
                    AssemblerComponent assembler = factorySystem.assemblerPool[Index];
                    if (assembler.id != Index || assembler.recipeId != Recipe || assembler.recipeId <= 0) return false;
                    // An input slot may hold three times the recipe's requirement, saturating
                    // through Multiply; a recipe needing 2 gives Limit 6.
                    if (Kind == PortKind.AssemblerInput) { if (!Match(assembler.recipeExecuteData.requires, Slot, Item) || !Has(assembler.recipeExecuteData.requireCounts, Slot) || !Values(assembler.served, assembler.incServed, TransferMath.Multiply(assembler.recipeExecuteData.requireCounts[Slot], 3), ref value)) return false; }
                    else { if (!Match(assembler.recipeExecuteData.products, Slot, Item) || !Values(assembler.produced, null, int.MaxValue, ref value)) return false; }
                    break;
                case PortKind.LabInput: case PortKind.LabOutput: case PortKind.ResearchInput:
                    if (factorySystem == null || !Has(factorySystem.labPool, Index)) return false;
                    LabComponent lab = factorySystem.labPool[Index];
                    if (lab.id != Index) return false;
                    if (Kind == PortKind.ResearchInput)
                    {
                        // Matrix slots store 3600 units per item. The slot is rejected when the
                        // lab's needs entry differs from Item while fewer than 36000 units (ten
                        // items) are served, and also when either served value is negative.
                        if (!lab.researchMode || lab.techId != Recipe || lab.techId <= 0 || !Match(LabComponent.matrixIds, Slot, Item) || !Has(lab.matrixServed, Slot) || !Has(lab.matrixIncServed, Slot) || !Has(lab.needs, Slot) || ((lab.needs[Slot] != Item && lab.matrixServed[Slot] < 36000) || lab.matrixServed[Slot] < 0 || lab.matrixIncServed[Slot] < 0)) return false;
                        value.Count = lab.matrixServed[Slot] / 3600; value.Points = lab.matrixIncServed[Slot] / 3600;
                        // Whole items plus whole-item room up to 36000 units; with 12600 served,
                        // Count is 3 and room is 23400/3600 = 6, so Limit is 9.
                        value.Limit = value.Count + Math.Max(0, (36000 - lab.matrixServed[Slot]) / 3600);
                        value.PointLimit = (int.MaxValue - lab.matrixIncServed[Slot] % 3600) / 3600; // Protect the matrix's ⌊·/3600→%3600→×3600⌋ carry.
                    }
                    else
                    {
                        // Outside research mode the lab acts like an assembler, keyed by recipeId
                        // instead of techId.
                        if (lab.researchMode || lab.recipeId <= 0 || lab.recipeId != Recipe) return false;
                        if (Kind == PortKind.LabInput) { if (!Match(lab.recipeExecuteData.requires, Slot, Item) || !Has(lab.recipeExecuteData.requireCounts, Slot) || !Values(lab.served, lab.incServed, TransferMath.Multiply(lab.recipeExecuteData.requireCounts[Slot], 3), ref value)) return false; }
                        else { if (!Match(lab.recipeExecuteData.products, Slot, Item) || !Values(lab.produced, null, int.MaxValue, ref value)) return false; }
                    }
                    break;
                case PortKind.MinerOutput:
                    if (factorySystem == null || !Has(factorySystem.minerPool, Index)) return false;
                    MinerComponent miner = factorySystem.minerPool[Index];
                    // A miner output has only a count, so Limit stays at int.MaxValue and Points
                    // at 0.
                    if (miner.id != Index || miner.productId != Item) return false;
                    value.Count = miner.productCount; break;
                case PortKind.Fuel: case PortKind.Catalyst: case PortKind.GammaOutput:
                    if (powerSystem == null || !Has(powerSystem.genPool, Index)) return false;
                    PowerGeneratorComponent generator = powerSystem.genPool[Index];
                    if (generator.id != Index) return false;
                    if (Kind == PortKind.Fuel)
                    {
                        // Item ids above short.MaxValue are rejected. An empty generator (fuelId
                        // 0) accepts any item listed in ItemProto.fuelNeeds for its fuelMask;
                        // otherwise the loaded fuel must match.
                        if (Item > short.MaxValue || generator.fuelMask <= 0 || (generator.fuelId > 0 && generator.fuelId != Item)) return false;
                        int[] allowed = Has(ItemProto.fuelNeeds, generator.fuelMask) ? ItemProto.fuelNeeds[generator.fuelMask] : null; bool accepted = false;
                        if (allowed != null) for (int i = 0; i < allowed.Length; i++) if (allowed[i] == Item) { accepted = true; break; }
                        if (!accepted || LDB.items.Select(Item) == null) return false;
                        value.Count = generator.fuelCount; value.Points = generator.fuelInc;
                        value.Limit = 10; value.PointLimit = 32767; // Vanilla caps fuel energy at 32767 before its carried modulo.
                    }
                    else if (Kind == PortKind.Catalyst)
                    {
                        // The catalyst slot counts only when the generator's catalyst matches and
                        // the history reports the checked tech unlocked.
                        if (generator.catalystId != Item || Factory.gameData == null || Factory.gameData.history == null || !Factory.gameData.history.TechUnlocked(1505)) return false;
                        value.Count = generator.catalystCount; value.Points = generator.catalystInc;
                        value.Limit = 2; value.PointLimit = 32767;
                    }
                    else
                    {
                        // productCount is a float, so non-finite, negative or out-of-int values
                        // are rejected, and the truncated value is what is reported; Write later
                        // adds a delta so the fraction is kept.
                        if (generator.productId != Item || float.IsNaN(generator.productCount) || float.IsInfinity(generator.productCount) || generator.productCount < 0f || generator.productCount >= 2147483648f) return false;
                        value.Count = (int)generator.productCount;
                    }
                    break;
                case PortKind.ExchangerEmpty: case PortKind.ExchangerFull:
                    if (powerSystem == null || !Has(powerSystem.excPool, Index)) return false;
                    PowerExchangerComponent exchanger = powerSystem.excPool[Index];
                    // An exchanger whose targetState lies within ±0.5 is treated as idle and never
                    // used.
                    if (exchanger.id != Index || Math.Abs(exchanger.targetState) < 0.5f) return false;
                    bool empty = Kind == PortKind.ExchangerEmpty;
                    if ((empty ? exchanger.emptyId : exchanger.fullId) != Item) return false;
                    value.Count = empty ? exchanger.emptyCount : exchanger.fullCount; value.Points = empty ? exchanger.emptyInc : exchanger.fullInc;
                    value.Limit = 20; value.PointLimit = 32767;
                    // A positive targetState makes the empty slot demand and the full slot supply;
                    // a negative one reverses both roles.
                    value.Demand = empty == exchanger.targetState > 0f; value.Supply = !value.Demand; break;
                case PortKind.FractionInput: case PortKind.FractionFluidOutput: case PortKind.FractionProductOutput:
                    if (factorySystem == null || !Has(factorySystem.fractionatorPool, Index)) return false;
                    FractionatorComponent fractionator = factorySystem.fractionatorPool[Index];
                    if (fractionator.id != Index) return false;
                    if (Kind == PortKind.FractionProductOutput) { if (fractionator.productId != Item) return false; value.Count = fractionator.productOutputCount; }
                    else
                    {
                        if (fractionator.fluidId != Item) return false;
                        if (Kind == PortKind.FractionFluidOutput) { value.Count = fractionator.fluidOutputCount; value.Points = fractionator.fluidOutputInc; }
                        else
                        {
                            // The cargo count is a float, so NaN, infinite and negative values
                            // stop the read before any arithmetic uses them.
                            if (float.IsNaN(fractionator.fluidInputCargoCount) || float.IsInfinity(fractionator.fluidInputCargoCount) || fractionator.fluidInputCargoCount < 0f) return false;
                            value.Count = fractionator.fluidInputCount; value.Points = fractionator.fluidInputInc;
                            // Free cargo space times items per cargo: fluidInputMax 40 and cargo
                            // count 37.5 with StackSize 4 give room 10, so Count 15 yields Limit
                            // 25.
                            long room = (long)Math.Max(0.0, ((double)fractionator.fluidInputMax - fractionator.fluidInputCargoCount) * Math.Max(1, StackSize));
                            value.Limit = (int)Math.Min(int.MaxValue, value.Count + room);
                        }
                    }
                    break;
                case PortKind.Ejector:
                    if (factorySystem == null || !Has(factorySystem.ejectorPool, Index)) return false;
                    EjectorComponent ejector = factorySystem.ejectorPool[Index]; if (ejector.id != Index || ejector.bulletId != Item) return false;
                    value.Count = ejector.bulletCount; value.Points = ejector.bulletInc; value.Limit = 20; break;
                case PortKind.Silo:
                    if (factorySystem == null || !Has(factorySystem.siloPool, Index)) return false;
                    SiloComponent silo = factorySystem.siloPool[Index]; if (silo.id != Index || silo.bulletId != Item) return false;
                    value.Count = silo.bulletCount; value.Points = silo.bulletInc; value.Limit = 20; break;
                case PortKind.Turret:
                    if (Factory.defenseSystem == null || Factory.defenseSystem.turrets == null || !Has(Factory.defenseSystem.turrets.buffer, Index)) return false;
                    TurretComponent turret = Factory.defenseSystem.turrets.buffer[Index];
                    if (turret.id != Index || turret.itemId != Item) return false;
                    value.Count = turret.itemCount; value.Points = turret.itemInc; value.Limit = 5; value.PointLimit = 32767;
                    break;
                case PortKind.Box:
                    if (storage == null || !Has(storage.storagePool, Index)) return false;
                    StorageComponent box = storage.storagePool[Index];
                    // Player inventory storage is never addressed, and Slot must exist in the grid
                    // array.
                    if (box == null || box.id != Index || box.isPlayerInventory || !Has(box.grids, Slot)) return false;
                    // A grid matches when it holds Item, or when it is empty but filtered to Item.
                    StorageComponent.GRID grid = box.grids[Slot]; if (grid.itemId != Item && !(grid.itemId == 0 && grid.filter == Item)) return false;
                    // A box slot can always supply; it demands only when unfiltered or filtered to
                    // Item and when it lies below size - bans, so the slots from that point up are
                    // not filled.
                    value.Count = grid.count; value.Points = grid.inc; value.Supply = true; value.Demand = (grid.filter == 0 || grid.filter == Item) && Slot < Math.Max(0, box.size - box.bans);
                    // The grid's own stack size is used when positive; otherwise the item's
                    // prototype stack size is used, or 0 when the item is unknown.
                    value.Limit = grid.stackSize > 0 ? grid.stackSize : (LDB.items.Select(Item) == null ? 0 : LDB.items.Select(Item).StackSize); break;
                case PortKind.Tank:
                    if (storage == null || !Has(storage.tankPool, Index)) return false;
                    TankComponent tank = storage.tankPool[Index];
                    if (tank.id != Index || tank.fluidId != Item) return false;
                    // Tank roles follow its output and input switches, so a tank with both off is
                    // read but neither supplies nor demands.
                    value.Count = tank.fluidCount; value.Points = tank.fluidInc; value.Limit = tank.fluidCapacity; value.Supply = tank.outputSwitch; value.Demand = tank.inputSwitch; break;
                case PortKind.Station: case PortKind.Warper:
                    if (Factory.transport == null || !Has(Factory.transport.stationPool, Index)) return false;
                    StationComponent station = Factory.transport.stationPool[Index];
                    if (station == null || station.id != Index) return false;
                    if (Kind == PortKind.Warper)
                    {
                        // Warper ports need an interstellar station, the one item id accepted
                        // here, and an unlocked tech; points are marked discardable because Write
                        // stores only the count.
                        if (!station.isStellar || Item != 1210 || Factory.gameData == null || Factory.gameData.history == null || !Factory.gameData.history.TechUnlocked(3404)) return false;
                        value.Count = station.warperCount; value.Limit = station.warperMaxCount; value.DiscardPoints = true;
                    }
                    else
                    {
                        if (!Has(station.storage, Slot) || station.storage[Slot].itemId != Item) return false;
                        StationStore store = station.storage[Slot];
                        if (RemoteRole != 0)
                        {
                            if (!station.isStellar || (RemoteRole == 1 ? store.remoteLogic != ELogisticStorage.Supply : store.remoteLogic != ELogisticStorage.Demand)) return false;
                        }
                        value.Count = store.count; value.Points = store.inc;
                        // Negative order values reduce what can be taken and positive ones reduce
                        // Limit. With count 100, localOrder -20, remoteOrder 5 and max 1000,
                        // Available is 80 and Limit is 995.
                        value.Available = (int)Math.Max(0, (long)store.count + Math.Min(0, store.localOrder) + Math.Min(0, store.remoteOrder));
                        value.Limit = (int)Math.Max(0L, (long)store.max - Math.Max(0, store.localOrder) - Math.Max(0, store.remoteOrder));
                        value.Supply = RemoteRole != 2; value.Demand = RemoteRole != 1;
                        if (value.Count < 0 || value.Points < 0 || value.Limit < 0) return false;
                        // Returns early so the Available computed above is not overwritten at the
                        // end of Read.
                        return true;
                    }
                    break;
                case PortKind.Trash:
                    GameData gameData = Factory.gameData; TrashContainer trash = gameData == null || gameData.trashSystem == null ? null : gameData.trashSystem.container;
                    if (trash == null || !Has(trash.trashObjPool, Index) || !Has(trash.trashDataPool, Index) || Factory.planet == null) return false;
                    // A trash object belongs to its landing planet when it has one, and to its
                    // nearest planet otherwise.
                    TrashData trashData = trash.trashDataPool[Index]; int trashPlanet = trashData.landPlanetId > 0 ? trashData.landPlanetId : trashData.nearPlanetId;
                    if (trashPlanet != Factory.planet.id || trash.trashObjPool[Index].item != Item) return false;
                    value.Count = trash.trashObjPool[Index].count; value.Points = trash.trashObjPool[Index].inc; break;
                case PortKind.Mecha:
                    Player player = Factory.gameData == null ? null : Factory.gameData.mainPlayer;
                    // The player must stand on this factory's planet, compared by reference to the
                    // same PlanetData object.
                    if (player == null || !object.ReferenceEquals(player.planetData, Factory.planet) || player.planetData == null) return false;
                    DeliveryPackage package = player.deliveryPackage; if (package == null || !package.unlockedAndEnabled || !Has(package.grids, Slot) || !package.IsGridActive(Slot)) return false;
                    DeliveryPackage.GRID packageGrid = package.grids[Slot]; if (packageGrid.itemId != Item || packageGrid.requireCount <= 0) return false;
                    int modifiedStack = packageGrid.stackSizeModified, requested = packageGrid.clampedRequireCount;
                    if (modifiedStack <= 0 || requested <= 0) return false;
                    value.Count = packageGrid.count; value.Points = packageGrid.inc;
                    // Target is the smaller of the modified stack and the clamped request, less
                    // any positive ordered amount: stack 100, request 50 and ordered 10 give Limit
                    // 40.
                    value.Limit = (int)Math.Max(0L, (long)Math.Min(modifiedStack, requested) - Math.Max(0, packageGrid.ordered));
                    value.Supply = false; value.Demand = true; break;
                default: return false;
            }
            // All cases but Station treat the whole count as available.
            value.Available = value.Count;
            // The final range check rejects negative counts, negative limits and points beyond
            // PointLimit, for example fuel points above 32767.
            return value.Count >= 0 && value.Points >= 0 && value.Points <= value.PointLimit && value.Limit >= 0;
        }

        /// <summary>
        /// Applies the new count and points without validation, so it relies on a successful Read
        /// of this port in the same frame, with before being that Read's result. The short casts
        /// rely on count and points having stayed within the Limit and PointLimit that Read
        /// reported. Most kinds store absolute values, while matrix, gamma and fractionator-cargo
        /// writes apply deltas so the game's sub-item remainders survive.
        /// </summary>
        public void Write(StackState before, int count, int points)
        {
            FactorySystem factorySystem = Factory.factorySystem; PowerSystem powerSystem = Factory.powerSystem;
            switch (Kind)
            {
                case PortKind.AssemblerInput: factorySystem.assemblerPool[Index].served[Slot] = count; factorySystem.assemblerPool[Index].incServed[Slot] = points; break;
                case PortKind.AssemblerOutput: factorySystem.assemblerPool[Index].produced[Slot] = count; break;
                case PortKind.LabInput: factorySystem.labPool[Index].served[Slot] = count; factorySystem.labPool[Index].incServed[Slot] = points; break;
                case PortKind.LabOutput: factorySystem.labPool[Index].produced[Slot] = count; break;
                // The change in whole items is scaled by 3600 and added, so a partial item already
                // served is kept: 12600 served, before 3 and count 5 give 19800.
                case PortKind.ResearchInput: factorySystem.labPool[Index].matrixServed[Slot] += (count - before.Count) * 3600; factorySystem.labPool[Index].matrixIncServed[Slot] += (points - before.Points) * 3600; break;
                case PortKind.MinerOutput: factorySystem.minerPool[Index].productCount = count; break;
                case PortKind.Fuel:
                    // A generator holding a different or no fuel goes through SetNewFuel;
                    // otherwise count and points are set directly.
                    if (powerSystem.genPool[Index].fuelId != Item) powerSystem.genPool[Index].SetNewFuel(Item, (short)count, (short)points);
                    else { powerSystem.genPool[Index].fuelCount = (short)count; powerSystem.genPool[Index].fuelInc = (short)points; }
                    break;
                case PortKind.Catalyst: powerSystem.genPool[Index].catalystCount = (short)count; powerSystem.genPool[Index].catalystInc = (short)points; break;
                // Adding the integer change keeps the fractional part of the float product count.
                case PortKind.GammaOutput: powerSystem.genPool[Index].productCount += count - before.Count; break;
                case PortKind.ExchangerEmpty: powerSystem.excPool[Index].emptyCount = (short)count; powerSystem.excPool[Index].emptyInc = (short)points; break;
                case PortKind.ExchangerFull: powerSystem.excPool[Index].fullCount = (short)count; powerSystem.excPool[Index].fullInc = (short)points; break;
                // The change in items is divided by the stack size and added to the cargo count: 8
                // more items at StackSize 4 add 2.0 cargos.
                case PortKind.FractionInput: factorySystem.fractionatorPool[Index].fluidInputCount = count; factorySystem.fractionatorPool[Index].fluidInputInc = points; factorySystem.fractionatorPool[Index].fluidInputCargoCount += (float)((long)count - before.Count) / Math.Max(1, StackSize); break;
                case PortKind.FractionFluidOutput: factorySystem.fractionatorPool[Index].fluidOutputCount = count; factorySystem.fractionatorPool[Index].fluidOutputInc = points; break;
                case PortKind.FractionProductOutput: factorySystem.fractionatorPool[Index].productOutputCount = count; break;
                case PortKind.Ejector: factorySystem.ejectorPool[Index].bulletCount = count; factorySystem.ejectorPool[Index].bulletInc = points; break;
                case PortKind.Silo: factorySystem.siloPool[Index].bulletCount = count; factorySystem.siloPool[Index].bulletInc = points; break;
                case PortKind.Turret: Factory.defenseSystem.turrets.buffer[Index].itemCount = (short)count; Factory.defenseSystem.turrets.buffer[Index].itemInc = (short)points; break;
                case PortKind.Box:
                    StorageComponent box = Factory.factoryStorage.storagePool[Index];
                    // An emptied grid drops its itemId to 0 while its filter stays; the changed
                    // flag and cleared search hints make the storage rescan its contents.
                    box.grids[Slot].count = count; box.grids[Slot].inc = points; box.grids[Slot].itemId = count > 0 ? Item : 0;
                    box.changed = true; box.lastFullItem = 0; box.lastEmptyItem = 0; box.searchStart = 0; break;
                case PortKind.Tank: Factory.factoryStorage.tankPool[Index].fluidCount = count; Factory.factoryStorage.tankPool[Index].fluidInc = points; break;
                case PortKind.Station: Factory.transport.stationPool[Index].storage[Slot].count = count; Factory.transport.stationPool[Index].storage[Slot].inc = points; break;
                case PortKind.Warper: Factory.transport.stationPool[Index].warperCount = count; break;
                case PortKind.Trash: Factory.gameData.trashSystem.container.trashObjPool[Index].count = count; Factory.gameData.trashSystem.container.trashObjPool[Index].inc = points; break;
                case PortKind.Mecha: Factory.gameData.mainPlayer.deliveryPackage.grids[Slot].count = count; Factory.gameData.mainPlayer.deliveryPackage.grids[Slot].inc = points; break;
            }
        }

        /// <summary>
        /// Compares only the location fields; Item, Recipe, RemoteRole and StackSize are ignored,
        /// so two roles on the same station slot count as one address.
        /// </summary>
        public bool SameAddress(Port other)
        {
            return Factory == other.Factory && Kind == other.Kind && Index == other.Index && Slot == other.Slot;
        }

        /// <summary>
        /// Call after Write. A box raises its storage-change notification, and a trash object that
        /// Write left empty with the same item is removed from the trash system.
        /// </summary>
        public void NotifyAfterCommit()
        {
            if (Kind == PortKind.Box && Factory.factoryStorage != null && Has(Factory.factoryStorage.storagePool, Index))
            {
                StorageComponent box = Factory.factoryStorage.storagePool[Index];
                if (box != null && box.id == Index) box.NotifyStorageChange();
            }
            else if (Kind == PortKind.Trash)
            {
                GameData data = Factory.gameData;
                if (data != null && data.trashSystem != null && data.trashSystem.container != null && Has(data.trashSystem.container.trashObjPool, Index) &&
                    data.trashSystem.container.trashObjPool[Index].item == Item && data.trashSystem.container.trashObjPool[Index].count == 0)
                    data.trashSystem.RemoveTrash(Index);
            }
        }
    }

    /// <summary>
    /// A class rather than a struct, so the reference that ForPlanet returns can be changed in
    /// place and the change shows in Accounts.
    /// </summary>
    internal sealed class SprayAccount { public long Points; }

    /// <summary>
    /// Save format: magic, version and account count as Int32, then one Int32 planet id and Int64
    /// point balance per account.
    /// </summary>
    internal sealed class SaveState
    {
        private const int Magic = 0x51434E44; // 'QCND'
        private const int Version = 1;
        private const int MaximumAccounts = 100000;
        public const long MaximumCredit = 1000000000000000L;
        internal readonly Dictionary<int, SprayAccount> Accounts = new Dictionary<int, SprayAccount>();
        /// <summary>
        /// Asking for an unknown planet creates a zero account, which Export will then write.
        /// </summary>
        public SprayAccount ForPlanet(int planet) { SprayAccount value; if (!Accounts.TryGetValue(planet, out value)) { value = new SprayAccount(); Accounts.Add(planet, value); } return value; }
        public void Clear() { Accounts.Clear(); }
        public void Export(BinaryWriter writer)
        {
            writer.Write(Magic); writer.Write(Version); writer.Write(Accounts.Count);
            foreach (KeyValuePair<int, SprayAccount> pair in Accounts) { writer.Write(pair.Key); writer.Write(pair.Value.Points); }
        }
        public void Import(BinaryReader reader)
        {
            // Any header mismatch throws before anything is read into or cleared from Accounts.
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version) throw new InvalidDataException("Unsupported Quantum Conduit save data.");
            int count = reader.ReadInt32(); if (count < 0 || count > MaximumAccounts) throw new InvalidDataException("Invalid planet account count.");
            // Records are parsed into a separate dictionary, and Accounts is replaced only after
            // every record passes. A bad record or a truncated stream throws and leaves the
            // existing accounts as they were.
            Dictionary<int, SprayAccount> replacement = new Dictionary<int, SprayAccount>();
            for (int i = 0; i < count; i++)
            {
                int planet = reader.ReadInt32(); long points = reader.ReadInt64();
                // Rejects non-positive planet ids, negative points, points above MaximumCredit and
                // duplicate planets.
                if (planet <= 0 || points < 0 || points > MaximumCredit || replacement.ContainsKey(planet)) throw new InvalidDataException("Invalid spray credit account.");
                replacement.Add(planet, new SprayAccount { Points = points });
            }
            Accounts.Clear(); foreach (KeyValuePair<int, SprayAccount> pair in replacement) Accounts.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// The defaults match the config defaults; the factory postfix overwrites every field before
    /// each Tick.
    /// </summary>
    internal sealed class Options
    {
        public bool Enabled = true;
        public bool AutoSpray = true;
        public bool Interstellar;
        public bool AutoFillMecha = true;
        public int OperationsPerTick = 2048;
        public int FractionatorStack = 4;
        public double MillisecondsPerTick = .75;
    }

    internal static class TransferMath
    {
        /// <summary>
        /// Treats points as spread over count items, with points/count on each item and the
        /// remainder kept by the items left behind first. It returns the points carried by take
        /// items. For count 10 and points 25: take 4 gives 8 + max(0, 5 - 6) = 8, take 7 gives 14 +
        /// 2 = 16, and take 10 gives all 25.
        /// </summary>
        public static int Split(int count, int points, int take)
        {
            if (count <= 0 || points < 0 || take <= 0) return 0;
            int moved = Math.Min(count, take), floor = points / count;
            return (int)((long)floor * moved + Math.Max(0, points % count - (count - moved)));
        }
        /// <summary>
        /// Largest take up to min(count, wanted) whose Split fits in room, found by binary search
        /// because Split never falls as take grows. For count 10, points 25 and room 10, it probes
        /// 5 (10 points), 8 (19) and 6 (12) and returns 5.
        /// </summary>
        public static int FitPoints(int count, int points, int wanted, int room)
        {
            if (room < 0 || count <= 0 || points < 0) return 0;
            int low = 0, high = Math.Min(count, Math.Max(0, wanted));
            if (Split(count, points, high) <= room) return high;
            while (low < high)
            {
                // Rounding the midpoint up makes each step move low forward or high back, so the
                // loop cannot stall when high = low + 1.
                int middle = low + (int)(((long)high - low + 1) / 2);
                if (Split(count, points, middle) <= room) low = middle; else high = middle - 1;
            }
            return low;
        }
        /// <summary>
        /// Negative inputs count as zero and the product saturates at int.MaxValue instead of
        /// wrapping.
        /// </summary>
        public static int Multiply(int a, int b) { return (int)Math.Min(int.MaxValue, (long)Math.Max(0, a) * Math.Max(0, b)); }
    }

    /// <summary>
    /// Stops work when either the operation count or the wall-clock deadline runs out.
    /// </summary>
    internal sealed class WorkBudget
    {
        private long deadline;
        public int Remaining;
        public int Used;
        public void Begin(int operations, double milliseconds)
        {
            Remaining = Math.Max(1, operations); Used = 0;
            // At least one operation and at least 0.01 ms; 0.75 ms on a 10 MHz Stopwatch puts the
            // deadline 7500 ticks ahead.
            deadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * Math.Max(.01, milliseconds) / 1000.0);
        }
        public bool Spend()
        {
            if (Remaining <= 0) return false;
            // The clock is read only on every sixteenth call, including the first; once the
            // deadline passes, Remaining is zeroed so later calls fail without reading the clock
            // again.
            if ((Used & 15) == 0 && Stopwatch.GetTimestamp() >= deadline) { Remaining = 0; return false; }
            Remaining--; Used++; return true;
        }
    }
}
