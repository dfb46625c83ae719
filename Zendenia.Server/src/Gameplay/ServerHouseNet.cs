/*
 * Connects client house requests to the server's house model. Initialize installs one handler per
 * request type in NetServices. Each handler runs TryBegin (rate limit, profile lookup, death
 * check) and then re-checks the player's horizontal distance. It hands the actual rule to
 * houses.Ownership, houses.Containers, HomeModuleService or DoorBreachService, then answers with a
 * notification and resends inventory, container or stall state. House snapshots go to a player
 * when they become ready, when they ask, and to every player whenever houses.Changed fires.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using Vec3=Zendenia.Core.Math.Vec3;
using UVec3=UnityEngine.Vector3;
namespace Zendenia.Server.Gameplay{public sealed class ServerHouseNet{public const float InteractionRange=3.2f;private const float SnapshotRange=120f;private readonly ServerRuntime runtime;private readonly ServerHouseSystem houses;private readonly RateLimiter limiter=new RateLimiter(24,10);public ServerHouseNet(ServerRuntime runtime,ServerHouseSystem houses){this.runtime=runtime??throw new ArgumentNullException(nameof(runtime));this.houses=houses??throw new ArgumentNullException(nameof(houses));}
/// <summary>
/// The previous PlayerReady delegate is captured and called first, so earlier subscribers still run
/// before the house snapshot is sent. Every other slot is simply overwritten. Calling this twice
/// would wrap PlayerReady again and subscribe BroadcastAll twice, which doubles every snapshot.
/// </summary>
public void Initialize(){var previousReady=NetServices.PlayerReady;NetServices.PlayerReady=net=>{previousReady?.Invoke(net);SendHousesNear(net);};NetServices.HouseRequestHandler=SendHousesNear;NetServices.ClaimDoorHandler=HandleClaimDoor;NetServices.ToggleDoorHandler=HandleToggleDoor;NetServices.PlaceHouseItemHandler=HandlePlaceHouseItem;NetServices.OpenContainerHandler=HandleOpenContainer;NetServices.ContainerTransferHandler=HandleContainerTransfer;NetServices.BarrelTakeHandler=HandleBarrelTake;NetServices.OpenStallHandler=HandleOpenStall;NetServices.StallListHandler=HandleStallList;NetServices.StallUnlistHandler=HandleStallUnlist;NetServices.StallBuyHandler=HandleStallBuy;NetServices.StallCollectHandler=HandleStallCollect;NetServices.ModuleActionHandler=HandleModuleAction;NetServices.DoorAttackHandler=HandleDoorAttack;houses.Changed+=BroadcastAll;}
/// <summary>
/// Only the Changed subscription is removed. The NetServices handler slots and the PlayerReady
/// wrapper stay assigned.
/// </summary>
public void Shutdown(){houses.Changed-=BroadcastAll;}
/// <summary>
/// Scans every owned house and keeps those whose XZ footprint lies within SnapshotRange of the
/// player. Reset is always true, so each message carries the whole nearby set. Players without a
/// connection are skipped silently.
/// </summary>
public void SendHousesNear(PlayerNet net){if(net==null||net.connectionToClient==null)return;Vec3 point=PlayerNet.ToVec3(net.transform.position);var infos=new List<HouseNetInfo>(8);foreach(var house in houses.Ownership.All)if(IsNear(point,house,SnapshotRange))infos.Add(ToNet(house));net.connectionToClient.Send(new HouseStateMessage{Reset=true,Houses=infos.ToArray()});}
/// <summary>
/// Runs on every houses.Changed, so one change rescans all houses once per connected player.
/// </summary>
private void BroadcastAll(){foreach(var net in runtime.AllPlayerNets())SendHousesNear(net);}
/// <summary>
/// Measures horizontal distance from the point to the house's bounding rectangle; each axis is zero
/// while the point is inside that axis's span, and Y is ignored. Example: bounds X 0..10, Z 0..10,
/// point X 13, Z 14 gives dx 3, dz 4, squared distance 25, which is within 120².
/// </summary>
private static bool IsNear(Vec3 point,HouseRecord house,float range){var b=house.Bounds;float dx=point.X<b.Min.X?b.Min.X-point.X:point.X>b.Max.X?point.X-b.Max.X:0f;float dz=point.Z<b.Min.Z?b.Min.Z-point.Z:point.Z>b.Max.Z?point.Z-b.Max.Z:0f;return dx*dx+dz*dz<=range*range;}
/// <summary>
/// The arrays are sized to the record lists. A null record leaves its element at the default value,
/// so indices still line up with the house's lists. A null guest list is sent as an empty array.
/// </summary>
private static HouseNetInfo ToNet(HouseRecord house){var containers=new HouseContainerNet[house.Containers?.Count??0];for(int i=0;i<containers.Length;i++){var c=house.Containers[i];if(c==null)continue;containers[i]=new HouseContainerNet{Id=c.Id,Type=c.Type,Position=ToVector3(c.Position),Yaw=c.Yaw,Version=c.Version,SlotCount=c.SlotCount,OwnerOnly=c.OwnerOnly};}var structures=new HouseStructureNet[house.Structures?.Count??0];for(int i=0;i<structures.Length;i++){var s=house.Structures[i];if(s==null)continue;structures[i]=new HouseStructureNet{Id=s.Id,Kind=(byte)s.Kind,Position=ToVector3(s.Position),Yaw=s.Yaw,Water=s.Water,Fuel=s.Fuel,Lit=s.Lit,Hp=s.Hp,Version=s.Version};}return new HouseNetInfo{HouseId=house.Id,OwnerId=house.OwnerId,BuildingId=house.BuildingId,DoorTier=house.DoorTier,DoorOpen=house.DoorOpen,DoorBroken=house.DoorBroken,DoorHp=house.DoorHp,DoorPosition=ToVector3(house.DoorPosition),DoorFacing=house.DoorFacing,DoorWidth=house.DoorWidth,DoorHeight=house.DoorHeight,BoundsMin=ToVector3(house.Bounds.Min),BoundsMax=ToVector3(house.Bounds.Max),Guests=house.Guests?.ToArray()??Array.Empty<int>(),Containers=containers,Structures=structures};}
private void HandleClaimDoor(PlayerNet net,uint buildingId,int doorwayIndex,string doorItemId){if(!TryBegin(net,"claim",out var player))return;
 // Only buildings in currently loaded chunks can be found.
 if(!houses.TryFindBuilding(buildingId,out var building)){Reply(net,"Здание не найдено в загруженных чанках.");return;}
 // Public-camp houses are refused here before any claim attempt.
 var existing=houses.Ownership.FindByBuilding(buildingId);if(existing!=null&&existing.PublicCamp){Reply(net,"Дома в лагерях открыты для всех — их нельзя захватить.");return;}
 // A blank door item id becomes null, leaving the choice to TryClaim. The inventory is resent
 // after success, and the reply shows the door tier and the container cap for that tier.
 Vec3 point=PlayerNet.ToVec3(net.transform.position);string item=string.IsNullOrWhiteSpace(doorItemId)?null:doorItemId;if(!houses.Ownership.TryClaim(player,building,doorwayIndex,item,point,out var house,out string error)){Reply(net,error);return;}runtime.Items.SendInventory(net);Reply(net,$"Дверь установлена. Дом #{house.Id} теперь ваш (дверь {Roman(house.DoorTier)}, хранилищ до {houses.Ownership.MaxContainersFor(house.DoorTier)}).");}
/// <summary>
/// The door radius of 4 is measured to the door itself, not to the house bounds.
/// </summary>
private void HandleToggleDoor(PlayerNet net,int houseId,bool open){if(!TryBegin(net,"door",out var player))return;var house=houses.Ownership.Get(houseId);if(house==null){Reply(net,$"Дом #{houseId} не найден.");return;}if(!InRange(net,house.DoorPosition,4f)){Reply(net,"Подойдите ближе к двери.");return;}
 // The reply uses newOpen as reported by TryToggleDoor, not the requested state.
 if(!houses.Ownership.TryToggleDoor(player,house.Id,open,out bool newOpen,out string error)){Reply(net,error);return;}Reply(net,newOpen?"Дверь открыта.":"Дверь закрыта.");}
private void HandlePlaceHouseItem(PlayerNet net,int houseId,string itemId,UVec3 position,float yaw){if(!TryBegin(net,"place",out var player))return;if(string.IsNullOrEmpty(itemId)){Reply(net,"Не выбран предмет для установки.");return;}
 // Distance is checked against the requested placement point. Whether that point lies in the house
 // is left to TryPlaceItem.
 if(!InRange(net,ToVec3(position),4f)){Reply(net,"Слишком далеко от точки установки.");return;}
 // Yaw snaps to the nearest multiple of 90: 134 gives 1.49, rounded to 1, so 90. Mathf.Round sends
 // .5 to the even integer, so 45 gives 0 and 135 gives 180. The road test and the collision grid
 // are passed on for placement checks.
 Vec3 point=ToVec3(position);float rounded=UnityEngine.Mathf.Round(yaw/90f)*90f;if(!houses.Ownership.TryPlaceItem(player,houseId,itemId,point,rounded,houses.IsRoad,Zendenia.Core.World.GameWorld.Collision.Grid,out var container,out var structure,out string error)){Reply(net,error);return;}
 // The message depends on which out value TryPlaceItem filled: a container, a structure, or
 // neither.
 runtime.Items.SendInventory(net);if(container!=null)Reply(net,$"Установлено: {ItemCatalog.DisplayName(container.Type)} (хранилище #{container.Id}).");else if(structure!=null)Reply(net,$"Установлено: {ItemCatalog.DisplayName(itemId)}. Подойдите и нажмите F.");else Reply(net,"Предмет установлен.");}
/// <summary>
/// Every failure after the house lookup also sends a close message, so an open container view on
/// the client is dismissed. Checks run in order: house, container, access, owner-only safe, then a
/// 3.5 radius.
/// </summary>
private void HandleOpenContainer(PlayerNet net,int houseId,int containerId){if(!TryBegin(net,"open",out var player))return;var house=houses.Ownership.Get(houseId);if(house==null){CloseContainer(net);return;}var container=house.FindContainer(containerId);if(container==null){Reply(net,"Хранилище не найдено.");CloseContainer(net);return;}if(!houses.Ownership.HasAccess(house,player.Id)){Reply(net,"Это чужой дом. Хранилище недоступно.");CloseContainer(net);return;}if(container.OwnerOnly&&house.OwnerId!=player.Id){Reply(net,"Сейф открывается только владельцем дома.");CloseContainer(net);return;}if(!InRange(net,container.Position,3.5f)){Reply(net,"Подойдите ближе к хранилищу.");CloseContainer(net);return;}SendContainer(net,house,container);}
/// <summary>
/// Direction 0 deposits and any other value withdraws. The count is clamped to 1..9999, so 0 or -5
/// becomes 1. expectedVersion goes to the container service. On failure the current container state
/// is resent so the client can resync.
/// </summary>
private void HandleContainerTransfer(PlayerNet net,int houseId,int containerId,int direction,int slot,int count,uint expectedVersion){if(!TryBegin(net,"transfer",out var player))return;var house=houses.Ownership.Get(houseId);var container=house?.FindContainer(containerId);if(house==null||container==null){CloseContainer(net);return;}if(!InRange(net,container.Position,3.5f)){Reply(net,"Подойдите ближе к хранилищу.");CloseContainer(net);return;}count=UnityEngine.Mathf.Clamp(count,1,9999);bool ok;string error;if(direction==0)ok=houses.Containers.TryDeposit(player,house.Id,container.Id,slot,count,expectedVersion,out error);else ok=houses.Containers.TryWithdraw(player,house.Id,container.Id,slot,count,expectedVersion,out error);if(!ok){Reply(net,error);SendContainer(net,house,container);return;}runtime.Items.SendInventory(net);SendContainer(net,house,container);}
/// <summary>
/// One unit is requested per call. The reply reads barrel.Water after the take, so it shows what
/// remains.
/// </summary>
private void HandleBarrelTake(PlayerNet net,int houseId,int structureId){if(!TryBegin(net,"barrel",out var player))return;var house=houses.Ownership.Get(houseId);var barrel=house?.FindStructure(structureId);if(house==null||barrel==null||barrel.Kind!=HouseStructureKind.RainBarrel){Reply(net,"Бочка не найдена.");return;}if(!InRange(net,barrel.Position,3.8000002f)){Reply(net,"Подойдите ближе к бочке.");return;}if(!houses.Ownership.TryTakeBarrelWater(player,house.Id,barrel.Id,1,out int collected,out string error)){Reply(net,error);return;}runtime.Items.SendInventory(net);Reply(net,$"Собрано воды: {collected}. В бочке осталось {barrel.Water}/{10}.");}
/// <summary>
/// Failures also close the stall view on the client.
/// </summary>
private void HandleOpenStall(PlayerNet net,int houseId,int structureId){if(!TryBegin(net,"stall",out var player))return;var house=houses.Ownership.Get(houseId);var stall=house?.FindStructure(structureId);if(house==null||stall==null||stall.Kind!=HouseStructureKind.Stall){Reply(net,"Лавка не найдена.");CloseStall(net);return;}if(!InRange(net,stall.Position,4f)){Reply(net,"Подойдите ближе к прилавку.");CloseStall(net);return;}SendStall(net,house,stall,player);}
/// <summary>
/// On failure the stall is resent, so the client's listings match the server again.
/// </summary>
private void HandleStallList(PlayerNet net,int houseId,int structureId,int stallSlot,int inventorySlot,int count,int price,string currencyId){if(!TryBegin(net,"stall_list",out var player))return;var house=houses.Ownership.Get(houseId);var stall=house?.FindStructure(structureId);if(house==null||stall==null||stall.Kind!=HouseStructureKind.Stall){Reply(net,"Лавка не найдена.");return;}if(!InRange(net,stall.Position,4f)){Reply(net,"Подойдите ближе к прилавку.");return;}if(!houses.Ownership.TryListOnStall(player,house.Id,stall.Id,stallSlot,inventorySlot,count,price,currencyId,out string error)){Reply(net,error);SendStall(net,house,stall,player);return;}runtime.Items.SendInventory(net);Reply(net,"Товар выставлен на витрину.");SendStall(net,house,stall,player);}
private void HandleStallUnlist(PlayerNet net,int houseId,int structureId,int stallSlot){if(!TryBegin(net,"stall_unlist",out var player))return;var house=houses.Ownership.Get(houseId);var stall=house?.FindStructure(structureId);if(house==null||stall==null||stall.Kind!=HouseStructureKind.Stall){Reply(net,"Лавка не найдена.");return;}if(!houses.Ownership.TryUnlist(player,house.Id,stall.Id,stallSlot,out string error)){Reply(net,error);SendStall(net,house,stall,player);return;}runtime.Items.SendInventory(net);Reply(net,"Товар снят с витрины.");SendStall(net,house,stall,player);}
/// <summary>
/// expectedVersion lets TryBuyFromStall refuse a purchase if the stall changed since the client
/// last saw it.
/// </summary>
private void HandleStallBuy(PlayerNet net,int houseId,int structureId,int stallSlot,uint expectedVersion){if(!TryBegin(net,"stall_buy",out var player))return;var house=houses.Ownership.Get(houseId);var stall=house?.FindStructure(structureId);if(house==null||stall==null||stall.Kind!=HouseStructureKind.Stall){Reply(net,"Лавка не найдена.");return;}if(!InRange(net,stall.Position,4f)){Reply(net,"Подойдите ближе к прилавку.");return;}if(!houses.Ownership.TryBuyFromStall(player,house.Id,stall.Id,stallSlot,expectedVersion,out string error)){Reply(net,error);SendStall(net,house,stall,player);return;}runtime.Items.SendInventory(net);Reply(net,"Покупка совершена.");SendStall(net,house,stall,player);}
/// <summary>
/// The stall is found from the house rather than from a structure id, and the range check uses that
/// stall's position.
/// </summary>
private void HandleStallCollect(PlayerNet net,int houseId){if(!TryBegin(net,"stall_collect",out var player))return;var house=houses.Ownership.Get(houseId);if(house==null){Reply(net,"Дом не найден.");return;}var stall=house.FindStall();if(stall==null){Reply(net,"У этого дома нет лавки.");return;}if(!InRange(net,stall.Position,4f)){Reply(net,"Подойдите ближе к прилавку.");return;}if(!houses.Ownership.TryCollectPayout(player,house.Id,out int collected,out string error)){Reply(net,error);return;}runtime.Items.SendInventory(net);Reply(net,$"Выручка получена: {collected}.");SendStall(net,house,stall,player);}
/// <summary>
/// Action codes: for a stove, 1 cooks and any other value lights it; beds need 2; workbenches need
/// 3.
/// </summary>
private void HandleModuleAction(PlayerNet net,int houseId,int structureId,byte action){if(!TryBegin(net,"module",out var player))return;
 var house=houses.Ownership.Get(houseId);var structure=house?.FindStructure(structureId);if(house==null||structure==null){Reply(net,"Модуль не найден.");return;}
 if(!InRange(net,structure.Position,3.9f)){Reply(net,"Подойдите ближе.");return;}
 if(!houses.Ownership.HasAccess(house,player.Id)){Reply(net,"Это чужой дом.");return;}
 // Ensures an inventory exists before player.Inventory is read below.
 runtime.Items.Inventories.Ensure(player);
 switch(structure.Kind){
 case HouseStructureKind.Stove:
  // The service message is shown on both success and failure. The early return skips the inventory
  // resend and persistence.
  if(action==1){if(!HomeModuleService.TryCook(structure,player.Inventory,out string w)){Reply(net,w);return;}Reply(net,w);}
  else{if(!HomeModuleService.TryLightStove(structure,player.Inventory,out string l)){Reply(net,l);return;}Reply(net,l);}
  // After a stove action the inventory is resent, the house is marked changed and the player is
  // saved.
  runtime.Items.SendInventory(net);houses.MarkChanged();runtime.Backend.UpsertPlayer(player);break;
 case HouseStructureKind.Bed:case HouseStructureKind.SleepingBag:
  if(action!=2){Reply(net,"Кровать ждёт отдыха.");break;}
  // Pressing again while sleeping gets the player up, with no cooldown check.
  if(net.Sleeping){net.Sleeping=false;Reply(net,"Вы встали с кровати.");break;}
  long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  // The cooldown is 300 real seconds since LastSleepUnix, and 0 counts as never slept. Example:
  // last 1000, now 1200 gives 200, so the player is refused.
  if(player.LastSleepUnix>0&&now-player.LastSleepUnix<300){Reply(net,"Вы только что спали. Дайте себе хотя бы игровой час.");break;}
  // For this public-camp building, sleeping costs tickets.
  if(house.PublicCamp&&house.BuildingId==7101){
   var inv0=runtime.Items.Inventories.Ensure(player);
   const int fee=15;
   // The count is checked first so a shortfall gets a clear message. TryRemove can still fail
   // afterwards.
   if(inv0==null||inv0.CountOf("ticket")<fee){Reply(net,$"Ночлег на Холме Мельниц стоит {fee} талонов.");break;}
   if(!inv0.TryRemove("ticket",fee,out var taken)){Reply(net,"Не удалось оплатить ночлег.");break;}
   runtime.Items.SendInventory(net);
   Reply(net,$"Оплачено {fee} талонов за ночлег.");
  }
  // The bed position and house id are stored on the connection's PlayerNet.
  net.Sleeping=true;net.SleepBedPosition=structure.Position;net.SleepBedHouseId=house.Id;
  runtime.CountSleepers(out int online,out int count);
  // Needed sleepers are 70% of online players, rounded up: 5 online gives 3.5, so 4; 1 gives 1; 0
  // gives 0.
  int needed=UnityEngine.Mathf.CeilToInt(online*0.70f);
  Reply(net,$"Вы легли спать. В кроватях: {count}/{needed} (нужно 70% игроков). Нажмите F ещё раз, чтобы встать.");break;
 case HouseStructureKind.Workbench:
  if(action!=3){Reply(net,"Верстак готов к работе.");break;}
  // The repair message is shown whether or not the repair succeeds. Only success resends the
  // inventory and saves.
  bool okRepair=HomeModuleService.TryRepairAtWorkbench(player,house,out string repairMessage);
  Reply(net,repairMessage);if(!okRepair)break;
  runtime.Items.SendInventory(net);houses.MarkChanged();runtime.Backend.UpsertPlayer(player);break;
 default:Reply(net,"Этот модуль нельзя использовать.");break;}}
/// <summary>
/// Each call is one hit using the tool's per-second values. Checks run in order: house, 4.1 radius,
/// no access, lock not broken, door closed. Tool wear, clamped suspicion growth and the timestamp
/// in round-trip "o" format are applied before saving. A broken lock adds a system chat line;
/// otherwise the remaining door HP is shown.
/// </summary>
private void HandleDoorAttack(PlayerNet net,int houseId){if(!TryBegin(net,"breach",out var player))return;var house=houses.Ownership.Get(houseId);if(house==null){Reply(net,"Дом не найден.");return;}if(!InRange(net,house.DoorPosition,4.1f)){Reply(net,"Подойдите ближе к двери.");return;}if(houses.Ownership.HasAccess(house,player.Id)){Reply(net,"Это ваша дверь — её не нужно взламывать.");return;}if(house.DoorBroken){Reply(net,"Замок уже сломан, дверь открыта.");return;}if(house.DoorOpen){Reply(net,"Дверь уже открыта.");return;}runtime.Items.Inventories.Ensure(player);var tool=DoorBreachService.BestTool(player.Inventory);bool broke=DoorBreachService.ApplyDamage(house,tool.DamagePerSecond);if(!string.IsNullOrEmpty(tool.ItemId)){HomeModuleService.TryWearToolItem(player.Inventory,tool.ItemId,tool.WearPerSecond,out bool wore);if(wore)Reply(net,$"{ItemCatalog.DisplayName(tool.ItemId)} сломался от удара.");}player.Body??=new BodyState();player.Body.Suspicion=SuspicionMath.Clamp(player.Body.Suspicion+tool.NoisePerSecond);house.UpdatedAt=DateTime.UtcNow.ToString("o");houses.MarkChanged();runtime.Items.SendInventory(net);runtime.Backend.UpsertPlayer(player);if(broke){Reply(net,"Замок сломан. Дверь открыта — но вас услышали.");runtime.Chat.SendSystem(net,"Дверь взломана. Подозрение выросло.");}else Reply(net,$"Удар по двери: {tool.DamagePerSecond:0} урона. Осталось {house.DoorHp:0}/{DoorBreachService.DoorMaxHp(house):0}.");}
/// <summary>
/// EnsureShape runs before Slots is read. A null or empty slot is sent as an empty id with count 0.
/// </summary>
private static void SendContainer(PlayerNet net,HouseRecord house,HouseContainerRecord container){if(net==null||net.connectionToClient==null)return;container.EnsureShape();var slots=new NetItemStack[container.Slots.Count];for(int i=0;i<slots.Length;i++){var slot=container.Slots[i];slots[i]=new NetItemStack{ItemId=slot!=null&&!slot.IsEmpty?slot.ItemId:string.Empty,Count=slot!=null&&!slot.IsEmpty?slot.Count:0};}net.connectionToClient.Send(new ContainerStateMessage{Close=false,HouseId=house.Id,ContainerId=container.Id,Type=container.Type,SlotCount=container.SlotCount,OwnerOnly=container.OwnerOnly,Version=container.Version,Slots=slots});}
private static void CloseContainer(PlayerNet net){if(net==null||net.connectionToClient==null)return;net.connectionToClient.Send(new ContainerStateMessage{Close=true});}
/// <summary>
/// Always exactly 8 listing entries are sent. Missing entries are blank with currency "ticket", and
/// TaxPercent is fixed at 5.
/// </summary>
private static void SendStall(PlayerNet net,HouseRecord house,HouseStructureRecord stall,PlayerRecord viewer){if(net==null||net.connectionToClient==null)return;var listings=new NetStallListing[8];for(int i=0;i<listings.Length;i++){var item=stall.Listings!=null&&i<stall.Listings.Count?stall.Listings[i]:null;listings[i]=new NetStallListing{ItemId=item?.ItemId??string.Empty,Count=item?.Count??0,Price=item?.Price??0,CurrencyId=item!=null?item.CurrencyId:"ticket"};}
 // The first non-empty payout slot sets the currency, and only slots of that currency are summed.
 // Example: ticket 10, coin 3, ticket 5 reports 15 tickets; the coins are not counted.
 string payoutCurrency="ticket";int payoutCount=0;if(house.PendingPayout!=null)for(int i=0;i<house.PendingPayout.Count;i++){var slot=house.PendingPayout[i];if(slot==null||slot.IsEmpty)continue;if(payoutCount<=0)payoutCurrency=slot.ItemId;if(slot.ItemId==payoutCurrency)payoutCount+=slot.Count;}
 net.connectionToClient.Send(new StallStateMessage{Close=false,HouseId=house.Id,StructureId=stall.Id,Version=stall.Version,IsOwner=viewer!=null&&viewer.Id==house.OwnerId,TaxPercent=5,PayoutCount=payoutCount,PayoutCurrencyId=payoutCurrency,Listings=listings});}
private static void CloseStall(PlayerNet net){if(net==null||net.connectionToClient==null)return;net.connectionToClient.Send(new StallStateMessage{Close=true});}
/// <summary>
/// A null net or a player id of 0 or less fails silently. The rate key is action plus player id, so
/// each action has its own budget, measured in unscaled time. record stays null whenever false is
/// returned.
/// </summary>
private bool TryBegin(PlayerNet net,string action,out PlayerRecord record){record=null;if(net==null||net.PlayerId<=0)return false;if(!limiter.TryAcquire($"{action}:{net.PlayerId}",UnityEngine.Time.unscaledTimeAsDouble)){Reply(net,"Не так быстро.");return false;}record=runtime.Players.Get(net.PlayerId);if(record==null){Reply(net,"Профиль не найден.");return false;}if(!DeathRules.CanAct(record)){Reply(net,"Вы мертвы. Нажмите «Возродиться».");return false;}return true;}
/// <summary>
/// Compares squared horizontal distances and ignores height. Example: offsets 3 and 4 give 25,
/// which is within a range of 5.
/// </summary>
private static bool InRange(PlayerNet net,Vec3 point,float range){Vec3 player=PlayerNet.ToVec3(net.transform.position);float dx=player.X-point.X,dz=player.Z-point.Z;return dx*dx+dz*dz<=range*range;}
/// <summary>
/// Empty text is dropped, so a failed call with an empty error shows nothing.
/// </summary>
private static void Reply(PlayerNet net,string text){if(net==null||string.IsNullOrEmpty(text))return;net.connectionToClient?.Send(new NotificationMessage{Text=text});}
/// <summary>
/// Tiers 1 to 3 become Roman numerals; any other tier is printed in decimal, so 4 prints "4".
/// </summary>
private static string Roman(int tier)=>tier switch
 {
  1 => "I",
  2 => "II",
  3 => "III",
  _ => tier.ToString(),
 };
/// <summary>
/// Component-wise conversions between the core Vec3 and Unity's Vector3.
/// </summary>
private static UVec3 ToVector3(Vec3 value)=>new UVec3(value.X,value.Y,value.Z);private static Vec3 ToVec3(UVec3 value)=>new Vec3(value.x,value.y,value.z);} }
