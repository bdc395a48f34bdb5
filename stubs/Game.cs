/*
 * Stand-in for the factory game's own classes, holding only the types and members that the plugin
 * uses. Fields are plain public fields that the host part sets; pools written through an index are
 * arrays of structs. Methods do the plain work their names say and nothing of the game's
 * simulation.
 *
 * Connection encoding of this stand-in: PlanetFactory.entityConnPool holds 16 entries an entity,
 * entry entityId * 16 + slot. A linked slot holds (otherEntityId * 16 + otherSlot) * 2, plus 1 when
 * the link leaves entityId (an output); an unlinked slot holds 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// GameData lists the factories, and each PlanetFactory reaches its machines through its system
/// objects, whose pools pair an array with a cursor field. StorageComponent and Player raise their
/// events through their Notify methods, which do nothing when no handler is attached. TechUnlocked,
/// RecipeUnlocked and ItemProtoSet.Select give false or null for an id they do not hold.
/// </summary>
public class GameMain { public bool isMenuDemo; }
public class GameLogic
{
    public GameMain main; public GameData data;
    /// <summary>
    /// The game calls this at the end of every factory frame; plugins patch it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFactoryFrameEnd() { }
}
public class GameData
{
    public PlanetFactory[] factories; public int factoryCount; public Player mainPlayer;
    public TrashSystem trashSystem; public GameStatData statistics; public GameHistoryData history;
}
public class GameHistoryData
{
    public bool useIonLayer;
    public HashSet<int> techUnlocked = new HashSet<int>(), recipeUnlocked = new HashSet<int>();
    public bool TechUnlocked(int techId) { return techUnlocked != null && techUnlocked.Contains(techId); }
    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked != null && recipeUnlocked.Contains(recipeId); }
}
public class GameStatData { public ProductionStatistics production; }
public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool; }
public class FactoryProductionStat { public int[] consumeRegister; }
public class PlanetData { public int id; public PlanetFactory factory; }
public class PlanetFactory
{
    public int index; public PlanetData planet; public GameData gameData;
    public FactorySystem factorySystem; public PowerSystem powerSystem; public FactoryStorage factoryStorage;
    public PlanetTransport transport; public DefenseSystem defenseSystem;
    public EntityData[] entityPool; public int[] entityConnPool; public SignData[] entitySignPool;
    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        int value = entityConnPool[objId * 16 + slot];
        isOutput = (value & 1) != 0; otherObjId = (value >> 1) / 16; otherSlot = (value >> 1) % 16;
    }
}
public struct EntityData { public int id, protoId, beltId, inserterId, storageId; }
public struct SignData { }
public struct InserterComponent { public int id, entityId, pickTarget, insertTarget; }
public class FactorySystem
{
    public AssemblerComponent[] assemblerPool; public int assemblerCursor;
    public LabComponent[] labPool; public int labCursor;
    public MinerComponent[] minerPool; public int minerCursor;
    public FractionatorComponent[] fractionatorPool; public int fractionatorCursor;
    public EjectorComponent[] ejectorPool; public int ejectorCursor;
    public SiloComponent[] siloPool; public int siloCursor;
    public InserterComponent[] inserterPool;
}
public class RecipeExecuteData { public int[] requires, requireCounts, products; }
public struct AssemblerComponent
{
    public int id, entityId, recipeId; public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, produced;
}
public struct LabComponent
{
    public static int[] matrixIds;
    public int id, entityId, recipeId, techId; public bool researchMode; public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, produced, matrixServed, matrixIncServed, needs;
}
public struct MinerComponent { public int id, productId, productCount; }
public struct EjectorComponent { public int id, entityId, bulletId, bulletCount, bulletInc; }
public struct SiloComponent { public int id, entityId, bulletId, bulletCount, bulletInc; }
public struct FractionatorComponent
{
    public int id, entityId, fluidId, productId, fluidInputMax;
    public int fluidInputCount, fluidInputInc, fluidOutputCount, fluidOutputInc, productOutputCount;
    public float fluidInputCargoCount;
    /// <summary>
    /// Takes the fractionation recipe whose input is needId: its input becomes the fluid and its
    /// first result the product.
    /// </summary>
    public void SetRecipe(int needId, SignData[] signPool)
    {
        foreach (RecipeProto recipe in RecipeProto.fractionatorRecipes ?? new RecipeProto[0])
            if (recipe != null && recipe.Items[0] == needId) { fluidId = needId; productId = recipe.Results[0]; return; }
    }
}
public class PowerSystem
{
    public PowerGeneratorComponent[] genPool; public int genCursor;
    public PowerExchangerComponent[] excPool; public int excCursor;
}
public struct PowerGeneratorComponent
{
    public int id, entityId, fuelId, curFuelId, catalystId, productId; public short fuelMask, catalystMask;
    public short fuelCount, fuelInc; public int catalystCount, catalystInc; public bool gamma; public float productCount;
    public void SetNewFuel(int itemId, short count, short inc) { fuelId = itemId; fuelCount = count; fuelInc = inc; }
    public void SetNewCatalyst(int itemId, short count, short inc) { catalystId = itemId; catalystCount = count; catalystInc = inc; }
}
public struct PowerExchangerComponent
{
    public int id, entityId, emptyId, fullId; public short emptyCount, emptyInc, fullCount, fullInc; public float targetState;
}
public class FactoryStorage
{
    public StorageComponent[] storagePool; public int storageCursor;
    public TankComponent[] tankPool; public int tankCursor;
}
public class StorageComponent
{
    public struct GRID { public int itemId, filter, count, inc, stackSize; }
    public int id, entityId, size, bans, lastFullItem, lastEmptyItem, searchStart; public bool isPlayerInventory, changed;
    public GRID[] grids;
    public event Action onStorageChange;
    public int GetItemCount(int itemId)
    {
        int count = 0;
        foreach (GRID grid in grids) if (grid.itemId == itemId) count += grid.count;
        return count;
    }
    public void NotifyStorageChange() { if (onStorageChange != null) onStorageChange(); }
}
public struct TankComponent { public int id, fluidId, fluidCount, fluidInc, fluidCapacity; public bool inputSwitch, outputSwitch; }
public class PlanetTransport { public StationComponent[] stationPool; public int stationCursor; }
public enum ELogisticStorage { None, Supply, Demand }
public struct StationStore { public int itemId, count, inc, max, localOrder, remoteOrder; public ELogisticStorage remoteLogic; }
public class StationComponent
{
    public int id, warperCount, warperMaxCount; public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
}
public class DataPool<T> { public T[] buffer; public int cursor; }
public class DefenseSystem { public DataPool<TurretComponent> turrets; }
public struct TurretComponent { public int id, entityId, itemId; public short itemCount, itemInc; }
public struct TrashObject { public int item, count, inc; }
public struct TrashData { public int landPlanetId, nearPlanetId; }
public class TrashContainer { public TrashObject[] trashObjPool; public TrashData[] trashDataPool; public int trashCursor; }
public class TrashSystem
{
    public TrashContainer container;
    public void RemoveTrash(int objId) { container.trashObjPool[objId] = default(TrashObject); container.trashDataPool[objId] = default(TrashData); }
}
public class Player
{
    public PlanetData planetData; public DeliveryPackage deliveryPackage;
    public event Action<int, int, int> onDeliveryPackageAddItem;
    public void NotifyDeliveryPackageAddItem(int itemId, int count, int inc) { if (onDeliveryPackageAddItem != null) onDeliveryPackageAddItem(itemId, count, inc); }
}
public class DeliveryPackage
{
    public struct GRID { public int itemId, count, inc, requireCount, clampedRequireCount, stackSizeModified, ordered; }
    public bool unlockedAndEnabled; public int unlockedGridCount; public GRID[] grids;
    public bool IsGridActive(int index) { return index >= 0 && index < unlockedGridCount; }
}
public class ItemProto
{
    public static int[][] fuelNeeds, catalystNeeds;
    public int ID, StackSize, Ability, HpMax; public string Name;
}
public class RecipeProto
{
    public static RecipeProto[] fractionatorRecipes;
    public int ID; public int[] Items, ItemCounts, Results, ResultCounts;
}
public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];
    public ItemProto Select(int id) { return Array.Find(dataArray, proto => proto != null && proto.ID == id); }
}
public static class LDB { public static ItemProtoSet items = new ItemProtoSet(); }
public static class Cargo { public static int[] incTable; }
