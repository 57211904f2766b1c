/*
 * Runs the capture against real UDP traffic on the loopback device. A server socket bound to the
 * game server port and a client socket on a free port send to each other, while the capture's
 * DatagramReceived handler pushes every datagram it passes on into a blocking queue. Each test
 * first calls StartAndSync so the warm-up probes are drained, then sends datagrams and takes them
 * from the queue with a timeout. Dispose stops the capture before closing the sockets and deleting
 * the temporary recording folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BrineLio.Capture;

namespace BrineLio.Tests;

// Live capture on the loopback device; needs libpcap and root rights.
public sealed class NetworkCaptureTests : IDisposable
{
    private readonly NetworkCapture _capture = new();
    private readonly BlockingCollection<UdpDatagram> _received = [];
    private readonly UdpClient _server = new(new IPEndPoint(IPAddress.Loopback, AlbionNetwork.GameServerPort));
    private readonly UdpClient _client = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _serverEnd = new(IPAddress.Loopback, AlbionNetwork.GameServerPort);
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory();
    private IPEndPoint ClientEnd => (IPEndPoint)_client.Client.LocalEndPoint!;

    public NetworkCaptureTests() => _capture.DatagramReceived += _received.Add;

    public void Dispose()
    {
        _capture.Dispose();
        _server.Dispose();
        _client.Dispose();
        _directory.Delete(recursive: true);
    }

    [Fact]
    public void StartCapturesServerDatagramsOnLoopbackUntilStop()
    {
        var result = StartAndSync();
        Assert.Contains("lo", result.OpenedDevices);
        Assert.DoesNotContain("any", result.OpenedDevices);
        var before = _capture.Datagrams;

        _server.Send([1, 2, 3], ClientEnd);
        var datagram = Take();
        Assert.Equal([1, 2, 3], datagram.Payload);
        // The datagram was sent from the game server port, so it is marked as coming from the
        // server.
        Assert.True(datagram.IsFromServer);
        Assert.Equal(before + 1, _capture.Datagrams);

        _capture.Stop();
        Assert.False(_capture.IsRunning);
        _server.Send([4], ClientEnd);
        // After Stop, nothing reaches the queue within 1.5 seconds.
        Assert.False(_received.TryTake(out _, 1500));
        // Datagrams counts from the start on.
        _capture.Start();
        Assert.Equal(0, _capture.Datagrams);
    }

    [Fact]
    public void RecordingReplaysTheSameDatagramsWithTheirTimestamps()
    {
        StartAndSync();
        // StartRecording returns the path of the file it writes in the given folder, which Replay
        // later reads.
        var path = _capture.StartRecording(_directory.FullName);
        _server.Send([1, 2], ClientEnd);
        _client.Send([3, 4, 5], _serverEnd);
        UdpDatagram[] live = [Take(), Take()];
        _capture.StopRecording();

        var replayed = new List<UdpDatagram>();
        // Replay calls the handler once per stored datagram and returns how many it read.
        Assert.Equal(2, NetworkCapture.Replay(path, replayed.Add));
        Assert.Equal(live.Select(Shape), replayed.Select(Shape));
        // The second datagram went from the client to the server port, so it is not from the
        // server.
        Assert.False(replayed[1].IsFromServer);
    }

    [Fact]
    public void OtherPortsAndEmptyDatagramsAreNotHandedOn()
    {
        StartAndSync();
        var before = _capture.Datagrams;
        // Client to client uses no game server port and the empty payload carries nothing; both go
        // out before [7], so taking [7] first with the count up by one shows neither was handed
        // on.
        _client.Send([9], ClientEnd);
        _server.Send([], ClientEnd);
        _server.Send([7], ClientEnd);

        Assert.Equal([7], Take().Payload);
        Assert.Equal(before + 1, _capture.Datagrams);
    }

    // The devices need a moment after Start: probes go out until one comes through, then a last
    // marker drains whatever probes were still on their way.
    private CaptureStartResult StartAndSync()
    {
        var result = _capture.Start();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!_received.TryTake(out _, 250))
        {
            // Gives up after 20 seconds, so a capture that never sees traffic fails the test
            // instead of hanging it.
            Assert.True(DateTime.UtcNow < deadline, "no probe captured on lo");
            _server.Send([0xEE], ClientEnd);
        }
        _server.Send([0xFF], ClientEnd);
        // Discards the probes still on their way until the marker arrives, so later Take calls see
        // only the test's own datagrams.
        while (Take().Payload is not [0xFF]) { }
        return result;
    }

    private UdpDatagram Take()
        => _received.TryTake(out var datagram, TimeSpan.FromSeconds(10)) ? datagram : throw new TimeoutException("no datagram captured");

    /// <summary>
    /// Reduces a datagram to timestamp, ports and hex payload, so live and replayed datagrams
    /// compare by value instead of by array reference.
    /// </summary>
    private static (DateTimeOffset, ushort, ushort, string) Shape(UdpDatagram d)
        => (d.Timestamp, d.SourcePort, d.DestinationPort, Convert.ToHexString(d.Payload));
}
