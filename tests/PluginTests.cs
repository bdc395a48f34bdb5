/*
 * Tests the plugin's life cycle: Awake binding its settings and adding a postfix to
 * OnFactoryFrameEnd owned by Plugin.Guid, refusing to patch when the multiplayer plugin is listed,
 * the switches checked each frame, and the save record. Smelting builds the shared scene, and
 * Patched reads Harmony's patch info to tell whether the postfix is in place.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using crecheng.DSPModSave;
using HarmonyLib;
using Xunit;

namespace QuavaVex.QuantumConduit.Tests
{
    public sealed class PluginTests : HostTest
    {
        static readonly MethodInfo FrameEnd = typeof(GameLogic).GetMethod(nameof(GameLogic.OnFactoryFrameEnd));
        /// <summary>
        /// GetPatchInfo gives null for a method that was never patched, hence the null check before
        /// looking for a postfix owned by the plugin's id.
        /// </summary>
        static bool Patched() { Patches info = Harmony.GetPatchInfo(FrameEnd); return info != null && info.Postfixes.Any(p => p.owner == Plugin.Guid); }

        /// <summary>
        /// A miner holding ore, a smelter that needs it and a box that stores it.
        /// </summary>
        static (World world, PlanetFactory f, int smelter, StorageComponent box) Smelting()
        {
            World world = new World(); World.Item(1001); World.Item(1101);
            PlanetFactory f = world.Planet();
            World.Miner(f, 1001, 50);
            int smelter = World.Assembler(f, 1, new[] { 1001 }, new[] { 1 }, new[] { 1101 });
            // The miner starts with 50 ore and the box with 5.
            return (world, f, smelter, World.Box(f, (1001, 5, 0)));
        }

        [Fact]
        public void AwakeBindsSettingsPatchesTheFrameAndLogsReady()
        {
            Start();
            (string, string)[] keys = { ("General", "Enabled"), ("Logistics", "AutomaticSpraying"), ("Logistics", "EnableInterstellar"), ("Logistics", "AutoFillMechaLogistics"), ("Compatibility", "EnableSmartTankHydrogenOverflow") };
            foreach ((string section, string key) in keys) Assert.True(Plugin.Config.TryGetEntry<bool>(section, key, out _), key);
            Assert.True(Plugin.Config.TryGetEntry<int>("Performance", "OperationsPerTick", out var operations));
            Assert.True(Plugin.Config.TryGetEntry<int>("Compatibility", "FractionatorStackSize", out _));
            Assert.True(Plugin.Config.TryGetEntry<double>("Performance", "TimeBudgetMilliseconds", out _));
            // Setting 1 reads back 64, so the range bound to OperationsPerTick clamps it up to at
            // least 64.
            operations.Value = 1;
            Assert.Equal(64, operations.Value);
            Assert.True(Patched());
            Assert.Contains("Quantum Conduit 1.2.0 ready.", Log.ToString());
            // OnDestroy must remove the postfix, which the last assert checks through Harmony's
            // patch info.
            Call(Plugin, "OnDestroy"); Plugin = null;
            Assert.False(Patched());
        }

        [Fact]
        public void WithMultiplayerLoadedNothingIsPatched()
        {
            // The multiplayer entry is added before Start so that Awake sees it and skips
            // patching; the miner then keeps all 50 ore.
            Chainloader.PluginInfos["dsp.nebula-multiplayer"] = new PluginInfo();
            Start();
            Assert.False(Patched());
            Assert.Contains("supports single-player only", Log.ToString());
            var (world, f, smelter, box) = Smelting();
            world.Frames(30);
            Assert.Equal(50, f.factorySystem.minerPool[1].productCount);
        }

        [Fact]
        public void EachFrameRunsATickWithTheCurrentSettings()
        {
            Start();
            var (world, f, smelter, box) = Smelting();
            // Disabled, and then in the menu demo, no ore moves; only the third run of 30 frames
            // empties the miner: 3 ore go to the smelter and 47 to the box, which grows from 5 to
            // 52.
            Set("General", "Enabled", false);
            world.Frames(30);
            Assert.Equal(50, f.factorySystem.minerPool[1].productCount);
            Set("General", "Enabled", true);
            world.Logic.main.isMenuDemo = true;
            world.Frames(30);
            Assert.Equal(50, f.factorySystem.minerPool[1].productCount);
            world.Logic.main.isMenuDemo = false;
            world.Frames(30);
            Assert.Equal(0, f.factorySystem.minerPool[1].productCount);
            Assert.Equal(3, f.factorySystem.assemblerPool[smelter].served[0]);
            Assert.Equal(52, box.grids[0].count);
        }

        static void Load(IModCanSave plugin, byte[] data) { plugin.Import(new BinaryReader(new MemoryStream(data))); }

        [Fact]
        public void SaveLoadAndLeaveAGame()
        {
            IModCanSave save = Start();
            // A record with 2 in its second field and two longs after the 500 saves back byte for
            // byte.
            byte[] credit = World.Bytes(0x51434E44, 2, 1, 7, 500L, 20L, 30L);
            Load(save, credit);
            Assert.Equal(credit, Save(save));
            // A record with 1 in that field and no longs after the 500 saves back with 2 and two
            // zero longs, so loading fills the missing values with zero.
            Load(save, World.Bytes(0x51434E44, 1, 1, 7, 500L));
            Assert.Equal(World.Bytes(0x51434E44, 2, 1, 7, 500L, 0L, 0L), Save(save));
            save.IntoOtherSave();
            byte[] empty = Save(save);
            // After IntoOtherSave the saved record is 12 bytes and holds no credit.
            Assert.Equal(12, empty.Length);
            Load(save, credit);
            // Loading a record cut to 20 bytes logs the error and leaves the empty state, dropping
            // the credit loaded just before it.
            Load(save, credit.Take(20).ToArray());
            Assert.Contains("could not read its spray credits", Log.ToString());
            Assert.Equal(empty, Save(save));
        }
    }
}
