/*
 * Builds two lists of choices from the given lights: one entry per light, and one per named
 * channel group on a device, which bundles that group's lights in channel-id order. The radio
 * buttons switch between the lists, and the checkbox narrows the per-light list to the scene
 * group. RefreshTargets rebuilds the combo box whenever an option changes. Add closes with a true
 * result only when something is selected, and callers then read SelectedLights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class AddDmxSceneLightDialog
{
	private sealed record TargetChoice(string Label, IReadOnlyList<LightModel> Lights);

	private readonly TargetChoice[] _objects;
	private readonly TargetChoice[] _fixtures;
	private readonly string _sceneGroup;

	internal AddDmxSceneLightDialog(IReadOnlyList<LightModel> available, string sceneGroup, string sceneGroupName)
	{
		_sceneGroup = sceneGroup ?? "";
		_objects = available
			.Select(light => new TargetChoice($"{light.DeviceChannel.GroupName} / {light.Id} ({light.DeviceChannel.Device.Id})", [light]))
			.OrderBy(choice => choice.Label, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
		// Lights with a blank group name never appear as fixtures. Grouping keys on device and
		// group name together, so group "Wash" on two devices gives two fixtures.
		_fixtures = available
			.Where(light => !string.IsNullOrWhiteSpace(light.DeviceChannel.GroupName))
			.GroupBy(light => (light.DeviceChannel.Device, light.DeviceChannel.GroupName))
			.Select(fixture => new TargetChoice($"{fixture.Key.GroupName} ({fixture.Key.Device.Id})",
				fixture.OrderBy(light => light.DeviceChannel.Id).ToArray()))
			.OrderBy(choice => choice.Label, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();

		InitializeComponent();
		sceneGroupFilter.Content = $"Only show objects in {sceneGroupName}";
		RefreshTargets();
	}

	/// <summary>
	/// Gives an empty list rather than null when nothing is chosen.
	/// </summary>
	internal IReadOnlyList<LightModel> SelectedLights => (targetPicker.SelectedItem as TargetChoice)?.Lights ?? [];

	private void TargetOptions_Changed(object sender, RoutedEventArgs e)
	{
		RefreshTargets();
	}

	private void RefreshTargets()
	{
		// Handlers wired in XAML can run while InitializeComponent is still creating the controls,
		// so this returns until both exist.
		if (targetPicker == null || sceneGroupFilter == null)
		{
			return;
		}

		var priorChoice = targetPicker.SelectedItem as TargetChoice;
		var fixtureMode = fixturesMode.IsChecked == true;
		var choices = fixtureMode ? _fixtures : _objects;
		// The scene-group checkbox only filters light objects; fixture mode ignores it.
		if (!fixtureMode && sceneGroupFilter.IsChecked == true)
		{
			// Object choices always hold exactly one light. A null group counts as empty and the
			// match ignores case.
			choices = choices
				.Where(choice => string.Equals(choice.Lights[0].Group ?? "", _sceneGroup, StringComparison.OrdinalIgnoreCase))
				.ToArray();
		}
		targetPicker.ItemsSource = choices;
		// The earlier selection survives only if the same choice is still in the new list, so
		// switching modes clears it.
		targetPicker.SelectedItem = choices.Contains(priorChoice) ? priorChoice : null;
		targetPicker.EmptyText = choices.Length == 0
			? $"No {(fixtureMode ? "fixtures" : "light objects")} available"
			: $"Choose a {(fixtureMode ? "fixture" : "DMX light object")}";
	}

	private void Add_Click(object sender, RoutedEventArgs e)
	{
		if (SelectedLights.Count == 0)
		{
			return;
		}
		DialogResult = true;
		Close();
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
