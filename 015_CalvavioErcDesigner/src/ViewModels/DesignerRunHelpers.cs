/*
 * Holds optional settings for a designer run, turns them into typed attributes and checks whether
 * reported game info already reflects them. A disposable view also filters the owner's channel
 * collection down to the channels of the selected device. It listens through weak event managers
 * to the owner's SelectedItem and to that device's channel list. Dispose detaches both and
 * refreshes once, so the filter hides everything.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Selectie van instellingen voor een specifieke Designer-run. Een waarde null betekent "niet opgegeven".
/// </summary>
internal sealed record DesignerRunSelection(
    string Language,
    string SkillLevel,
    string TeamCount,
    string TeamInfo)
{
    public bool HasSettings => Language != null || SkillLevel != null || TeamCount != null || TeamInfo != null;
    /// <summary>
    /// Always yields four attributes in fixed order; a null setting is sent as an empty string.
    /// </summary>
    public DtoTypedAttribute[] Attributes =>
    [
        .. new (string Name, string Value)[]
        {
            (nameof(Language), Language),
            (nameof(SkillLevel), SkillLevel),
            (nameof(TeamCount), TeamCount),
            (nameof(TeamInfo), TeamInfo)
        }.Select(pair => new DtoTypedAttribute
        {
            Name = pair.Name,
            Value = pair.Value ?? "",
            DataType = default
        })
    ];

    public bool Matches(DtoGameInfo info)
    {
        // Confirmed between runs, in the states in which the core takes a start.
        if (info.GameState is not (GameState.Stopped or GameState.Ready))
            return false;
        // A game still missing any setting never matches, even if every given value agrees.
        if ((info.MissingGameSettings?.Length ?? 0) > 0)
            return false;
        if (Language is not null && info.CurrentLanguage != Language)
            return false;
        if (SkillLevel is not null && info.SkillLevel != SkillLevel)
            return false;
        // Compares invariant integer text, so "007" normalizes to "7"; a null info.TeamCount never
        // matches a given count.
        if (TeamCount is not null && info.TeamCount?.ToString(CultureInfo.InvariantCulture) != NormalizeCount(TeamCount))
            return false;

        return TeamInfo is null || info.TeamInfo == TeamInfo;
    }

    /// <summary>
    /// Non-numeric or out-of-range text is returned unchanged and only matches identical text.
    /// </summary>
    private static string NormalizeCount(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
            ? count.ToString(CultureInfo.InvariantCulture)
            : value;
}

internal sealed class DeviceChannelDisplayView : IDisposable
{
    private readonly DeviceViewModel _owner;
    private readonly WeakObservableListSource _source;
    private DeviceModel _device;
    private bool _disposed;

    internal ListCollectionView Channels
    {
        get;
    }
    internal event EventHandler Refreshing;

    internal DeviceChannelDisplayView(DeviceViewModel owner)
    {
        _owner = owner;
        _source = new WeakObservableListSource(owner.ChannelCollection);
        // The filter rejects every item once disposed or while no DeviceModel is selected.
        Channels = new ListCollectionView(_source)
        {
            Filter = item => !_disposed && (_device?.IncludesChannel(item as DeviceChannelModel) ?? false)
        };
        PropertyChangedEventManager.AddHandler(owner, SelectionChanged, nameof(DeviceViewModel.SelectedItem));
        SelectDevice();
    }

    private void SelectionChanged(object sender, PropertyChangedEventArgs e)
    {
        SelectDevice();
    }

    private void SelectDevice()
    {
        // Same selection by reference means no resubscribe and no refresh.
        if (_disposed || ReferenceEquals(_device, _owner.SelectedItem))
            return;
        // Unhook the old device first so its channel changes stop triggering refreshes.
        if (_device is not null)
            CollectionChangedEventManager.RemoveHandler(_device.Channels, DeviceChannelsChanged);
        // A selected item that isn't a DeviceModel leaves _device null.
        _device = _owner.SelectedItem as DeviceModel;
        if (_device is not null)
            CollectionChangedEventManager.AddHandler(_device.Channels, DeviceChannelsChanged);
        Refresh();
    }

    private void DeviceChannelsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only a Reset of the device's channel list re-runs the filter here.
        if (!_disposed && e.Action == NotifyCollectionChangedAction.Reset)
            Refresh();
    }

    private void Refresh()
    {
        // Raised before re-filtering, so subscribers still see the old view.
        Refreshing?.Invoke(this, EventArgs.Empty);
        Channels.Refresh();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first so the filter and pending handlers stop acting during teardown.
        _disposed = true;
        PropertyChangedEventManager.RemoveHandler(_owner, SelectionChanged, nameof(DeviceViewModel.SelectedItem));
        if (_device is not null)
            CollectionChangedEventManager.RemoveHandler(_device.Channels, DeviceChannelsChanged);
        _device = null;
        _source.Dispose();
        // With _disposed set, this final refresh empties the view.
        Channels.Refresh();
    }
}
