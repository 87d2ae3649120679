/*
 * Holds one light's entry in a DMX scene: either a static value (color, temperature, intensity) or
 * an effect pattern file, never both. It works on a private copy of the stored settings, so edits
 * never touch the config object it was built from, and ToConfig produces the saved form. The
 * matching LightModel is attached later through Resolve, and most display properties fall back or
 * report unavailable until then. Pattern edits go through draft properties that
 * RestorePatternDraft resets and SetPattern commits, while SetSceneValue and ClearSceneValue
 * change the static value and raise notifications for every dependent binding.
 */
using NET = System.Globalization;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.DataModels
{
	public sealed class DmxSceneLightModel : INotifyPropertyChanged
	{
		private readonly CfgDmxSceneLight _settings;
		private LightModel? _light;
		private CommandModel? _testEditor;
		private bool _editPattern;
		private string? _draftPatternFile;
		private bool? _draftPatternLoop;
		private double _draftPatternSpeedFactor;

		internal DmxSceneLightModel(CfgDmxSceneLight settings)
		{
			_settings = new()
			{
				ObjectId = settings.ObjectId,
				HasSceneValue = settings.HasSceneValue,
				Color = settings.Color,
				Temperature = settings.Temperature,
				Intensity = settings.Intensity,
				UsePercentage = settings.UsePercentage,
				PatternFile = settings.PatternFile,
				PatternLoop = settings.PatternLoop,
				PatternSpeedFactor = settings.PatternSpeedFactor
			};
			// Starts in pattern mode when a pattern is stored; no light is resolved yet, so the
			// function check inside PatternFile cannot hide it here.
			_editPattern = PatternFile is not null;
			RestorePatternDraft();
		}

		public string ObjectId => _settings.ObjectId;
		public string Fixture => _light?.DeviceChannel?.GroupName ?? "Unavailable";
		public string? DeviceId => _light?.DeviceChannel?.Device?.Id;
		public LightModel? Light => _light;
		public bool IsAvailable => _light is not null;
		public bool IsFunction => _light?.IsFunction == true;
		public bool SupportsWhite => _light?.LightType is LightType.Cct or LightType.SingleColor;
		public bool SupportsStaticColor => _light is null || _light.LightType != LightType.SingleColor;
		public string StaticModeText => _light is not null && LightSettingsModel.HasHueSaturation(_light.LightType)
			? "Color" : "Light";
		public bool HasSceneValue => _settings.HasSceneValue;
		public bool HasAssignment => HasSceneValue || PatternFile is not null;
		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, White lights always use temperature, CctOnly
		/// lights use it only while no color is stored, and all other types never do.
		/// </summary>
		internal bool UsesTemperature => _light?.LightType == LightType.SingleColor || _light?.LightType == LightType.Cct && _settings.Color is null;
		private string ColorHex => _settings.Color ?? "#FFFFFF";
		private bool UsePercentage => _settings.UsePercentage;

		/// <summary>
		/// Accepts only '#' followed by six hex digits, e.g. "#12AB9F"; a value such as "#FFF"
		/// fails, and SelectedColor then falls back to white.
		/// </summary>
		private static bool IsColorHex(string value) => value is not null && value.Length == 7 && value[0] == '#'
			&& uint.TryParse(value.AsSpan(1), NET.NumberStyles.AllowHexSpecifier, NET.CultureInfo.InvariantCulture, out _);

		private Color SelectedColor => IsColorHex(ColorHex)
			? (Color)ColorConverter.ConvertFromString(ColorHex)!
			: Colors.White;

		public Brush? StatusSwatch { get; private set; }

		/// <summary>
		/// Precedence: a pattern shows its effect name, no assignment shows "None", then a
		/// temperature text, an HSV text for hue/saturation lights, and plain intensity for
		/// everything else.
		/// </summary>
		public string StatusText => PatternFile is not null ? LightEffectFileService.GetEffectName(PatternFile)
			: !HasSceneValue ? "None"
			: UsesTemperature ? LightSettingsModel.FormatTemperature(_settings.Temperature, LightSettingsModel.FormatIntensity(_settings.Intensity, !UsePercentage))
			: _light is not null && LightSettingsModel.HasHueSaturation(_light.LightType)
				? LightSettingsModel.FormatHsv(Calvavio.ErcBasicsUi.Converters.ColorConverter.ToBasicColor(SelectedColor), LightSettingsModel.FormatIntensity(_settings.Intensity, !UsePercentage))
				: LightSettingsModel.FormatIntensity(_settings.Intensity, !UsePercentage);

		/// <summary>
		/// The stored temperature is scaled by 100 for the editor, so a stored 0.5 becomes 50.
		/// </summary>
		private double Temperature => _settings.Temperature * 100;
		/// <summary>
		/// Function lights never expose a pattern here, but the stored file is kept and still
		/// written by ToConfig.
		/// </summary>
		public string? PatternFile => IsFunction ? null : _settings.PatternFile;
		internal bool? PatternLoop => _settings.PatternLoop;

		internal double PatternSpeedFactor => _settings.PatternSpeedFactor;

		public bool EditPattern
		{
			get => !IsFunction && _editPattern;
			set
			{
				// Forcing the value to false for function lights means EditPattern can never
				// become true while the resolved light is a function.
				value &= !IsFunction;
				if (_editPattern == value)
				{
					return;
				}

				_editPattern = value;
				Notify();
			}
		}

		public string? DraftPatternFile
		{
			get => _draftPatternFile;
			set
			{
				if (_draftPatternFile == value)
				{
					return;
				}

				_draftPatternFile = value;
				Notify();
			}
		}

		public bool? DraftPatternLoop
		{
			get => _draftPatternLoop;
			set
			{
				if (_draftPatternLoop == value)
				{
					return;
				}

				_draftPatternLoop = value;
				Notify();
			}
		}

		public double DraftPatternSpeedFactor
		{
			get => _draftPatternSpeedFactor;
			set
			{
				// Normalizing before the comparison means two inputs that normalize to the same
				// factor raise no notification.
				value = CfgDmxSceneLight.NormalizePatternSpeedFactor(value);
				if (_draftPatternSpeedFactor == value)
				{
					return;
				}

				_draftPatternSpeedFactor = value;
				Notify();
			}
		}

		/// <summary>
		/// Discards uncommitted draft edits by copying the committed pattern values back; the speed
		/// factor passes through the normalizing setter.
		/// </summary>
		internal void RestorePatternDraft()
		{
			DraftPatternFile = PatternFile;
			DraftPatternLoop = PatternLoop;
			DraftPatternSpeedFactor = PatternSpeedFactor;
		}

		/// <summary>
		/// The lights the core plays in scenes (DmxSceneControllerService.Start): on a DMX device,
		/// Dimmer and Position left out.
		/// </summary>
		internal static bool IsSceneLight(LightModel light) =>
			light.DeviceChannel?.Device?.DmxApplicable == true
			&& light.LightType is not LightType.Dimmer and not LightType.Position;

		internal void Resolve(LightModel? light)
		{
			// Captured before the assignment, because the cached test editor is tied to the old
			// light instance and must be dropped only when that instance really changes.
			bool resolvedChanged = !ReferenceEquals(light, _light);
			_light = light;
			RefreshSceneValueDisplay();
			// These all depend on _light, so they are re-announced even when the same instance is
			// passed again.
			foreach (var property in new[] { nameof(Fixture), nameof(DeviceId), nameof(IsAvailable), nameof(IsFunction), nameof(EditPattern), nameof(PatternFile), nameof(HasAssignment), nameof(SupportsWhite), nameof(SupportsStaticColor), nameof(StaticModeText) })
			{
				Notify(property);
			}
			if (resolvedChanged)
			{
				_testEditor = null;
				Notify(nameof(Light));
			}
		}

		/// <summary>
		/// Builds the test editor once and reuses it until Resolve drops it for a new light.
		/// </summary>
		internal CommandModel? GetTestEditor() => _testEditor ??= CreateSettingsEditor();
		/// <summary>
		/// Replaces the cached editor with one rebuilt from the stored settings, discarding any
		/// unsaved test edits.
		/// </summary>
		internal CommandModel? RestoreTestEditor() => _testEditor = CreateSettingsEditor();

		internal CommandModel? CreateSettingsEditor()
		{
			if (_light is null)
			{
				return null;
			}

			// Without a scene value the editor starts at temperature 50 and in color mode unless
			// the light is White.
			var editor = new CommandModel(_light, CommandType.StaticLight)
			{
				Device = _light.DeviceChannel?.Device,
				TemperatureAttribute = HasSceneValue ? Temperature : 50,
				RgbCctModeIsColor = HasSceneValue ? !UsesTemperature : _light.LightType != LightType.SingleColor
			};
			if (HasSceneValue)
			{
				// Intensity, byte-or-percentage mode and color are restored only when a scene
				// value exists.
				editor.RestoreLightValue(null, _settings.Intensity);
				editor.UseByteValue = !UsePercentage;
				editor.RestoreLightColor(SelectedColor);
			}

			return editor;
		}

		internal void SetSceneValue(CommandModel command)
		{
			var settings = LightSettingsModel.FromCommand(command);
			// A static value replaces any pattern: pattern fields are cleared and the speed factor
			// goes back to 1.
			_settings.HasSceneValue = true;
			_settings.PatternFile = null;
			_settings.PatternLoop = null;
			_settings.PatternSpeedFactor = 1;
			_settings.UsePercentage = command.UsePercentage;
			// A byte value is stored as a fraction of the command's maximum, e.g. 128 with
			// ByteMaximum 255 gives about 0.502; otherwise the settings' intensity is used as is.
			_settings.Intensity = settings.ByteValue is { } value
				? (double)value / command.ByteMaximum : settings.Intensity;
			_settings.Temperature = settings.Temperature;
			var color = settings.Color;
			// Formatted as uppercase hex, e.g. R 255, G 128, B 0 gives "#FF8000"; null when color
			// does not apply, which makes UsesTemperature choose temperature for CctOnly lights.
			_settings.Color = command.ColorAttributeApplicable
				? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : null;
			NotifySceneValueChanged();
		}

		internal void ClearSceneValue()
		{
			// Returns early when nothing is assigned, so no change notifications are raised.
			if (!HasAssignment)
			{
				return;
			}

			_settings.HasSceneValue = false;
			_settings.PatternFile = null;
			_settings.PatternLoop = null;
			_settings.PatternSpeedFactor = 1;
			NotifySceneValueChanged();
		}

		internal void SetPattern(string file)
		{
			if (IsFunction)
			{
				return;
			}

			// Loop and speed come from the drafts, so callers must set them before committing; the
			// static value flag is cleared to keep the two modes exclusive.
			_settings.HasSceneValue = false;
			_settings.PatternFile = file;
			_settings.PatternLoop = DraftPatternLoop;
			_settings.PatternSpeedFactor = DraftPatternSpeedFactor;
			NotifySceneValueChanged();
		}

		private void NotifySceneValueChanged()
		{
			Notify(nameof(HasSceneValue));
			Notify(nameof(HasAssignment));
			Notify(nameof(PatternFile));
			RefreshSceneValueDisplay();
		}

		private void RefreshSceneValueDisplay()
		{
			// No swatch for patterns, unassigned, unresolved or function lights; Mono lights get
			// an intensity swatch, and others build a temporary editor from the stored settings
			// and use its resulting color, _light being non-null on that branch.
			StatusSwatch = PatternFile is not null || !HasSceneValue || _light is null || _light.IsFunction ? null
				: _light.LightType == LightType.SingleColor
					? LightModel.CreateIntensitySwatch(_settings.Intensity)
					: new SolidColorBrush(CreateSettingsEditor()!.ResultingColor);

			Notify(nameof(StatusSwatch));
			Notify(nameof(StatusText));
		}

		internal void RenameObject(string objectId)
		{
			_settings.ObjectId = objectId;
			Notify(nameof(ObjectId));
		}

		/// <summary>
		/// Without a scene value the static fields are written as defaults (no color, temperature
		/// 0.5, intensity 1, percentage off); the pattern comes from the raw settings, not the
		/// function-filtered property.
		/// </summary>
		internal CfgDmxSceneLight ToConfig() => new()
		{
			ObjectId = ObjectId,
			HasSceneValue = HasSceneValue,
			PatternFile = _settings.PatternFile,
			PatternLoop = PatternLoop,
			PatternSpeedFactor = PatternSpeedFactor,
			Color = HasSceneValue ? _settings.Color : null,
			Temperature = HasSceneValue ? _settings.Temperature : 0.5,
			Intensity = HasSceneValue ? _settings.Intensity : 1,
			UsePercentage = HasSceneValue && UsePercentage
		};

		public event PropertyChangedEventHandler? PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the calling property's name when no name is passed.
		/// </summary>
		private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new(property));
	}
}
