/*
 * Turns the logic items into toolbox galleries. It makes one Gallery per distinct ItemType, headed
 * by that type and filled with that type's items, so the items shown produce a single "Logics"
 * gallery of five shapes.
 */
using System.Collections.ObjectModel;
using Telerik.Windows.Controls.Diagrams.Extensions;

namespace Calvavio.ErcDesigner.Diagram
{
    public class ToolboxItemsCollection : ObservableCollection<Gallery>
    {
        public ToolboxItemsCollection()
        {
            LoadData();
        }

        private void LoadData()
        {
            var logicItems = new LogicItemsCollection();

            foreach (var type in logicItems.Select(i => i.ItemType).Distinct())
            {
                var gallery = new Gallery
                {
                    Header = type
                };
                foreach (var item in logicItems.GetItemsByType(type).ToArray())
                {
                    gallery.Items.Add(item);
                }

                Add(gallery);
            }
        }
    }
}
