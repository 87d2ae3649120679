/*
 * Exception type that only carries a message to the base Exception.
 */
using System;

namespace Calvavio.ErcDesigner.CoreConnection;

internal class CoreConnectionException(string message) : Exception(message);
