using BrineLio.Protocol.Photon;
using System.Text.Json;

namespace BrineLio.Protocol.Albion;

/// <summary>
/// The Albion online dialect of Photon. Solid entries only — unknown events and
/// operations are counted and ignored instead of guessed.
/// </summary>
public sealed class AlbionMessageDecoder
{
    /// <summary>Decode diagnostics. Read at the end of a capture for the log and the export.</summary>
    public AlbionStatistics Statistics { get; } = new();

    // Photon carries the event code under 252 and the operation code under 253. A code above the
    // highest known one is resolved through its high byte when its low byte is zero; anything
    // else is left as it is and ends up ignored.
    private static readonly ushort MaxOperationCode = Enum.GetValues<OperationCode>().Max(c => (ushort)c);
    /// <summary>
    /// Both maxima come from the highest value in each enum, so adding an enum member raises the
    /// bound that TryResolveCode checks codes against.
    /// </summary>
    private static readonly ushort MaxEventCode = Enum.GetValues<EventCode>().Max(c => (ushort)c);
    private const byte EventCodeKey = 252;
    private const byte OperationCodeKey = 253;

    /// <summary>
    /// Messages that are not events, responses or requests fall through the switch and are not
    /// counted in the statistics at all.
    /// </summary>
    public void Decode(PhotonMessage message, DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        switch (message)
        {
            case PhotonEvent evt:
                if (TryResolveCode(evt.Parameters, EventCodeKey, MaxEventCode, out var eventRaw))
                {
                    // The code is counted before it is dispatched, so ignored codes still appear
                    // in the statistics alongside the decoded ones.
                    Statistics.Add(MessageKind.Event, eventRaw);
                    DecodeEvent((EventCode)eventRaw, evt.Parameters, timestamp, output);
                }
                break;
            case PhotonResponse response:
                if (TryResolveCode(response.Parameters, OperationCodeKey, MaxOperationCode, out var responseRaw))
                {
                    Statistics.Add(MessageKind.Response, responseRaw);
                    DecodeResponse((OperationCode)responseRaw, response.Parameters, response.ReturnCode, timestamp, output);
                }
                break;
            case PhotonRequest request:
                if (TryResolveCode(request.Parameters, OperationCodeKey, MaxOperationCode, out var requestRaw))
                {
                    Statistics.Add(MessageKind.Request, requestRaw);
                    DecodeRequest((OperationCode)requestRaw, request.Parameters, timestamp, output);
                }
                break;
        }
    }

    private bool TryResolveCode(
        IReadOnlyDictionary<byte, object> parameters,
        byte key,
        ushort maxKnown,
        out ushort code)
    {
        // A message with no code parameter is counted as codeless and never reaches a handler.
        if (!ParameterReader.TryGetInt64(parameters, key, out var raw))
        {
            Statistics.AddWithoutCode();
            code = 0;
            return false;
        }

        // A code that arrived sign-extended as a short is reinterpreted as its unsigned value.
        if (raw is < 0 and >= short.MinValue) raw = (ushort)(short)raw;
        // Anything still negative or above 65535 after the short reinterpretation is rejected. For
        // example, -1 has already become 65535 and passes, while 70000 fails here.
        if (raw is < 0 or > ushort.MaxValue)
        {
            Statistics.AddWithoutCode();
            code = 0;
            return false;
        }

        code = unchecked((ushort)raw);
        // Codes within the known range need no further resolution.
        if (code <= maxKnown)
            return true;
        // A known code shifted into the high byte is taken from there.
        if ((code & 0xFF) == 0 && code >> 8 <= maxKnown)
            code = (ushort)(code >> 8);
        // Returns true even when the code stays above the known range. Such a code is counted and
        // then lands in the default arm of the switch, where it is ignored. For example, with a
        // maximum of 300, 0x0500 becomes 5, but 0x0501 stays 1281.
        return true;
    }

