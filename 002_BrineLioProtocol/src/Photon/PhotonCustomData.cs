/*
 * Pairs a Photon custom-type identifier byte with its raw payload bytes.
 */
namespace BrineLio.Protocol.Photon;

public sealed record PhotonCustomData(byte TypeId, byte[] Data);
