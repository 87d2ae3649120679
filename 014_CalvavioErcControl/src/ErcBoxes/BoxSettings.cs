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
  }
}
