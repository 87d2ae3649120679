namespace Calvavio.ErcPrimitives
{
    /// <summary>
    /// Minimal logging interface.
    ///
    /// Adapter implementations are provided by each hosting application so that
    /// diagnostics can be written without taking a dependency on a specific
    /// UI or logging stack.
    /// </summary>
    public interface IErcLogger
    {
        /// <summary>Writes an informational message.</summary>
        /// <param name="message">Message to log.</param>
        void Info(string message);

        /// <summary>
        /// Writes an error message and, optionally, the exception that caused it.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="ex">The exception associated with the error. May be <see langword="null"/>.</param>
        void Error(string message, Exception? ex = null);

        /// <summary>Writes a debug-level message.</summary>
        /// <param name="message">Message to log.</param>
        void Debug(string message);

        /// <summary>Writes a warning message.</summary>
        /// <param name="message">Message to log.</param>
        void Warning(string message);
    }
}
