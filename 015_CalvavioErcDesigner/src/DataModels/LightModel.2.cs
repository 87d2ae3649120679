using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.Logging;
using ColorConverter = Calvavio.ErcBasicsUi.Converters.ColorConverter;

namespace Calvavio.ErcDesigner.DataModels {
	public class LightModel: ObjectModel {
        public override ResourceType ResourceType { get { return ResourceType.Light; } }
		public LightType LightType { get { return this._lightType; } }

        public bool                  IsFunction             { get { return LightType is LightType.Function or LightType.Fade; } }
		public LightSettingsModel    ResetSettings          {
			get => this._resetSettings;
			set {
				if(value != this._resetSettings) {
					this._resetSettings = value;
					this.NotifyPropertyChanged();
				    this.NotifyPropertyChanged(nameof(this.ResetValueText));
				}
			}
		}
		public bool                  IsColorActualValue {
			get {
				return this._isColorActualValue;
			}
			set {
				if(value != this._isColorActualValue) {
					this._isColorActualValue = value;
					this.NotifyPropertyChanged();
				}
			}
		}
        
		public bool                  Monitor                {
			get {
				return this._monitor;
			}
			set {
				if(value != this._monitor) {
					this._monitor = value;
					this.NotifyPropertyChanged();
				}
			}
		}

        public LightSettingsModel    StartSettings          {
			get => this._startSettings;
			set {
				if(value != this._startSettings) {
					this._startSettings = value;
					this.NotifyPropertyChanged();
                    this.NotifyPropertyChanged(nameof(this.StartValueText));
				}
			}
		}

		public string                StartValueText         { get { return StartSettings == null ? "None" : StartSettings.ValueText; } }
		public string                ResetValueText         { get { return ResetSettings == null ? "None" : ResetSettings.ValueText; } }

        public SolidColorBrush       ResetColor {
			get {
				return this._resetColor;
			}
			set {
				if(value != this._resetColor) {
					this._resetColor = value;
					this.NotifyPropertyChanged();
				}
			}
		}

		public SolidColorBrush       StartColor {
			get {
				return this._startColor;
			}
			set {
				if(value != this._startColor) {
					this._startColor = value;
					this.NotifyPropertyChanged();
				}
			}
		}

		public CommandModel          TestCommand { get { return this._testCommand; } }

		public virtual   bool        IsDmxGroup       { get { return false; } }

        public override DeviceChannelModel DeviceChannel {
            get {
                return base.DeviceChannel;
            }
            set {
                if(ReferenceEquals(base.DeviceChannel, value)) { return; }
                base.DeviceChannel = value;
                this.InitColorValues();
                NotifyPropertyChanged(nameof(DeviceSummary));
                NotifyPropertyChanged(nameof(AssignmentSummary));
            }
        }

		public virtual string        DeviceSummary    { get { return this.DeviceChannel?.Device?.Id ?? string.Empty; } }
		public virtual string        AssignmentSummary {
			get {
				return DeviceChannel?.FullName ?? string.Empty;
			}
		}

		public          void         SetStartValue() {
			if(StartSettings == null) { StartSettings = new LightSettingsModel(); }
			StartSettings.Color       = TestCommand.ColorAttribute;
			StartSettings.Intensity   = TestCommand.PercentageAttribute / 100d;
			StartSettings.ByteValue   = TestCommand.UseByteValue ? TestCommand.ByteValue : null;
            StartSettings.Temperature = TestCommand.TemperatureAttribute / 100d;
            StartSettings.RgbCctModeIsColor = TestCommand.RgbCctModeIsColor;
            var resultColor = TestCommand.ResultingColor;
            StartColor = new SolidColorBrush(IsFunction ? Colors.Transparent : resultColor);
			this.NotifyPropertyChanged(nameof(StartValueText));
		}

		public          void         SetResetValue() {
			if(ResetSettings == null) { ResetSettings = new LightSettingsModel(); }
			ResetSettings.Color       = TestCommand.ColorAttribute;
			ResetSettings.Intensity   = TestCommand.PercentageAttribute / 100d;
			ResetSettings.ByteValue   = TestCommand.UseByteValue ? TestCommand.ByteValue : null;
            ResetSettings.Temperature = TestCommand.TemperatureAttribute / 100d;
            ResetSettings.RgbCctModeIsColor = TestCommand.RgbCctModeIsColor;
            var resultColor = TestCommand.ResultingColor;
            ResetColor = new SolidColorBrush(IsFunction ? Colors.Transparent : resultColor);
			this.NotifyPropertyChanged(nameof(ResetValueText));
        }

        public void                  ClearStartValue() {
            StartSettings = null;
            StartColor = new SolidColorBrush(Colors.Transparent);
		}
		
