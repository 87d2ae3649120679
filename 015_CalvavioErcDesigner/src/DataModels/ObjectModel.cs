/*
 * Gives the base for every designer object: change notification, an id, a group and subgroup, a
 * device channel, a current value and a colour, plus organization display fields. A companion
 * static helper builds the subtype and description texts shown in object grids from the concrete
 * model type. The base notifier re-raises those two grid properties whenever a subclass property
 * that feeds them changes. Name mirrors the id and ignores assignment.
 */
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels;

internal static class ObjectGridProperties
{
    private static readonly Helpers.EnumToNameConverter Names = new Helpers.EnumToNameConverter();
    /// <summary>
    /// Lights map their known types to readable labels, and any other light type shows its enum
    /// name in upper case. External objects with a type other than None use the enum name
    /// converter, giving "" if it returns null. All other models show "".
    /// </summary>
    public static string Subtype(ObjectModel item) => item switch
    {
        LightModel light => light.LightType switch
        {
            LightType.None => "",
            LightType.SingleColor => "Single color",
            LightType.Dimmer => "Dimmer",
            LightType.Function => "Function",
            LightType.Position => "Position",
            _ => light.LightType.ToString().ToUpperInvariant()
        },
        ExternalObjectModel external when external.ObjectType != SmartObjectType.None => Names.Convert(external.ObjectType, typeof(string), null, CultureInfo.CurrentCulture)?.ToString() ?? "",
        _ => "",
    };

    /// <summary>
    /// Lights join only their non-empty flags: DMX group alone gives "DMX group", and both flags
    /// give "DMX group, monitored". A sensor with range 0 to 100 and hysteresis 2.5 gives "(0,
    /// 100), Hys: 2.5%", with the decimal separator taken from the current culture.
    /// </summary>
    public static string Describe(ObjectModel item) => item switch
    {
        InputModel input => input.Invert ? "Inverted" : "",
        OutputModel output => output.Invert ? "Inverted" : "",
        LightModel light => string.Join(", ", new[]
        {
            light.IsDmxGroup ? "DMX group" : "",
            light.Monitor ? "monitored" : "",
        }.Where(text => text.Length > 0)),
        SensorModel sensor => $"({sensor.MinValue}, {sensor.MaxValue}), Hys: {sensor.Hysteresis.ToString("0.##", CultureInfo.CurrentCulture)}%",
        _ => ""
    };
}

public abstract class ObjectModel : INotifyPropertyChanged
{
    // Backing values
    private string _groupName = "";
    private string _subgroupName = "";
    private string _organizationOwnerDescription = "";
    private bool _isOrganizationInherited;
    private string _id;
    private string _group;
    private string _subgroup;
    private DeviceChannelModel _deviceChannel;
    private object _value;
    private SolidColorBrush _colorValue;

    // Control properties
    public abstract ResourceType ResourceType { get; }

    public string GroupName => _groupName;
    public string SubgroupName => _subgroupName;
    public string OrganizationOwnerDescription => _organizationOwnerDescription;
    public bool IsOrganizationInherited => _isOrganizationInherited;
    /// <summary>
    /// Computed on every read with no backing field, so views learn of changes only through the
    /// extra events raised in NotifyPropertyChanged.
    /// </summary>
    public string GridProperties => ObjectGridProperties.Describe(this);
    public string GridSubtype => ObjectGridProperties.Subtype(this);

    /// <summary>
    /// Each of the four display values raises its own notification only when it differs, so
    /// reapplying unchanged organization data is silent.
    /// </summary>
    internal void SetOrganizationPresentation(string areaName, string elementName, string ownerDescription, bool inherited)
    {
        if (_groupName != areaName)
        {
            _groupName = areaName;
            NotifyPropertyChanged(nameof(GroupName));
        }

        if (_subgroupName != elementName)
        {
            _subgroupName = elementName;
            NotifyPropertyChanged(nameof(SubgroupName));
        }

        if (_organizationOwnerDescription != ownerDescription)
        {
            _organizationOwnerDescription = ownerDescription;
            NotifyPropertyChanged(nameof(OrganizationOwnerDescription));
        }

        if (_isOrganizationInherited != inherited)
        {
            _isOrganizationInherited = inherited;
            NotifyPropertyChanged(nameof(IsOrganizationInherited));
        }
    }

    public string Group
    {
        get => _group;
        set
        {
            if (_group != value)
            {
                _group = value;
                NotifyPropertyChanged(nameof(Group));
            }
        }
    }

    public string Subgroup
    {
        get => _subgroup;
        set
        {
            if (_subgroup != value)
            {
                _subgroup = value;
                NotifyPropertyChanged(nameof(Subgroup));
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // Matching is by property name string only, so any subclass property with one of these
        // names triggers it; OutputModel's Invert, for example, also refreshes GridProperties.
        if (propertyName is nameof(LightModel.LightType) or nameof(ExternalObjectModel.ObjectType))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GridSubtype)));
        if (propertyName is nameof(InputModel.Invert) or nameof(LightModel.Monitor)
            or nameof(LightModel.LightType) or nameof(LightModel.IsDmxGroup) or nameof(ExternalObjectModel.ObjectType)
            or nameof(SensorModel.Hysteresis) or nameof(SensorModel.MinValue) or nameof(SensorModel.MaxValue))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GridProperties)));
    }

    // Properties
    public virtual string Id
    {
        // Id is also what Name returns, but only Id is notified here.
        get => _id;
        set
        {
            if (value != _id)
            {
                _id = value;
                NotifyPropertyChanged(nameof(Id));
            }
        }
    }

    public virtual string Name
    {
        get => _id;
        // Assignments to Name are discarded.
        set { }
    }

    public virtual DeviceChannelModel DeviceChannel
    {
        get => _deviceChannel;
        set
        {
            // Identity comparison, so a different channel instance with equal contents still
            // counts as a change.
            if (!ReferenceEquals(value, _deviceChannel))
            {
                _deviceChannel = value;
                NotifyPropertyChanged(nameof(DeviceChannel));
            }
        }
    }

    public virtual object Value
    {
        get => _value;
        set
        {
            // The comparison is between object references, so boxing the same number again still
            // counts as a change and notifies.
            if (value != _value)
            {
                _value = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }
    }

    public SolidColorBrush ColorValue
    {
        get => _colorValue;
        set
        {
            if (value != _colorValue)
            {
                _colorValue = value;
                NotifyPropertyChanged(nameof(ColorValue));
            }
        }
    }


    /// <summary>
    /// Virtual with a default of true; subclasses may override it.
    /// </summary>
    public virtual bool HasInteractionState => true;
}
