/*
 * Holds one editable hint for a bound grid, raising change notifications for its stored properties
 * and for the derived columns that read them. Text is the edited form, and setting it re-splits it
 * into TextList, which feeds HintOrExplanation. Light scenes are kept per controller id, matched
 * without regard to case, and an empty Guid means no scene. Whether the hint is for everyone or
 * for one task is a single flag, driven by RelatedTask and by the IsGlobal/IsTaskDependent pair.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
	public class HintModel : INotifyPropertyChanged
	{
		private string? _name, _text, _videoFileName, _imageFileName, _audioFileName, _explanation;

		private LogicComponentModel? _relatedTask;
		private bool _isTaskDependent;
		private string[] _textList = [];

		private HintType _type = HintType.Text;
		/// <summary>
		/// Only text and light hints are offered for choosing, but Type can still hold others such
		/// as Media, and ShowPlayerText and MediaOrLights handle that case.
		/// </summary>
		private static readonly HintType[] HintTypes = [HintType.Text, HintType.Light];
		public event PropertyChangedEventHandler? PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private readonly Dictionary<string, Guid> _lightScenes = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A given list is joined with "; " through the Text setter and split back into TextList,
		/// so ["Look up", "Try the door"] round-trips; null leaves both empty.
		/// </summary>
		public HintModel(string id, string[]? textList)
		{
			Id = id;
			if (textList != null)
			{
				Text = string.Join("; ", textList);
			}
		}

		public string Id { get; }

		public string? Name
		{
			get { return _name; }
			set
			{
				if (value != _name)
				{
					_name = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string? Text
		{
			get { return _text; }
			set
			{
				if (value != _text)
				{
					_text = value;
					NotifyPropertyChanged();
					// Splitting trims the pieces and drops empty ones, so " a;;b " yields
					// ["a","b"] and null text yields an empty array.
					TextList = (_text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				}
			}
		}

		public string[] TextList
		{
			get => _textList;
			private set
			{
				if (_textList != value)
				{
					_textList = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(HintOrExplanation));
				}
			}
		}

		/// <summary>Type of the hint</summary>
		public HintType Type
		{
			get => _type;
			set
			{
				if (_type == value)
					return;

				// A new type changes which derived columns apply, so all three are announced
				// again.
				_type = value;
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(ShowPlayerText));
				NotifyPropertyChanged(nameof(HintOrExplanation));
				NotifyPropertyChanged(nameof(MediaOrLights));
			}
		}

		public IReadOnlyList<HintType> AvailableTypes => HintTypes;

		/// <summary>
		/// Indicates whether this hint has legacy PlayerText (old loaded structure)
		/// </summary>
		internal bool HasLegacyPlayerText { private get; init; }

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so Text always shows the text, Media shows it only
		/// with legacy text, and other types never do.
		/// </summary>
		public bool ShowPlayerText => Type == HintType.Text || Type == HintType.Media && HasLegacyPlayerText;

		public string? VideoFileName
		{
			get { return _videoFileName; }
			set
			{
				if (value != _videoFileName)
				{
					_videoFileName = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(MediaOrLights));
				}
			}
		}

		public string? ImageFileName
		{
			get { return _imageFileName; }
			set
			{
				if (value != _imageFileName)
				{
					_imageFileName = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(MediaOrLights));
				}
			}
		}

		public string? AudioFileName
		{
			get { return _audioFileName; }
			set
			{
				if (value != _audioFileName)
				{
					_audioFileName = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged(nameof(MediaOrLights));
				}
			}
		}

		public string? Explanation
		{
			get { return _explanation; }
			set
			{
				if (_explanation == value)
					return;

				_explanation = value;
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(HintOrExplanation));
			}
		}

		/// <summary>
		/// Text shows TextList joined by newlines, and Media with legacy text shows it only when
		/// Explanation is blank; otherwise Explanation is shown.
		/// </summary>
		public string? HintOrExplanation
			=> ShowPlayerText && (Type is HintType.Text || string.IsNullOrWhiteSpace(Explanation))
				? string.Join("\n", TextList)
				: Explanation;

		/// <summary>
		/// Gets the value for the MediaOrLights column in the grid
		/// </summary>
		public string? MediaOrLights => Type switch
		{
			HintType.Light => _lightScenes.Count == 1 ? "1 scene" : $"{_lightScenes.Count} scenes",
			HintType.Media => string.Join(", ", new[] { VideoFileName, AudioFileName, ImageFileName }.Where(file => !string.IsNullOrWhiteSpace(file))),
			_ => null,
		};

		/// <summary>
		/// Yields one entry per controller with a non-empty scene, because SetScene removes cleared
		/// entries.
		/// </summary>
		internal CfgHintScene[] GetLightScenes()
			=> _lightScenes
				.Select(pair => new CfgHintScene
				{
					ControllerId = pair.Key,
					SceneId = pair.Value
				})
				.ToArray();

		public Guid GetScene(string controllerId) => _lightScenes.GetValueOrDefault(controllerId);

		public void SetScene(string controllerId, Guid sceneId)
		{
			// Setting Empty on a controller that has no scene adds nothing and raises no
			// notification.
			if (GetScene(controllerId) == sceneId)
				return;

			// Removing the entry keeps it out of the scene count and out of GetLightScenes.
			if (sceneId == Guid.Empty)
			{
				_lightScenes.Remove(controllerId);
			}
			else
			{
				_lightScenes[controllerId] = sceneId;
			}

			NotifyPropertyChanged(nameof(MediaOrLights));
		}

		/// <summary>The hint target is all players.</summary>
		public bool IsGlobal
		{
			get => !_isTaskDependent;
			set
			{
				// Only true has an effect: it clears the task and turns the flag off, while false
				// is ignored.
				if (!value)
					return;

				// Clearing RelatedTask covers a set task, and the explicit call covers a flag that
				// is on with no task.
				RelatedTask = null;
				SetTaskDependency(enabled: false);
			}
		}

		/// <summary>The hint target is a task and therefore available for all players who are performing this task.</summary>
		public bool IsTaskDependent
		{
			get => _isTaskDependent;
			set
			{
				// RelatedTask is left as it is, so a hint can depend on a task before one is
				// chosen.
				if (value)
					SetTaskDependency(enabled: true);
			}
		}

		/// <summary>Component/logic, where this hint is available for all assigned players.</summary>
		public LogicComponentModel? RelatedTask
		{
			get => _relatedTask;
			set
			{
				if (value != _relatedTask)
				{
					_relatedTask = value;
					SetTaskDependency(value != null);
					NotifyPropertyChanged();
				}
			}
		}

		private void SetTaskDependency(bool enabled)
		{
			if (_isTaskDependent == enabled)
				return;

			_isTaskDependent = enabled;

			NotifyPropertyChanged(nameof(IsGlobal));
			NotifyPropertyChanged(nameof(IsTaskDependent));
		}
	}
}
