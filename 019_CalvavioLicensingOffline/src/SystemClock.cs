/*
 * Supplies IClock with the real current UTC time from DateTime.UtcNow.
 */
namespace Calvavio.Licensing.Offline;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
