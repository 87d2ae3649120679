/*
 * Backs a dialog for adding a DMX fixture to a device. It offers the basic light types followed by
 * the room's stored DMX personalities, and proposes a start channel just past the device's used
 * channels. Changing SelectedItem requests a name under the fixed "Fixture" key, with the device's
 * fixture names as the collision check. That name replaces FixtureName only while FixtureName is
 * null or still the previous suggestion.
 */
using Calvavio.ErcDesigner.DataModels;
using System.ComponentModel;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class CreateDmxFixtureViewModel : INotifyPropertyChanged 
    {
        private readonly DeviceModel _deviceModel;
        private CheckItemModel<DmxPersonality> _selectedItem;
        internal const string CreationNameKey = "Fixture";
        private string? _suggestedName;
        private string? _creationName;

        public CheckItemModel<DmxPersonality>[] Items { get; private set; }

        public CheckItemModel<DmxPersonality> SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem == value)
                {
                    return;
                }
                _selectedItem = value;
                // The suggestion uses the same key and base name whichever personality is
                // selected, so the selection only triggers the request.
                var takeSuggestion = FixtureName == null || FixtureName == _suggestedName;
                _suggestedName = RoomDirector.Instance.CreationNames.Suggest(
                    NamingType,
                    "NewFixture",
                    name => _deviceModel.FixtureList
                        .Any(item => item.Name == name));
                if (takeSuggestion)
                {
                    FixtureName = _suggestedName;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
            }
        }

        internal string NamingType => CreationNameKey;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string? FixtureName
        {
            get { return _creationName; }
            set
            {
                _creationName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FixtureName)));
            }
        }

        public int DmxChannel { get; set; }

        public DeviceModel DeviceModel => _deviceModel;

        public CreateDmxFixtureViewModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
            // The proposed start is one past the highest fixture end. A fixture at channel 10
            // spanning 4 gives 14; with no fixtures the result is 1.
            DmxChannel = deviceModel.FixtureList
                .Select(f => f.DmxChannel + f.ChannelSpan)
                .DefaultIfEmpty(1)
                .Max();

            // Each basic light type becomes a one-channel personality whose title and channel name
            // are that type's TypeName.
            var basicTypes = Calvavio.ErcBasics.Helpers.DmxChannelLayout.BasicTypes.Select(type => new DmxPersonality
            {
                Name = type.ToString(),
                Title = new Calvavio.ErcBasics.Config.CfgDmxChannelDefinition { LightType = type }.TypeName,
                Channels =
                [
                    new Calvavio.ErcBasics.Config.CfgDmxChannelDefinition
                    {
                        Name = new Calvavio.ErcBasics.Config.CfgDmxChannelDefinition { LightType = type }.TypeName,
                        LightType = type
                    }
                ]
            });

            Items = basicTypes.Concat(RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection)
                .Select(dmx => new CheckItemModel<DmxPersonality>(dmx)).ToArray();
            // This assignment triggers the first name suggestion. With no items, SelectedItem
            // stays null, the setter returns early and FixtureName stays null.
            SelectedItem = Items.FirstOrDefault() ?? null;
            if (SelectedItem != null)
            {
                SelectedItem.IsChecked = true;
            }
        }
    }
}
