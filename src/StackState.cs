/*
 * Groups one item's stock counts, limits, grid, owning entity and flags.
 */
using UnityEngine;

namespace QuavaVex.QuantumConduit
{
    struct StackState
    {
        public int Count, Points, Limit, Available, PointLimit, Grid, MachineEntity;
        public bool Supply, Demand, DiscardPoints;
    }
}
