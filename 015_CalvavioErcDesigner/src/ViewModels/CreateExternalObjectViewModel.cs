/*
 * Holds the external object dialog state: a check item for each SmartObjectType except None, the
 * chosen item, and the entered Object Id.
 */
using System;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class CreateExternalObjectViewModel
{
    public CheckItemModel<SmartObjectType>[] Items { get; private set; }
    public CheckItemModel<SmartObjectType> SelectedItem { get; set; }
    public string ObjectId { get; set; }

    public CreateExternalObjectViewModel()
    {
        Items = Enum.GetValues(typeof(SmartObjectType)).Cast<SmartObjectType>()
            .Where(x => x != SmartObjectType.None)
            .Select(x => new CheckItemModel<SmartObjectType>(x))
            .ToArray();

        // First() throws if None is the only value; the first item starts selected and checked.
        SelectedItem = Items.First();
        SelectedItem.IsChecked = true;
    }
}
