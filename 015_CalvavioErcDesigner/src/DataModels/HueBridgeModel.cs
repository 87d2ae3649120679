/*
 * Describes a bridge snapshot in which lights, rooms and zones share one immutable light type and
 * scenes are id-name pairs.
 */
using Calvavio.ErcBasics.Types;
using System;

namespace Calvavio.ErcDesigner.DataModels
{
	public class HueBridgeModel
	{
		public string? BridgeId { get; set; }
		public string? IpAddress { get; set; }
		public HueLightModel[]? Lights { get; set; }
		public HueLightModel[]? Rooms { get; set; }
		public HueLightModel[]? Zones { get; set; }
		public HueSceneModel[]? Scenes { get; set; }
	}

	public class HueLightModel
	{
		private readonly Guid _id;
		private readonly string _hueType;
		private readonly LightType _lightType;
		private readonly bool? _isSwitchable;
		private readonly string _nameSuffix = string.Empty;

		public HueLightModel(Guid _id, string? _name, string _hueType, LightType _lightType, bool? _isSwitchable = false)
		{
			this._id = _id;
			this._hueType = _hueType;
			this._lightType = _lightType;
			this._isSwitchable = _isSwitchable;
			// Spaces become hyphens, and a missing name falls back to the id, so "Desk Lamp" gives
			// "Desk-Lamp".
			_nameSuffix = (_name ?? this._id.ToString()).Replace(' ', '-');
		}

		public Guid Id { get => _id; }

		public string HueType { get => _hueType; }

		public LightType LightType { get => _lightType; }

		public bool? IsSwitchable { get => _isSwitchable; }

		/// <summary>
		/// Output resources use the prefix "output" and all others use HueType, so type "light"
		/// with "Desk Lamp" gives "light-Desk-Lamp".
		/// </summary>
		public string GetChannelName(ResourceType type) => (type == ResourceType.Output ? "output" : HueType) + "-" + _nameSuffix;
	}

	public class HueSceneModel
	{
		public Guid Id { get; set; }
		public string? Name { get; set; }
	}
}
