/*
 * A light that groups DMX channels instead of driving one device channel. The constructor checks
 * the light type through the view model's lookup and starts watching the member list.
 * SetMemberChannels replaces that list with only the compatible, distinct channels, and every list
 * change re-raises the count and summary notices.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Calvavio.ErcDesigner.DataModels
{
    /// <summary>
    /// Explicit grouping container for DMX channels. The group itself is not a
    /// physical DMX light; its members remain normal DMX DeviceChannelModels.
    /// </summary>
    public sealed class DmxGroupModel : LightModel
    {
        public ObservableCollection<DeviceChannelModel> MemberChannels { get; } = new ObservableCollection<DeviceChannelModel>();

        public DmxGroupModel(string objectId, LightType lightType, IEnumerable<AttributeModel> resetSettings = null, IEnumerable<AttributeModel> startSettings = null)
            : base(lightType, resetSettings, startSettings)
        {
            DmxGroupChannelsViewModel.GetCompatibleMemberTypes(lightType); // validate supported type
            Id = objectId;
            MemberChannels.CollectionChanged += MemberChannels_CollectionChanged;
        }

        /// <summary>
        /// Always reads null; assigning null is accepted and ignored, and any other channel throws.
        /// </summary>
        public override DeviceChannelModel DeviceChannel
        {
            get => null;
            set
            {
                if (value != null)
                    throw new InvalidOperationException("A DMX Group cannot be assigned directly to a physical device channel.");
            }
        }

        public int MemberChannelCount => MemberChannels.Count;
        public override bool IsDmxGroup => true;
        public override string DeviceSummary => string.Empty;
        /// <summary>
        /// For example, 1 member gives "1 DMX channel" and 3 members give "3 DMX channels".
        /// </summary>
        public override string AssignmentSummary => $"{MemberChannelCount} DMX channel{(MemberChannelCount == 1 ? string.Empty : "s")}";

        public void SetMemberChannels(IEnumerable<DeviceChannelModel> channels)
        {
            // Null input counts as empty, and duplicates are dropped by Distinct while the
            // first-seen order is kept, before the list is cleared and refilled.
            var normalized = (channels ?? Array.Empty<DeviceChannelModel>())
                .Where(IsCompatibleMemberChannel)
                .Distinct()
                .ToArray();
            MemberChannels.Clear();
            ObservableCollectionHelper.AddRange(MemberChannels, normalized);
        }

        /// <summary>
        /// A member must be non-null, belong to a DMX-applicable device, be a light resource and
        /// have a light type that the group's type accepts.
        /// </summary>
        public bool IsCompatibleMemberChannel(DeviceChannelModel channel)
            => channel != null
               && channel.Device?.DmxApplicable == true
               && channel.ResourceType == ResourceType.Light
               && DmxGroupChannelsViewModel.IsCompatibleMemberType(LightType, channel.LightType);

        /// <summary>
        /// The count and summary are computed from the collection, so they are re-raised on every
        /// add, remove or clear.
        /// </summary>
        private void MemberChannels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyPropertyChanged(nameof(MemberChannelCount));
            NotifyPropertyChanged(nameof(AssignmentSummary));
        }
    }
}
