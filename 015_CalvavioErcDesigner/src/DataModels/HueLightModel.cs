/*
 * Immutable description of one Hue light-type resource. The id, hue type and light type come from
 * the constructor, and Name is derived once from them.
 */
using System;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels {
	public class HueLightModel {
		public HueLightModel(Guid _id, string _name, string _hueType, LightType _lightType) {
            this._id = _id;
            this._hueType = _hueType;
            this._lightType = _lightType;
            // The name is the hue type, a hyphen, then the name with spaces replaced by hyphens.
            // Type "light" and name "Desk Lamp" give "light-Desk-Lamp".
            Name = _hueType + "-" + _name.Replace(' ', '-');
        }

		public Guid Id { get { return this._id; } }
		public string HueType { get { return this._hueType; } }
        public string Name { get; private set; }
        public LightType LightType { get { return this._lightType; } }

		private Guid _id;
        private string _hueType;
        private LightType _lightType;
	}
}
