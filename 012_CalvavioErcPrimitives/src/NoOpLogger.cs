using Calvavio.ErcPrimitives;

namespace Calvavio.ErcPrimitives
{
    /// <summary>
    /// A no-operation implementation of <see cref="IErcLogger"/> that discards all log messages.
    /// </summary>
    public class NoOpLogger : IErcLogger
    {
        /// <summary>
        /// Every call is ignored, including the exception passed to Error, so nothing is written
        /// anywhere.
        /// </summary>
        public void Info(string message) { }
        public void Error(string message, Exception? ex = null) { }
        public void Debug(string message) { }
        public void Warning(string message) { }
    }
}
