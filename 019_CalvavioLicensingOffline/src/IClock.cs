namespace Calvavio.Licensing.Offline;

public interface IClock
{
    DateTime UtcNow { get; }
}
