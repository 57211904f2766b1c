using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace BrineLio.Capture;

/// <summary>The result of opening the capture devices — partial starts are allowed.</summary>
public sealed record CaptureStartResult(
    IReadOnlyList<string> OpenedDevices,
    IReadOnlyList<string> Errors,
    bool LibraryMissing = false)
{
    /// <summary>
    /// One opened device is enough to count as a success; Errors can still list the devices that
    /// failed.
    /// </summary>
    public bool Success => OpenedDevices.Count > 0;
}

/// <summary>
/// Sniffs UDP datagrams on port 5056 in the background and hands them to the
/// parsing pipeline. It only watches packets that are already on the network — it
/// sends no traffic and takes no part in the game's communication.
/// </summary>
public sealed class NetworkCapture : IDisposable
{
    private readonly List<ILiveDevice> _devices = [];
    private readonly Lock _recordingLock = new();
    private CaptureFileWriterDevice? _recorder;
    // The link layer of the packets currently being recorded. Packets arriving
    // over a different link layer are left out of the recording.
    private LinkLayers? _recorderLinkType;
    // Counters are also read from other threads, hence Interlocked.
    private long _datagrams;
    private long _handlerErrors;
    private long _recordedPackets;

    /// <summary>The recording path, if a recording is running, otherwise null.</summary>
    public string? RecordingPath { get; private set; }

    /// <summary>Error while writing the recording — null as long as everything is fine.</summary>
    public string? RecordingError { get; private set; }

    /// <summary>Fires for every captured albion datagram (server traffic and client requests).</summary>
    public event Action<UdpDatagram>? DatagramReceived;

    /// <summary>True while capturing is active.</summary>
    public bool IsRunning => _devices.Count > 0;

    /// <summary>Number of albion datagrams since the start — connection indicator.</summary>
    public long Datagrams => Interlocked.Read(ref _datagrams);

    /// <summary>Exceptions in the packet handler (lost datagrams).</summary>
    public long HandlerErrors => Interlocked.Read(ref _handlerErrors);

    /// <summary>Number of packets written to the recording (including ignored ones).</summary>
    public long RecordedPackets => Interlocked.Read(ref _recordedPackets);

    /// <summary>
    /// Opens every capture device with the capture filter. A device that fails is listed in Errors
    /// and the others go on, so one broken adapter does not stop the capture.
    /// </summary>
    public CaptureStartResult Start()
    {
        Interlocked.Exchange(ref _datagrams, 0);
        Interlocked.Exchange(ref _handlerErrors, 0);

        CaptureDeviceList devices;
        try
        {
            // A fresh list gives fresh device objects, so devices closed by an earlier Stop are not
            // reused.
            devices = CaptureDeviceList.New();
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException)
        {
            // No pcap library (libpcap / Npcap) installed — nothing can be captured.
            return new CaptureStartResult([], [ex.Message], LibraryMissing: true);
        }

        var opened = new List<string>();
        var errors = new List<string>();
        foreach (var device in devices)
        {
            // Linux's pseudo-device "any" sees the traffic of every interface again, so each
            // datagram would arrive twice.
            if (device.Name == "any") continue;
            try
            {
                device.Open(DeviceModes.None, 1000);
                device.Filter = AlbionNetwork.CaptureFilter;
                device.OnPacketArrival += OnPacketArrival;
                device.StartCapture();
                _devices.Add(device);
                opened.Add(device.Name);
            }
            catch (PcapException ex)
            {
                errors.Add($"{device.Name}: {ex.Message}");
                device.Close();
            }
        }
        return new CaptureStartResult(opened, errors);
    }

    public void Stop()
    {
        foreach (var device in _devices)
        {
            // The handler is detached first, so no more packets reach the counters or subscribers
            // while the device shuts down.
            device.OnPacketArrival -= OnPacketArrival;
            try { device.StopCapture(); }
            catch (PcapException) { /* device is in a wrong state anyway — release is enough */ }
            device.Close();
        }
        _devices.Clear();
    }

    /// <summary>
    /// Starts writing the complete live traffic into a fresh pcap file. That file
    /// can later be read offline with <see cref="Replay"/>.
    /// </summary>
    public string StartRecording(string directory)
    {
        Directory.CreateDirectory(directory);
        // Invariant culture keeps the file name format the same on every system locale, for
        // example albion-2024-05-01_13-07-09.pcap.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(directory, $"albion-{stamp}.pcap");
        // Never overwrite an existing file — append a counter instead.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(directory, $"albion-{stamp}-{n}.pcap");

        lock (_recordingLock)
        {
            // A running recording is closed first, so only one writer is ever open and the counter
            // below belongs to the new file.
            StopRecordingCore();
            // FileMode.CreateNew matches the loop above, so an existing file is never truncated.
            _recorder = new CaptureFileWriterDevice(path, FileMode.CreateNew);
            RecordingPath = path;
            RecordingError = null;
            // The counter restarts per file because RecordedPackets describes only the current
            // recording.
            Interlocked.Exchange(ref _recordedPackets, 0);
        }
        return path;
    }

    public void StopRecording()
    {
        lock (_recordingLock)
            StopRecordingCore();
    }

