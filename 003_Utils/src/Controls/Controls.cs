/*
 * Keeps sort state for WPF ListView GridView columns in header Tags and applies it, and helps
 * select TreeView items. The static readers find sorting headers by a GridViewColumnTagData tag
 * with a non-null Direction. An instance built over one ListView handles header clicks using
 * Tuple<string, ListSortDirection?> tags instead, and converts plain string tags on first use. A
 * clicked column is sorted only if its name is registered in columnDescrList, either by that
 * entry's comparer on the default ListCollectionView or by a SortDescription. The TreeView
 * extensions map data objects to realized containers and retry selection once the tree has loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

//----

namespace Utils.Controls
{
	/// <summary>
	/// Sort state kept in a GridViewColumnHeader.Tag and read by the static GridViewHelper methods;
	/// a null Direction means the column is not sorted, and sortIndex orders several sorted
	/// columns.
	/// </summary>
	public class GridViewColumnTagData
	{
		public string Uid
		{
			get;
			set;
		}

		public ListSortDirection? Direction
		{
			get;
			set;
		}

		public int sortIndex;
		public object data;
	}

	//----

	public class GridViewHelper
	{
		private readonly ListView listView; 

		//----

		public static GridViewColumnHeader GetCurrentSortingColumn(GridView gridView)
		{
			if(gridView == null)
				return null;
			// Walks the columns in collection order and returns the first header whose tag has a
			// Direction; headers of other types, or with other tags, are skipped.
			foreach(GridViewColumn ss in gridView.Columns) {
				GridViewColumnHeader ch = ss.Header as GridViewColumnHeader;
				if(ch != null) {
					GridViewColumnTagData rd = ch.Tag as GridViewColumnTagData;
					if(rd != null) {
						if(rd.Direction != null) {
							return ch;
						}
					}
				}
			}
			return null;
		}

		public static List<GridViewColumnHeader> GetCurrentSortingColumns(GridView gridView)
		{
			if(gridView == null)
				return null;
			List<GridViewColumnHeader> v = new List<GridViewColumnHeader>();
			foreach(GridViewColumn ss in gridView.Columns) {
				GridViewColumnHeader ch = ss.Header as GridViewColumnHeader;
				if(ch != null) {
					GridViewColumnTagData rd = ch.Tag as GridViewColumnTagData;
					if(rd != null) {
						if(rd.Direction != null)
							v.Add(ch);
					}
				}
			}
			v.Sort(delegate (GridViewColumnHeader a, GridViewColumnHeader b)
			{
				// Ascending by sortIndex: indexes 2 and 0 give 2, so the index-0 header comes
				// first. The casts hold because only headers with a GridViewColumnTagData tag were
				// added to the list.
				return ((GridViewColumnTagData)a.Tag).sortIndex - ((GridViewColumnTagData)b.Tag).sortIndex;
			}
			);
			return v;
		}

		/// <summary>
		/// Only the first sorting column is checked. With a name given, the result is true only if
		/// that column's Uid equals it; without a name, it is true when any column has a direction.
		/// </summary>
		public static bool IsListSorted(GridView gridView, string sortedByColumn = null)
		{
			GridViewColumnHeader ch = GetCurrentSortingColumn(gridView);
			if(ch == null)
				return false;
			if(sortedByColumn != null) {
				GridViewColumnTagData rd = ch.Tag as GridViewColumnTagData;
				if(rd != null)
					return rd.Uid == sortedByColumn;
				return false;
			}
			return true;
		}

		//----

		public class ColumnDescr
		{
			/// <summary>
			/// Matched exactly against the first item of a header's Tuple tag. With a null
			/// comparer, the column is sorted by a SortDescription on the property of this name.
			/// </summary>
			public string name;
			public GridViewHelper_CustomCompare comparer;
		}

		//----

		public List<ColumnDescr> columnDescrList = new List<ColumnDescr>();

		//----

		public GridViewHelper(ListView listView)
		{
			this.listView = listView;
		}

		//----

		public static bool IsColumnClickedByTagName(ListView lv, string columnTagName)
		{
			// Hit-tests the current mouse X against the accumulated column widths. Any exception,
			// a non-GridView view or no matching column gives false.
			try {
				GridView gv = lv.View as GridView;
				if(gv != null) {
					Point pt = Mouse.GetPosition(lv);
					ScrollViewer scrollViewer = lv.FindVisualChild(x => x is ScrollViewer) as ScrollViewer;
					// When the horizontal scrollbar shows, the header row is scrolled, so the
					// offset is added to put the mouse X into column coordinates.
					if(scrollViewer != null && scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible) {
						pt.X += scrollViewer.HorizontalOffset;
					}
					double ww = 0;
					foreach(GridViewColumn col in gv.Columns) {
						GridViewColumnHeader ch = col.Header as GridViewColumnHeader;
						if(ch != null) {
							GridViewColumnTagData rd = ch.Tag as GridViewColumnTagData;
							if(rd != null && rd.Uid == columnTagName
									) {
								// Bounds are exclusive. With widths 100 and 80 and the target
								// second, only 100 < X < 180 is a hit. The loop stops at the
								// target column either way.
								if(pt.X > ww && pt.X < ww + col.ActualWidth)
									return true;
								else
									break;
							}
						}
						// Columns without a matching tag still add their width, so later columns
						// keep their correct offset.
						ww += col.ActualWidth;
					}
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Builds a 9x5 up or down arrow. For num of 1 or more, the number is drawn to the right
		/// and the size grows to fit it; w and h return the clip size.
		/// </summary>
		public static System.Windows.Media.DrawingImage GetUpDownArrowWithSortColumnNumber(bool upDir, int num, out double w, out double h)
		{
			// Invariant culture keeps a decimal point in the path markup whatever the current
			// culture.
			string D2S(double dval)
			{
				return dval.ToString(CultureInfo.InvariantCulture);
			}

			System.Windows.Media.DrawingGroup dg;
			if(num < 1) {
				w = 9;
				h = 5;

				dg = new System.Windows.Media.DrawingGroup {
					ClipGeometry = System.Windows.Media.Geometry.Parse("M0,0 V" + D2S(h) + " H" + D2S(w) + " V0 H0 Z")
				};
				dg.Children.Add(new System.Windows.Media.GeometryDrawing {
					Geometry = System.Windows.Media.Geometry.Parse(upDir ? "M0,4 L4,0 L8,4 H7.5 L4,0.5 L0.5,4 Z" : "M0,0 L4,4 L8,0 H7.5 L4,3.5 L0.5,0 Z"),
					Brush = 0xFF404244u.ToSolidColorBrush()
				});
			}
			else {
				System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(num.ToString(), CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), 9, System.Windows.Media.Brushes.Black);
				// The text sits right of the 9-unit arrow, so text 6 wide gives w = 15; h grows
				// only if the text is taller than 5.
				w = 9 + ft.Width;
				h = Math.Max(5, ft.Height);
				dg = new System.Windows.Media.DrawingGroup {
					ClipGeometry = System.Windows.Media.Geometry.Parse("M0,0 V" + D2S(h) + " H" + D2S(w) + " V0 H0 Z")
				};
				dg.Children.Add(new System.Windows.Media.GeometryDrawing {
					Geometry = System.Windows.Media.Geometry.Parse(upDir ? "M0,4 L4,0 L8,4 H7.5 L4,0.5 L0.5,4 Z" : "M0,0 L4,4 L8,0 H7.5 L4,3.5 L0.5,0 Z"),
					Brush = 0xFF404244u.ToSolidColorBrush()
				});
				dg.Children.Add(new System.Windows.Media.GeometryDrawing {
					Geometry = ft.BuildGeometry(new Point(9, -3)),
					Brush = 0xFF404244u.ToSolidColorBrush()
				});
			}
			return new System.Windows.Media.DrawingImage(dg);
		}

		//----

		public void ColumnClick(GridViewColumnHeader headerClicked)
		{
			if(headerClicked == null)
				return;
			// Only normal headers react; padding and floating headers return early.
			if(headerClicked.Role != GridViewColumnHeaderRole.Normal)
				return;
			GridViewColumnHeader lastUsedColumnHeader = null;

			foreach(GridViewColumn column in((GridView)listView.View).Columns) {
				GridViewColumnHeader ghd = column.Header as GridViewColumnHeader;
				if(ghd == null)
					continue;
				// The first string tag found turns every string tag into a (name, no direction)
				// tuple, so later clicks see only tuple tags.
				if(ghd.Tag is string) {
					foreach(GridViewColumn column2 in ((GridView)listView.View).Columns) {
						GridViewColumnHeader ghd2 = column2.Header as GridViewColumnHeader;
						if(ghd2 == null)
							continue;
						string s = ghd2.Tag as string;
						if(s != null) {
							ghd2.Tag = new Tuple<string, ListSortDirection?>(s, null);
						}
					}
				}
				Tuple<string, ListSortDirection?> tag = ghd.Tag as Tuple<string, ListSortDirection?>;
				// The first header that already has a direction is the current sort column.
				if(tag != null && tag.Item2 != null) {
					lastUsedColumnHeader = ghd;
					break;
				}
			}

			var headerName = "";
			Tuple<string, ListSortDirection?> tag2 = headerClicked.Tag as Tuple<string, ListSortDirection?>;
			if(tag2 != null)
				headerName = tag2.Item1;

			ColumnDescr cds;
			// Unregistered columns are ignored: no tag, arrow or sort changes.
			if(!DtaByName(headerName, out cds))
				return;

			// A null upVisible clears the direction and hides both arrows; true sets Ascending and
			// false sets Descending, showing the matching arrow. The header template needs Images
			// named UpArrow and DownArrow.
			void SetAsSortColumn(GridViewColumnHeader ghd, bool? upVisible)
			{
				Image imgUp = ghd.Template.FindName("UpArrow", ghd) as Image;
				Image imgDown = ghd.Template.FindName("DownArrow", ghd) as Image;
				Tuple<string, ListSortDirection?> tag = ghd.Tag as Tuple<string, ListSortDirection?>;
				if(upVisible == null) {
					ghd.Tag = new Tuple<string, ListSortDirection?>(tag.Item1, null);
					imgUp.Visibility = Visibility.Collapsed;
					imgDown.Visibility = Visibility.Collapsed;
				}
				else {
					ColumnDescr descr;
					if(upVisible.Value) {
						ghd.Tag = new Tuple<string, ListSortDirection?>(tag.Item1, ListSortDirection.Ascending);
						if(DtaByName(tag.Item1, out descr)) {
							imgUp.Visibility = Visibility.Visible;
						}
						imgDown.Visibility = Visibility.Collapsed;
					}
					else {
						ghd.Tag = new Tuple<string, ListSortDirection?>(tag.Item1, ListSortDirection.Descending);
						imgUp.Visibility = Visibility.Collapsed;
						if(DtaByName(tag.Item1, out descr)) {
							imgDown.Visibility = Visibility.Visible;
						}
					}
				}
			}

			// The name stands as is: true means ascending. Clicking the ascending sort column
			// gives descending; any other case gives ascending, so repeated clicks alternate.
			bool dblClick = true;
			if(lastUsedColumnHeader != null) {
				if(lastUsedColumnHeader == headerClicked) {
					Tuple<string, ListSortDirection?> tag = lastUsedColumnHeader.Tag as Tuple<string, ListSortDirection?>;
					if(tag != null && tag.Item2 == ListSortDirection.Ascending) {
						dblClick = false;
					}
				}
				else {
					// A different column was sorted before, so its arrows and direction are
					// cleared.
					SetAsSortColumn(lastUsedColumnHeader, null);
				}
			}

			SetAsSortColumn(headerClicked, dblClick);

			void RemoveAnySorting()
			{
				// Both the SortDescriptions and the CustomSort are cleared, so only the new sort
				// applies.
				listView.Items.SortDescriptions.Clear();
				var dataView = CollectionViewSource.GetDefaultView(listView.ItemsSource) as System.Windows.Data.ListCollectionView;
				if(dataView != null && dataView.CustomSort != null) {
					dataView.CustomSort = null;
				}
			}

			RemoveAnySorting();
			var dir = dblClick ? ListSortDirection.Ascending : ListSortDirection.Descending;

			// The comparer is given the name and direction before it is assigned. Without a
			// ListCollectionView default view, nothing is sorted on this path.
			if(cds != null && cds.comparer != null) {
				var dataView = CollectionViewSource.GetDefaultView(listView.ItemsSource) as System.Windows.Data.ListCollectionView;
				if(dataView != null) {
					cds.comparer.Set(headerName, dir);
					dataView.CustomSort = cds.comparer;
				}
			}
			else {
				// Needs headerName to be a property path on the items.
				listView.Items.SortDescriptions.Add(new SortDescription(headerName, dir));
			}
		}

		//----

		private bool DtaByName(string name, out ColumnDescr cds)
		{
			// The first entry with an equal name wins if names repeat.
			cds = columnDescrList.Find(x => x.name == name);
			return cds != null;
		}

		//----

		public abstract class GridViewHelper_CustomCompare : IComparer
		{
			/// <summary>
			/// Set fills these right before the comparer becomes CustomSort; Compare
			/// implementations read them.
			/// </summary>
			protected string propertyName;
			protected ListSortDirection dir;

			//----

			public void Set(string propertyName, ListSortDirection dir)
			{
				this.propertyName = propertyName;
				this.dir = dir;
			}

			//----

			public abstract int Compare(object x, object y);
		}
	}

	//----

	public static class TreeViewHelper
	{
		/// <summary>
		/// A TreeViewItem is selected directly. Otherwise its realized container is searched for.
		/// If none is found and the tree is not loaded yet, the call is retried once on Loaded; a
		/// loaded tree with no container does nothing.
		/// </summary>
		public static void SelectItem(this TreeView treeView, object item, bool select = true)
		{
			{
				TreeViewItem tvi = item as TreeViewItem;
				if(tvi != null) {
					tvi.IsSelected = select;
					return;
				}
			}
			TreeViewItem tvi2 = TryGetTreeViewItemByData(treeView, item);
			if(tvi2 != null) {
				tvi2.IsSelected = select;
				return;
			}
			if(!treeView.IsLoaded) {
				RoutedEventHandler onload = null;
				treeView.Loaded += onload = delegate (object sender, System.Windows.RoutedEventArgs e) {
					// Unsubscribing first makes the handler run only once.
					treeView.Loaded -= onload;
					treeView.SelectItem(item, select);
				};
			}
		}

		public static void UnselectItem(this TreeView treeView)
		{
			if(treeView == null || treeView.SelectedItem == null)
				return;
			TreeViewItem tvi = treeView.SelectedItem as TreeViewItem;
			if(tvi != null) {
				tvi.IsSelected = false;
			}
			else {
				// The tree's own generator holds only top-level containers, so a nested selected
				// data item is not reached here.
				tvi = treeView.ItemContainerGenerator.ContainerFromItem(treeView.SelectedItem) as TreeViewItem;
				if(tvi != null) {
					tvi.IsSelected = false;
				}
			}
		}

		public static TreeViewItem TryGetTreeViewItemByData(this TreeView treeView, object data)
		{
			TreeViewItem Recurse(TreeViewItem tvi)
			{
				// A match is by reference: either the container itself or its DataContext.
				if(tvi.DataContext == data || tvi == data) {
					return tvi;
				}
				foreach(object o in tvi.Items) {
					// ContainerFromItem gives null for containers not yet generated, so those
					// branches are not searched.
					TreeViewItem tviChild = TVI(tvi.ItemContainerGenerator, o);
					if(tviChild != null) {
						TreeViewItem foundTVI = Recurse(tviChild);
						if(foundTVI != null) {
							return foundTVI;
						}
					}
				}
				return null;
			}

			TreeViewItem TVI(ItemContainerGenerator cgen, object obj)
			{
				{
					TreeViewItem tvi = obj as TreeViewItem;
					if(tvi != null)
						return tvi;
				}
				return cgen.ContainerFromItem(obj) as TreeViewItem;
			}

			// Depth-first and pre-order from the top-level items; the first match is returned.
			foreach(object o in treeView.Items) {
				TreeViewItem tvi = TVI(treeView.ItemContainerGenerator, o);
				if(tvi != null) {
					TreeViewItem foundTVI = Recurse(tvi);
					if(foundTVI != null) {
						return foundTVI;
					}
				}
			}
			return null;
		}
	}
}
