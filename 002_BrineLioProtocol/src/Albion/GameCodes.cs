namespace BrineLio.Protocol.Albion;

// The game's own code numbers are not part of this source. The numbers below are placeholders,
// distinct within each enum; only the names are meant. Nothing else hard-codes a code's number.

/// <summary>Event codes, carried under parameter 252.</summary>
public enum EventCode : ushort
{
    Leave = 1,
    HealthUpdate = 2,
    HealthUpdates = 3,
    NewCharacter = 4,
    CharacterEquipmentChanged = 5,
    UpdateFame = 6,
    TakeSilver = 7,
    MightAndFavorReceivedEvent = 8,
    HarvestFinished = 9,
    UpdateMoney = 10,
    ActiveSpellEffectsUpdate = 11,
    FestivitiesUpdate = 12,
    Died = 13,
    OtherGrabbedLoot = 14,
    NewLootChest = 15,
    NewSimpleItem = 16,
    NewEquipmentItem = 17,
    NewLoot = 18,
    AttachItemContainer = 19,
    RewardGranted = 20,
    LootChestOpened = 21,
    PartyJoined = 22,
    PartyPlayerJoined = 23,
    PartyPlayerUpdated = 24,
    PartyPlayerLeft = 25,
    PartyDisbanded = 26,
}

/// <summary>Operation codes of requests and responses, carried under parameter 253.</summary>
public enum OperationCode : ushort
{
    Join = 1,
    InventoryMoveGivenItems = 2,
    AuctionBuyOffer = 3,
    AuctionSellSpecificItemRequest = 4,
    AuctionGetOffers = 5,
    AuctionGetRequests = 6,
    GetMailInfos = 7,
    ReadMail = 8,
    DeathRecap = 9,
}
