/*
 * Runs whole frames on built worlds and checks what the plugin moved. This covers items between
 * machines, boxes, stations and generators on one planet, dropped piles reaching their planet's
 * machines, fractionator input and recipe choice, the per-tick work limit, and carrying on past a
 * factory that throws. Each test calls Start first, builds its World afterwards, then advances
 * frames and reads the pools back.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace QuavaVex.QuantumConduit.Tests
{
    public sealed class TransferTests : HostTest
    {
        /// <summary>
        /// Records in the machine's slot that it is linked to the given entity, so the machine
        /// looks fed by a belt or an arm.
        /// </summary>
        static void Belt(PlanetFactory f, int machineEntity, int slot, int fromEntity) { f.entityConnPool[machineEntity * 16 + slot] = fromEntity * 32; }

        [Fact]
        public void ProducersStoresAndConsumersTradeOnAPlanet()
        {
            Start();
            World world = new World(); World.Item(1001); World.Item(1006); World.Item(1101);
            // The generator below has fuel mask 1, and entry 1 of this table lists item 1006,
            // which is the fuel it ends up holding.
            ItemProto.fuelNeeds = new[] { null, new[] { 1006 } };
            PlanetFactory f = world.Planet();
            int[] ore = { 1001 }, one = { 1 }, ingot = { 1101 };
            int smelter = World.Assembler(f, 1, ore, one, ingot), belted = World.Assembler(f, 1, ore, one, ingot), inserted = World.Assembler(f, 1, ore, one, ingot);
            f.factorySystem.assemblerPool[smelter].produced[0] = 10;
            int belt = World.Entity(f), arm = World.Entity(f);
            f.entityPool[belt].beltId = 1; f.entityPool[arm].inserterId = 1;
            f.factorySystem.inserterPool[1] = new InserterComponent { id = 1, entityId = arm, pickTarget = belt, insertTarget = f.factorySystem.assemblerPool[inserted].entityId };
            Belt(f, f.factorySystem.assemblerPool[belted].entityId, 0, belt);
            Belt(f, f.factorySystem.assemblerPool[inserted].entityId, 3, arm);
            StorageComponent box = World.Box(f, (1001, 20, 40), (1006, 10, 0));
            StationComponent station = World.Station(f, false, new StationStore { itemId = 1101, max = 100 });
            f.powerSystem.genPool[1] = new PowerGeneratorComponent { id = 1, fuelMask = 1 }; f.powerSystem.genCursor = 2;
            world.Frames(30);
            AssemblerComponent a = f.factorySystem.assemblerPool[smelter];
            // Ten ingots leave the smelter for the station. Three ore come in from the box with
            // their points, two each since the box had 40 points on 20 ore, leaving 17 and 34.
            Assert.Equal((3, 6, 0), (a.served[0], a.incServed[0], a.produced[0]));
            Assert.Equal((17, 34), (box.grids[0].count, box.grids[0].inc));
            Assert.Equal(10, station.storage[0].count);
            Assert.Equal((1006, 10), (f.powerSystem.genPool[1].fuelId, (int)f.powerSystem.genPool[1].fuelCount));
            // The box's fuel slot is emptied into the generator, while the two machines wired to a
            // belt or an arm receive nothing.
            Assert.Equal(0, box.grids[1].itemId);
            Assert.Equal(0, f.factorySystem.assemblerPool[belted].served[0]);
            Assert.Equal(0, f.factorySystem.assemblerPool[inserted].served[0]);
        }

        [Fact]
        public void DroppedItemsFeedTheirOwnPlanet()
        {
            Start();
            World world = new World(); World.Item(1001);
            PlanetFactory f = world.Planet();
            int smelter = World.Assembler(f, 1, new[] { 1001 }, new[] { 1 }, new[] { 1101 });
            // The pile on this factory's planet feeds the smelter with its points and is cleared.
            // The pile on planet 999, where no factory exists, keeps its five.
            world.Trash(f.planet.id, 1001, 2, 4);
            world.Trash(999, 1001, 5);
            world.Frames(80);
            TrashObject[] piles = world.Data.trashSystem.container.trashObjPool;
            Assert.Equal((2, 4), (f.factorySystem.assemblerPool[smelter].served[0], f.factorySystem.assemblerPool[smelter].incServed[0]));
            Assert.Equal(0, piles[1].item);
            Assert.Equal(5, piles[2].count);
        }

        /// <summary>
        /// An idle fractionator beside a box of 100 hydrogen, with the recipe unlocked or not.
        /// </summary>
        static (World, PlanetFactory, StorageComponent) Fractionation(bool unlocked)
        {
            World world = new World(); World.Item(1120); World.Item(1121);
            RecipeProto.fractionatorRecipes = new[] { new RecipeProto { ID = 115, Items = new[] { 1120 }, ItemCounts = new[] { 100 }, Results = new[] { 1121 }, ResultCounts = new[] { 1 } } };
            if (unlocked) world.Data.history.recipeUnlocked.Add(115);
            PlanetFactory f = world.Planet();
            World.Fractionator(f);
            return (world, f, World.Box(f, (1120, 100, 0)));
        }

        [Fact]
        public void AnIdleFractionatorTakesTheRecipeOfWhatItIsFed()
        {
            Start();
            Set("Compatibility", "FractionatorStackSize", 2);
            var (world, f, box) = Fractionation(true);
            world.Frames(30);
            FractionatorComponent machine = f.factorySystem.fractionatorPool[1];
            Assert.Equal((1120, 1121), (machine.fluidId, machine.productId));
            // With stack size 2 the input fills to the machine's fluidInputMax of 30 times 2,
            // giving 60 units in 30 cargo taken from the box's 100.
            Assert.Equal((60, 30f), (machine.fluidInputCount, machine.fluidInputCargoCount));
            Assert.Equal(40, box.grids[0].count);
            // As if the machine had used half its input and made fluid that it could not pass on.
            machine.fluidInputCount = 40; machine.fluidInputCargoCount = 20; machine.fluidOutputCount = 7; machine.fluidOutputInc = 7;
            f.factorySystem.fractionatorPool[1] = machine;
            world.Frames(30);
            machine = f.factorySystem.fractionatorPool[1];
            // The stranded output of 7 goes back into the input with its 7 points, and the box
            // tops up the rest: 60 - 40 - 7 = 13, so 40 becomes 27.
            Assert.Equal((0, 60, 7), (machine.fluidOutputCount, machine.fluidInputCount, machine.fluidInputInc));
            Assert.Equal(27, box.grids[0].count);
        }

        [Fact]
        public void ALockedFractionationRecipeMovesNothing()
        {
            Start();
            var (world, f, box) = Fractionation(false);
            world.Frames(30);
            // With the recipe locked the machine gets no fluid and the box stays full.
            Assert.Equal(0, f.factorySystem.fractionatorPool[1].fluidId);
            Assert.Equal(100, box.grids[0].count);
        }

        /// <summary>
        /// Reads the plugin's non-public engine field by reflection to reach its operation counter.
        /// </summary>
        static Engine EngineOf(Plugin plugin) { return (Engine)typeof(Plugin).GetField("engine", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin); }

        [Fact]
        public void SettingsBoundTheWorkOfATick()
        {
            Start();
            World world = new World(); world.Planet();
            Set("Performance", "OperationsPerTick", 64);
            world.Frames(1);
            Assert.Equal(64, EngineOf(Plugin).TotalOperations);
            Set("Performance", "OperationsPerTick", 65536);
            Set("Performance", "TimeBudgetMilliseconds", 0.1);
            world.Frames(1);
            // The counter is cumulative, so after the second frame it must exceed 64 yet stay
            // below 64 + 65536. That means the 0.1 ms budget ends the frame before its operation
            // count does.
            Assert.InRange(EngineOf(Plugin).TotalOperations, 65, 64 + 65535);
        }

        [Fact]
        public void AFailingFactoryIsPausedWhileTheOthersGoOn()
        {
            Start();
            World world = new World(); World.Item(1001);
            PlanetFactory broken = world.Planet(), sound = world.Planet();
            World.Assembler(broken, 1, new[] { 1001 }, new[] { 1 }, new[] { 1101 });
            broken.factorySystem.assemblerPool[1].recipeExecuteData = null;
            World.Miner(sound, 1001, 30);
            StorageComponent box = World.Box(sound, (1001, 1, 0));
            int notices = 0;
            // The observer throws on every change, yet the transfers into this box must still
            // complete.
            box.onStorageChange += () => { notices++; throw new InvalidOperationException("observer"); };
            world.Frames(30);
            sound.factorySystem.minerPool[1].productCount = 10;
            world.Frames(30);
            // The total 1 + 30 + 10 = 41 shows the sound planet kept moving miner output.
            // Splitting on each message yields two parts, so each is logged exactly once, though
            // the observer failed more than once.
            Assert.Equal(41, box.grids[0].count);
            Assert.Equal(2, Log.ToString().Split("Transfers paused for one factory").Length);
            Assert.True(notices > 1);
            Assert.Equal(2, Log.ToString().Split("An inventory notification failed").Length);
        }
    }
}
