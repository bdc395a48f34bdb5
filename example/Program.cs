/*
 * Plays the host's part: loads the plugin as the mod loader does, builds one small planet from the
 * game stand-in, runs factory frames as the game does and saves and loads as DSPModSave does. The
 * ore is moved by the plugin alone.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using crecheng.DSPModSave;
using QuavaVex.QuantumConduit;

Plugin plugin = new Plugin();
// The plugin is listed under Plugin.Guid before Awake runs, as the loader lists each plugin it
// loads.
Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Instance = plugin };
// Awake is a non-public instance method, so these binding flags are needed to find it, and it is
// invoked with no arguments.
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

LDB.items.dataArray = new[] { new ItemProto { ID = 1001, Name = "Iron ore", StackSize = 100 }, new ItemProto { ID = 1101, Name = "Iron ingot", StackSize = 100 } };
GameData data = new GameData { factoryCount = 1, factories = new PlanetFactory[1] };
// Each pool has length 2 and cursor 2, so it holds one component at index 1 and leaves index 0
// empty.
PlanetFactory factory = new PlanetFactory
{
    gameData = data, planet = new PlanetData { id = 1 },
    factorySystem = new FactorySystem { minerPool = new MinerComponent[2], minerCursor = 2, assemblerPool = new AssemblerComponent[2], assemblerCursor = 2 },
    factoryStorage = new FactoryStorage { storagePool = new StorageComponent[2], storageCursor = 2 }
};
data.factories[0] = factory;
MinerComponent[] miners = factory.factorySystem.minerPool;
AssemblerComponent[] smelters = factory.factorySystem.assemblerPool;
miners[1] = new MinerComponent { id = 1, productId = 1001, productCount = 40 };
smelters[1] = new AssemblerComponent
{
    id = 1, recipeId = 1, served = new int[1], incServed = new int[1], produced = new int[1],
    recipeExecuteData = new RecipeExecuteData { requires = new[] { 1001 }, requireCounts = new[] { 1 }, products = new[] { 1101 } }
};
// The chained assignment puts the box in the pool and also keeps a local handle to it; its single
// grid is then filtered to ore.
StorageComponent box = factory.factoryStorage.storagePool[1] = new StorageComponent { id = 1, size = 1, grids = new StorageComponent.GRID[1] };
box.grids[0].filter = 1001;

GameLogic game = new GameLogic { main = new GameMain(), data = data };
// The struct arrays are indexed on every call, so each call reads the current elements and the
// second call shows the counts after the frames.
void Show(string when) => Console.WriteLine($"{when}: miner {miners[1].productCount} ore, smelter {smelters[1].served[0]} ore, box {box.GetItemCount(1001)} ore");
Show("Before");
for (int frame = 0; frame < 60; frame++) game.OnFactoryFrameEnd();
Show("After 60 frames");

IModCanSave save = plugin;
MemoryStream stream = new MemoryStream();
save.Export(new BinaryWriter(stream));
// IntoOtherSave clears the state, so the Import that follows must rebuild it from the exported
// bytes alone.
save.IntoOtherSave();
// A new stream over ToArray starts at position 0; the written stream itself is left positioned at
// its end.
save.Import(new BinaryReader(new MemoryStream(stream.ToArray())));
Console.WriteLine($"Saved and loaded {stream.Length} bytes of spray credit.");
