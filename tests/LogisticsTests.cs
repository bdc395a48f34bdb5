/*
 * Tests three plugin behaviours end to end: remote station transfer between planets, spraying of
 * moved goods with sprayer items found in storage, and refilling the player's delivery package.
 * Each test calls Start, changes settings through Set, builds planets with World, runs frames and
 * asserts exact totals, so each InlineData row pairs a setting with the counts it must produce.
 */
using System.IO;
using System.Linq;
using crecheng.DSPModSave;
using Xunit;

namespace QuavaVex.QuantumConduit.Tests
{
    public sealed class LogisticsTests : HostTest
    {
        /// <summary>
        /// Interstellar on moves all 50 to the far planet, whether or not 6 other remote demands
        /// sit beside the supplier; since supply ends at 0 and the far station at 50, the home
        /// demands take nothing. With interstellar off nothing moves.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 50)]
        [InlineData(true, 6, 50)]
        [InlineData(false, 0, 0)]
        public void RemoteSupplyFeedsRemoteDemandOnAnotherPlanet(bool interstellar, int demandsBeside, int arrived)
        {
            Start();
            // 64 is the lowest value the setting keeps, as PluginTests shows by setting 1 and
            // reading back 64.
            Set("Logistics", "EnableInterstellar", interstellar); Set("Performance", "OperationsPerTick", 64);
            World world = new World(); World.Item(1101);
            PlanetFactory home = world.Planet();
            StationComponent supply = World.Station(home, true, new StationStore { itemId = 1101, count = 50, max = 100, remoteLogic = ELogisticStorage.Supply });
            for (int i = 0; i < demandsBeside; i++) World.Station(home, true, new StationStore { itemId = 1101, max = 100, remoteLogic = ELogisticStorage.Demand });
            StationComponent demand = World.Station(world.Planet(), true, new StationStore { itemId = 1101, max = 100, remoteLogic = ELogisticStorage.Demand });
            // Nine frames are enough for the whole 50 to arrive.
            world.Frames(9);
            Assert.Equal((50 - arrived, arrived), (supply.storage[0].count, demand.storage[0].count));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SprayFromThePlanetCoatsWhatMoves(bool spraying)
        {
            Start();
            Set("Logistics", "AutomaticSpraying", spraying);
            World world = new World(); World.Item(1001); World.Item(1101);
            World.Item(1141, 100, 1, 12); World.Item(1142, 100, 2, 24); World.Item(1143, 100, 4, 60);
            PlanetFactory f = world.Planet();
            int smelter = World.Assembler(f, 1, new[] { 1001 }, new[] { 1 }, new[] { 1101 });
            // The box holds 20 ore in grid 0, with the two sprayer items in grids 1 and 2, 10
            // each.
            StorageComponent box = World.Box(f, (1001, 20, 0), (1142, 10, 0), (1143, 10, 0));
            StationComponent station = World.Station(f, false, new StationStore { itemId = 1101, count = 10, max = 100 });
            world.Frames(60);
            int[] used = world.Data.statistics.production.factoryStatPool[0].consumeRegister;
            // The smelter gets 3 ore with or without spraying; only the spray points on what moves
            // differ.
            Assert.Equal(3, f.factorySystem.assemblerPool[smelter].served[0]);
            Assert.Equal(spraying ? 12 : 0, f.factorySystem.assemblerPool[smelter].incServed[0]);
            Assert.Equal(spraying ? 40 : 0, station.storage[0].inc);
            // With spraying, one 1143 is consumed and recorded in the consume register while 1142
            // stays untouched, so the box's grid 2 drops from 10 to 9.
            Assert.Equal((spraying ? 1 : 0, 0), (used[1143], used[1142]));
            Assert.Equal((10, spraying ? 9 : 10), (box.grids[1].count, box.grids[2].count));
            if (!spraying) return;
            byte[] credit = Save(Plugin);
            // The credit left equals 240 less the 12 points on the smelter's ore and the 40 points
            // on the station's goods: 240 - 12 - 40 = 188.
            Assert.Equal(240 - 12 - 40, System.BitConverter.ToInt64(credit, 16));
            IModCanSave save = Plugin;
            // Leaving for another save and then importing the saved credit must restore it
            // exactly, so one more frame still saves the same bytes.
            save.IntoOtherSave();
            save.Import(new BinaryReader(new MemoryStream(credit)));
            world.Frames(1);
            Assert.Equal(credit, Save(Plugin));
        }

        /// <summary>
        /// Only a refill that is switched on, with the player on the planet holding the box, moves
        /// ore into the package; either condition failing leaves all 50 in the box.
        /// </summary>
        [Theory]
        [InlineData(true, true, 20)]
        [InlineData(false, true, 0)]
        [InlineData(true, false, 0)]
        public void ThePackageIsRefilledOnThePlayersPlanet(bool refill, bool onPlanet, int arrived)
        {
            Start();
            Set("Logistics", "AutoFillMechaLogistics", refill);
            World world = new World(); World.Item(1001);
            PlanetFactory f = world.Planet(), elsewhere = world.Planet();
            StorageComponent box = World.Box(f, (1001, 50, 0));
            // requireCount 20 bounds the refill, so only 20 of the box's 50 ore move.
            DeliveryPackage.GRID slot = new DeliveryPackage.GRID { itemId = 1001, requireCount = 20, clampedRequireCount = 20, stackSizeModified = 100 };
            Player player = world.Data.mainPlayer = new Player
            {
                planetData = onPlanet ? f.planet : elsewhere.planet,
                deliveryPackage = new DeliveryPackage { unlockedAndEnabled = true, unlockedGridCount = 1, grids = new[] { slot } }
            };
            int reported = 0;
            // The handler tallies what the package reports for ore; the assert below needs it to
            // equal the count that arrived, so every refill raises this event with the moved
            // amount.
            player.onDeliveryPackageAddItem += (item, count, inc) => reported += item == 1001 ? count : 0;
            world.Frames(60);
            Assert.Equal((arrived, 50 - arrived, arrived), (player.deliveryPackage.grids[0].count, box.grids[0].count, reported));
        }
    }
}
