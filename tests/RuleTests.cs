/*
 * Tests the rules beneath the transfers: how item points split across a stack and fit under a
 * limit, how save data is imported or refused, how a work budget runs out, and how a station slot
 * reports what it can give and take. No test here runs frames; World only supplies save bytes and
 * a bare factory.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuavaVex.QuantumConduit.Tests
{
    public sealed class RuleTests
    {
        [Fact]
        public void SplitGivesTheRemainderToTheLastItemsTaken()
        {
            // Ten points over four items split as 2, 2, 3, 3, with the extra two going to the
            // later items. The running totals are therefore 0, 2, 4, 7, 10, and a take past the
            // count stays at 10. FitPoints takes as many items as fit under the limit: with a
            // limit of 6 the totals 2, 4, 7 stop at two items.
            Assert.Equal(new[] { 0, 2, 4, 7, 10, 10 }, new[] { 0, 1, 2, 3, 4, 9 }.Select(take => TransferMath.Split(4, 10, take)));
            Assert.Equal(0, TransferMath.Split(4, -1, 2));
            Assert.Equal(2, TransferMath.FitPoints(4, 10, 4, 6));
            Assert.Equal(3, TransferMath.FitPoints(4, 10, 3, 100));
            Assert.Equal(0, TransferMath.FitPoints(4, 10, 4, -1));
            Assert.Equal(int.MaxValue, TransferMath.Multiply(int.MaxValue, 3));
        }

        [Theory]
        [InlineData(0x12345678, 2, 0, 1, 0L)]
        [InlineData(0x51434E44, 3, 0, 1, 0L)]
        [InlineData(0x51434E44, 2, -1, 1, 0L)]
        [InlineData(0x51434E44, 2, 1, 0, 0L)]
        [InlineData(0x51434E44, 2, 1, 1, -1L)]
        [InlineData(0x51434E44, 2, 1, 1, SaveState.MaximumCredit + 1)]
        public void ImportRefusesDamagedCreditAndKeepsWhatItHad(int magic, int version, int count, int planet, long points)
        {
            // The account set before the failing import must survive it, keeping its value and
            // remaining the only account.
            SaveState state = new SaveState();
            state.ForPlanet(5).MkII = 9;
            Assert.Throws<InvalidDataException>(() => state.Import(new BinaryReader(new MemoryStream(World.Bytes(magic, version, count, planet, points, 0L, 0L)))));
            Assert.Equal(9, state.ForPlanet(5).MkII);
            Assert.Single(state.Accounts);
        }

        [Fact]
        public void ImportRefusesARepeatedPlanetAndShortData()
        {
            SaveState state = new SaveState();
            // In version 1 each record is an int and a long, so both records parse and the repeat
            // of planet 3 is what gets refused. The version 2 record below stops after one long,
            // and the reader runs off the end.
            Assert.Throws<InvalidDataException>(() => state.Import(new BinaryReader(new MemoryStream(World.Bytes(0x51434E44, 1, 2, 3, 1L, 3, 1L)))));
            Assert.Throws<EndOfStreamException>(() => state.Import(new BinaryReader(new MemoryStream(World.Bytes(0x51434E44, 2, 1, 3, 1L)))));
            Assert.Empty(state.Accounts);
        }

        [Fact]
        public void WorkBudgetEndsAtItsCountOrItsDeadline()
        {
            WorkBudget budget = new WorkBudget();
            // A count of 0 still grants one Spend.
            budget.Begin(0, 10);
            Assert.True(budget.Spend());
            Assert.False(budget.Spend());
            budget.Begin(100, 0.01);
            Thread.Sleep(5);
            Assert.False(budget.Spend());
            Assert.Equal(0, budget.Remaining);
        }

        [Fact]
        public void AStationSlotCountsItsOrders()
        {
            World world = new World();
            PlanetFactory f = world.Planet();
            StationComponent station = World.Station(f, true, new StationStore { itemId = 1101, count = 100, max = 500, localOrder = -20, remoteOrder = 30, remoteLogic = ELogisticStorage.Supply });
            Port port = new Port { Factory = f, Kind = PortKind.Station, Index = station.id, Item = 1101 };
            // Available is the count plus the local order, 100 - 20 = 80, and Limit is max less
            // the remote order, 500 - 30 = 470. A remote role of 1 leaves supply only. Role 2, or
            // any remote role on a non-stellar station, makes the read fail.
            Assert.True(port.Read(out StackState state));
            Assert.Equal((80, 470, true, true), (state.Available, state.Limit, state.Supply, state.Demand));
            Assert.True(port.Read(out state, true));
            Assert.Equal(500, state.Limit);
            Assert.Equal(int.MaxValue - 30 * 255, state.PointLimit);
            port.RemoteRole = 1;
            Assert.True(port.Read(out state, true));
            Assert.Equal((470, true, false), (state.Limit, state.Supply, state.Demand));
            port.RemoteRole = 2;
            Assert.False(port.Read(out state));
            station.isStellar = false; port.RemoteRole = 1;
            Assert.False(port.Read(out state));
        }
    }
}
