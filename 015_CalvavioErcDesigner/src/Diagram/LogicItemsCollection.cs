/*
 * Builds a fixed set of diagram gallery items in the constructor: five rectangle RadDiagramShape
 * entries, each tagged with item type "Logics" and given its name as its automation name.
 * GetItemsByType lets callers group them.
 */
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Diagrams.Extensions;


namespace Calvavio.ErcDesigner.Diagram
{
    public class LogicItemsCollection : ObservableCollection<GalleryItem>
    {
        public LogicItemsCollection()
        {
            LoadGalleries();
        }

        /// <summary>
        /// Uses an exact, case-sensitive match on ItemType and returns a deferred query over this
        /// collection.
        /// </summary>
        public IEnumerable<GalleryItem> GetItemsByType(string type)
        {
            return this.Where(i => i.ItemType.Equals(type));
        }

        private void AddLogicShape(string shapeName)
        {
            var shape = new RadDiagramShape() { Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RectangleShape) };
            System.Windows.Automation.AutomationProperties.SetName(shape, shapeName);
            Add(new GalleryItem(shapeName, shape, "Logics"));
        }

        private void LoadGalleries()
        {
            AddLogicShape("Puzzle");
            AddLogicShape("Action");
            AddLogicShape("Experience");
            AddLogicShape("Find");
            AddLogicShape("Lock");
        }
    }
}
