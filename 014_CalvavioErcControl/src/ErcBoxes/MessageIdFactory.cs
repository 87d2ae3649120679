/*
 * Hands out 16-bit message ids from an atomic counter, folded into the range 1–65535.
 */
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
        // 65536 folds to 1. The reset only happens if no other thread has moved the counter
        // meanwhile; if one has, later values keep folding by this formula.
        var wrapped = (value - 1) % UInt16.MaxValue + 1;
        Interlocked.CompareExchange(ref _current, wrapped, value);
        return (ushort)wrapped;
      }

      return (ushort)value;
    }
  }
}
