namespace Calvavio.ErcControl.ErcBoxes {
  public class BoxSettings {
    public TimeSpan MonitoringInterval { get; set; } = TimeSpan.FromMilliseconds(50);
    public TimeSpan HeartBeatInterval { get; set; } = TimeSpan.FromMilliseconds(1000);
    public TimeSpan DiscoverInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartBeatFailTimeout { get; set; } = TimeSpan.FromSeconds(3);
    public TimeSpan MessageReplyTimeout { get; set; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan DiscoverFailTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public int MaxMessageRetryCount { get; set; } = 5;
    public int MaxInflight = 5;
    /// <summary>UDP port the boxes listen on; discovery requests go there.</summary>
    public int Port { get; set; } = 50100;
    /// <summary>Local address and port the box manager receives on (0 = any free port).</summary>
    public string BindAddress { get; set; } = "0.0.0.0";
    public int LocalPort { get; set; }
    /// <summary>Where discovery requests are sent: the broadcast address, or one box's address.</summary>
    public string DiscoveryAddress { get; set; } = "255.255.255.255";
  }
}
