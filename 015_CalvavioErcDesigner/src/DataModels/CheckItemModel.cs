/*
 * Wraps an item with a check flag; Name is taken from ToString once, so later changes to Item do
 * not update it.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    public class CheckItemModel<T>
    {
        public CheckItemModel(T item)
        {
            Item = item;
            Name = item.ToString();
        }
        public T Item { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
