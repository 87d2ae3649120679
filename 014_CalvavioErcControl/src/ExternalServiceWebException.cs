/*
 * Defines an Exception subtype whose single constructor takes only a message.
 */
namespace Calvavio.ErcControl
{
    public class ExternalServiceWebException : Exception
    {
        public ExternalServiceWebException(string message) : base(message)
        { }
    }
}
