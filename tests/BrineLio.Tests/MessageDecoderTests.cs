/*
 * Tests for turning Photon messages into game messages stamped with the datagram's time. An
 * event's code is read from parameter 252 and an operation's from 253. Unknown codes are counted
 * per kind, handler failures are counted separately, and messages without a usable code are
 * counted as `WithoutCode`.
 */
using BrineLio.Protocol.Albion;
using BrineLio.Protocol.Photon;
using P = System.Collections.Generic.Dictionary<byte, object>;

namespace BrineLio.Tests;

public class MessageDecoderTests
{
    static readonly DateTimeOffset At = new(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
    readonly AlbionMessageDecoder _decoder = new();
    readonly List<GameMessage> _output = [];

    /// <summary>
    /// Every message is decoded at the same fixed time, so the expected messages can be built with
    /// `At`.
    /// </summary>
    void Decode(PhotonMessage message) => _decoder.Decode(message, At, _output);

    [Fact]
    public void DecodesAnEventARequestAndAResponseAtTheDatagramTime()
    {
        Decode(new PhotonEvent(0, new P { [252] = (short)EventCode.Leave, [0] = 42L }));
        // Request parameters 2 and 1 become the id 7 and the amount 300 in the message below.
        Decode(new PhotonRequest(0, new P { [253] = (short)OperationCode.AuctionBuyOffer, [2] = 7L, [1] = 300 }));
        Decode(new PhotonResponse(0, 0, null, new P { [253] = (short)OperationCode.AuctionBuyOffer }));

        Assert.Equal<GameMessage>([new ObjectLeft(At, 42), new AuctionTradeRequested(At, true, 7, 300),
            new AuctionTradeAnswered(At, true, true)], _output);
    }

    [Fact]
    public void CountsAndIgnoresAnUnknownCode()
    {
        // A short -1 stands for 65535, above every known code.
        Decode(new PhotonEvent(0, new P { [252] = (short)-1 }));

        Assert.Empty(_output);
        // The unknown code is still counted under its kind, but produces no message and no decode
        // failure.
        Assert.Equal(KeyValuePair.Create((MessageKind.Event, ushort.MaxValue), 1L), Assert.Single(_decoder.Statistics.Counts));
        Assert.Equal(0, _decoder.Statistics.DecodeFailures);
    }

    [Fact]
    public void CountsAKnownMessageItsHandlerCannotRead()
    {
        // A string where the id should be makes the handler fail. The code is still counted once.
        Decode(new PhotonEvent(0, new P { [252] = (short)EventCode.Leave, [0] = "no id" }));

        Assert.Empty(_output);
        Assert.Equal(1, _decoder.Statistics.DecodeFailures);
        Assert.Equal(1, _decoder.Statistics.Count(MessageKind.Event, (ushort)EventCode.Leave));
    }

    [Fact]
    public void TakesACodeFromTheHighByteAndCountsMissingOrOutOfRangeOnes()
    {
        // A code held in the high byte of an int is shifted down and decoded. A missing code and
        // 70 000, which is beyond the ushort range, each count as `WithoutCode`.
        Decode(new PhotonEvent(0, new P { [252] = (int)EventCode.Leave << 8, [0] = 42L }));
        Decode(new PhotonEvent(0, new P { [0] = 42L }));
        Decode(new PhotonRequest(0, new P { [253] = 70_000 }));

        Assert.Equal<GameMessage>([new ObjectLeft(At, 42)], _output);
        Assert.Equal(2, _decoder.Statistics.WithoutCode);
    }
}
