/*
 * Static helpers that reshape DataTables in an event's response data set. PopulateTables pads
 * every table ordered before a given table by copying one row with DuplicateRowByIndex.
 * GetChangeditemsTempTable projects a working table, and ClearChangeitemsWithoutChanges cuts a
 * table down to chosen row positions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KSContracts;
using KSDAO;
using MitaVel;
using Newtonsoft.Json;

namespace TorroTec {

public class TriggerHelper
{
	public static bool ExistRowByIndex(DataTableCollection dataTables, int tableIndex, int rowIndex)
	{
		if (tableIndex < dataTables.Count)
		{
			DataTable dataTable = dataTables[tableIndex];
			if (rowIndex > -1 && rowIndex < dataTable.Rows.Count)
			{
				return true;
			}
		}
		return false;
	}

	public static void PopulateTables(IEventExecutionContext context, DataTable currentDataTable, int executorDataSetIndex)
	{
		// With 3 rows this gives 2 copies, so the source row and its copies fill 3 slots; an empty
		// table gives -1 and nothing is copied.
		int totalRowsToduplicate = currentDataTable.Rows.Count - 1;
		string tableName = currentDataTable.TableName;
		// Only tables before this one are padded; an absent name gives -1 and skips the loop.
		int num = context.ResponseDataset.Tables.IndexOf(tableName);
		for (int i = 0; i < num; i++)
		{
			DuplicateRowByIndex(context.ResponseDataset.Tables[i], executorDataSetIndex, totalRowsToduplicate);
		}
	}

	public static void DuplicateRowByIndex(DataTable dataTable, int indexToDuplicate, int totalRowsToduplicate)
	{
		for (int i = 1; i <= totalRowsToduplicate; i++)
		{
			DataRow dataRow = dataTable.NewRow();
			dataRow.ItemArray = dataTable.Rows[indexToDuplicate].ItemArray;
			int num = indexToDuplicate + i;
			// Copies are inserted just after the source row, so index 2 with 2 copies fills
			// positions 3 and 4.
			dataTable.Rows.InsertAt(dataRow, num);
		}
	}

	public static DataTable GetChangeditemsTempTable(DataTable dataTable, params string[] columnNames)
	{
		// Only the first two column names are used.
		DataTable dataTable2 = dataTable.DefaultView.ToTable(distinct: false, "ks_index", columnNames[0], columnNames[1]);
		dataTable2.Columns[1].ColumnName = "unique_value";
		dataTable2.Columns[2].ColumnName = "new_value";
		return dataTable2;
	}

	public static void ClearChangeitemsWithoutChanges(DataTable dataTable, IEnumerable<int> indexes)
	{
		DataTable dataTable2 = dataTable.Clone();
		foreach (int index in indexes.Distinct())
		{
			dataTable2.ImportRow(dataTable.Rows[index]);
		}
		// Dropping ks_index from both keeps the schemas equal, so Merge does not add the column
		// back.
		dataTable2.Columns.Remove("ks_index");
		dataTable.Columns.Remove("ks_index");
		dataTable2.AcceptChanges();
		dataTable.Rows.Clear();
		dataTable.Merge(dataTable2);
		dataTable.AcceptChanges();
	}
}
}
