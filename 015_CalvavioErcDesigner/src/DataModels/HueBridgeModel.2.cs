/*
 * Plain settable snapshot of a bridge: id, IP address, and arrays of lights, rooms and zones, all
 * typed as HueLightModel, plus scenes.
 */
namespace Calvavio.ErcDesigner.DataModels {
    public class HueBridgeModel {
        public string BridgeId { get; set; }
        public string IpAddress { get; set; }
        public HueLightModel[] Lights { get; set; }
		public HueLightModel[] Rooms { get; set; }
		public HueLightModel[] Zones { get; set; }
        public HueSceneModel[] Scenes { get; set; }
    }
}