    /// <summary>
    /// Reads a recording and hands the albion datagrams to <paramref name="onDatagram"/>
    /// as fast as possible — used to replay old fights without recapturing them.
    /// </summary>
    public static int Replay(string path, Action<UdpDatagram> onDatagram)
    {
        ArgumentNullException.ThrowIfNull(onDatagram);

        using var file = new CaptureFileReaderDevice(path);
        // The filter still applies during replay: non-UDP records in the file are ignored.
        file.Open(new DeviceConfiguration());
        file.Filter = AlbionNetwork.CaptureFilter;

        var count = 0;
        // Reading stops at the first status other than PacketRead, which covers both the end of
        // the file and a read error.
        while (file.GetNextPacket(out var packetCapture) == GetPacketStatus.PacketRead)
        {
            if (!TryExtract(packetCapture.GetPacket(), out var datagram)) continue;
            // Extraction returned true, so datagram is non-null here.
            onDatagram(datagram!);
            count++;
        }
        return count;
    }

    private void OnPacketArrival(object sender, PacketCapture capture)
    {
        try
        {
            var raw = capture.GetPacket();
            // Recording happens before extraction, so the file also keeps packets that yield no
            // datagram; replay filters them again.
            Record(raw);
            if (!TryExtract(raw, out var datagram)) return;

            // Only datagrams with a non-empty UDP payload are counted, which keeps Datagrams
            // usable as a connection indicator.
            Interlocked.Increment(ref _datagrams);
            DatagramReceived?.Invoke(datagram!);
        }
        catch (Exception) // a faulty packet or an exception in a subscriber must not kill the background thread
        {
            Interlocked.Increment(ref _handlerErrors);
        }
    }

    public void Dispose()
    {
        // Capture stops before the recording closes, so no packet handler can try to write into a
        // file that is already closed.
        Stop();
        StopRecording();
    }

    /// <summary>
    /// Writes one packet into the recording — raw, exactly as Npcap hands it over.
    /// </summary>
    private void Record(RawCapture raw)
    {
        lock (_recordingLock)
        {
            if (_recorder == null) return;
            try
            {
                // The link type stays null until the first packet arrives, so the file header can
                // only be written from a real packet's link layer.
                if (_recorderLinkType == null)
                {
                    // The dump file uses the link layer of the first packet that comes in.
                    _recorder.Open(raw.LinkLayerType);
                    _recorderLinkType = raw.LinkLayerType;
                }
                else if (_recorderLinkType != raw.LinkLayerType)
                {
                    return;
                }

                _recorder.Write(raw);
                Interlocked.Increment(ref _recordedPackets);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PcapException)
            {
                // Disk full or file gone — recording stops, capturing continues.
                RecordingError = ex.Message;
                StopRecordingCore();
            }
        }
    }

    /// <summary>Closes the recording file; only called while holding <see cref="_recordingLock"/>.</summary>
    private void StopRecordingCore()
    {
        try
        {
            // Close is only called once the writer was opened by the first recorded packet; a
            // recording that never received a packet is just disposed.
            if (_recorderLinkType != null)
                _recorder?.Close();
            _recorder?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or PcapException)
        {
            // ??= keeps the write error that triggered the stop instead of replacing it with the
            // follow-up close error.
            RecordingError ??= ex.Message;
        }
        // These fields are reset even when closing failed, so a broken writer is never reused and
        // Record sees null from then on.
        _recorder = null;
        _recorderLinkType = null;
        RecordingPath = null;
    }

    /// <summary>Unwraps a raw packet into the albion UDP datagram — null if it is none.</summary>
    private static bool TryExtract(RawCapture raw, out UdpDatagram? datagram)
    {
        datagram = null;
        var packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
        // Packets without a UDP layer or with an empty payload are dropped; the pipeline never
        // sees zero-length datagrams.
        if (packet.Extract<UdpPacket>() is not { PayloadData.Length: > 0 } udp) return false;

        var payload = udp.PayloadData;

        // The capture time is treated as UTC, so replayed datagrams keep their original timestamps
        // instead of the replay time.
        var timestamp = new DateTimeOffset(DateTime.SpecifyKind(raw.Timeval.Date, DateTimeKind.Utc));
        var parent = udp.ParentPacket as IPPacket;
        // The server port (5056) decides which end of the datagram the game server is at.
        var serverAddress = udp.SourcePort == AlbionNetwork.GameServerPort
            ? parent?.SourceAddress   // server → client
            : parent?.DestinationAddress; // client → server
        datagram = new UdpDatagram(timestamp, udp.SourcePort, udp.DestinationPort, payload, serverAddress);
        return true;
    }
}

/// <summary>A single captured UDP datagram.</summary>
/// <param name="ServerAddress">
/// The game server's IP address of this datagram — null if the packet had no IP layer.
/// </param>
public sealed record UdpDatagram(
    DateTimeOffset Timestamp,
    ushort SourcePort,
    ushort DestinationPort,
    byte[] Payload,
    System.Net.IPAddress? ServerAddress = null)
{
    /// <summary>True when the datagram comes from the game server (the live traffic direction).</summary>
    public bool IsFromServer => SourcePort == AlbionNetwork.GameServerPort;
}
