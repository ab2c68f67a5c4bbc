// Stand-in for AppKit's NSTableView and NSTableColumn: rows come from the data source
// (numberOfRowsInTableView:, tableView:objectValueForTableColumn:row:); selecting a row raises the
// selection change once (the SetDelegate dispatcher when set, else the delegate's tableViewSelectionDidChange:).
using System;
using System.Collections.Generic;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	public class NSTableView : NSControl
	{
		public delegate void TableViewSelectionDidChangeEventHandler(NSNotification notification);

		/// <summary>The events a table view raises (Monobjc's delegate dispatcher).</summary>
		public class NSTableViewDelegateEventDispatcher : NSObject
		{
			public event TableViewSelectionDidChangeEventHandler TableViewSelectionDidChange;

			internal bool Raise(NSNotification notification)
			{
				TableViewSelectionDidChangeEventHandler handler = TableViewSelectionDidChange;
				if (handler == null)
				{
					return false;
				}
				handler(notification);
				return true;
			}
		}

		readonly List<NSTableColumn> columns = new List<NSTableColumn>();
		NSTableViewDelegateEventDispatcher dispatcher;

		public NSTableView() { SelectedRow = -1; RowHeight = 17; }

		public Id DataSource { get; set; }

		public Id Delegate { get; set; }

		public float RowHeight { get; set; }

		public int SelectedRow { get; private set; }

		/// <summary>Adds a dispatcher whose events are raised alongside (in place of the delegate's callback for) the selection change.</summary>
		public void SetDelegate(Action<NSTableViewDelegateEventDispatcher> assignment)
		{
			NSTableViewDelegateEventDispatcher d = new NSTableViewDelegateEventDispatcher();
			assignment(d);
			dispatcher = d;
		}

		public void AddTableColumn(NSTableColumn column)
		{
			columns.Add(column);
		}

		/// <summary>The first column (one is made when the nib gave none).</summary>
		public NSTableColumn FirstColumn
		{
			get
			{
				if (columns.Count == 0)
				{
					AddTableColumn(new NSTableColumn());
				}
				return columns[0];
			}
		}

		public int NumberOfRows
		{
			get { return Native.ToInt(Native.Ask(DataSource, "numberOfRowsInTableView:", this)); }
		}

		/// <summary>The data source's value for a row of a column.</summary>
		public Id ObjectValueForRow(NSTableColumn column, int row)
		{
			return Native.Ask(DataSource, "tableView:objectValueForTableColumn:row:", this, column, row) as Id;
		}

		public void ReloadData() { }

		public void ScrollRowToVisible(int row) { }

		public void SelectRowIndexesByExtendingSelection(NSIndexSet indexes, bool extend)
		{
			SelectedRow = indexes == null ? -1 : indexes.FirstIndex;
			NSNotification notification = new NSNotification(new NSString("NSTableViewSelectionDidChangeNotification"), this);
			if (dispatcher == null || !dispatcher.Raise(notification))
			{
				Native.Ask(Delegate, "tableViewSelectionDidChange:", notification);
			}
		}

		public void DeselectAll(Id sender)
		{
			SelectedRow = -1;
		}
	}

	public class NSTableColumn : NSObject
	{
		public NSTableColumn()
		{
			Identifier = new NSString();
			DataCell = new NSCell();
		}

		public NSString Identifier { get; set; }

		public NSCell DataCell { get; set; }
	}
}
