/*
 * The editor state of one DMX template (personality): its title and an editable copy of its
 * channel list. Nothing reaches the template until TryApplyChanges succeeds. A template is
 * exported to and imported from a .rxdmxp file, the XML form of CfgDmxPersonality.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.DataModels;

public class EditDmxPersonalityViewModel : DmxChannelListViewModel
{
    private readonly DmxPersonality _personality;
    private readonly bool _isNew;
    private string? _title;

    public EditDmxPersonalityViewModel(DmxPersonality personality, bool isNew = false)
        : base(personality.GetChannels() ?? [])
    {
        _personality = personality;
        _isNew = isNew;
        _title = personality.Title;
        Entries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanImport));
    }

    public string? Title
    {
        get => _title;
        set { if (_title != value) { _title = value; OnPropertyChanged(nameof(Title)); } }
    }

    /// <summary>Built-in templates are shown but not changed.</summary>
    public bool IsReadonly => _personality.IsBuiltIn;

    /// <summary>Only an empty, editable template takes an import.</summary>
    public bool CanImport => !IsReadonly && Entries.Count == 0;

    public bool TryApplyChanges(out string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(Title))
        {
            errorMessage = "Enter a title.";
            return false;
        }
        if (!TryValidate(out errorMessage))
            return false;
        _personality.Channels = Entries.Select(e => e.Copy()).ToArray();
        _personality.Title = Title.Trim();
        if (_isNew && string.IsNullOrEmpty(_personality.Name))
            _personality.Name = Guid.NewGuid().ToString("N");
        errorMessage = null;
        return true;
    }

    public void Import(string path)
    {
        CfgDmxPersonality imported;
        using (var stream = File.OpenRead(path))
            imported = (CfgDmxPersonality)new XmlSerializer(typeof(CfgDmxPersonality)).Deserialize(stream)
                ?? throw new InvalidDataException("The file holds no DMX template.");
        var channels = imported.Channels ?? DmxChannelLayout.FromLegacy(imported.DmxParts ?? [], imported.DmxChannels);
        channels.Validate();
        foreach (var channel in channels)
            Entries.Add(channel);
        if (!string.IsNullOrWhiteSpace(imported.Title))
            Title = imported.Title;
    }

    public void Export(string path)
    {
        var exported = new CfgDmxPersonality
        {
            Name = _personality.Name,
            Title = Title,
            Channels = Entries.Select(e => e.Copy()).ToArray()
        };
        using var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
        new XmlSerializer(typeof(CfgDmxPersonality)).Serialize(writer, exported);
    }

    private void OnPropertyChanged(string propertyName) => RaisePropertyChanged(propertyName);
}