		public void 				 ClearResetValue() {
            ResetSettings = null;
            ResetColor = new SolidColorBrush(Colors.Transparent);
		}

		public          void         UseStartValue() {
            if(StartSettings != null) {
                TestCommand.SetColorAttribute(StartSettings.Color);
                TestCommand.RestoreLightValue(StartSettings.ByteValue, StartSettings.Intensity);
                TestCommand.TemperatureAttribute = StartSettings.Temperature * 100d;
                TestCommand.RgbCctModeIsColor    = StartSettings.RgbCctModeIsColor;
            }
		}
		
		public          void         UseResetValue() {
            if(ResetSettings != null) {
                TestCommand.SetColorAttribute(ResetSettings.Color);
                TestCommand.RestoreLightValue(ResetSettings.ByteValue, ResetSettings.Intensity);
                TestCommand.TemperatureAttribute = ResetSettings.Temperature * 100d;
                TestCommand.RgbCctModeIsColor    = ResetSettings.RgbCctModeIsColor;
            }
		}

		public async Task SendTestCommandOnChangeAsync(bool force = false) {
            if(RoomDirector.Instance.LogicEditEnabled && ConnectionService.Instance.HubConnector != null) {
				if(ConnectionService.Instance.HubConnector.ConnectionState == Calvavio.ErcCoreWebClient.HubConnectionState.Connected) {
					try {
						var now = DateTime.UtcNow;
						var currentSettings = LightSettingsModel.FromCommand(_testCommand);

						if(!_lastObservedSettings.Equals(currentSettings)) {
							_lastObservedSettings.CopyFrom(currentSettings);
							_lastObservedChangeUtc = now;
						}

						var isStable = (now - _lastObservedChangeUtc).TotalMilliseconds >= cStableMilliseconds;
						if(!force && (!isStable || _lastSentSettings.Equals(currentSettings))) {
							return;
						}

						_lastSentSettings.CopyFrom(currentSettings);
						var commandParams = new List<DtoTypedAttribute> {
							currentSettings.ByteValue == null ? DtoTypedAttribute.FromValue("Intensity", currentSettings.Intensity) : DtoTypedAttribute.FromValue("ByteValue", currentSettings.ByteValue.Value),
						};

						switch(LightType) {
							case LightType.RgbAmbient:
							case LightType.StaticColor:
								commandParams.Add(DtoTypedAttribute.FromValue("Color", ColorConverter.ToBasicColor(currentSettings.Color)));
								break;
							case LightType.ColorTempCw:
                                commandParams.Add(DtoTypedAttribute.FromValue("Temperature", currentSettings.Temperature));
								break;
							case LightType.RgbCctAmbient:
								if(currentSettings.RgbCctModeIsColor) {
                                    commandParams.Add(DtoTypedAttribute.FromValue("Color", ColorConverter.ToBasicColor(currentSettings.Color)));
		                        } else {
                                    commandParams.Add(DtoTypedAttribute.FromValue("Temperature", currentSettings.Temperature));
		                        }
								break;
						}
                        await ConnectionService.Instance.HubConnector.InvokeCommand(this.Id, CommandType.DirectLightControl, [.. commandParams]);
					} catch(Exception _e) {
                        TraceLog.Error($"Exception on sending test command. Exception: {_e.Message}");
                    }
                

				}
            }
		}

		public LightModel(LightType lightType, IEnumerable<AttributeModel> resetSettings, IEnumerable<AttributeModel>? startSettings) {
			this._lightType = lightType;
            
			ClearResetValue();

			ClearStartValue();

            if (resetSettings != null) {
                ResetSettings = new LightSettingsModel();
                ResetSettings.SetAttributes(resetSettings);
            }
			if (startSettings != null)
			{
                StartSettings           = new LightSettingsModel();
			    StartSettings.SetAttributes(startSettings);
			}
			this._testCommand = new CommandModel(this, CommandType.DirectLightControl);
			InitColorValues();
		}

		private void InitColorValues() {
			if(StartSettings != null) {
                UseStartValue();
				SetStartValue();
			}
			if(ResetSettings != null) {
                UseResetValue();
				SetResetValue();
			}
		}

		private const int cStableMilliseconds = 500;

	    private readonly LightType          _lightType;
		private readonly LightSettingsModel _lastSentSettings = new();

		private LightSettingsModel          _resetSettings;
        private LightSettingsModel          _startSettings;
        
		private bool                        _isColorActualValue;
		private bool                        _monitor = true;

		private LightSettingsModel          _lastObservedSettings = new();
        private DateTime                    _lastObservedChangeUtc = DateTime.MinValue;

		private SolidColorBrush _resetColor;
		private SolidColorBrush _startColor;
		private readonly CommandModel _testCommand;
	}
}