    private void DecodeEvent(
        EventCode code,
        IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // UpdateMoney only identifies the local player from key 0; it does not decode the money
        // itself. Each handler returns false only when a message it claims cannot be read.
        bool decoded = code switch
        {
            EventCode.HealthUpdate or EventCode.HealthUpdates
                => DecodeHealthUpdates(parameters, timestamp, output),
            EventCode.NewCharacter => DecodeNewCharacter(parameters, timestamp, output),
            EventCode.CharacterEquipmentChanged => DecodeEquipmentChanged(parameters, timestamp, output),
            EventCode.UpdateFame => DecodeUpdateFame(parameters, timestamp, output),
            EventCode.TakeSilver => DecodeTakeSilver(parameters, timestamp, output),
            EventCode.MightAndFavorReceivedEvent => DecodeMightAndFavor(parameters, timestamp, output),
            EventCode.HarvestFinished
                => DecodeHarvestFinished(parameters, timestamp, output),
            EventCode.UpdateMoney => IdentifyLocalPlayer(parameters, timestamp, output),
            EventCode.Leave => DecodeLeave(parameters, timestamp, output),
            EventCode.ActiveSpellEffectsUpdate => DecodeSpellEffects(parameters, timestamp, output),
            EventCode.FestivitiesUpdate => DecodeFestivities(parameters, timestamp, output),
            EventCode.Died => DecodeDied(parameters, timestamp, output),
            EventCode.OtherGrabbedLoot => DecodeGrabbedLoot(parameters, timestamp, output),
            EventCode.NewLootChest => DecodeLootChest(parameters, timestamp, output),
            EventCode.NewSimpleItem => DecodeItem(parameters, timestamp, output, isEquipment: false),
            EventCode.NewEquipmentItem => DecodeItem(parameters, timestamp, output, isEquipment: true),
            EventCode.NewLoot => ParameterReader.TryGetInt64(parameters, 0, out var containerObjectId)
                ? Add(output, new LootContainerAppeared(timestamp, containerObjectId)) : false,
            EventCode.AttachItemContainer => ParameterReader.TryGetInt64(parameters, 0, out var containerOwnerId)
                && ParameterReader.TryGetGuid(parameters, 1, out var containerGuid)
                    ? Add(output, new ItemContainerOpened(timestamp, containerOwnerId, containerGuid)) : false,
            EventCode.RewardGranted => DecodeReward(parameters, timestamp, output),
            EventCode.LootChestOpened => ParameterReader.TryGetInt64(parameters, 0, out var openedChestId)
                ? Add(output, new ChestOpened(timestamp, openedChestId)) : false,
            EventCode.PartyJoined => DecodePartyJoined(parameters, timestamp, output),
            EventCode.PartyPlayerJoined => DecodePartyMember(parameters, timestamp, output, required: true),
            EventCode.PartyPlayerUpdated => DecodePartyMember(parameters, timestamp, output, required: false),
            EventCode.PartyPlayerLeft => DecodePartyLeft(parameters, timestamp, output),
            EventCode.PartyDisbanded => Add(output, new PartyDisbanded(timestamp)),
            _ => true, // Ignored, not undecodable
        };
        // Only handler failures are counted here, because the default arms return true.
        if (!decoded)
            Statistics.AddDecodeFailure();
    }

    private void DecodeRequest(OperationCode code, IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        bool decoded = code switch
        {
            OperationCode.InventoryMoveGivenItems =>
                    DecodeItemsMoved(parameters, timestamp, output),
            OperationCode.AuctionBuyOffer or OperationCode.AuctionSellSpecificItemRequest =>
                DecodeTradeRequest(code, parameters, timestamp, output),
            _ => true, // Ignored, not undecodable
        };
        if (!decoded)
            Statistics.AddDecodeFailure();
    }

    private void DecodeResponse(OperationCode code, IReadOnlyDictionary<byte, object> parameters,
        short returnCode, DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        // A trade answer counts as successful only when the Photon return code is 0. Every other
        // return code is recorded as a failed trade.
        bool decoded = code switch
        {
            OperationCode.AuctionBuyOffer or OperationCode.AuctionSellSpecificItemRequest =>
                    Add(output, new AuctionTradeAnswered(timestamp, code == OperationCode.AuctionBuyOffer, returnCode == 0)),
            OperationCode.GetMailInfos => DecodeMailInfos(parameters, timestamp, output),
            OperationCode.ReadMail => DecodeReadMail(parameters, timestamp, output),
            OperationCode.Join => DecodeJoin(parameters, timestamp, output),
            OperationCode.DeathRecap => DecodeDeathRecap(parameters, timestamp, output),
            OperationCode.AuctionGetOffers or OperationCode.AuctionGetRequests =>
                DecodeMarketOrders(parameters, timestamp, output),
            _ => true, // Ignored, not undecodable
        };
        if (!decoded)
            Statistics.AddDecodeFailure();
    }

