/*
 * Bundles a target port, its item route and a next-supplier counter.
 */
using UnityEngine;

namespace QuavaVex.QuantumConduit
{
    internal struct AioRefill { public Port Target; public ItemRoute Route; public int NextSupplier; }
}
