/*
 * Plain id and name pair for one Hue scene, with no change notification.
 */
using System;

namespace Calvavio.ErcDesigner.DataModels {
	public class HueSceneModel {
		public Guid Id { get; set; }
		public string Name { get; set; }
	}
}
