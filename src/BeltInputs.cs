// PlanetFactory belt-id indexes can outlive this specific belt adjacency, especially when other
// mods mutate belts directly. Always validate object ids and look through normal inserters before
// suppressing a generic machine demand; special arms and silo belt transfer remain caller-controlled.
namespace QuavaVex.QuantumConduit
{
    /// <summary>
    /// Decides whether a machine entity already receives items from a belt, either directly or
    /// through an inserter that carries from a belt into it.
    /// </summary>
    internal static class BeltInputs
    {
        internal static bool HasInputBelt(PlanetFactory factory, int entityId)
        {
            int[] conn = factory.entityConnPool;
            // Each entity owns 16 consecutive connection entries, so ids at or beyond the pool
            // length divided by 16 are rejected.
            if (entityId <= 0 || conn == null || entityId >= conn.Length / 16) return false;
            EntityData[] entities = factory.entityPool;
            FactorySystem system = factory.factorySystem;
            InserterComponent[] inserters = system == null ? null : system.inserterPool;
            int baseIndex = entityId * 16;
            for (int slot = 0; slot < 16; slot++)
            {
                if (conn[baseIndex + slot] == 0) continue;

                bool outgoing;
                int linkedEntity;
                int foreignSlot;
                factory.ReadObjectConn(entityId, slot, out outgoing, out linkedEntity, out foreignSlot);
                // Only incoming links to a live entity count; the id self-check drops indexes left
                // behind by removed entities.
                if (outgoing || linkedEntity <= 0 || !Port.Has(entities, linkedEntity) || entities[linkedEntity].id != linkedEntity) continue;

                // A belt connected directly as an input is enough.
                if (entities[linkedEntity].beltId > 0) return true;

                int inserterId = entities[linkedEntity].inserterId;
                if (inserterId <= 0 || !Port.Has(inserters, inserterId)) continue;
                InserterComponent inserter = inserters[inserterId];
                int pickup = inserter.pickTarget;
                // An inserter counts only when its records agree that it is this linked entity,
                // that it inserts into this machine, and that it picks up from a live belt entity.
                if (inserter.id == inserterId && inserter.entityId == linkedEntity &&
                    inserter.insertTarget == entityId && pickup > 0 && Port.Has(entities, pickup) &&
                    entities[pickup].id == pickup && entities[pickup].beltId > 0) return true;
            }
            return false;
        }
    }
}
