/*
 * Checks the Protocol18 value reader on hand-built byte strings: zigzag varints, typed arrays, and
 * inputs that end too early or run too long, each of which must raise PhotonFormatException.
 */
using BrineLio.Protocol.Photon;

namespace BrineLio.Tests;

public class Protocol18ReaderTests
{
    [Theory]
    [InlineData(Protocol18TypeCode.CompressedInt, new byte[] { 0x03 }, -2)]
    [InlineData(Protocol18TypeCode.CompressedInt, new byte[] { 0xD8, 0x04 }, 300)]
    [InlineData(Protocol18TypeCode.CompressedInt, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F }, int.MinValue)]
    [InlineData(Protocol18TypeCode.CompressedLong, new byte[] { 0x01 }, -1L)]
    [InlineData(Protocol18TypeCode.CompressedLong, new byte[] { 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 }, long.MaxValue)]
    public void ReadsZigzagVarints(Protocol18TypeCode type, byte[] bytes, object expected)
        => Assert.Equal(expected, new Protocol18Reader(bytes).ReadValue((byte)type));

    [Fact]
    public void ReadsTypedArrays()
    {
        var reader = new Protocol18Reader([
            0x49, 3, 0x01, 0x02, 0xD8, 0x04,          // int[] of zigzag varints
            0x42, 10, 0b0000_0101, 0b10,              // bool[10], packed lowest bit first
            0x40, 2, 0x43, 2, 1, 2, 0x43, 1, 9]);     // Array: each element with its own type
        Assert.Equal([-1, 1, 300], Assert.IsType<int[]>(reader.ReadValue(reader.ReadByte())));
        // Bits 0 and 2 of the first byte and bit 1 of the second byte, which is element 9, are the
        // true ones.
        Assert.Equal([true, false, true, false, false, false, false, false, false, true],
            Assert.IsType<bool[]>(reader.ReadValue(reader.ReadByte())));
        Assert.Equal([new byte[] { 1, 2 }, new byte[] { 9 }], Assert.IsType<object[]>(reader.ReadValue(reader.ReadByte())));
        // Nothing is left over, so each value consumed exactly its own bytes.
        Assert.Equal(0, reader.Remaining);
    }

    [Theory]
    [InlineData(Protocol18TypeCode.String, new byte[] { 5, (byte)'a' })]
    [InlineData(Protocol18TypeCode.Double, new byte[] { 0, 0, 0 })]
    [InlineData(Protocol18TypeCode.CompressedInt, new byte[] { 0x80 })]
    [InlineData(Protocol18TypeCode.Array | Protocol18TypeCode.Short, new byte[] { 2, 1, 0, 1 })]
    [InlineData(Protocol18TypeCode.Array | Protocol18TypeCode.IntZero, new byte[] { 3, 0 })] // more elements than bytes
    [InlineData(Protocol18TypeCode.CompressedInt, new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0 })] // too long
    public void RejectsTruncatedOrOverlongValues(Protocol18TypeCode type, byte[] bytes)
        => Assert.Throws<PhotonFormatException>(() => new Protocol18Reader(bytes).ReadValue((byte)type));
}
