/*
 * Backs the editor for a light effect pattern. It holds the name, description, AI prompt, channel
 * choice, target light and test-run settings, and it wraps one LightEffectDefinition that it
 * changes in place. The constructor sets the starting channel option from the channels the
 * definition already uses. It also builds the target list from room lights that are wired to a
 * DMX-capable channel assigned back to them. ApplyGeneratedPattern writes a generated pattern into
 * that definition and raises notices for every property derived from it. CreateDefinition writes
 * back the trimmed description, and CreateTestSettings turns only the visible test controls into
 * values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Services.AISupport;

namespace Calvavio.ErcDesigner.ViewModels;

internal sealed class EditLightEffectViewModel : INotifyPropertyChanged
{
	private string _name;
	private string _description;
	private string _generationPrompt;
	private LightEffectTargetModel _selectedLight;
	private readonly LightEffectDefinition _definition;
	private bool _isGenerating;
	private bool _testLoop;
	private LightPatternChannelOption _selectedChannelOption;
	private string _generationStatus;

	/// <summary>
	/// This instance auto-property initializer runs per instance, so each editor gets its own
	/// command. TestStartIntensity stores its value in this command.
	/// </summary>
	public CommandModel TestStartValueCommand { get; } = CreateTestStartValueCommand();

	private double _testSpeedFactor = 1.0;
	private double _testStartHue = 30;
	/// <summary>
	/// Saturation and temperature use a 0–100 scale; CreateTestSettings divides them by 100.
	/// </summary>
	private double _testStartSaturation = 100;
	private double _testStartTemperature = 50;
	private bool _testStartRgbCctModeIsColor = true;

	private static CommandModel CreateTestStartValueCommand()
	{
		// The dimmer LightModel is built only to borrow its test command and is not kept.
		CommandModel commandModel = new LightModel(LightType.Dimmer, null, null).TestCommand;

		commandModel.PercentageAttribute = 100;

		return commandModel;
	}

	public EditLightEffectViewModel(string fileName, LightEffectDefinition definition)
	{
		OriginalFileName = fileName;
		_definition = definition;
		// A null or blank file name marks a new pattern and gets the default name.
		_name = string.IsNullOrWhiteSpace(fileName) ? "New Light Pattern" : LightEffectFileService.GetEffectName(fileName);
		_description = definition.Description;

		ChannelOptions =
		[
			new LightPatternChannelOption("Intensity", LightPatternChannelSelection.IntensityOnly),
			new LightPatternChannelOption("Color only", LightPatternChannelSelection.ColorOrTemperatureOnly),
			new LightPatternChannelOption("Intensity and color", LightPatternChannelSelection.IntensityAndColorOrTemperature)
		];

		bool hasIntensity = LightEffectChannels.HasIntensity(definition);
		bool hasColor = LightEffectChannels.HasColorOrTemperature(definition);
		// Color with intensity maps to IntensityAndColor, color alone to ColorOnly, and anything
		// else (even neither channel) to IntensityOnly. All three values exist in ChannelOptions,
		// so First finds a match.
		_selectedChannelOption = ChannelOptions.First(option =>
			option.Value == (hasColor ? (hasIntensity ? LightPatternChannelSelection.IntensityAndColorOrTemperature : LightPatternChannelSelection.ColorOrTemperatureOnly) : LightPatternChannelSelection.IntensityOnly));

		// A light qualifies only if it has a type, its channel has the same type, the channel's
		// device is DMX applicable and the channel is assigned to this light's Id (ordinal match).
		// The list is sorted by display name, ignoring case.
		AvailableLights = RoomDirector.Instance.ObjectCollection.OfType<LightModel>()
			.Where(light => light.LightType != LightType.None &&
				light.DeviceChannel?.LightType == light.LightType &&
				light.DeviceChannel.Device?.DmxApplicable == true &&
				string.Equals(light.DeviceChannel.AssignedObjectId, light.Id, StringComparison.Ordinal))
			.Select(light => new LightEffectTargetModel(light))
			.OrderBy(target => target.DisplayName, StringComparer.OrdinalIgnoreCase)
			.ToArray();
		// This is null when no light qualifies, and the Show* properties then report false.
		_selectedLight = AvailableLights.FirstOrDefault();
	}

	public string OriginalFileName { get; }
	public IReadOnlyList<LightEffectTargetModel> AvailableLights { get; }
	public IReadOnlyList<LightPatternChannelOption> ChannelOptions { get; }
	/// <summary>
	/// False when Frames is null or empty.
	/// </summary>
	public bool HasPlayableFrames => _definition.Frames is { Length: > 0 };
	public bool PatternHasIntensity => LightEffectChannels.HasIntensity(_definition);
	public bool PatternHasColorOrTemperature => LightEffectChannels.HasColorOrTemperature(_definition);

	public string PatternChannelSummary
	{
		get
		{
			List<string> channels = [];

			if (PatternHasIntensity)
				channels.Add("intensity");

			if (LightEffectChannels.HasRgbColor(_definition))
				channels.Add("RGB color");

			if (LightEffectChannels.HasTemperature(_definition))
				channels.Add("white temperature");

			// Example: a pattern with intensity and temperature gives "Uses intensity, white
			// temperature"; no channels gives null.
			return channels.Count == 0 ? null : $"Uses {string.Join(", ", channels)}";
		}
	}

	public string PatternTestWarning => SelectedLight?.Light.LightType == LightType.Cct &&
		LightEffectChannels.HasRgbColor(_definition)
			? "This light only supports white temperatures. RGB colors in this pattern will be skipped."
			: null;

	public LightPatternChannelOption SelectedChannelOption
	{
		get => _selectedChannelOption;
		set
		{
			// When the value is unchanged, return early so the three radio-button flags are not
			// re-announced.
			if (!SetField(ref _selectedChannelOption, value))
				return;

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntensityOnlySelected)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorOnlySelected)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntensityAndColorSelected)));
		}
	}

	public bool IntensityOnlySelected
	{
		get => SelectedChannelOption?.Value == LightPatternChannelSelection.IntensityOnly;
		// SelectChannelWhenChecked ignores false, so unchecking one radio button changes nothing;
		// checking the other button does the switch.
		set => SelectChannelWhenChecked(value, LightPatternChannelSelection.IntensityOnly);
	}

	public bool ColorOnlySelected
	{
		get => SelectedChannelOption?.Value == LightPatternChannelSelection.ColorOrTemperatureOnly;
		set => SelectChannelWhenChecked(value, LightPatternChannelSelection.ColorOrTemperatureOnly);
	}

	public bool IntensityAndColorSelected
	{
		get => SelectedChannelOption?.Value == LightPatternChannelSelection.IntensityAndColorOrTemperature;
		set => SelectChannelWhenChecked(value, LightPatternChannelSelection.IntensityAndColorOrTemperature);
	}
	public bool IsGenerating
	{
		get => _isGenerating;
		set => SetField(ref _isGenerating, value);
	}
	public bool TestLoop
	{
		get => _testLoop;
		set => SetField(ref _testLoop, value);
	}
	public double TestSpeedFactor
	{
		get => _testSpeedFactor;
		// Input is clamped first, so 3.0 is stored as 2.0 and 0.2 as 0.5.
		set => SetField(ref _testSpeedFactor, Math.Clamp(value, 0.5, 2.0));
	}
	/// <summary>
	/// True when the pattern drives intensity but no color or temperature and the selected light is
	/// a color or white-temperature type. The null-conditional gives false when no light is
	/// selected, which lets the next three properties dereference SelectedLight safely after this
	/// check.
	/// </summary>
	public bool ShowTestStartColor => PatternHasIntensity && !PatternHasColorOrTemperature &&
		SelectedLight?.Light.LightType is LightType.Rgb or LightType.RgbW or LightType.HSI
			or LightType.Cct or LightType.RgbCct;
	/// <summary>
	/// An RgbCct light shows either the RGB or the temperature control, chosen by
	/// TestStartRgbCctModeIsColor.
	/// </summary>
	public bool ShowTestStartRgb => ShowTestStartColor &&
		(SelectedLight.Light.LightType is LightType.Rgb or LightType.RgbW or LightType.HSI ||
			SelectedLight.Light.LightType == LightType.RgbCct && TestStartRgbCctModeIsColor);
	public bool ShowTestStartTemperature => ShowTestStartColor &&
		(SelectedLight.Light.LightType == LightType.Cct ||
			SelectedLight.Light.LightType == LightType.RgbCct && !TestStartRgbCctModeIsColor);
	public bool ShowTestStartRgbCctMode => ShowTestStartColor && SelectedLight.Light.LightType == LightType.RgbCct;
	/// <summary>
	/// This depends only on the pattern: a start intensity is offered when the pattern sets color
	/// or temperature but no intensity.
	/// </summary>
	public bool ShowTestStartIntensity => !PatternHasIntensity && PatternHasColorOrTemperature;
	public double TestStartHue
	{
		get => _testStartHue;
		set
		{
			// The hue swatch comes from the hue, so its notice is raised only when the hue
			// actually changes.
			if (SetField(ref _testStartHue, value))
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TestStartHueColor)));
		}
	}
	public double TestStartSaturation { get => _testStartSaturation; set => SetField(ref _testStartSaturation, value); }
	public double TestStartTemperature { get => _testStartTemperature; set => SetField(ref _testStartTemperature, value); }
	public double TestStartIntensity
	{
		// The command owns this value. The setter raises a notice on every assignment, even when
		// the value is the same.
		get => TestStartValueCommand.PercentageAttribute;
		set
		{
			TestStartValueCommand.PercentageAttribute = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TestStartIntensity)));
		}
	}

	public bool TestStartRgbCctModeIsColor
	{
		get => _testStartRgbCctModeIsColor;
		set
		{
			if (!SetField(ref _testStartRgbCctModeIsColor, value))
				return;

			// Changing the mode swaps which of the RGB and temperature controls is visible.
			NotifyTestControlVisibility();
		}
	}

	public IEnumerable<LightModel> AvailableLightObjects => AvailableLights.Select(target => target.Light);
	public ObjectModel SelectedLightObject
	{
		get => SelectedLight?.Light;
		// Maps a light back to its target entry; a light not in AvailableLights sets the selection
		// to null.
		set => SelectedLight = AvailableLights.FirstOrDefault(target => target.Light == value);
	}
	/// <summary>
	/// Saturation and value are fixed at 1.0, so the swatch shows the pure hue whatever
	/// TestStartSaturation is.
	/// </summary>
	public System.Windows.Media.Color TestStartHueColor => ColorConverter.ToMediaColor(ColorHelper.ColorFromHSV(TestStartHue, 1.0, 1.0));

	public string GenerationStatus
	{
		get => _generationStatus;
		set => SetField(ref _generationStatus, value);
	}

	public string Name
	{
		get => _name;
		set => SetField(ref _name, value);
	}
	public string Description
	{
		get => _description;
		set => SetField(ref _description, value);
	}
	public string GenerationPrompt
	{
		get => _generationPrompt;
		set => SetField(ref _generationPrompt, value);
	}
	public LightEffectTargetModel SelectedLight
	{
		get => _selectedLight;
		set
		{
			if (!SetField(ref _selectedLight, value))
				return;

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLightObject)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatternTestWarning)));
			// The visibility of the start controls depends on the light type, so it is
			// re-announced here.
			NotifyTestControlVisibility();
		}
	}

	public LightEffectDefinition CreateDefinition()
	{
		// The same definition given to the constructor is changed and returned; a null description
		// becomes empty.
		_definition.Description = Description?.Trim() ?? string.Empty;
		return _definition;
	}

	public void ApplyGeneratedPattern(string suggestedName, LightEffectDefinition generated)
	{
		if (generated is null)
			throw new ArgumentNullException(nameof(generated));

		// A blank suggestion leaves the current name alone.
		if (!string.IsNullOrWhiteSpace(suggestedName))
			Name = suggestedName.Trim();

		// This goes through the property so the view is notified; the fields below are written
		// straight to the definition, which raises nothing.
		Description = generated.Description;
		_definition.Version = generated.Version;
		_definition.FrameRate = generated.FrameRate;
		_definition.Loop = generated.Loop;
		_definition.Frames = generated.Frames;

		// Every property computed from the definition has to be announced by hand, because writing
		// the definition's fields triggers no SetField.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasPlayableFrames)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatternHasIntensity)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatternHasColorOrTemperature)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatternChannelSummary)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatternTestWarning)));
		NotifyTestControlVisibility();
	}

	public LightEffectTestSettings CreateTestSettings()
	{
		System.Drawing.Color? rgb = null;
		double? temperature = null;
		double? intensity = null;
		int? intensityByteValue = null;

		// Controls that are not shown leave their value null. Example: hue 30 and saturation 50
		// give ColorFromHSV(30, 0.5, 1.0), and temperature 50 gives 0.5.
		if (ShowTestStartRgb)
			rgb = ColorHelper.ColorFromHSV(TestStartHue, TestStartSaturation / 100.0, 1.0);

		if (ShowTestStartTemperature)
			temperature = TestStartTemperature / 100.0;

		if (ShowTestStartIntensity)
		{
			// In byte mode the command's raw ByteValue is passed instead of a 0–1 fraction.
			if (TestStartValueCommand.UseByteValue)
				intensityByteValue = TestStartValueCommand.ByteValue;
			else
				intensity = TestStartIntensity / 100.0;
		}

		return new LightEffectTestSettings(rgb, temperature, intensity, intensityByteValue);
	}

	private void NotifyTestControlVisibility()
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTestStartColor)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTestStartRgb)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTestStartTemperature)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTestStartRgbCctMode)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTestStartIntensity)));
	}

	private void SelectChannelWhenChecked(bool isChecked, LightPatternChannelSelection selection)
	{
		if (!isChecked)
			return;

		// First would throw if no option held this value, but every selection passed in by the
		// three properties exists in ChannelOptions.
		SelectedChannelOption = ChannelOptions.First(option => option.Value == selection);
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
	{
		// Equal values raise no event and return false; callers use that to skip their dependent
		// notices.
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;

		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		return true;
	}
}
