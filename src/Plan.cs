/*
 * Groups a network's ports by item into routes of producers, consumers and stores, which Plan.Add
 * builds from each port's read state.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.QuantumConduit
{
    internal sealed class ItemRoute
    {
        public readonly List<Port> Producers = new List<Port>(), Consumers = new List<Port>(), Stores = new List<Port>();
        private readonly List<Port> fractionProducts = new List<Port>();
        public bool Active;
        public int ProducerCount { get { return fractionProducts.Count + Producers.Count; } }
        /// <summary>
        /// Fraction products come first, then other producers, and each list is rotated on its own.
        /// Example: with 2 fraction products and 3 producers, index 3 and rotation 1 give
        /// Producers[2].
        /// </summary>
        public Port ProducerAt(int index, uint rotation)
        {
            if (index < fractionProducts.Count)
                return fractionProducts[(int)(((uint)index + rotation) % (uint)fractionProducts.Count)];
            return Producers[(int)(((uint)(index - fractionProducts.Count) + rotation) % (uint)Producers.Count)];
        }
        public void AddProducer(Port port)
        {
            if (port.Kind == PortKind.FractionProductOutput) fractionProducts.Add(port);
            else Producers.Add(port);
        }
        public void Clear() { Producers.Clear(); fractionProducts.Clear(); Consumers.Clear(); Stores.Clear(); Active = false; }
    }
    internal sealed class Plan
    {
        public readonly Dictionary<int, ItemRoute> Map = new Dictionary<int, ItemRoute>();
        public readonly List<ItemRoute> Items = new List<ItemRoute>();
        public readonly List<int> AioStorage = new List<int>();
        public readonly List<AioRefill> AioInputs = new List<AioRefill>();
        public void Add(Port port, StackState state)
        {
            // Fractionators expose only their explicit fraction-product output.
            if (port.Kind == PortKind.FractionFluidOutput) return;
            ItemRoute route;
            if (!Map.TryGetValue(port.Item, out route)) { route = new ItemRoute(); Map.Add(port.Item, route); }
            // Active makes the route appear in Items only once until it is cleared.
            if (!route.Active) { route.Active = true; Items.Add(route); }
            // Hydrogen in a box, a tank or a station with RemoteRole 0 is always a store,
            // whatever its flags.
            if (port.Item == Port.Hydrogen && (port.Kind == PortKind.Box || port.Kind == PortKind.Tank ||
                (port.Kind == PortKind.Station && port.RemoteRole == 0)))
            { route.Stores.Add(port); return; }
            // A port that both supplies and demands is a store; supply alone makes a producer, and
            // demand alone a consumer.
            if (state.Supply && state.Demand) route.Stores.Add(port);
            else if (state.Supply) route.AddProducer(port);
            else if (state.Demand)
            {
                route.Consumers.Add(port);
                // Input ports of the logistics plugin are also kept as refill targets.
                if (port.Kind == PortKind.AioInput) AioInputs.Add(new AioRefill { Target = port, Route = route });
            }
        }
    }
}
