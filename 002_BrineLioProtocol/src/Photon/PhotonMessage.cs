using System.Collections.Generic;

namespace BrineLio.Protocol.Photon;

/// <summary>
/// Base type for decoded Photon messages; parameters are keyed by byte.
/// </summary>
public abstract record PhotonMessage(IReadOnlyDictionary<byte, object> Parameters);

/// <summary>
/// Code tells events apart, while requests and responses are matched by OperationCode.
/// </summary>
public sealed record PhotonEvent(byte Code, IReadOnlyDictionary<byte, object> Parameters)
  : PhotonMessage(Parameters);

public sealed record PhotonRequest(byte OperationCode, IReadOnlyDictionary<byte, object> Parameters)
  : PhotonMessage(Parameters);

/// <summary>
/// ReturnCode and DebugValue come with the response itself and are kept apart from the keyed
/// parameters; DebugValue may be null.
/// </summary>
public sealed record PhotonResponse(
  byte OperationCode,
  short ReturnCode,
  object? DebugValue,
  IReadOnlyDictionary<byte, object> Parameters
) : PhotonMessage(Parameters);
