/*
 * Refills the main player's delivery package from one planet network, one source per call. It
 * remembers the player, package and network it serves, and clears that state whenever any of them
 * changes or cannot be verified. Each call looks at one package grid and tries that grid's item
 * route, producers first and then stores, moving from one source into the grid. It advances to the
 * next grid once the grid is full, has no active route, or every source has been tried.
 */
namespace QuavaVex.QuantumConduit
{
    // One player's shared package in one planet network. State is tied to this running player
    // and discarded as soon as the instance, package, or planet cannot be proven.
    internal sealed class MechaRefill
    {
        private Player player;
        private DeliveryPackage delivery;
        private Network network;
        private Plan plan;
        private int slot;
        private int provider;
        private int selectedItem;
        private bool stores;
        public void Reset() { player = null; delivery = null; network = null; plan = null; slot = provider = selectedItem = 0; stores = false; }
        /// <summary>
        /// Moving to the next grid restarts the provider walk at producers.
        /// </summary>
        private void NextSlot() { slot++; provider = selectedItem = 0; stores = false; }
        public void Step(Engine engine, GameData data, WorkBudget budget, Network local)
        {
            Player main = data.mainPlayer;
            DeliveryPackage package = main == null ? null : main.deliveryPackage;
            // Vanilla Mecha.Update connects only the centre whose planet the player is standing on.
            // Reject the known-stale crater/save prefix and remote player references before service.
            if (local == null || local.Faulted || main == null || package == null || package.grids == null ||
                !package.unlockedAndEnabled || !object.ReferenceEquals(main.planetData, local.Factory.planet)) { Reset(); return; }
            if (!object.ReferenceEquals(player, main) || !object.ReferenceEquals(delivery, package) ||
                !object.ReferenceEquals(network, local)) { Reset(); player = main; delivery = package; network = local; }
            // A new plan invalidates provider positions, so the current grid restarts its walk.
            if (!object.ReferenceEquals(plan, local.Active)) { plan = local.Active; provider = 0; stores = false; }
            // Cleaning a filtered package clears its count but retains the filter. Scan every grid
            // and connect any real filter, never only the first visible cell.
            if (package.grids.Length == 0) return;
            // The slot index wraps, so the package is scanned in a loop.
            if (slot >= package.grids.Length) slot = 0;
            int item = package.grids[slot].itemId;
            // Filtered grids stay in the scan with their item, and a changed item restarts the
            // walk for this grid.
            if (selectedItem != item) { selectedItem = item; provider = 0; stores = false; }
            Port destination = new Port { Factory = local.Factory, Kind = PortKind.Mecha, Index = slot + 1, Slot = slot, Item = item };
            StackState target; ItemRoute route;
            if (!destination.Read(out target, false) || target.Count >= target.Limit || !plan.Map.TryGetValue(item, out route) || !route.Active)
            { NextSlot(); return; }
            int total = stores ? route.Stores.Count : route.ProducerCount;
            // Once producers are exhausted the walk switches to stores; once stores are exhausted
            // it moves to the next grid.
            if (provider >= total) { if (!stores) { stores = true; provider = 0; } else NextSlot(); return; }
            // Production outputs first and stores last. Each grid gets its own rotation.
            Port source = stores ? route.Stores[provider++] : route.ProducerAt(provider++, 0u);
            // Trash sources and sources on other factories are skipped, but each still uses up its
            // turn.
            if (source.Kind != PortKind.Trash && object.ReferenceEquals(source.Factory, local.Factory))
                engine.Move(source, destination, local, budget);
        }
    }
}
