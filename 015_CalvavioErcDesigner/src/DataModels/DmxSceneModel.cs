/*
 * Wraps a stored DMX scene configuration for editing and rebuilds it on save. The constructor
 * copies the config's key, name, grouping and lights into observable state. ToConfig writes them
 * back into a fresh config object, converting each light through its own model.
 */
using NET = System.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels
{
	public sealed class DmxSceneModel : ObjectModel
	{
		internal DmxSceneModel(CfgDmxScene scene)
		{
			SceneKey = scene.Id;
			// The scene's display name is kept in the inherited Id, while the config's own Id
			// becomes SceneKey, which never changes after construction.
			Id = scene.Name;
			Group = scene.Group;
			Subgroup = scene.Subgroup;
			// A null light list in the config yields an empty collection.
			Lights = new ObservableCollection<DmxSceneLightModel>(
				(scene.Lights ?? []).Select(light => new DmxSceneLightModel(light)));
		}

		public override ResourceType ResourceType => ResourceType.DmxScene;

		public override string Name
		{
			get => Id;
			set
			{
				if (Id == value)
				{
					return;
				}

				Id = value;
				NotifyPropertyChanged(nameof(Name));
			}
		}

		public Guid SceneKey { get; }

		public string Reference => SceneKey.ToString();

		public ObservableCollection<DmxSceneLightModel> Lights { get; }

		internal CfgDmxScene ToConfig() => new()
		{
			Id = SceneKey,
			Name = Name,
			Group = Group,
			Subgroup = Subgroup,
			Lights = Lights.Select(light => light.ToConfig()).ToArray()
		};
	}
}
