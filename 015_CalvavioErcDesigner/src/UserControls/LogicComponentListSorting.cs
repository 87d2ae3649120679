/*
 * Configure puts a pending-order descriptor at the front of the grid's sort list and hooks the
 * grid's sorting events. Before each user sort, every item's pending order is reset; afterwards
 * the descriptor list is rebuilt inside one deferred refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls
{
	internal static class LogicComponentListSorting
	{
		internal static void Configure(RadGridView grid)
		{
			var pendingOrder = new SortDescriptor<LogicComponentModel, long>
			{
				SortingExpression = component => component.PendingListSortOrder,
				SortDirection = ListSortDirection.Ascending
			};
			var nameWithinGroup = new SortDescriptor<LogicComponentModel, string>
			{
				SortingExpression = component => component.Name,
				SortDirection = ListSortDirection.Ascending
			};

			grid.SortDescriptors.Insert(0, pendingOrder);
			grid.Sorting += (_, _) =>
			{
				if (grid.ItemsSource is not IEnumerable<LogicComponentModel> components)
				{
					return;
				}

				foreach (var component in components)
				{
					// With every value zero, pendingOrder ranks all items equal, so the user's
					// descriptors alone decide the order.
					component.PendingListSortOrder = 0;
				}
			};
			grid.Sorted += (_, _) =>
			{
				// Holding the refresh means the removals and inserts below lead to one re-sort,
				// not one per change.
				using (grid.DeferRefresh())
				{
					var sortedDescriptors = grid.SortDescriptors;

					// Both built-in descriptors are taken out first so index 0 holds the user's
					// own first sort.
					sortedDescriptors.Remove(pendingOrder);
					sortedDescriptors.Remove(nameWithinGroup);

					if (sortedDescriptors.FirstOrDefault() is ColumnSortDescriptor groupSort && groupSort.Column.SortMemberPath == nameof(LogicComponentModel.GroupName))
					{
						var nameSort = sortedDescriptors.OfType<ColumnSortDescriptor>().FirstOrDefault(sort => sort.Column.SortMemberPath == nameof(LogicComponentModel.Name));
						if (nameSort is null)
						{
							sortedDescriptors.Insert(1, nameWithinGroup);
						}
						else
						{
							sortedDescriptors.Remove(nameSort);
							sortedDescriptors.Insert(1, nameSort);
						}
					}

					// Re-added last so pendingOrder always sits at index 0.
					sortedDescriptors.Insert(0, pendingOrder);
				}
			};
		}
	}
}