    // 0 the object id, 2 the health, 3 the change, 6 the causer, 7 the spell; parallel
    // arrays when several objects changed in one message.
    private static bool DecodeHealthUpdates(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        // The entry count is taken from the length of the health array. When health arrives as a
        // scalar, the message holds exactly one update and ElementOrScalar reads the scalar for
        // index 0.
        int count = ParameterReader.ArrayLength(parameters, 2) ?? 1;
        bool decoded = false;
        for (int i = 0; i < count; ++i)
        {
            // An entry lacking an id or a health value is skipped. The message fails only when no
            // entry at all could be read.
            if (ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 0, i), out var id)
                && ParameterReader.TryConvertToDouble(ParameterReader.ElementOrScalar(parameters, 2, i), out var health))
            {
                double change = ParameterReader.TryConvertToDouble(ParameterReader.ElementOrScalar(parameters, 3, i), out var raw)
                    ? raw : 0;
                long? causerId = ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 6, i), out var causer)
                    ? causer : null;
                // A negative spell index is treated as absent rather than passed on.
                int? spellIndex = ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 7, i), out var spell) && spell >= 0
                    ? (int)spell : null;
                output.Add(new HealthChanged(timestamp, id, causerId, health, change, spellIndex));
                decoded = true;
            }
        }
        return decoded;
    }

    // 0 id, 1 name, 7 the GUID, equipment from 40.
    private static bool DecodeNewCharacter(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var id)
            || !ParameterReader.TryGetString(parameters, 1, out var name))
            return false;
        output.Add(new CharacterAppeared(timestamp, id, name, ParameterReader.Equipment(parameters, 40),
            parameters.TryGetValue(7, out var guid) && guid is byte[] g && g.Length == 16
                ? new Guid(g) : null));
        return true;
    }

    // 0 the character, equipment from 2.
    private static bool DecodeEquipmentChanged(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var character))
            return false;
        output.Add(new EquipmentChanged(timestamp, character, ParameterReader.Equipment(parameters, 2)));
        return true;
    }

    // 2 the fame gained, 4 the kill fame when positive; both fixed point ×10000.
    private static bool DecodeUpdateFame(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 2, out var gained))
            return false;
        // The id at key 0 is also reported as the local player. Its result is not checked, so fame
        // is still recorded when the id is missing.
        IdentifyLocalPlayer(parameters, timestamp, output);
        // Fixed point ×10000: a raw value of 12345678 is 1234.5678 fame.
        output.Add(new FameGained(timestamp, gained / 10000.0));
        // Kill fame of zero or below produces no message.
        if (ParameterReader.TryGetInt64(parameters, 4, out var kill) && kill > 0)
            output.Add(new FameCreditsGained(timestamp, kill / 10000.0));
        return true;
    }

    private static bool DecodeMightAndFavor(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        // A tally is read only when its half of the payload is actually there.
        bool hasMight = ParameterReader.TryGetInt64(parameters, 1, out var might);
        bool hasFavor = ParameterReader.TryGetInt64(parameters, 4, out var favor);
        // Either tally alone is enough. The missing one is reported as 0.
        if (!hasMight && !hasFavor)
            return false;
        output.Add(new MightAndFavorGained(timestamp,
            (hasMight ? might : 0) / 10000.0,
            (hasFavor ? favor : 0) / 10000.0));
        return true;
    }

    // 3 the amount, 5 the part deducted from it, 0 the collector.
    private static bool DecodeTakeSilver(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 3, out var amount))
            return false;
        // A missing deduction counts as 0.
        long deducted = ParameterReader.TryGetInt64(parameters, 5, out var d) ? d : 0;
        // For example, an amount of 50000 with 5000 deducted gives (50000 - 5000) / 10000 = 4.5
        // silver.
        output.Add(new SilverGained(timestamp, (amount - deducted) / 10000.0,
            ParameterReader.TryGetInt64(parameters, 0, out var collectorId) ? collectorId : null));
        return true;
    }

    private static bool DecodeHarvestFinished(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 4, out var itemIndex)
            || !ParameterReader.TryGetInt64(parameters, 5, out var quantity))
            return false;
        // Keys 6 and 7 are optional and default to 0. They are added to the quantity in the second count,
        // while key 4 is reported on its own.
        long firstExtra = ParameterReader.TryGetInt64(parameters, 6, out var w) ? w : 0;
        long secondExtra = ParameterReader.TryGetInt64(parameters, 7, out var r) ? r : 0;
        output.Add(new ResourceGathered(timestamp, (int)itemIndex, (int)(quantity + firstExtra + secondExtra),
            ParameterReader.TryGetInt64(parameters, 0, out var harvesterId) ? harvesterId : null));
        return true;
    }

    // 1 item index, 3 amount.
    private static bool DecodeReward(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // Item index and count must fit in an int, and the count must be positive, so the casts below
        // cannot wrap.
        if (!ParameterReader.TryGetInt64(parameters, 1, out var itemIndex)
            || !ParameterReader.TryGetInt64(parameters, 3, out var count)
            || itemIndex < 0 || itemIndex > int.MaxValue || count <= 0 || count > int.MaxValue)
            return false;
        output.Add(new ItemRewarded(timestamp, (int)itemIndex, (int)count));
        return true;
    }

    private static bool IdentifyLocalPlayer(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var character))
            return false;
        output.Add(new LocalPlayerIdentified(timestamp, character));
        return true;
    }

    private static bool DecodeItem(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output, bool isEquipment)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var instance)
            || !ParameterReader.TryGetInt64(parameters, 1, out var itemId))
            return false;
        // A missing quantity means a single item.
        int count = ParameterReader.TryGetInt64(parameters, 2, out var quantity) ? (int)quantity : 1;
        // The estimated value uses the same ×10000 fixed point as the other tallies and is 0 when absent.
        double estimatedValue = ParameterReader.TryGetInt64(parameters, 4, out var f) ? f / 10000.0 : 0;
        output.Add(new ItemAppeared(timestamp, instance, (int)itemId, count, estimatedValue,
            isEquipment && ParameterReader.TryGetInt64(parameters, 7, out var quality)
                ? (int)quality : null));
        return true;
    }

    // 0/2 the source and the target container, 4/5 the item ids and amounts.
    private static bool DecodeItemsMoved(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // The number of entries follows the length of the item-id array. An empty or missing array
        // fails the message together with a missing source or target.
        int count = ParameterReader.ArrayLength(parameters, 4) ?? 0;
        if (!ParameterReader.TryGetGuid(parameters, 0, out var source)
            || !ParameterReader.TryGetGuid(parameters, 2, out var target)
            || count == 0)
            return false;
        var items = new List<MovedItem>(count);
        for (int i = 0; i < count; ++i)
        {
            // Entries with an unreadable id are dropped. A missing amount counts as 1.
            if (ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 4, i), out var itemId))
            {
                int amount = ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 5, i), out var a)
                    ? (int)a : 1;
                items.Add(new MovedItem(itemId, amount));
            }
        }
        output.Add(new ItemsMoved(timestamp, source, target, items));
        return true;
    }

    private static bool DecodeLootChest(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var chestId)
            || !ParameterReader.TryGetString(parameters, 3, out var chestType))
            return false;
        output.Add(new ChestAppeared(timestamp, chestId, chestType));
        return true;
    }

    private static bool DecodeLeave(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var objectId))
            return false;
        output.Add(new ObjectLeft(timestamp, objectId));
        return true;
    }

    // 0 the character, 1 the effect ids, 4 the start times, 9 a bit mask of the effects that carry
    // a caster, 10 those casters in order.
    private static bool DecodeSpellEffects(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var character))
            return false;
        // A missing or non-array id list is still published, as an update with no effects.
        if (!parameters.TryGetValue(1, out var rawIds) || rawIds is not Array ids)
        {
            // Published as a message without effects.
            output.Add(new SpellEffectsUpdated(timestamp, character, []));
            return true;
        }
        // Missing start times fall back to an empty array, so every effect gets start 0.
        Array starts = parameters.TryGetValue(4, out var rawStarts) && rawStarts is Array ds1 ? ds1 : Array.Empty<long>();
        byte[] casterMask = parameters.TryGetValue(9, out var rawCasterMask) && rawCasterMask is byte[] ss ? ss : [];
        // A byte[] caster list is boxed element by element, so both forms are read through
        // GetValue the same way.
        Array casters = parameters.TryGetValue(10, out var rawCasters) && rawCasters is Array es && es is not byte[]
            ? es : parameters.TryGetValue(10, out var rawCasters2) && rawCasters2 is byte[] eb
            ? eb.Select(b => (object)b).ToArray() : [];
        var effects = new List<ActiveSpellEffect>(ids.Length);
        int casterIndex = 0;
        for (int i = 0; i < ids.Length; ++i)
        {
            if (!ParameterReader.TryConvertToInt64(ids.GetValue(i), out var id))
                return false;
            long? casterId = null;
            // Bit i % 8 of byte i / 8 is tested, with the lowest bit first. For example, effect 10
            // checks byte 1 against mask 0x04. Effects beyond the end of the mask carry no
            // caster.
            if (i / 8 < casterMask.Length && (casterMask[i / 8] & 1 << i % 8) != 0)
            {
                // Casters are consumed in order only for effects whose bit is set. Running out
                // of them, or hitting an unreadable one, fails the whole message rather than
                // misaligning the rest.
                if (casterIndex >= casters.Length
                    || !ParameterReader.TryConvertToInt64(casters.GetValue(casterIndex++), out var caster))
                    return false;
                casterId = caster;
            }
            long start = i < starts.Length && ParameterReader.TryConvertToInt64(
                starts.GetValue(i), out var t) ? t : 0;
            effects.Add(new ActiveSpellEffect((int)id, start, casterId));
        }
        output.Add(new SpellEffectsUpdated(timestamp, character, effects));
        return true;
    }

    // 0 type, 1 category, 2 unique name, 3/4 start and end in ticks.
    private static bool DecodeFestivities(IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        // The count comes from the unique-name array at key 2. Without it the message fails.
        if (ParameterReader.ArrayLength(parameters, 2) is not { } count)
            return false;
        var festivities = new List<Festivity>(count);
        for (int i = 0; i < count; ++i)
        {
            // Entries without a non-empty unique name or without valid start and end times are
            // skipped. The update is still published, even when this leaves it empty.
            if (ParameterReader.ElementOrScalar(parameters, 2, i) is not string uniqueName || uniqueName.Length == 0
                || ReadUtcTime(ParameterReader.ElementOrScalar(parameters, 3, i)) is not { } beginning
                || ReadUtcTime(ParameterReader.ElementOrScalar(parameters, 4, i)) is not { } end)
                continue;
            // A missing type becomes -1 and a missing category becomes an empty string.
            int type = ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 0, i), out var festivityType)
                ? (int)festivityType : -1;
            string category = ParameterReader.ElementOrScalar(parameters, 1, i) as string ?? string.Empty;
            festivities.Add(new Festivity(type, category, uniqueName, beginning, end));
        }
        output.Add(new FestivitiesUpdated(timestamp, festivities));
        return true;
    }

    // 1 the dead one, 2 the dead one's name, 3 the dead one's guild, 9 the killer's id, 10 the killer's
    // name, 11 the killer's guild.
    private static bool DecodeDied(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 1, out var deadId)
            || !ParameterReader.TryGetString(parameters, 2, out var deadName))
            return false;
        output.Add(new PlayerDied(timestamp, deadId, deadName,
            ParameterReader.TryGetString(parameters, 3, out var victimGuild) ? victimGuild : null,
            ParameterReader.TryGetInt64(parameters, 9, out var killerId) ? killerId : null,
            ParameterReader.TryGetString(parameters, 10, out var killerName) ? killerName : null,
            ParameterReader.TryGetString(parameters, 11, out var killerGuild) ? killerGuild : null));
        return true;
    }

    private static bool DecodeGrabbedLoot(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var looterId)
            || !ParameterReader.TryGetInt64(parameters, 5, out var amount))
            return false;
        // When key 3 is true the loot is silver, and the value at key 5 is read as ×10000 fixed
        // point. For example, 250000 is 25 silver.
        if (parameters.TryGetValue(3, out var isSilver) && isSilver is true)
        {
            output.Add(new LootGrabbed(timestamp, looterId,
                ParameterReader.TryGetString(parameters, 2, out var looterName) ? looterName : null,
                amount / 10000.0));
            return true;
        }
        // Item loot needs an item index and a count that both fit in an int, and the count must be
        // positive.
        if (!ParameterReader.TryGetInt64(parameters, 4, out var itemIndex)
            || !ParameterReader.TryGetInt64(parameters, 5, out var count)
            || itemIndex < 0 || itemIndex > int.MaxValue || count <= 0 || count > int.MaxValue)
            return false;
        output.Add(new ItemLooted(timestamp, looterId,
            ParameterReader.TryGetString(parameters, 2, out var name) ? name : null,
            (int)itemIndex, (int)count));
        return true;
    }

    private static bool DecodeTradeRequest(OperationCode code, IReadOnlyDictionary<byte, object> parameters,
        DateTimeOffset timestamp, ICollection<GameMessage> output)
    {
        bool isBuy = code == OperationCode.AuctionBuyOffer;
        // The two operations carry the order id and the amount under different keys: buy uses 2 and
        // 1, sell uses 1 and 4.
        if (!ParameterReader.TryGetInt64(parameters, isBuy ? (byte)2 : (byte)1, out var orderId)
            || !ParameterReader.TryGetInt64(parameters, isBuy ? (byte)1 : (byte)4, out var amount)
            || amount <= 0 || amount > int.MaxValue)
            return false;
        output.Add(new AuctionTradeRequested(timestamp, isBuy, orderId, (int)amount));
        return true;
    }

    // Parallel arrays: 3 the ids, 7 the locations, 11 the types.
    private static bool DecodeMailInfos(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // Absent or differently typed ids or types are not a decode failure; the message simply
        // yields nothing.
        if (!parameters.TryGetValue(3, out var rawIds) || rawIds is not Array ids
            || !parameters.TryGetValue(11, out var rawTypes) || rawTypes is not string[] types)
            return true; // Nothing parseable to relay
        string[] locations = parameters.TryGetValue(7, out var rawLocations) && rawLocations is string[] c
            ? c : [];
        var mails = new List<MarketMail>();
        // The loop stops at the shorter of the id and type arrays. Locations are optional per
        // entry and become null past their end.
        for (int i = 0; i < ids.Length && i < types.Length; i++)
        {
            if (!ParameterReader.TryConvertToInt64(ids.GetValue(i), out var id))
                continue;
            mails.Add(new MarketMail(id, i < locations.Length ? locations[i] : null, types[i]));
        }
        // An empty result publishes no message.
        if (mails.Count > 0) output.Add(new MarketMailsListed(timestamp, mails));
        return true;
    }

    private static bool DecodeReadMail(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetInt64(parameters, 0, out var id)
            || !ParameterReader.TryGetString(parameters, 1, out var body))
            return false;
        output.Add(new MailRead(timestamp, id, body));
        return true;
    }

    // 0 the orders, a JSON string each. Malformed entries are left out.
    private static bool DecodeMarketOrders(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // Unlike mail, a missing order list counts as a failure. An order list whose rows all
        // parse to nothing is not a failure.
        if (!parameters.TryGetValue(0, out var raw) || raw is not string[] rows)
            return false;
        var list = new List<MarketOrder>(rows.Length);
        foreach (string text in rows)
        {
            MarketOrder? order = ReadMarketOrder(text);
            if (order is not null) list.Add(order);
        }
        if (list.Count > 0) output.Add(new MarketOrdersReceived(timestamp, list));
        return true;
    }

    internal static string? JsonString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// A missing field, a non-number, or a number outside the int range all read as 0.
    /// </summary>
    internal static int JsonInt32(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : 0;

    private static MarketOrder? ReadMarketOrder(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // An order needs an integer id, a non-empty item type and a positive unit price.
            // Quality, enchantment and amount default to 0, and location and expiry default to
            // null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Id", out var id) || !id.TryGetInt64(out var orderId)
                || JsonString(root, "ItemTypeId") is not { Length: > 0 } itemId
                || !root.TryGetProperty("UnitPriceSilver", out var price) || !price.TryGetInt64(out var unitPrice) || unitPrice <= 0)
                return null;
            return new MarketOrder(orderId, itemId, JsonInt32(root, "QualityLevel"), JsonInt32(root, "EnchantmentLevel"),
                unitPrice, JsonInt32(root, "Amount"),
                string.Equals(JsonString(root, "AuctionType"), "request", StringComparison.OrdinalIgnoreCase),
                JsonString(root, "LocationId"), JsonString(root, "Expires"));
        }
        catch (JsonException)
        {
            // Malformed JSON drops just this row; the rest of the list is still read.
            return null;
        }
    }

    // Parallel to 1 the killers: 2 their guilds, 7 the weapon ids, 13 the item power, 15 the values
    // whose negative part counts as damage, 19 the values summed into hits.
    private static bool DecodeDeathRecap(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        // A recap needs at least one killer name. The other arrays are read per killer index and
        // default when shorter.
        if (!parameters.TryGetValue(1, out var rawKillers) || rawKillers is not string[] killers
            || killers.Length == 0)
            return false;
        var attackers = new List<DeathRecapAttacker>(killers.Length);
        for (int i = 0; i < killers.Length; i++)
        {
            string? guild = ParameterReader.ElementOrScalar(parameters, 2, i) as string;
            double itemPower = ParameterReader.TryConvertToDouble(ParameterReader.ElementOrScalar(parameters, 13, i), out var power)
                ? power : 0;
            // Only negative values count, with their sign flipped. For example, [-5, 3, -2] gives
            // 7.
            double damage = ReadDoubles(ParameterReader.ElementOrScalar(parameters, 15, i))
                .Where(value => value < 0).Sum(value => -value);
            // The sum is truncated toward zero by the int cast. For example, 2.9 becomes 2.
            int hits = (int)ReadDoubles(ParameterReader.ElementOrScalar(parameters, 19, i)).Sum();
            // An empty guild becomes null, and a weapon id of 0 or below means no weapon.
            attackers.Add(new DeathRecapAttacker(killers[i], string.IsNullOrEmpty(guild) ? null : guild,
                ParameterReader.TryConvertToInt64(ParameterReader.ElementOrScalar(parameters, 7, i), out var weaponId)
                && weaponId > 0 ? (int)weaponId : null, itemPower, damage, hits));
        }
        output.Add(new DeathRecapReceived(timestamp, attackers));
        return true;
    }

    private static bool DecodePartyJoined(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        string[]? names = ParameterReader.FirstStringArray(parameters);
        if (names is null)
            return false;
        Guid[]? ids = ParameterReader.FirstGuidArray(parameters, names.Length);
        // Ids are matched to names by position. When no GUID array is found, every member has a
        // null id.
        var members = names.Select((name, i) => new PartyMember(ids?[i], name)).ToList();
        output.Add(new PartyJoined(timestamp, members));
        return true;
    }

    private static bool DecodePartyMember(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output, bool required)
    {
        string? name = ParameterReader.FirstCharacterName(parameters);
        // A missing name fails a join, but an update without a name is silently ignored.
        if (name is null)
            return !required;
        output.Add(new PartyMemberJoined(timestamp, new PartyMember(ParameterReader.FirstGuid(parameters), name)));
        return true;
    }

    private static bool DecodePartyLeft(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        Guid? id = ParameterReader.FirstGuid(parameters);
        string? name = ParameterReader.FirstCharacterName(parameters);
        // Either a GUID or a name is enough to report who left.
        if (id is null && name is null)
            return false;
        output.Add(new PartyMemberLeft(timestamp, id, name));
        return true;
    }

    private static bool Add(ICollection<GameMessage> output, GameMessage message)
    {
        output.Add(message);
        return true;
    }

    // 2 the character's name, 0 its id, 1 its GUID, 8 the zone entered.
    private static bool DecodeJoin(IReadOnlyDictionary<byte, object> parameters, DateTimeOffset timestamp,
        ICollection<GameMessage> output)
    {
        if (!ParameterReader.TryGetString(parameters, 2, out var name))
            return false;
        // Only the name is required. The id and GUID are optional.
        long? id = ParameterReader.TryGetInt64(parameters, 0, out var characterId) ? characterId : null;
        Guid? guid = ParameterReader.TryGetGuid(parameters, 1, out var characterGuid) ? characterGuid : null;
        output.Add(new LocalPlayerJoined(timestamp, id, name, guid));
        // The zone is reported as a separate message, and only when present.
        if (ParameterReader.TryGetString(parameters, 8, out var zone))
            output.Add(new ZoneEntered(timestamp, zone));
        return true;
    }

    internal static System.Collections.Generic.IEnumerable<double> ReadDoubles(object? values)
    {
        // A non-array yields an empty sequence, and unreadable elements count as 0.
        if (values is not Array array)
            return [];
        return array.Cast<object>().Select(value => ParameterReader.TryConvertToDouble(value, out var number) ? number : 0.0);
    }

    internal static System.DateTimeOffset? ReadUtcTime(object? raw)
        => ParameterReader.TryConvertToInt64(raw, out var ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks
            ? new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc)) : null;
}
