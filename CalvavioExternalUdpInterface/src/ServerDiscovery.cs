/*
 * The in-house UDP library's core-server discovery (Calvavio.ExternalUdpInterface, absent from the
 * shipped parts). A client (Designer, Game Host) runs ErcConnectorService: it sends a discovery
 * request to the discovery port every few seconds and keeps the list of core servers that answered.
 * The core server runs ErcConnectorResponder, which answers each request with its computer name and
 * web port.
 *
 * Datagrams (UDP, default port 50101):
 *   request:  ASCII "ERC?"
 *   answer:   ASCII "ERC!", web port (2 bytes, little-endian), computer name (UTF-8, rest of datagram)
 *
 * The request goes to the limited broadcast address unless ERC_DISCOVERY_ADDRESS (an IP address) or
 * ERC_DISCOVERY_PORT say otherwise, or the caller passes an end point.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Calvavio.ErcPrimitives;
using Calvavio.ExternalUdpInterface.Args;

namespace Calvavio.ExternalUdpInterface
{
  internal static class DiscoveryProtocol
  {
    public const int DefaultPort = 50101;
    public static readonly byte[] Request = "ERC?"u8.ToArray();
    public static readonly byte[] AnswerTag = "ERC!"u8.ToArray();

    public static IPEndPoint DefaultEndPoint()
    {
      var address = IPAddress.TryParse(Environment.GetEnvironmentVariable("ERC_DISCOVERY_ADDRESS"), out var a) ? a : IPAddress.Broadcast;
      var port = int.TryParse(Environment.GetEnvironmentVariable("ERC_DISCOVERY_PORT"), out var p) ? p : DefaultPort;
      return new IPEndPoint(address, port);
    }
  }

  public class DiscoveredServer : INotifyPropertyChanged
  {
    private string _computerName = string.Empty;
    private string _ipAddress = string.Empty;
    private int _portNumber;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ComputerName { get => _computerName; set => Set(ref _computerName, value); }
    public string IpAddress { get => _ipAddress; set => Set(ref _ipAddress, value); }
    public int PortNumber { get => _portNumber; set => Set(ref _portNumber, value); }

    public override string ToString() => ComputerName;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
      if (!EqualityComparer<T>.Default.Equals(field, value))
      {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
      }
    }
  }

  public class ErcConnectorModel
  {
    public ObservableCollection<DiscoveredServer> DiscoveredServers { get; } = new();
  }

  /// <summary>
  /// Finds core servers. A server already listed by computer name (also a placeholder with address
  /// "Undefined") gets the answering address and port. List changes run on the synchronization
  /// context of the thread that created the service (the UI thread in the desktop apps).
  /// </summary>
  public class ErcConnectorService : IDisposable
  {
    private static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(3);
    private readonly IErcLogger _logger;
    private readonly IPEndPoint _discoveryEndPoint;
    private readonly SynchronizationContext? _context;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public ErcConnectorService(IErcLogger logger, IPEndPoint? discoveryEndPoint = null)
    {
      _logger = logger;
      _discoveryEndPoint = discoveryEndPoint ?? DiscoveryProtocol.DefaultEndPoint();
      _context = SynchronizationContext.Current;
    }

    public ErcConnectorModel Model { get; } = new();

    public event EventHandler<DiscoveredServerChangedArgs>? OnDiscoveredServerChanged;

    public void StartListening()
    {
      if (_udp != null)
      {
        return;
      }
      _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
      _cts = new CancellationTokenSource();
      _ = ReceiveLoopAsync(_udp, _cts.Token);
      _ = RequestLoopAsync(_udp, _cts.Token);
    }

    public void Dispose()
    {
      _cts?.Cancel();
      _udp?.Dispose();
      _udp = null;
    }

    private async Task RequestLoopAsync(UdpClient udp, CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          await udp.SendAsync(DiscoveryProtocol.Request, _discoveryEndPoint, token);
          await Task.Delay(RequestInterval, token);
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (ObjectDisposedException)
        {
          return;
        }
        catch (SocketException e)
        {
          _logger.Warning($"Core server discovery request failed: {e.Message}");
          try { await Task.Delay(RequestInterval, token); } catch (OperationCanceledException) { return; }
        }
      }
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        UdpReceiveResult result;
        try
        {
          result = await udp.ReceiveAsync(token);
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (ObjectDisposedException)
        {
          return;
        }
        catch (SocketException)
        {
          // An ICMP "port unreachable" for an earlier request surfaces here; keep listening.
          continue;
        }
        var buffer = result.Buffer;
        if (buffer.Length < 6 || !buffer.AsSpan(0, 4).SequenceEqual(DiscoveryProtocol.AnswerTag))
        {
          continue;
        }
        int port = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4));
        string name = Encoding.UTF8.GetString(buffer, 6, buffer.Length - 6);
        string address = result.RemoteEndPoint.Address.ToString();
        Post(() => Update(name, address, port));
      }
    }

    private void Post(Action action)
    {
      if (_context != null)
      {
        _context.Post(_ => action(), null);
      }
      else
      {
        lock (Model)
        {
          action();
        }
      }
    }

    private void Update(string name, string address, int port)
    {
      var server = Model.DiscoveredServers.FirstOrDefault(s => s.ComputerName == name);
      if (server == null)
      {
        server = new DiscoveredServer { ComputerName = name, IpAddress = address, PortNumber = port };
        Model.DiscoveredServers.Add(server);
      }
      else if (server.IpAddress != address || server.PortNumber != port)
      {
        server.IpAddress = address;
        server.PortNumber = port;
      }
      else
      {
        return;
      }
      _logger.Info($"Core server {name} found at {address}:{port}");
      OnDiscoveredServerChanged?.Invoke(this, new DiscoveredServerChangedArgs(server));
    }
  }

  /// <summary>
  /// Run by the core server: answers discovery requests with the computer name and the web port.
  /// </summary>
  public class ErcConnectorResponder : IDisposable
  {
    private readonly byte[] _answer;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();

    /// <param name="webPort">The port the core server's web API listens on.</param>
    /// <param name="discoveryPort">The UDP port to answer on; 0 picks a free one (see LocalPort).</param>
    public ErcConnectorResponder(int webPort, int discoveryPort = DiscoveryProtocol.DefaultPort, string? computerName = null)
    {
      var name = Encoding.UTF8.GetBytes(computerName ?? Environment.MachineName);
      _answer = [.. DiscoveryProtocol.AnswerTag, (byte)webPort, (byte)(webPort >> 8), .. name];
      _udp = new UdpClient(new IPEndPoint(IPAddress.Any, discoveryPort));
    }

    public int LocalPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Start() => _ = AnswerLoopAsync(_cts.Token);

    public void Dispose()
    {
      _cts.Cancel();
      _udp.Dispose();
    }

    private async Task AnswerLoopAsync(CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          var request = await _udp.ReceiveAsync(token);
          if (request.Buffer.AsSpan().SequenceEqual(DiscoveryProtocol.Request))
          {
            await _udp.SendAsync(_answer, request.RemoteEndPoint, token);
          }
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (ObjectDisposedException)
        {
          return;
        }
        catch (SocketException)
        {
          // A client that went away (ICMP port unreachable); keep answering others.
        }
      }
    }
  }
}

namespace Calvavio.ExternalUdpInterface.Args
{
  public class DiscoveredServerChangedArgs : EventArgs
  {
    public DiscoveredServerChangedArgs(DiscoveredServer server)
    {
      Server = server;
    }

    public DiscoveredServer Server { get; }
  }
}
