/*
 * Adds click-to-sort to the log list's columns: the GridViewHelper is created on the first header
 * click, registers a comparer that orders the Date column by entry time, and then does the sorting
 * for each click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Utils;

namespace Utils.Controls
{
	public partial class LogViewerControl : UserControl
	{
		#region Grid View
		GridViewHelper gvh = null;

		private void LW_ColumnClick(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader column = e.OriginalSource as GridViewColumnHeader;
			if (column != null)
				TaskList_ClickColumn(column);
		}

		private void TaskList_ClickColumn(GridViewColumnHeader headerClicked)
		{
			if (gvh == null)
			{
				gvh = new GridViewHelper(LW);
				gvh.columnDescrList.Add(new GridViewHelper.ColumnDescr
				{
					name = "Date",
					comparer = new LW_CustomCompare()
				});
			}
			gvh.ColumnClick(headerClicked);
		}

		private class LW_CustomCompare : GridViewHelper.GridViewHelper_CustomCompare
		{
			public override int Compare(object a, object b)
			{
				// Compares only when the helper's current property is "Date" and both items are
				// LogEntry; anything else compares as equal, and descending order negates the
				// result.
				int result = 0;
				LogEntry A = a as LogEntry,
					B = b as LogEntry;
				if (A != null && B != null)
				{
					if (propertyName == "Date")
						result = DateTime.Compare(A.DateTime, B.DateTime);
					if (dir == System.ComponentModel.ListSortDirection.Descending)
						result = -result;
				}
				return result;
			}
		}
		#endregion
	}
}
