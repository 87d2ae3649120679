/*
 * Holds a scene's identifier and name as settable properties.
 */
using System;

namespace Calvavio.ErcControl.PhilipsHue {
	public class HueSceneInfo {
		public Guid Id { get; set; }
		public string Name { get; set; }
	}
}
