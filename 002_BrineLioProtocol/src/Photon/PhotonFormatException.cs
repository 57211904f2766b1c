using System;

namespace BrineLio.Protocol.Photon;

/// <summary>
/// Thrown when Photon protocol data cannot be decoded.
/// </summary>
public sealed class PhotonFormatException : Exception
{
  public PhotonFormatException(string message)
    : base(message)
  {
  }

  /// <summary>
  /// Keeps the underlying failure as InnerException so the original decoding error is not lost.
  /// </summary>
  public PhotonFormatException(string message, Exception innerException)
    : base(message, innerException)
  {
  }
}
