/*
 * Holds one room's microphone-routing settings while they are edited. SetRoom copies the room's
 * logic configuration into this state, the setters and Add/Delete change it, and SaveRoom writes
 * it back with empty strings turned into nulls. Each Destination keeps its own copy of a
 * destination configuration and raises its own change notices. The choice lists for inputs,
 * groups, output channels and ducking targets are rebuilt on every read from the shared
 * external-object, device and room-overview view models. A stored id that is no longer among the
 * choices stays listed with an "(unavailable)" label. RenameObject, DeleteObject and
 * FindObjectReferences keep the stored ids in step when external objects change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class MicrophoneViewModel:INotifyPropertyChanged
{
   public sealed record Choice(string Id,string Name);
   /// <summary>
   /// A checkbox row tied to one id in a destination's DuckingObjectIds collection. It keeps no
   /// selection of its own, so reading or toggling it goes straight to that shared collection.
   /// </summary>
   public sealed class DuckingChoice
   {
      readonly string _id;
      readonly ObservableCollection<string> _selectedIds;
      public DuckingChoice(string id,string name,ObservableCollection<string> selectedIds)
      {
         _id=id;
         _selectedIds=selectedIds;
         Name=name;
      }
      public string Name{get;}
      public bool IsSelected
      {
         get=>_selectedIds.Contains(_id);
         set
         {
            // The IsSelected check keeps the id from being added twice. Removing an id that is not
            // present does nothing.
            if(value && !IsSelected)
               _selectedIds.Add(_id);
            else if(!value)
               _selectedIds.Remove(_id);
         }
      }
   }
   public event PropertyChangedEventHandler PropertyChanged;
   public MicrophoneViewModel(ExternalObjectViewModel externalObjects,DeviceViewModel devices,RoomOverviewViewModel overview)
   {
      _externalObjects=externalObjects;
      _devices=devices;
      _overview=overview;
      // 1500 ms is the same default that SetRoom and CloseRoom fall back on.
      _openDelayMilliseconds=1500;
      ItemCollection=new();
   }
   readonly ExternalObjectViewModel _externalObjects;
   readonly DeviceViewModel _devices;
   readonly RoomOverviewViewModel _overview;
   string _audioInputId;
   ExternalObjectModel _audioInput;
   string _startSoundFile;
   int _openDelayMilliseconds;
   Destination _selectedItem;

   public ObservableCollection<Destination> ItemCollection{get;}
   public string AudioInputId
   {
      get=>_audioInputId;
      set
      {
         // Null is ignored, so clearing the input uses "", as CloseRoom and DeleteObject do.
         if(value==null||_audioInputId==value)
            return;
         _audioInputId=value;
         Changed();
         // Re-resolves the input object, which changes which output channels and ducking targets
         // are offered.
         RefreshAudioInput();
      }
   }
   /// <summary>
   /// True only when an input object is resolved and it has no device channel. It is false when no
   /// input is set.
   /// </summary>
   public bool AudioInputHasNoChannel=>_audioInput is{DeviceChannel: null};
   public string StartSoundFile
   {
      get=>_startSoundFile;
      set
      {
         if(_startSoundFile==value)
            return;
         _startSoundFile=value;
         Changed();
         // HasStartSound is derived from the file name, so it needs its own notice.
         Changed(nameof(HasStartSound));
      }
   }
   public bool HasStartSound=>!string.IsNullOrWhiteSpace(StartSoundFile);
   public int OpenDelayMilliseconds
   {
      get=>_openDelayMilliseconds;
      set
      {
         // The value is clamped before the comparison, so an input that clamps to the current
         // value raises no notice.
         var milliseconds=CfgMicrophoneStartSound.ClampDelay(value);
         if(_openDelayMilliseconds==milliseconds)
            return;
         _openDelayMilliseconds=milliseconds;
         Changed();
      }
   }
   public Destination SelectedItem
   {
      get=>_selectedItem;
      set
      {
         if(ReferenceEquals(_selectedItem,value))
            return;
         // Detaching the old destination's handler stops a deselected destination from refreshing
         // DuckingChoices.
         if(_selectedItem!=null)
            _selectedItem.PropertyChanged-=SelectedDestinationChanged;
         _selectedItem=value;
         if(_selectedItem!=null)
            _selectedItem.PropertyChanged+=SelectedDestinationChanged;
         Changed();
         // These lists are built from the selected destination, so they change with the selection.
         Changed(nameof(OutputChannels));
         Changed(nameof(Groups));
         Changed(nameof(DuckingChoices));
      }
   }
   /// <summary>
   /// A new array of new rows is built on every read, so every change notice gives the bound list
   /// fresh objects.
   /// </summary>
   public DuckingChoice[] DuckingChoices
   {
      get
      {
         var destination=SelectedItem;
         if(destination==null)
            return [];
         var choices=_externalObjects.ItemCollection;
         var microphoneBox=_audioInput?.DeviceChannel?.Device;
         // Offers the audio players on microphone-routing devices, but leaves out the player on
         // the input's own device whose channel name matches the destination's output channel, so
         // a destination cannot duck itself. Example: with the input on box A and the destination
         // on "Out1", Out1 on box A is dropped while Out1 on box B stays. When no input is
         // resolved, nothing is dropped by this rule.
         var ids=choices.Where(item=>item.ObjectType==SmartObjectType.AudioPlayer&&item.DeviceChannel?.Device?.DeviceType==DeviceType.CalvavioAudioBox&&(!ReferenceEquals(item.DeviceChannel.Device,microphoneBox)||item.DeviceChannel.ExternalObjectName!=destination.AudioPlayerChannel)).OrderBy(item=>item.Name).ToArray();
         var result=new List<DuckingChoice>();
         result.AddRange(ids.Select(item=>new DuckingChoice(item.Id,item.Name,destination.DuckingObjectIds)));
         // Selected ids that are not among the offered players stay visible as unavailable, so
         // they can still be unchecked.
         result.AddRange(destination.DuckingObjectIds.Except(ids.Select(item=>item.Id)).Select(id=>new DuckingChoice(id,$"{id} (unavailable)",destination.DuckingObjectIds)));
         return result.ToArray();
      }
   }
   void SelectedDestinationChanged(object sender,PropertyChangedEventArgs e)
   {
      // Only a change of output channel alters which player the filter above leaves out.
      if(e.PropertyName==nameof(Destination.AudioPlayerChannel))
         Changed(nameof(DuckingChoices));
   }
   /// <summary>
   /// The "(None)" entry has id "", which matches the cleared AudioInputId, so no unavailable entry
   /// is added for it.
   /// </summary>
   public Choice[] Inputs=>IncludeStored(_externalObjects.ItemCollection.Where(item=>item.ObjectType==SmartObjectType.AudioInput).OrderBy(item=>item.Name).Select(item=>new Choice(item.Id,item.Name)).Prepend(new("","(None)")),AudioInputId);
   /// <summary>
   /// Only the direct children of the overview root are offered as groups.
   /// </summary>
   public Choice[] Groups=>IncludeStored(_overview.Root.Children.Select(item=>new Choice(item.Id,item.Name)),SelectedItem?.GroupId);
   /// <summary>
   /// Distinct collapses channels that share a name into one entry.
   /// </summary>
   public Choice[] OutputChannels=>IncludeStored(AvailableOutputChannelNames.Distinct().OrderBy(name=>name).Select(name=>new Choice(name,name)).Prepend(new("","(None)")),SelectedItem?.AudioPlayerChannel);
   IEnumerable<string> AvailableOutputChannelNames
   {
      get
      {
         var box=_audioInput?.DeviceChannel?.Device;
         // Yields nothing when there is no resolved input or the input has no device.
         return box==null?[]:_devices.ChannelCollection.Where(channel=>ReferenceEquals(channel.Device,box)&&channel.ResourceType==ResourceType.SmartObject&&channel.ExternalObjectType==SmartObjectType.AudioPlayer).Select(channel=>channel.ExternalObjectName);
      }
   }
   static string UnavailableLabel(string id)=>$"{id} (unavailable)";
   static Choice[] IncludeStored(IEnumerable<Choice> choices,string id)
   {
      var result=choices.ToArray();
      // Example: choices A and B with stored id "C" give A, B and ("C", "C (unavailable)"). An
      // empty or null id adds nothing.
      return string.IsNullOrEmpty(id)||result.Any(choice=>choice.Id==id)?result:[.. result,new(id,UnavailableLabel(id))];
   }
   /// <summary>
   /// These lists do not watch the shared collections themselves, so this re-announces them and
   /// resolves the input again.
   /// </summary>
   internal void RefreshChoices()
   {
      Changed(nameof(Inputs));
      Changed(nameof(Groups));
      RefreshAudioInput();
      foreach(var item in ItemCollection)
         item.RefreshGroupName();
   }
   void RefreshAudioInput()
   {
      // Both id and type must match, so an id that now belongs to an object of another type
      // resolves to null.
      var item=string.IsNullOrEmpty(AudioInputId)?null:_externalObjects.ItemCollection.FirstOrDefault(item=>item.Id==AudioInputId&&item.ObjectType==SmartObjectType.AudioInput);
      if(!ReferenceEquals(_audioInput,item))
      {
         // PropertyChangedEventManager holds the input object only weakly and listens only for
         // DeviceChannel changes, so the handler moves with the resolved object.
         if(_audioInput!=null)
            PropertyChangedEventManager.RemoveHandler(_audioInput,AudioInputChannelChanged,nameof(ExternalObjectModel.DeviceChannel));
         _audioInput=item;
         if(_audioInput!=null)
            PropertyChangedEventManager.AddHandler(_audioInput,AudioInputChannelChanged,nameof(ExternalObjectModel.DeviceChannel));
      }
      // This runs even when the object is unchanged, because the device behind it may have
      // changed.
      RefreshChannelAvailability();
   }
   void AudioInputChannelChanged(object sender,PropertyChangedEventArgs e)
   {
      RefreshChannelAvailability();
   }
   void RefreshChannelAvailability()
   {
      Changed(nameof(AudioInputHasNoChannel));
      Changed(nameof(OutputChannels));
      Changed(nameof(DuckingChoices));
      foreach(var item in ItemCollection)
         item.RefreshAudioPlayerChannelName();
   }
   internal void SetRoom(RoomModel room)
   {
      // Clearing first keeps the previous room's destinations and selection from mixing in.
      CloseRoom();
      // The fallback is "" because the setter ignores null.
      AudioInputId=room.LogicConfiguration.MicrophoneAudioInputId??"";
      OpenDelayMilliseconds=room.LogicConfiguration.MicrophoneStartSound?.OpenDelayMilliseconds??1500;
      StartSoundFile=room.LogicConfiguration.MicrophoneStartSound?.AudioFile;
      foreach(var item in room.LogicConfiguration.MicrophoneDestinations??[])
         ItemCollection.Add(new Destination(item,this));
      // The selection is set last, so its lists are computed against the input just loaded.
      SelectedItem=ItemCollection.FirstOrDefault();
   }
   internal void SaveRoom(RoomModel room)
   {
      room.LogicConfiguration.MicrophoneAudioInputId=string.IsNullOrEmpty(AudioInputId)?null:AudioInputId;
      // Without a start sound file nothing is saved, so the delay is dropped too.
      room.LogicConfiguration.MicrophoneStartSound=HasStartSound?new() { AudioFile=StartSoundFile,OpenDelayMilliseconds=OpenDelayMilliseconds}:null;
      room.LogicConfiguration.MicrophoneDestinations=ItemCollection.Select(item=>item.ToConfiguration()).ToArray();
   }
   internal void CloseRoom()
   {
      // Clearing the selection first detaches its change handler before the list is emptied.
      SelectedItem=null;
      ItemCollection.Clear();
      AudioInputId="";
      StartSoundFile=null;
      OpenDelayMilliseconds=1500;
   }
   internal void Add()
   {
      // Format "N" gives 32 hex digits without hyphens.
      var item=new Destination(new() { Id=Guid.NewGuid().ToString("N"),Name="New destination" },this);
      ItemCollection.Add(item);
      SelectedItem=item;
   }
   internal void Delete()
   {
      if(SelectedItem==null)
         return;
      ItemCollection.Remove(SelectedItem);
      // The selection falls back to the first remaining destination, or to null when the list is
      // empty.
      SelectedItem=ItemCollection.FirstOrDefault();
   }
   /// <summary>
   /// Edits go to a private copy of the source configuration, which leaves the source untouched.
   /// ToConfiguration produces the result.
   /// </summary>
   public sealed class Destination:INotifyPropertyChanged
   {
      readonly CfgMicrophoneDestination _configuration;
      readonly MicrophoneViewModel _owner;
      /// <summary>
      /// Kept apart from GroupId so a destination can be marked group-dependent before a group is
      /// chosen.
      /// </summary>
      bool _isGroupDependent;
      public event PropertyChangedEventHandler PropertyChanged;
      public Destination(CfgMicrophoneDestination source,MicrophoneViewModel owner=null)
      {
         _owner=owner;
         _configuration=new()
         {
            Id=source.Id,
            Name=source.Name,
            GroupId=source.GroupId,
            AudioPlayerChannel=source.AudioPlayerChannel,
            DuckingLevel=Math.Clamp(source.DuckingLevel,0,100)
         };
         // Blank and duplicate ids are dropped on load.
         DuckingObjectIds=new ObservableCollection<string>((source.DuckingObjectIds??[]).Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct());
         _isGroupDependent=!string.IsNullOrEmpty(source.GroupId);
      }
      public string Id=>_configuration.Id;
      public ObservableCollection<string> DuckingObjectIds{get;}
      public int DuckingLevel
      {
         get=>_configuration.DuckingLevel;
         set
         {
            var clamped=Math.Clamp(value,0,100);
            if(clamped==DuckingLevel)
               return;
            _configuration.DuckingLevel=clamped;
            Changed();
         }
      }
      public string Name
      {
         get=>_configuration.Name;
         set
         {
            _configuration.Name=value;
            Changed();
         }
      }
      public bool IsGlobal
      {
         get=>!_isGroupDependent;
         set
         {
            // Only true acts, which suits a pair of radio buttons. Clearing GroupId ends group
            // dependency.
            if(!value)
               return;
            GroupId="";
            // Needed when GroupId is already empty, because its setter then returns early and does
            // not clear the flag.
            SetGroupDependency(false);
         }
      }
      public bool IsGroupDependent
      {
         get=>_isGroupDependent;
         set
         {
            // Only the flag changes. GroupId stays empty until a group is picked, so
            // ToConfiguration still saves no group.
            if(value)
               SetGroupDependency(true);
         }
      }
      public string GroupId
      {
         get=>_configuration.GroupId??"";
         set
         {
            if(value==null||GroupId==value)
               return;
            _configuration.GroupId=value;
            // Picking a group turns dependency on, and setting "" turns it off.
            SetGroupDependency(value.Length!=0);
            Changed();
            RefreshGroupName();
         }
      }
      public string GroupName
      {
         get
         {
            if(string.IsNullOrEmpty(GroupId))
               return "(General)";
            // The group is looked up through RoomDirector, so the lookup does not depend on
            // _owner, which may be null.
            return RoomDirector.Instance.RoomOverviewViewModel.Root.Children.FirstOrDefault(item=>item.Id==GroupId)?.Name??"(Unavailable Group)";
         }
      }
      public string AudioPlayerChannel
      {
         get=>_configuration.AudioPlayerChannel??"";
         set
         {
            if(value==null||AudioPlayerChannel==value)
               return;
            _configuration.AudioPlayerChannel=value;
            Changed();
            RefreshAudioPlayerChannelName();
         }
      }
      /// <summary>
      /// The unavailable label appears only when a channel is set, an owner exists and the owner's
      /// current device does not offer that channel. Example: "Out3" not offered gives "Out3
      /// (unavailable)". Without an owner the name is shown as it is.
      /// </summary>
      public string AudioPlayerChannelName=>AudioPlayerChannel.Length>0&&_owner?.AvailableOutputChannelNames.Contains(AudioPlayerChannel)==false?MicrophoneViewModel.UnavailableLabel(AudioPlayerChannel):AudioPlayerChannel;
      internal void RefreshGroupName()
      {
         Changed(nameof(GroupName));
      }
      internal void RefreshAudioPlayerChannelName()
      {
         Changed(nameof(AudioPlayerChannelName));
      }
      void SetGroupDependency(bool enabled)
      {
         if(_isGroupDependent==enabled)
            return;
         _isGroupDependent=enabled;
         Changed(nameof(IsGlobal));
         Changed(nameof(IsGroupDependent));
      }
      internal CfgMicrophoneDestination ToConfiguration()
      {
         // Empty strings become null again, in the same form the constructor accepts.
         return new()
         {
            Id=Id,
            Name=Name,
            GroupId=string.IsNullOrEmpty(GroupId)?null:GroupId,
            AudioPlayerChannel=string.IsNullOrEmpty(AudioPlayerChannel)?null:AudioPlayerChannel,
            DuckingLevel=DuckingLevel,
            DuckingObjectIds=DuckingObjectIds.ToArray()
         };
      }
      void Changed([CallerMemberName] string property=null)=>PropertyChanged?.Invoke(this,new(property));
   }
   internal void RenameObject(string oldId,string newId)
   {
      if(AudioInputId==oldId)
         AudioInputId=newId;
      foreach(var item in ItemCollection)
         if(item.DuckingObjectIds.IndexOf(oldId) is var index and>=0)
            item.DuckingObjectIds[index]=newId;
      // Ducking rows are labelled from ids, so the list is rebuilt.
      Changed(nameof(DuckingChoices));
   }
   internal void DeleteObject(string id)
   {
      if(AudioInputId==id)
         AudioInputId="";
      foreach(var item in ItemCollection)
         item.DuckingObjectIds.Remove(id);
      Changed(nameof(DuckingChoices));
   }
   internal void FindObjectReferences(string id,List<string> references)
   {
      if(AudioInputId==id)
         references.Add("Microphone Routings audio input");
      // Adds one entry for each destination that ducks the id.
      foreach(var item in ItemCollection.Where(item=>item.DuckingObjectIds.Contains(id)))
         references.Add($"Microphone Routing ducking: {item.Name}");
   }
   void Changed([CallerMemberName] string property=null)=>PropertyChanged?.Invoke(this,new(property));
}
