/*
 * Subscriber priority levels: subscribers of one object are served in descending order of the
 * underlying value (Low is 0, High is 1).
 */
namespace Calvavio.ErcControl.Dispatcher
{
    public enum SubscriberPriority
    {
        Lowest = -2,
        Last = -1,
        Low = 0,
        High = 1,
        TimedCommands = 2,
        First = 3,
    }
}
