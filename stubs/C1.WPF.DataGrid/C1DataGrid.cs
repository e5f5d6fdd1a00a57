// Stand-in for ComponentOne's C1DataGrid (C1.WPF.DataGrid.4): the members the program's pages use,
// doing the work with WPF's own DataGrid, which it hosts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using WpfCell = System.Windows.Controls.DataGridCell;
using WpfColumn = System.Windows.Controls.DataGridColumn;

[assembly: XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.DataGrid")]

namespace C1.WPF.DataGrid
{
    public class C1DataGrid : ContentControl
    {
        private const string GroupContainerXaml =
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='GroupItem'>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='GroupItem'>" +
            "<Expander IsExpanded='True' Header='{Binding Name}'><ItemsPresenter/></Expander>" +
            "</ControlTemplate></Setter.Value></Setter></Style>";

        private readonly System.Windows.Controls.DataGrid grid = new System.Windows.Controls.DataGrid();

        private bool committingRow;

        public C1DataGrid()
        {
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            grid.SelectionMode = DataGridSelectionMode.Extended;
            // A group shows as an expander headed by its name, e.g. the model the devices page
            // groups by.
            grid.GroupStyle.Add(new GroupStyle { ContainerStyle = (Style)XamlReader.Parse(GroupContainerXaml) });
            grid.BeginningEdit += (sender, e) =>
            {
                DataGridBeginningEditEventArgs args = new DataGridBeginningEditEventArgs();
                if (BeginningEdit != null) BeginningEdit(this, args);
                e.Cancel = args.Cancel;
            };
            // WPF's grid writes edited values into the item only when the row is committed, so a
            // committed cell commits its row at once; then the item holds the value and the event
            // is raised. The nested CellEditEnding of that row commit is let through.
            grid.CellEditEnding += (sender, e) =>
            {
                if (e.EditAction != DataGridEditAction.Commit || e.Cancel || committingRow) return;
                committingRow = true;
                bool committed = grid.CommitEdit(DataGridEditingUnit.Row, true);
                committingRow = false;
                if (committed && CommittedEdit != null) CommittedEdit(this, new DataGridCellEventArgs());
            };
            Selection = new DataGridSelection(this);
            Rows = new DataGridRowCollection(this);
            Content = grid;
        }

        public event EventHandler<DataGridBeginningEditEventArgs> BeginningEdit;

        public event EventHandler<DataGridCellEventArgs> CommittedEdit;

        internal System.Windows.Controls.DataGrid Grid
        {
            get { return grid; }
        }

        public IEnumerable ItemsSource
        {
            get { return grid.ItemsSource; }
            set { grid.ItemsSource = value; }
        }

        public bool AutoGenerateColumns
        {
            get { return grid.AutoGenerateColumns; }
            set { grid.AutoGenerateColumns = value; }
        }

        public bool CanUserAddRows
        {
            get { return grid.CanUserAddRows; }
            set { grid.CanUserAddRows = value; }
        }

        public ObservableCollection<WpfColumn> Columns
        {
            get { return grid.Columns; }
        }

        public DataGridSelection Selection { get; private set; }

        public DataGridRowCollection Rows { get; private set; }

        /// <summary>
        /// The items behind the selected cells, each once, in the order they were selected.
        /// </summary>
        public object[] SelectedItems
        {
            get
            {
                return grid.SelectedCells.Select(c => c.Item).Where(IsDataItem).Distinct().ToArray();
            }
        }

        /// <summary>
        /// The item of the current cell, which is the row an edit begins in; else the first
        /// selected item.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                if (IsDataItem(grid.CurrentItem)) return grid.CurrentItem;
                object[] items = SelectedItems;
                return items.Length > 0 ? items[0] : null;
            }
        }

        public int SelectedIndex
        {
            get
            {
                object item = SelectedItem;
                return item == null ? -1 : grid.Items.IndexOf(item);
            }
            set
            {
                if (value < 0 || value >= grid.Items.Count || grid.Columns.Count == 0) return;
                grid.CurrentCell = new DataGridCellInfo(grid.Items[value], grid.Columns[0]);
            }
        }

        public DataGridCell GetCellFromFrameworkElement(FrameworkElement element)
        {
            DependencyObject node = element;
            while (node != null && !(node is WpfCell))
            {
                DependencyObject parent = node is Visual ? VisualTreeHelper.GetParent(node) : null;
                node = parent ?? LogicalTreeHelper.GetParent(node);
            }
            WpfCell cell = node as WpfCell;
            if (cell == null || cell.Column == null) return null;
            int index = grid.Items.IndexOf(cell.DataContext);
            if (index < 0) return null;
            return new DataGridCell(new DataGridRow(index, cell.DataContext), new DataGridColumn(cell.Column));
        }

        public bool EndEdit()
        {
            return EndEdit(true);
        }

        public bool EndEdit(bool commit)
        {
            return commit ? grid.CommitEdit(DataGridEditingUnit.Cell, true) : grid.CancelEdit(DataGridEditingUnit.Cell);
        }

        public bool EndEditRow(bool commit)
        {
            return commit ? grid.CommitEdit(DataGridEditingUnit.Row, true) : grid.CancelEdit(DataGridEditingUnit.Row);
        }

        public bool EndNewRow(bool commit)
        {
            return EndEditRow(commit);
        }

        internal static bool IsDataItem(object item)
        {
            return item != null && item != System.Windows.Data.CollectionView.NewItemPlaceholder;
        }
    }

    public class DataGridTextColumn : System.Windows.Controls.DataGridTextColumn
    {
    }

    public class DataGridColumn
    {
        internal DataGridColumn(WpfColumn column)
        {
            Column = column;
        }

        internal WpfColumn Column { get; private set; }

        public string GetColumnText()
        {
            return Column.Header == null ? string.Empty : Column.Header.ToString();
        }

        public override bool Equals(object obj)
        {
            DataGridColumn other = obj as DataGridColumn;
            return other != null && other.Column == Column;
        }

        public override int GetHashCode()
        {
            return Column.GetHashCode();
        }
    }

    public class DataGridRow
    {
        internal DataGridRow(int index, object dataItem)
        {
            Index = index;
            DataItem = dataItem;
        }

        public int Index { get; private set; }

        public object DataItem { get; private set; }

        public override bool Equals(object obj)
        {
            DataGridRow other = obj as DataGridRow;
            return other != null && other.Index == Index && Equals(other.DataItem, DataItem);
        }

        public override int GetHashCode()
        {
            return Index;
        }
    }

    public class DataGridCell
    {
        internal DataGridCell(DataGridRow row, DataGridColumn column)
        {
            Row = row;
            Column = column;
        }

        public DataGridRow Row { get; private set; }

        public DataGridColumn Column { get; private set; }

        public override bool Equals(object obj)
        {
            DataGridCell other = obj as DataGridCell;
            return other != null && other.Row.Equals(Row) && other.Column.Equals(Column);
        }

        public override int GetHashCode()
        {
            return Row.GetHashCode() ^ Column.GetHashCode();
        }
    }

    public class DataGridRowCollection
    {
        private readonly C1DataGrid owner;

        internal DataGridRowCollection(C1DataGrid owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return owner.Grid.Items.Count; }
        }

        public DataGridRow this[int index]
        {
            get { return new DataGridRow(index, owner.Grid.Items[index]); }
        }

        public void CollapseAll()
        {
            owner.Grid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
        }
    }

    public class DataGridSelection
    {
        private readonly C1DataGrid owner;

        internal DataGridSelection(C1DataGrid owner)
        {
            this.owner = owner;
        }

        public IList<DataGridCell> SelectedCells
        {
            get
            {
                System.Windows.Controls.DataGrid grid = owner.Grid;
                return grid.SelectedCells.Where(c => C1DataGrid.IsDataItem(c.Item) && c.Column != null)
                    .Select(c => new DataGridCell(new DataGridRow(grid.Items.IndexOf(c.Item), c.Item), new DataGridColumn(c.Column)))
                    .ToList();
            }
        }

        public IList<DataGridRow> SelectedRows
        {
            get { return SelectedCells.Select(c => c.Row).Distinct().ToList(); }
        }

        public void Clear()
        {
            owner.Grid.SelectedCells.Clear();
        }

        /// <summary>
        /// Selects every cell of the rows from one row to the other, both included.
        /// </summary>
        public void Add(DataGridRow from, DataGridRow to)
        {
            System.Windows.Controls.DataGrid grid = owner.Grid;
            for (int i = Math.Min(from.Index, to.Index); i <= Math.Max(from.Index, to.Index); i++)
            {
                foreach (WpfColumn column in grid.Columns)
                {
                    DataGridCellInfo info = new DataGridCellInfo(grid.Items[i], column);
                    if (!grid.SelectedCells.Contains(info)) grid.SelectedCells.Add(info);
                }
            }
        }

        public void Add(DataGridCell cell)
        {
            DataGridCellInfo info = new DataGridCellInfo(cell.Row.DataItem, cell.Column.Column);
            if (!owner.Grid.SelectedCells.Contains(info)) owner.Grid.SelectedCells.Add(info);
        }
    }

    public class DataGridBeginningEditEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class DataGridCellEventArgs : EventArgs
    {
    }
}
