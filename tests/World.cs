/*
 * Test host: loads plugins as the mod loader does and builds worlds from the game stand-in. Every
 * test runs alone, since the plugin, the loader's plugin table and the game's tables are static.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using QuavaVex.QuantumConduit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaVex.QuantumConduit.Tests
{
    /// <summary>
    /// Base for tests that host plugins: captures console output, clears the loader's plugin table
    /// around each test, and tears down the plugin that Start loaded.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Everything written to the console during a test lands here, where tests search it for
        /// log messages.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        readonly TextWriter console = Console.Out;
        protected Plugin Plugin;
        protected HostTest() { Console.SetOut(Log); Chainloader.PluginInfos.Clear(); }
        public void Dispose()
        {
            // OnDestroy runs before the loader table is cleared, and only for the plugin Start
            // loaded; siblings loaded on their own get no such call.
            if (Plugin != null) Call(Plugin, "OnDestroy");
            Chainloader.PluginInfos.Clear(); Console.SetOut(console);
        }
        /// <summary>
        /// Looks up the method by name, public or not. When the type has none, the call does
        /// nothing, so a plugin without Awake or OnDestroy is fine.
        /// </summary>
        internal static void Call(object target, string method) { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(target, null); }
        /// <summary>
        /// Creates a plugin, registers it under its own id and calls its Awake, where it has one.
        /// </summary>
        internal static T Load<T>() where T : BaseUnityPlugin, new()
        {
            T plugin = new T();
            // The key is the GUID from the type's BepInPlugin attribute, so a type without that
            // attribute fails here. The entry is in the table before Awake runs.
            Chainloader.PluginInfos[typeof(T).GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            Call(plugin, "Awake");
            return plugin;
        }
        /// <summary>
        /// Loads this plugin with a wide time budget, so that a slow machine still sees whole ticks.
        /// </summary>
        protected Plugin Start()
        {
            Plugin = Load<Plugin>();
            Set("Performance", "TimeBudgetMilliseconds", 10.0);
            return Plugin;
        }
        /// <summary>
        /// Disposing the writer closes the stream, but a closed MemoryStream still returns its
        /// bytes through ToArray.
        /// </summary>
        protected static byte[] Save(crecheng.DSPModSave.IModCanSave plugin)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream)) plugin.Export(writer);
            return stream.ToArray();
        }
        protected void Set<T>(string section, string key, T value)
        {
            // TryGetEntry only succeeds when T matches the entry's type exactly, so a double
            // setting needs a literal such as 10.0 rather than 10. Plugin must already have been
            // loaded by Start.
            Assert.True(Plugin.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry));
            entry.Value = value;
        }
    }

    /// <summary>
    /// Fresh game state for one test, with small fixed pools: four factories, and eight slots per
    /// component kind. Because the helpers start at slot 1, each kind holds at most seven.
    /// </summary>
    internal sealed class World
    {
        public readonly GameData Data;
        public readonly GameLogic Logic;
        public World()
        {
            Data = new GameData
            {
                factories = new PlanetFactory[4], history = new GameHistoryData(),
                trashSystem = new TrashSystem { container = new TrashContainer { trashObjPool = new TrashObject[8], trashDataPool = new TrashData[8], trashCursor = 1 } },
                statistics = new GameStatData { production = new ProductionStatistics { factoryStatPool = new FactoryProductionStat[4] } }
            };
            Logic = new GameLogic { main = new GameMain(), data = Data };
            // The game's static tables and the siblings' static dictionaries outlive a World. Each
            // World resets them, so a test sees only the items, recipes and entries it adds
            // itself.
            LDB.items = new ItemProtoSet(); RecipeProto.fractionatorRecipes = null; Cargo.incTable = null;
            ItemProto.fuelNeeds = null; ItemProto.catalystNeeds = null; LabComponent.matrixIds = null;
            AIOAssembler.AioAssemblerPlugin.Storages.Clear();
            HoneyIShrunkTheFactory.HoneyPlugin.DoubleRecipes.Clear(); HoneyIShrunkTheFactory.HoneyPlugin.DoubleChargeEntities.Clear();
        }
        /// <summary>
        /// Writes ints and longs as save data does.
        /// </summary>
        public static byte[] Bytes(params object[] values)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
                foreach (object value in values) { if (value is long wide) writer.Write(wide); else writer.Write((int)value); }
            return stream.ToArray();
        }
        public void Frames(int count) { for (int i = 0; i < count; i++) Logic.OnFactoryFrameEnd(); }
        public static ItemProto Item(int id, int stackSize = 100, int ability = 0, int hpMax = 0)
        {
            ItemProto proto = new ItemProto { ID = id, Name = "Item" + id, StackSize = stackSize, Ability = ability, HpMax = hpMax };
            // Builds a new array on each call. The proto is returned so a test can change it
            // afterwards, as with a renamed item.
            LDB.items.dataArray = LDB.items.dataArray.Append(proto).ToArray();
            return proto;
        }
        public PlanetFactory Planet()
        {
            // Indexes follow call order and must stay below four, the size of the factory and
            // statistics arrays. The planet id is 100 plus the index, so the first planet is 100.
            int index = Data.factoryCount++;
            PlanetFactory f = new PlanetFactory
            {
                index = index, gameData = Data, planet = new PlanetData { id = 100 + index },
                factorySystem = new FactorySystem
                {
                    assemblerPool = new AssemblerComponent[8], assemblerCursor = 1, labPool = new LabComponent[8], labCursor = 1,
                    minerPool = new MinerComponent[8], minerCursor = 1, fractionatorPool = new FractionatorComponent[8], fractionatorCursor = 1,
                    ejectorPool = new EjectorComponent[8], ejectorCursor = 1, siloPool = new SiloComponent[8], siloCursor = 1, inserterPool = new InserterComponent[8]
                },
                powerSystem = new PowerSystem { genPool = new PowerGeneratorComponent[8], genCursor = 1, excPool = new PowerExchangerComponent[8], excCursor = 1 },
                factoryStorage = new FactoryStorage { storagePool = new StorageComponent[8], storageCursor = 1, tankPool = new TankComponent[8], tankCursor = 1 },
                transport = new PlanetTransport { stationPool = new StationComponent[8], stationCursor = 1 },
                defenseSystem = new DefenseSystem { turrets = new DataPool<TurretComponent> { buffer = new TurretComponent[8], cursor = 1 } },
                entityPool = new EntityData[32], entityConnPool = new int[32 * 16], entitySignPool = new SignData[32]
            };
            f.planet.factory = f; Data.factories[index] = f;
            // Each factory gets its own statistics entry at the same index, with a fixed register
            // array.
            Data.statistics.production.factoryStatPool[index] = new FactoryProductionStat { consumeRegister = new int[2000] };
            return f;
        }
        /// <summary>
        /// Adds an entity to the factory and returns its id; entity ids follow the order of calls.
        /// </summary>
        public static int Entity(PlanetFactory f)
        {
            // The search starts at index 1, so entity 0 is never handed out. Nothing frees slots,
            // so ids follow call order. Once all 31 are taken, FindIndex returns -1 and the next
            // line throws.
            int id = Array.FindIndex(f.entityPool, 1, e => e.id == 0);
            f.entityPool[id].id = id; return id;
        }
        public static int Assembler(PlanetFactory f, int recipe, int[] requires, int[] requireCounts, int[] products)
        {
            // Pools start at cursor 1, so the first assembler is id 1, which tests rely on when
            // they index pools directly.
            int id = f.factorySystem.assemblerCursor++;
            f.factorySystem.assemblerPool[id] = new AssemblerComponent
            {
                id = id, entityId = Entity(f), recipeId = recipe,
                recipeExecuteData = new RecipeExecuteData { requires = requires, requireCounts = requireCounts, products = products },
                served = new int[requires.Length], incServed = new int[requires.Length], produced = new int[products.Length]
            };
            return id;
        }
        public static int Miner(PlanetFactory f, int item, int count)
        {
            int id = f.factorySystem.minerCursor++;
            f.factorySystem.minerPool[id] = new MinerComponent { id = id, productId = item, productCount = count };
            return id;
        }
        /// <summary>
        /// Adds a box with one grid for each (item, count, points) given.
        /// </summary>
        public static StorageComponent Box(PlanetFactory f, params (int item, int count, int inc)[] grids)
        {
            // The size is the number of grids given, so a box holds exactly the grids the test
            // lists.
            int id = f.factoryStorage.storageCursor++;
            StorageComponent box = new StorageComponent
            {
                id = id, size = grids.Length,
                grids = grids.Select(g => new StorageComponent.GRID { itemId = g.item, count = g.count, inc = g.inc }).ToArray()
            };
            f.factoryStorage.storagePool[id] = box;
            return box;
        }
        public static int Tank(PlanetFactory f, int item, int count, int capacity)
        {
            int id = f.factoryStorage.tankCursor++;
            f.factoryStorage.tankPool[id] = new TankComponent { id = id, fluidId = item, fluidCount = count, fluidCapacity = capacity, inputSwitch = true, outputSwitch = true };
            return id;
        }
        public static StationComponent Station(PlanetFactory f, bool stellar, params StationStore[] storage)
        {
            int id = f.transport.stationCursor++;
            // The array passed in becomes the station's storage itself, so the returned station
            // shows the same slots the test built.
            StationComponent station = new StationComponent { id = id, isStellar = stellar, storage = storage };
            f.transport.stationPool[id] = station;
            return station;
        }
        public static int Fractionator(PlanetFactory f)
        {
            int id = f.factorySystem.fractionatorCursor++;
            // Only fluidInputMax is set, so the machine starts with no fluid or product chosen.
            f.factorySystem.fractionatorPool[id] = new FractionatorComponent { id = id, entityId = Entity(f), fluidInputMax = 30 };
            return id;
        }
        public void Trash(int planet, int item, int count, int inc = 0)
        {
            TrashContainer c = Data.trashSystem.container;
            // Pile ids start at 1 and follow call order, so the first two calls give piles 1 and
            // 2.
            int id = c.trashCursor++;
            c.trashObjPool[id] = new TrashObject { item = item, count = count, inc = inc };
            c.trashDataPool[id] = new TrashData { landPlanetId = planet };
        }
    }
}
