/*
 * Runs this plugin beside other mods loaded the same way and checks the compatibility paths. These
 * cover surplus dropped from multi-output recipes when a sibling's option is on, an AIO storage's
 * reserves and output surplus, and doubled limits for recipes and charge entities listed by a
 * third plugin. Each sibling is loaded before Start, and World's constructor clears the siblings'
 * static tables between tests.
 */
using System.Collections.Generic;
using QuavaVex.AIOAssembler;
using QuavaVex.HoneyIShrunkTheFactory;
using SmartTank;
using Xunit;

namespace QuavaVex.QuantumConduit.Tests
{
    public sealed class SiblingTests : HostTest
    {
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 5)]
        public void SurplusHydrogenOfMultiOutputRecipesIsDiscarded(bool overflow, int left)
        {
            SmartTankPlugin smartTank = Load<SmartTankPlugin>();
            // The sibling's own option and this plugin's compatibility setting must both be set.
            // The sibling's entry is changed before Start and this plugin's only after it, since
            // Set needs the loaded plugin.
            Assert.True(smartTank.Config.TryGetEntry("config", "H", out BepInEx.Configuration.ConfigEntry<bool> h));
            h.Value = overflow;
            Start();
            Set("Compatibility", "EnableSmartTankHydrogenOverflow", true);
            World world = new World(); World.Item(1120); World.Item(1114);
            PlanetFactory f = world.Planet();
            int refinery = World.Assembler(f, 2, new[] { 1007 }, new[] { 2 }, new[] { 1120, 1114 }), single = World.Assembler(f, 3, new[] { 1007 }, new[] { 2 }, new[] { 1120 });
            // Both machines hold five of item 1120 against a full tank of it. Only the machine
            // with two products loses its five, and only when the sibling option is on.
            f.factorySystem.assemblerPool[refinery].produced[0] = 5; f.factorySystem.assemblerPool[single].produced[0] = 5;
            World.Tank(f, 1120, 100, 100);
            world.Frames(30);
            Assert.Equal((left, 5), (f.factorySystem.assemblerPool[refinery].produced[0], f.factorySystem.assemblerPool[single].produced[0]));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AioReservesAreRefilledAndOutputsSupplyTheirSurplus(bool spraying)
        {
            Load<AioAssemblerPlugin>();
            Start();
            Set("Logistics", "AutomaticSpraying", spraying);
            World world = new World(); World.Item(1001); World.Item(1101); World.Item(1143, 100, 4, 60);
            World.Item(9000).Name = "AIOAssembler.Name";
            PlanetFactory f = world.Planet();
            StorageComponent aio = World.Box(f, (1101, 30, 0));
            // The box is tied to a new entity both ways, through entityId and storageId, and the
            // entity's proto is the item renamed above.
            aio.entityId = World.Entity(f); f.entityPool[aio.entityId].protoId = 9000; f.entityPool[aio.entityId].storageId = aio.id;
            AioAssemblerPlugin.Storages[aio] = new Dictionary<int, AioAssemblerPlugin.Rule>
            {
                [1001] = new AioAssemblerPlugin.Rule { BufferReserve = 10 },
                [1101] = new AioAssemblerPlugin.Rule { Reserve = 20, Output = true, BufferReserve = 5, BufferCount = 5 }
            };
            StorageComponent box = World.Box(f, (1001, 50, 0), (1143, spraying ? 10 : 0, 0));
            int consumer = World.Assembler(f, 4, new[] { 1101 }, new[] { 10 }, new[] { 1102 });
            world.Frames(60);
            // Item 1001's buffer is refilled to its reserve of 10 from the plain box, so 50
            // becomes 40. Item 1101 keeps its reserve of 20 and hands the surplus 10 to the
            // consumer.
            Assert.Equal((10, 40), (AioAssemblerPlugin.Storages[aio][1001].BufferCount, box.grids[0].count));
            Assert.Equal((20, 10), (aio.grids[0].count, f.factorySystem.assemblerPool[consumer].served[0]));
            Assert.Equal(spraying, aio.grids[0].inc > 0);
        }

        [Theory]
        [InlineData(true, 60, 40)]
        [InlineData(false, 30, 20)]
        public void DoubleBuffersDoubleTheInputLimits(bool doubled, int ore, int cells)
        {
            Load<HoneyPlugin>();
            Start();
            World world = new World(); World.Item(1001); World.Item(2206);
            PlanetFactory f = world.Planet();
            int smelter = World.Assembler(f, 1, new[] { 1001 }, new[] { 10 }, new[] { 1101 });
            // The cursor is moved past slot 1 by hand, as World has no helper for exchangers.
            f.powerSystem.excPool[1] = new PowerExchangerComponent { id = 1, entityId = World.Entity(f), emptyId = 2206, fullId = 2207, targetState = 1 };
            f.powerSystem.excCursor = 2;
            if (doubled)
            {
                HoneyPlugin.DoubleRecipes.Add(f.factorySystem.assemblerPool[smelter].recipeExecuteData);
                HoneyPlugin.DoubleChargeEntities.Add((f, f.powerSystem.excPool[1].entityId));
            }
            World.Box(f, (1001, 100, 0), (2206, 100, 0));
            world.Frames(30);
            // Doubling raises the ore served from 30 to 60 and the empty cells held from 20 to 40,
            // both taken from the same box of 100.
            Assert.Equal((ore, cells), (f.factorySystem.assemblerPool[smelter].served[0], (int)f.powerSystem.excPool[1].emptyCount));
        }
    }
}
