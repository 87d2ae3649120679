/*
 * General-purpose exception type with the three usual constructors, each passing straight through
 * to the base Exception.
 */
namespace Calvavio.ErcBasics.Exceptions
{
    public class ErcException : Exception
    {
        public ErcException()
        {
        }

        public ErcException(string message) : base(message)
        {
        }

        public ErcException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
