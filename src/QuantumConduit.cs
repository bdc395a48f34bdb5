/*
 * Moves items by reading and writing individual slots on machines, boxes, tanks, stations,
 * dropped-item piles and the player's delivery slots, each addressed by a Port value. Port.Read
 * checks that the addressed object still exists with the expected id, recipe and item, then
 * captures count, spray points, limits and supply/demand into a StackState. Port.Write stores new
 * totals using that snapshot without checking again, and NotifyAfterCommit then tells storage or
 * trash about the change. SaveState keeps per-planet spray credit for the save file, TransferMath
 * divides spray points among moved items, TrashIndex builds per-planet pile lists a step at a
 * time, and WorkBudget caps work per tick.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
namespace QuavaVex.QuantumConduit {
/// <summary>
/// Addresses one slot by value. Index is the pool id and must equal the stored component's id. Slot
/// picks a sub-slot, and Recipe must match the machine's recipe or tech. RemoteRole 0 accepts any
/// station logic, 1 needs remote Supply and 2 needs remote Demand. StackSize converts fractionator
/// cargo. Hydrogen is the item allowed to claim a fully blank box grid or empty tank.
/// </summary>
internal struct Port {
 internal const int Hydrogen=1120; public PlanetFactory Factory; public PortKind Kind; public int Index,Slot,Item,Recipe,RemoteRole,StackSize;
 /// <summary>
 /// Bounds check used before every pool access; it is false for a null array or a negative index.
 /// </summary>
 internal static bool Has<T>(T[] values,int index){return values!=null&&index>=0&&index<values.Length;}
 internal static bool IsStandaloneBox(PlanetFactory factory,StorageComponent box){
  // Player inventories are never standalone. A box whose entity link is missing or inconsistent
  // counts as standalone, and a consistent link excludes it only when the entity's item name is
  // "AIOAssembler.Name", which the Aio kinds handle instead.
  if(box==null||box.isPlayerInventory)return false; if(box.entityId<=0||!Has(factory.entityPool,box.entityId))return true;
  EntityData e=factory.entityPool[box.entityId]; if(e.id!=box.entityId||e.storageId!=box.id||e.protoId<=0)return true; ItemProto p=LDB.items.Select(e.protoId); return p==null||p.Name!="AIOAssembler.Name";
 }
 /// <summary>
 /// Returns null for a non-positive or out-of-range mask, so callers treat it as "no catalyst
 /// accepted".
 /// </summary>
 internal static int[] CatalystItems(short mask){return(mask<=0||!Has(ItemProto.catalystNeeds,mask))?null:ItemProto.catalystNeeds[mask];}
 /// <summary>
 /// Read starts these kinds as Supply and all others as Demand. The exchanger, box, tank, station
 /// and mecha cases then replace that default.
 /// </summary>
 internal static bool IsOutput(PortKind kind){switch(kind){case PortKind.AssemblerOutput:case PortKind.AioOutput:case PortKind.LabOutput:case PortKind.MinerOutput:case PortKind.GammaOutput:case PortKind.FractionFluidOutput:case PortKind.FractionProductOutput:case PortKind.Trash:return true;default:return false;}}
 private static bool Match(int[] items,int slot,int item){return Has(items,slot)&&items[slot]==item;}
 /// <summary>
 /// A null points array means the slot carries no spray points, so Points is 0. The read fails when
 /// Slot is outside either array.
 /// </summary>
 private bool Values(int[] counts,int[] points,int limit,ref StackState value){
  if(!Has(counts,Slot)|| points!=null&&!Has(points,Slot))return false;
  value.Count=counts[Slot];value.Points=points==null?0:points[Slot];value.Limit=limit;return true;
 }
 /// <summary>
 /// Limit and PointLimit start unbounded so kinds without a cap stay uncapped. Returns false when
 /// the target was removed, reused under another id, or changed recipe or item. Only the station
 /// case uses allowVesselReservedSpace.
 /// </summary>
 public bool Read(out StackState value,bool allowVesselReservedSpace=false){
  value=new StackState{Limit=int.MaxValue,PointLimit=int.MaxValue};if(Factory==null||Item<=0||Index<=0)return false;
  value.Supply=IsOutput(Kind);value.Demand=!value.Supply;FactorySystem fs=Factory.factorySystem;PowerSystem ps=Factory.powerSystem;FactoryStorage storage=Factory.factoryStorage;
  switch(Kind){
  case PortKind.AssemblerInput:case PortKind.AssemblerOutput:if(fs==null||!Has(fs.assemblerPool,Index))return false;AssemblerComponent a=fs.assemblerPool[Index];
   // Input kinds record MachineEntity. The slot must require exactly Item, and the limit comes
   // from HoneyRouting.InputLimit for that slot.
   if(a.id!=Index||a.recipeId!=Recipe||a.recipeId<=0)return false;if(Kind==PortKind.AssemblerInput){value.MachineEntity=a.entityId;if(!Match(a.recipeExecuteData.requires,Slot,Item)||!Has(a.recipeExecuteData.requireCounts,Slot)||!Values(a.served,a.incServed,HoneyRouting.InputLimit(a.recipeExecuteData,Slot),ref value))return false;}
   else if(!Match(a.recipeExecuteData.products,Slot,Item)||!Values(a.produced,null,int.MaxValue,ref value))return false;break;
  case PortKind.LabInput:case PortKind.LabOutput:case PortKind.ResearchInput:if(fs==null||!Has(fs.labPool,Index))return false;LabComponent l=fs.labPool[Index];
   if(l.id!=Index)return false;
   // Research stock is held as 3600 units per item. A slot whose current need differs from Item is
   // accepted only while it already holds 10 or more items.
   if(Kind==PortKind.ResearchInput){value.MachineEntity=l.entityId;if(!l.researchMode||l.techId!=Recipe||l.techId<=0||!Match(LabComponent.matrixIds,Slot,Item)||!Has(l.matrixServed,Slot)||!Has(l.matrixIncServed,Slot)||!Has(l.needs,Slot)||(l.needs[Slot]!=Item&&l.matrixServed[Slot]<3600*10)||l.matrixServed[Slot]<0||l.matrixIncServed[Slot]<0)return false;
    // Example: matrixServed 9000 gives Count 2, and (36000-9000)/3600 adds 7, so Limit is 9.
    // PointLimit is the largest whole-point total whose times-3600 value plus the leftover
    // remainder still fits in an int.
    value.Count=l.matrixServed[Slot]/3600;value.Points=l.matrixIncServed[Slot]/3600;value.Limit=value.Count+Math.Max(0,(3600*10-l.matrixServed[Slot])/3600);value.PointLimit=(int.MaxValue-l.matrixIncServed[Slot]%3600)/3600;}
   else{if(l.researchMode||l.recipeId<=0||l.recipeId!=Recipe)return false;
    if(Kind==PortKind.LabInput){value.MachineEntity=l.entityId;if(!Match(l.recipeExecuteData.requires,Slot,Item)||!Has(l.recipeExecuteData.requireCounts,Slot)||!Values(l.served,l.incServed,HoneyRouting.InputLimit(l.recipeExecuteData,Slot),ref value))return false;}
    else if(!Match(l.recipeExecuteData.products,Slot,Item)||!Values(l.produced,null,int.MaxValue,ref value))return false;}break;
  // Miner output carries no spray points, so Points stays 0.
  case PortKind.MinerOutput:if(fs==null||!Has(fs.minerPool,Index))return false;MinerComponent m=fs.minerPool[Index];if(m.id!=Index||m.productId!=Item)return false;value.Count=m.productCount;break;
  case PortKind.Fuel:case PortKind.Catalyst:case PortKind.GammaOutput:if(ps==null||!Has(ps.genPool,Index))return false;PowerGeneratorComponent g=ps.genPool[Index];if(g.id!=Index)return false;
   // Item ids above 32767 are rejected and counts are later cast to short. The fuel must appear in
   // the mask's fuel list, and a generator already burning another fuel refuses this one. Limit is
   // 10.
   if(Kind==PortKind.Fuel){value.MachineEntity=g.entityId;if(Item>short.MaxValue||g.fuelMask<=0||g.fuelId>0&&g.fuelId!=Item)return false;int[] needs=Has(ItemProto.fuelNeeds,g.fuelMask)?ItemProto.fuelNeeds[g.fuelMask]:null;bool known=false;if(needs!=null)for(int i=0;i<needs.Length;i++)if(needs[i]==Item){known=true;break;}if(!known||LDB.items.Select(Item)==null)return false;value.Count=g.fuelCount;value.Points=g.fuelInc;value.Limit=10;value.PointLimit=short.MaxValue;}
   else if(Kind==PortKind.Catalyst){value.MachineEntity=g.entityId;if(!g.gamma||Factory.gameData==null||Factory.gameData.history==null||!Factory.gameData.history.useIonLayer)return false;int[] needs=CatalystItems(g.catalystMask);if(needs==null||Array.IndexOf(needs,Item)<0||g.catalystCount>0&&g.catalystId!=Item)return false;value.Count=g.catalystCount;value.Points=g.catalystInc;value.Limit=2;value.PointLimit=short.MaxValue;}
   else{if(g.productId!=Item||float.IsNaN(g.productCount)||float.IsInfinity(g.productCount)||g.productCount<0||g.productCount>=2147483648f)return false;value.Count=(int)g.productCount;}break;
  // A targetState near zero means the exchanger is idle and is refused. When the state is
  // positive, empties are demanded and full cells supplied; when negative, the roles swap.
  case PortKind.ExchangerEmpty:case PortKind.ExchangerFull:if(ps==null||!Has(ps.excPool,Index))return false;PowerExchangerComponent e=ps.excPool[Index];if(e.id!=Index||Math.Abs(e.targetState)<0.5f)return false;bool empty=Kind==PortKind.ExchangerEmpty;if((empty?e.emptyId:e.fullId)!=Item)return false;value.Count=empty?e.emptyCount:e.fullCount;value.Points=empty?e.emptyInc:e.fullInc;value.Limit=HoneyRouting.ExchangerLimit(Factory,e.entityId,empty&&e.targetState>0f);value.PointLimit=short.MaxValue;value.Demand=empty==(e.targetState>0f);value.Supply=!value.Demand;if(value.Demand)value.MachineEntity=e.entityId;break;
  case PortKind.FractionInput:case PortKind.FractionFluidOutput:case PortKind.FractionProductOutput:if(fs==null||!Has(fs.fractionatorPool,Index))return false;FractionatorComponent f=fs.fractionatorPool[Index];if(f.id!=Index)return false;
   if(Kind==PortKind.FractionProductOutput){if(f.productId!=Item)return false;value.Count=f.productOutputCount;}else{
   // Before the fractionator has a fluid, an input port is accepted only if
   // FractionatorRouting.Candidate yields a recipe equal to Recipe whose first item is Item.
   if(f.fluidId!=Item&&(Kind!=PortKind.FractionInput||!FractionatorRouting.Candidate(Factory,f,Slot,out RecipeProto fractionRecipe)||fractionRecipe.ID!=Recipe||fractionRecipe.Items[0]!=Item))return false;
   if(Kind==PortKind.FractionFluidOutput){value.Count=f.fluidOutputCount;value.Points=f.fluidOutputInc;}else{
    if(float.IsNaN(f.fluidInputCargoCount)||float.IsInfinity(f.fluidInputCargoCount)||f.fluidInputCargoCount<0)return false;
    // Room is free cargo times stack size. Example: max 30, cargo 28.5 and stack 4 give 6, so
    // Limit is Count+6, clamped to int.
    value.MachineEntity=f.entityId;value.Count=f.fluidInputCount;value.Points=f.fluidInputInc;long available=(long)Math.Max(0d,((double)f.fluidInputMax-(double)f.fluidInputCargoCount)*Math.Max(1,StackSize));value.Limit=(int)Math.Min(int.MaxValue,(long)value.Count+available);}}break;
  // Ejectors and silos hold up to 20 items.
  case PortKind.Ejector:if(fs==null||!Has(fs.ejectorPool,Index))return false;EjectorComponent j=fs.ejectorPool[Index];if(j.id!=Index||j.bulletId!=Item)return false;value.MachineEntity=j.entityId;value.Count=j.bulletCount;value.Points=j.bulletInc;value.Limit=20;break;
  case PortKind.Silo:if(fs==null||!Has(fs.siloPool,Index))return false;SiloComponent s=fs.siloPool[Index];if(s.id!=Index||s.bulletId!=Item)return false;value.MachineEntity=s.entityId;value.Count=s.bulletCount;value.Points=s.bulletInc;value.Limit=20;break;
  // Turret values are cast to short in Write, which bounds points at 32767 and the count at 5.
  case PortKind.Turret:if(Factory.defenseSystem==null||Factory.defenseSystem.turrets==null||!Has(Factory.defenseSystem.turrets.buffer,Index))return false;TurretComponent t=Factory.defenseSystem.turrets.buffer[Index];if(t.id!=Index||t.itemId!=Item)return false;value.MachineEntity=t.entityId;value.Count=t.itemCount;value.Points=t.itemInc;value.Limit=5;value.PointLimit=short.MaxValue;break;
  case PortKind.AioInput:case PortKind.AioOutput:
   // Returns before the shared tail, so Available is never copied from Count and the range checks
   // are skipped for Aio ports.
   if(storage==null||!Has(storage.storagePool,Index)||!AioRouting.Read(this,storage.storagePool[Index],ref value))return false;
   if(Kind==PortKind.AioInput)value.MachineEntity=storage.storagePool[Index].entityId;
   return true;
  case PortKind.Box:if(storage==null||!Has(storage.storagePool,Index))return false;StorageComponent box=storage.storagePool[Index];if(box==null||box.id!=Index||!IsStandaloneBox(Factory,box)||!Has(box.grids,Slot))return false;StorageComponent.GRID grid=box.grids[Slot];
   // A grid matches when it holds Item, when it is empty with a filter for Item, or for hydrogen
   // when it is completely blank and unfiltered.
   bool blankGridForHydrogen=Item==Hydrogen&&grid.itemId==0&&grid.filter==0&&grid.count==0&&grid.inc==0;if(grid.itemId!=Item&&(grid.itemId!=0||grid.filter!=Item)&&!blankGridForHydrogen)return false;
   // Boxes always supply. They demand only when the filter allows Item and the slot lies below
   // size minus bans. The limit falls back to the item's stack size, or 0 when the item is
   // unknown.
   value.Count=grid.count;value.Points=grid.inc;value.Supply=true;value.Demand=(grid.filter==0||grid.filter==Item)&&Slot<Math.Max(0,box.size-box.bans);value.Limit=grid.stackSize>0?grid.stackSize:LDB.items.Select(Item)==null?0:LDB.items.Select(Item).StackSize;break;
  // An empty tank counts for hydrogen. The input and output switches decide Demand and Supply.
  case PortKind.Tank:if(storage==null||!Has(storage.tankPool,Index))return false;TankComponent tank=storage.tankPool[Index];bool emptyTankForHydrogen=Item==Hydrogen&&tank.fluidId==0&&tank.fluidCount==0&&tank.fluidInc==0;if(tank.id!=Index||tank.fluidId!=Item&&!emptyTankForHydrogen)return false;value.Count=tank.fluidCount;value.Points=tank.fluidInc;value.Limit=tank.fluidCapacity;value.Supply=tank.outputSwitch;value.Demand=tank.inputSwitch;break;
  case PortKind.Station:case PortKind.Warper:if(Factory.transport==null||!Has(Factory.transport.stationPool,Index))return false;StationComponent station=Factory.transport.stationPool[Index];if(station==null||station.id!=Index)return false;
   // Warpers need a stellar station, that specific item and that unlocked tech. Their spray points
   // are discarded.
   if(Kind==PortKind.Warper){if(!station.isStellar||Item!=1210||Factory.gameData==null||Factory.gameData.history==null||!Factory.gameData.history.TechUnlocked(3404))return false;value.Count=station.warperCount;value.Limit=station.warperMaxCount;value.DiscardPoints=true;}
   else{
   if(!Has(station.storage,Slot)||station.storage[Slot].itemId!=Item)return false;StationStore store=station.storage[Slot];if(RemoteRole!=0&&(!station.isStellar||(RemoteRole==1?store.remoteLogic!=ELogisticStorage.Supply:store.remoteLogic!=ELogisticStorage.Demand)))return false;
   // Negative orders are pending withdrawals and positive orders are reserved space. Example:
   // count 100, max 500, local -20, remote 30 gives Available 80 and Limit 470. With
   // allowVesselReservedSpace on an unrestricted port, the remote reservation is ignored and
   // PointLimit shrinks by 255 per reserved unit. This case returns its own checks.
   value.Count=store.count;value.Points=store.inc;value.Available=(int)Math.Max(0L,(long)store.count+Math.Min(0,store.localOrder)+Math.Min(0,store.remoteOrder));int localOrder=Math.Max(0,store.localOrder),remoteOrder=Math.Max(0,store.remoteOrder);long reserved=(long)localOrder+remoteOrder,room=store.max-reserved;if(allowVesselReservedSpace&&RemoteRole==0&&remoteOrder>0){room=Math.Min((long)store.max-localOrder,int.MaxValue-reserved);value.PointLimit=(int)Math.Max(0L,int.MaxValue-reserved*255L);}value.Limit=(int)Math.Max(0L,room);value.Supply=RemoteRole!=2;value.Demand=RemoteRole!=1;return value.Count>=0&&value.Points>=0&&value.Limit>=0;}break;
  // A pile belongs to its landing planet, or to its nearby planet if it has not landed. Piles are
  // always supply.
  case PortKind.Trash:GameData data=Factory.gameData;TrashContainer trashContainer=data==null||data.trashSystem==null?null:data.trashSystem.container;if(trashContainer==null||!Has(trashContainer.trashObjPool,Index)||!Has(trashContainer.trashDataPool,Index)||Factory.planet==null)return false;TrashData trashData=trashContainer.trashDataPool[Index];int trashPlanet=trashData.landPlanetId>0?trashData.landPlanetId:trashData.nearPlanetId;if(trashPlanet!=Factory.planet.id||trashContainer.trashObjPool[Index].item!=Item)return false;value.Count=trashContainer.trashObjPool[Index].count;value.Points=trashContainer.trashObjPool[Index].inc;break;
  // Only the main player's active delivery slots on this same planet qualify. Example: stack 100,
  // target 50, ordered 10 gives Limit 40.
  case PortKind.Mecha:Player mechPlayer=Factory.gameData==null?null:Factory.gameData.mainPlayer;if(mechPlayer==null||!object.ReferenceEquals(mechPlayer.planetData,Factory.planet)||mechPlayer.planetData==null)return false;DeliveryPackage package=mechPlayer.deliveryPackage;if(package==null||!package.unlockedAndEnabled||!Has(package.grids,Slot)||!package.IsGridActive(Slot))return false;DeliveryPackage.GRID mechGrid=package.grids[Slot];if(mechGrid.itemId!=Item||mechGrid.requireCount<=0)return false;int mechStackSize=mechGrid.stackSizeModified;int mechTarget=mechGrid.clampedRequireCount;if(mechStackSize<=0||mechTarget<=0)return false;value.Count=mechGrid.count;value.Points=mechGrid.inc;value.Limit=(int)Math.Max(0L,(long)Math.Min(mechStackSize,mechTarget)-Math.Max(0,mechGrid.ordered));value.Supply=false;value.Demand=true;break;
  default:return false;}
  // Shared tail: Available equals Count. Negative values and points above PointLimit reject the
  // port.
  value.Available=value.Count;return value.Count>=0&&value.Points>=0&&value.Points<=value.PointLimit&&value.Limit>=0;
 }
 /// <summary>
 /// Does not check the port again and indexes pools directly, so it needs a successful Read of this
 /// port as before, with values within the limits that Read gave. Most kinds store totals, while
 /// research, gamma output and fractionator cargo apply the change from before.
 /// </summary>
 public void Write(StackState before,int count,int points){
  FactorySystem fs=Factory.factorySystem;PowerSystem ps=Factory.powerSystem;
  switch(Kind){case PortKind.AssemblerInput:fs.assemblerPool[Index].served[Slot]=count;fs.assemblerPool[Index].incServed[Slot]=points;break;case PortKind.AssemblerOutput:fs.assemblerPool[Index].produced[Slot]=count;break;
   case PortKind.LabInput:fs.labPool[Index].served[Slot]=count;fs.labPool[Index].incServed[Slot]=points;break;case PortKind.LabOutput:fs.labPool[Index].produced[Slot]=count;break;case PortKind.ResearchInput:fs.labPool[Index].matrixServed[Slot]+=(count-before.Count)*3600;fs.labPool[Index].matrixIncServed[Slot]+=(points-before.Points)*3600;break;
   case PortKind.MinerOutput:fs.minerPool[Index].productCount=count;break;
   // A different fuel id goes through SetNewFuel so the generator switches fuel; otherwise only
   // count and points change.
   case PortKind.Fuel:if(ps.genPool[Index].fuelId!=Item)ps.genPool[Index].SetNewFuel(Item,(short)count,(short)points);else{ps.genPool[Index].fuelCount=(short)count;ps.genPool[Index].fuelInc=(short)points;}break;
   case PortKind.Catalyst:ps.genPool[Index].SetNewCatalyst(Item,(short)count,(short)points);break;case PortKind.GammaOutput:ps.genPool[Index].productCount+=count-before.Count;break;
   case PortKind.ExchangerEmpty:ps.excPool[Index].emptyCount=(short)count;ps.excPool[Index].emptyInc=(short)points;break;case PortKind.ExchangerFull:ps.excPool[Index].fullCount=(short)count;ps.excPool[Index].fullInc=(short)points;break;
   // The first fill of an idle fractionator sets its recipe from Item. Cargo moves by the item
   // change divided by StackSize, matching the room computed in Read.
   case PortKind.FractionInput:if(fs.fractionatorPool[Index].fluidId==0&&count>before.Count)fs.fractionatorPool[Index].SetRecipe(Item,Factory.entitySignPool);fs.fractionatorPool[Index].fluidInputCount=count;fs.fractionatorPool[Index].fluidInputInc=points;fs.fractionatorPool[Index].fluidInputCargoCount+=(float)(count-before.Count)/Math.Max(1,StackSize);break;
   case PortKind.FractionFluidOutput:fs.fractionatorPool[Index].fluidOutputCount=count;fs.fractionatorPool[Index].fluidOutputInc=points;break;case PortKind.FractionProductOutput:fs.fractionatorPool[Index].productOutputCount=count;break;
   case PortKind.Ejector:fs.ejectorPool[Index].bulletCount=count;fs.ejectorPool[Index].bulletInc=points;break;case PortKind.Silo:fs.siloPool[Index].bulletCount=count;fs.siloPool[Index].bulletInc=points;break;case PortKind.Turret:Factory.defenseSystem.turrets.buffer[Index].itemCount=(short)count;Factory.defenseSystem.turrets.buffer[Index].itemInc=(short)points;break;
   // Aio input read without a grid (Grid below 0) goes to the WriteBuffer hook when one is set,
   // and to AioRouting.Write otherwise.
   case PortKind.AioInput:case PortKind.AioOutput:{StorageComponent storage=Factory.factoryStorage.storagePool[Index];if(Kind==PortKind.AioInput&&before.Grid<0&&AioRouting.WriteBuffer!=null)AioRouting.WriteBuffer(Factory,storage,Item,count,points);else AioRouting.Write(storage,before.Grid,Item,count,points);break;}
   // An emptied grid drops its item id. changed is set and lastFullItem, lastEmptyItem and
   // searchStart are reset after the direct edit.
   case PortKind.Box:{StorageComponent box=Factory.factoryStorage.storagePool[Index];box.grids[Slot].count=count;box.grids[Slot].inc=points;box.grids[Slot].itemId=count>0?Item:0;box.changed=true;box.lastFullItem=0;box.lastEmptyItem=0;box.searchStart=0;break;}
   // An empty tank takes on Item when it gains fluid.
   case PortKind.Tank:if(count>before.Count&&Factory.factoryStorage.tankPool[Index].fluidId==0)Factory.factoryStorage.tankPool[Index].fluidId=Item;Factory.factoryStorage.tankPool[Index].fluidCount=count;Factory.factoryStorage.tankPool[Index].fluidInc=points;break;
   case PortKind.Station:Factory.transport.stationPool[Index].storage[Slot].count=count;Factory.transport.stationPool[Index].storage[Slot].inc=points;break;case PortKind.Warper:Factory.transport.stationPool[Index].warperCount=count;break;
   case PortKind.Trash:Factory.gameData.trashSystem.container.trashObjPool[Index].count=count;Factory.gameData.trashSystem.container.trashObjPool[Index].inc=points;break;
   case PortKind.Mecha:Factory.gameData.mainPlayer.deliveryPackage.grids[Slot].count=count;Factory.gameData.mainPlayer.deliveryPackage.grids[Slot].inc=points;break;}}
 internal bool IsAio{get{return Kind==PortKind.AioInput||Kind==PortKind.AioOutput;}}
 /// <summary>
 /// Two Aio ports on the same storage index are one address whatever their kind or slot. Other
 /// ports must match kind and slot as well, and factories are compared by reference.
 /// </summary>
 public bool SameAddress(Port other){return Factory==other.Factory&&Index==other.Index&&(IsAio&&other.IsAio||Kind==other.Kind&&Slot==other.Slot);}
 /// <summary>
 /// Runs after writes are committed. Boxes and Aio storage get NotifyStorageChange. A trash pile is
 /// removed only if it still holds Item with a count of 0.
 /// </summary>
 public void NotifyAfterCommit(){
  if(Kind==PortKind.Box||IsAio){
   if(Factory.factoryStorage==null||!Has(Factory.factoryStorage.storagePool,Index))return;
   StorageComponent b=Factory.factoryStorage.storagePool[Index];
   if(b!=null&&b.id==Index){b.NotifyStorageChange();return;}
  }else if(Kind==PortKind.Trash){
   GameData data=Factory.gameData;
   if(data!=null&&data.trashSystem!=null&&data.trashSystem.container!=null&&Has(data.trashSystem.container.trashObjPool,Index)&&data.trashSystem.container.trashObjPool[Index].item==Item&&data.trashSystem.container.trashObjPool[Index].count==0)data.trashSystem.RemoveTrash(Index);
  }
 }}
/// <summary>
/// Tier 0 selects MkI, tier 1 selects MkII, and any other tier selects MkIII.
/// </summary>
internal sealed class SprayAccount{public long MkIII,MkI,MkII;public long Get(int tier){return tier==1?MkII:tier==0?MkI:MkIII;}public void Set(int tier,long value){if(tier==0)MkI=value;else if(tier==1)MkII=value;else MkIII=value;}}
internal sealed class SaveState {
 /// <summary>
 /// The header value is written first and must match on import.
 /// </summary>
 const int Magic=0x51434E44;
 const int Version=2;
 const int MaximumAccounts=100000;
 public const long MaximumCredit=1000000000000000L;
 internal readonly Dictionary<int,SprayAccount> Accounts=new Dictionary<int,SprayAccount>();
 /// <summary>
 /// Missing planets get a new empty account, so lookups also add entries that are later saved.
 /// </summary>
 public SprayAccount ForPlanet(int planet){
  if(!Accounts.TryGetValue(planet,out SprayAccount value))Accounts.Add(planet,value=new SprayAccount());
  return value;
 }
 public void Clear(){Accounts.Clear();}
 /// <summary>
 /// Layout: magic, version and count, then for each account the planet id followed by MkIII, MkI
 /// and MkII as longs.
 /// </summary>
 public void Export(BinaryWriter writer){
  writer.Write(Magic);writer.Write(Version);writer.Write(Accounts.Count);
  foreach(KeyValuePair<int,SprayAccount> item in Accounts){
   SprayAccount account=item.Value;writer.Write(item.Key);writer.Write(account.MkIII);writer.Write(account.MkI);writer.Write(account.MkII);
  }
 }
 /// <summary>
 /// Version 1 stored only MkIII, so MkI and MkII read as 0. Everything is checked into a temporary
 /// map first, so a throw leaves the current accounts unchanged. Non-positive planets, duplicates
 /// and values outside 0 to MaximumCredit are rejected.
 /// </summary>
 public void Import(BinaryReader reader){
  int magic=reader.ReadInt32(),version=reader.ReadInt32();
  if(magic!=Magic||version!=1&&version!=Version)throw new InvalidDataException("Unsupported Quantum Conduit save data.");
  int count=reader.ReadInt32();
  if(count<0||count>MaximumAccounts)throw new InvalidDataException("Invalid planet account count.");
  var imported=new Dictionary<int,SprayAccount>();
  for(int index=0;index<count;index++){
   int planet=reader.ReadInt32();long mkIII=reader.ReadInt64(),mkI=version==1?0L:reader.ReadInt64(),mkII=version==1?0L:reader.ReadInt64();
   if(planet<=0||mkIII<0||mkIII>MaximumCredit||mkI<0||mkI>MaximumCredit||mkII<0||mkII>MaximumCredit||imported.ContainsKey(planet))throw new InvalidDataException("Invalid spray credit account.");
   imported.Add(planet,new SprayAccount{MkIII=mkIII,MkI=mkI,MkII=mkII});
  }
  Accounts.Clear();foreach(KeyValuePair<int,SprayAccount> item in imported)Accounts.Add(item.Key,item.Value);
 }
}
internal sealed class Options {
 public bool Enabled=true,Interstellar;
 public bool AutoSpray=true,AutoFillMecha=true;
 public bool SmartTankHydrogenOverflow;
 public int OperationsPerTick=2048,FractionatorStack=4;
 public double MillisecondsPerTick=.75;
}
internal static class TransferMath {
 /// <summary>
 /// Each taken item gets points/count, and leftover points go to the taker only beyond the items
 /// left behind. Example: count 4, points 10 gives 2 for one item, 7 for three and 10 for all four.
 /// Negative input yields 0.
 /// </summary>
 public static int Split(int count,int points,int take){
  if(count<=0||points<0||take<=0)return 0;int taken=Math.Min(count,take);int baseValue=points/count;
  return(int)((long)baseValue*taken+Math.Max(0,points%count-(count-taken)));
 }
 /// <summary>
 /// Finds the largest take up to min(count, wanted) whose split fits in room, using binary search
 /// because Split grows with take. The mid rounds up so lo always advances. Example: count 4,
 /// points 10, room 6 gives 2.
 /// </summary>
 public static int FitPoints(int count,int points,int wanted,int room){
  if(room<0||count<=0||points<0)return 0;int lo=0,hi=Math.Min(count,Math.Max(0,wanted));
  if(Split(count,points,hi)<=room)return hi;
  while(lo<hi){int mid=lo+(int)(((long)hi-lo+1)/2);if(Split(count,points,mid)<=room)lo=mid;else hi=mid-1;}
  return lo;
 }
 /// <summary>
 /// Negative factors count as 0 and the product saturates at int.MaxValue.
 /// </summary>
 public static int Multiply(int a,int b){return(int)Math.Min(int.MaxValue,(long)Math.Max(0,a)*Math.Max(0,b));}
}
 /// <summary>
 /// Double-buffered index of trash slots per planet. Each Step does one unit of work: clear one
 /// building list, or scan one slot. At the cursor end it swaps buffers, so ForPlanet sees the last
 /// complete pass. Entries can go stale, which is why Read checks planet and item again. Planet
 /// keys are never removed, so a planet may map to an empty reused list.
 /// </summary>
 internal sealed class TrashIndex {
  sealed class Map{
   public readonly Dictionary<int,List<int>> Planets=new Dictionary<int,List<int>>();
   public readonly List<List<int>> Lists=new List<List<int>>();
  }
  /// <summary>
  /// Scanning starts at slot 1, so slot 0 is never indexed.
  /// </summary>
  Map active=new Map(),building=new Map();int index=1,clear=0;
  public List<int> ForPlanet(int planet){List<int> slots;return active.Planets.TryGetValue(planet,out slots)?slots:null;}
  public void Step(GameData data){
   if(clear>=0&&clear<building.Lists.Count){building.Lists[clear++].Clear();return;}clear=-1;
   TrashContainer container=data.trashSystem==null?null:data.trashSystem.container;
   if(container==null||!Port.Has(container.trashObjPool,index)||!Port.Has(container.trashDataPool,index)||index>=container.trashCursor){
    Map swap=active;active=building;building=swap;index=1;clear=0;return;}
   int slot=index++;
   if(container.trashObjPool[slot].item<=0||container.trashObjPool[slot].count<=0)return;
   TrashData trashData=container.trashDataPool[slot];int planet=trashData.landPlanetId>0?trashData.landPlanetId:trashData.nearPlanetId;
   if(planet<=0)return;
   List<int> slots;if(!building.Planets.TryGetValue(planet,out slots)){slots=new List<int>();building.Planets.Add(planet,slots);building.Lists.Add(slots);}
   slots.Add(slot);
  }
 }
/// <summary>
/// Begin grants at least one operation and a deadline of at least 0.01 ms from now. Spend reads the
/// clock only on every 16th call, including the first. Once past the deadline it zeroes Remaining,
/// so every later call fails until the next Begin.
/// </summary>
internal sealed class WorkBudget {
 public int Remaining,Used;
 long deadline;
 public void Begin(int operations,double milliseconds){Remaining=Math.Max(1,operations);Used=0;deadline=Stopwatch.GetTimestamp()+(long)(Stopwatch.Frequency*Math.Max(.01,milliseconds)/1000);}
 public bool Spend(){if(Remaining<=0)return false;if((Used&15)==0&&Stopwatch.GetTimestamp()>=deadline){Remaining=0;return false;}Remaining--;Used++;return true;}
}
}
