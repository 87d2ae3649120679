/*
 * Exception type for XML deserialization failures; its constructors add no state and pass the
 * message and inner exception to Exception unchanged.
 */
namespace Calvavio.ErcBasics.Exceptions
{
    public class XmlDeserializeException : Exception
    {
        public XmlDeserializeException()
        {
        }

        public XmlDeserializeException(string message) : base(message)
        {
        }

        public XmlDeserializeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
