/*
 * Stand-in for the mDNS browser library (Tmds.MDns): ServiceBrowser looks for instances of a DNS-SD
 * service type on the local network and raises ServiceAdded once per instance, with the instance's
 * host name, addresses and port. The multicast DNS work is done by the Makaretu.Dns.Multicast
 * package.
 */
using System.Net;
using Makaretu.Dns;

namespace Tmds.MDns;

public class ServiceAnnouncement
{
  /// <summary>The service type, such as "_hue._tcp".</summary>
  public string Type { get; set; } = string.Empty;
  /// <summary>The first label of the host name, without ".local".</summary>
  public string Hostname { get; set; } = string.Empty;
  public IList<IPAddress> Addresses { get; set; } = new List<IPAddress>();
  public ushort Port { get; set; }
}

public class ServiceAnnouncementEventArgs : EventArgs
{
  public ServiceAnnouncementEventArgs(ServiceAnnouncement announcement)
  {
    Announcement = announcement;
  }

  public ServiceAnnouncement Announcement { get; }
}

public class ServiceBrowser
{
  private readonly object _lock = new();
  private readonly HashSet<DomainName> _instances = new();
  private readonly Dictionary<DomainName, SRVRecord> _services = new();
  private readonly Dictionary<DomainName, List<IPAddress>> _addresses = new();
  private readonly HashSet<DomainName> _announced = new();
  private MulticastService? _mdns;
  private string _serviceType = string.Empty;
  private DomainName _serviceName = new(string.Empty);

  public event EventHandler<ServiceAnnouncementEventArgs>? ServiceAdded;

  /// <summary>Asks the network for instances of the type ("_hue._tcp" asks for "_hue._tcp.local").</summary>
  public void StartBrowse(string serviceType)
  {
    StopBrowse();
    _serviceType = serviceType;
    _serviceName = new DomainName(serviceType + ".local");
    _mdns = new MulticastService();
    _mdns.AnswerReceived += OnAnswerReceived;
    _mdns.Start();
    _mdns.SendQuery(_serviceName, type: DnsType.PTR);
  }

  public void StopBrowse()
  {
    if (_mdns != null)
    {
      _mdns.AnswerReceived -= OnAnswerReceived;
      _mdns.Stop();
      _mdns.Dispose();
      _mdns = null;
    }
    lock (_lock)
    {
      _instances.Clear();
      _services.Clear();
      _addresses.Clear();
      _announced.Clear();
    }
  }

  /// <summary>
  /// Collects PTR (instance of the type), SRV (host and port of an instance) and address records
  /// from every answer, asks for what is missing, and announces an instance once all three are
  /// known.
  /// </summary>
  private void OnAnswerReceived(object? sender, MessageEventArgs e)
  {
    var found = new List<ServiceAnnouncement>();
    var missing = new List<(DomainName Name, DnsType Type)>();
    lock (_lock)
    {
      foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
      {
        switch (record)
        {
          case PTRRecord ptr when ptr.Name == _serviceName:
            _instances.Add(ptr.DomainName);
            break;
          case SRVRecord srv:
            _services[srv.Name] = srv;
            break;
          case AddressRecord address:
            if (!_addresses.TryGetValue(address.Name, out var list))
            {
              _addresses[address.Name] = list = new List<IPAddress>();
            }
            if (!list.Contains(address.Address))
            {
              list.Add(address.Address);
            }
            break;
        }
      }
      foreach (var instance in _instances.Where(i => !_announced.Contains(i)))
      {
        if (!_services.TryGetValue(instance, out var srv))
        {
          missing.Add((instance, DnsType.SRV));
        }
        else if (!_addresses.TryGetValue(srv.Target, out var addresses))
        {
          missing.Add((srv.Target, DnsType.A));
        }
        else
        {
          _announced.Add(instance);
          found.Add(new ServiceAnnouncement
          {
            Type = _serviceType,
            Hostname = srv.Target.Labels.FirstOrDefault() ?? string.Empty,
            Addresses = addresses.ToList(),
            Port = srv.Port,
          });
        }
      }
    }
    foreach (var (name, type) in missing)
    {
      _mdns?.SendQuery(name, type: type);
    }
    foreach (var announcement in found)
    {
      ServiceAdded?.Invoke(this, new ServiceAnnouncementEventArgs(announcement));
    }
  }
}
