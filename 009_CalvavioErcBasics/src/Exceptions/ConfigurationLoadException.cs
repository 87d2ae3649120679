/*
 * Exception that pairs a message and an optional inner exception with a ReasonType telling callers
 * which configuration step failed.
 */
namespace Calvavio.ErcBasics.Exceptions
{
    public class ConfigurationLoadException : Exception
    {
        public enum ReasonType
        {
            ConfigurationNotFound,
            LoadError,
            SaveError
        }

        /// <summary>
        /// Set only by the constructors, so it cannot change after the exception is created.
        /// </summary>
        public ReasonType Reason { get; private set; }

        public ConfigurationLoadException(ReasonType reason, string message) : base(message)
        {
            Reason = reason;
        }

        public ConfigurationLoadException(ReasonType reason, string message, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }
    }
}
