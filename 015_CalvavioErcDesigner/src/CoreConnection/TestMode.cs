/*
 * Defines the states a TestMode can take, from Disconnected and Connecting through Configured to
 * TestOperational and LiveOperational.
 */
using System.Windows.Threading;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.CoreConnection
{
    public enum TestMode { Disconnected, Connecting, Connected, Configured, TestOperational, LiveOperational }
}
