/*
 * Holds the light dialog state: a check item for each LightType except None, the chosen item, and
 * the entered Object Id.
 */
using System;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class CreateLightViewModel
{
    public CheckItemModel<LightType>[] Items { get; private set; }
    public CheckItemModel<LightType> SelectedItem { get; set; }
    public string ObjectId { get; set; }

    public CreateLightViewModel()
    {
        Items = Enum.GetValues(typeof(LightType)).Cast<LightType>()
            .Where(x => x != LightType.None)
            .Select(x => new CheckItemModel<LightType>(x))
            .ToArray();

        // Preselecting the first item keeps SelectedItem non-null until a radio click replaces it.
        SelectedItem = Items.First();
        SelectedItem.IsChecked = true;
    }
}
