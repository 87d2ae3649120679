/*
 * Represents an actuator object whose test command can be pushed to the hub at once.
 * SendTestCommandOnChangeAsync reads the test command's percentage. When it differs from the last
 * one sent, or force is set, it invokes SetRelativeOutput for this object's Id with that
 * percentage as a Proportion.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calvavio.ErcDesigner.DataModels
{
    public class ControlObjectModel : ObjectModel
    {
        private readonly CommandModel _testCommand;
        /// <summary>
        /// Starts at 0, so an unforced call while the percentage is still 0 sends nothing.
        /// </summary>
        private double _lastSendPercentage;

        public CommandModel TestCommand => _testCommand;
        public override ResourceType ResourceType => ResourceType.Actuator;

        public ControlObjectModel()
        {
            _testCommand = new CommandModel(this, CommandType.SetPosition);
        }

        public async Task SendTestCommandOnChangeAsync(bool force)
        {
            try
            {
                List<DtoTypedAttribute> attributes = new List<DtoTypedAttribute>();

                CommandType commandType = CommandType.None;
                if (_lastSendPercentage != _testCommand.PercentageAttribute || force)
                {
                    // Recorded before the send. If the connector is missing or the call throws, a
                    // later unforced call with the same percentage still sends nothing.
                    _lastSendPercentage = _testCommand.PercentageAttribute;
                    commandType = CommandType.SetRelativeOutput;
                    // The percentage is scaled to a fraction, so 75 is sent as 0.75.
                    attributes.Add(DtoTypedAttribute.FromValue("Proportion", _testCommand.PercentageAttribute / 100d));
                }

                if (attributes.Count > 0 && ConnectionService.Instance.HubConnector is not null)
                {
                    await ConnectionService.Instance.HubConnector.InvokeCommand(base.Id, commandType, attributes.ToArray());
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged, and callers never see the exception.
                TraceLog.Error($"Exception on sending test command. Exception: {ex.Message}");
            }
        }
    }
}
