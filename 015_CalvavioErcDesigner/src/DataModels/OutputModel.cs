/*
 * Represents an output object with an invert flag and a test command. SendTestCommandAsync sends
 * the test command's value attribute to the hub under the output's id, and logs failures instead
 * of throwing them.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.DataModels;

public class OutputModel : ObjectModel
{
    // Backing values
    private readonly CommandModel _testCommand;
    private bool _invert;

    // Properties
    public override ResourceType ResourceType => ResourceType.Output;

    public CommandModel TestCommand => _testCommand;

    public OutputModel()
    {
        // Each output owns one monostable test command, created with the output itself.
        _testCommand = new CommandModel(this, CommandType.CommandOutputMonostable);
    }

    public DtoOutputPulse OutputPulse { get; internal set; }

    public bool Invert
    {
        get => _invert;
        set
        {
            if (value != _invert)
            {
                _invert = value;
                NotifyPropertyChanged(nameof(Invert));
            }
        }
    }

    // Methods
    internal async Task SendTestCommandAsync()
    {
        try
        {
            IList<DtoTypedAttribute> attributeListResult = [
                DtoTypedAttribute.FromValue("Value", _testCommand.ValueAttribute)
            ];

            // Without a hub connector the test is skipped silently.
            if (ConnectionService.Instance.HubConnector != null)
            {
                await ConnectionService.Instance.HubConnector.InvokeCommand(Id, _testCommand.CommandInfo.CommandType, [.. attributeListResult]);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the caller never receives the exception.
            TraceLog.Error("Exception on sending test command for output. Exception: " + ex.Message);
        }
    }
}
