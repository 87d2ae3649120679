/*
 * Two subscriber priority levels, where High has the larger underlying value of 1.
 */
namespace Calvavio.ErcControl.Dispatcher
{
    public enum SubscriberPriority
    {
        Low = 0,
        High = 1,
    }
}
