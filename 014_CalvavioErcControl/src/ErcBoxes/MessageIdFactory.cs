namespace Calvavio.ErcControl.ErcBoxes
{
  public sealed class MessageIdFactory
  {
    private int _current;

    /// <summary>
    /// 1 до 65535, 65535+1 == 1 и так далее
    /// </summary>
    public ushort Next()
    {
      var value = Interlocked.Increment(ref _current);
      if (value > UInt16.MaxValue)
      {
        Interlocked.Exchange(ref _current, 1);
        return 1;
      }

      return (ushort)value;
    }
  }
}
