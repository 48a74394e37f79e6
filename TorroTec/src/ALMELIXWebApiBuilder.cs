/*
 * Turns per-column lists of values pulled from a web API response into a rectangular grid of rows
 * and copies the grid into a DataTable. Each value carries a nesting level and the array indexes
 * of its position. The caller runs GetOrderedColumns, GetRowsNumber, CompleteMissingRows,
 * GetResponseMatrix and CopyValuesToDataTable in that order. Deeper columns are placed first so
 * they define the rows, and shallower columns are then spread across the rows whose indexes they
 * share. CompleteMissingRows changes the caller's lists in place, while ordering and counting work
 * on shallow copies of the dictionary, so removals there leave the caller's dictionary intact.
 */
namespace TorroTec
{
    using KSContracts;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class ALMELIXWebApiBuilder
    {
        private readonly IKSLogger logger;
        private readonly string _className;

        public ALMELIXWebApiBuilder(IKSLogger _logger)
        {
            logger = _logger;
            _className = "KSWebApiBuilder";
        }

        /// <summary>
        ///  Get responses columns ordered by level in groups or multifield resposne.
        /// </summary>
        public List<string> GetOrderedColumns(Dictionary<string, List<ResponseData>> responses)
        {
            // Repeatedly takes the column GetHigherColumnLevel picks and removes it from a copy.
            // For example, D at level 2, C at level 1 with 5 values, B at level 1 with 3 values
            // and A at level 0 come out as D, C, B, A; columns with no values come last.
            string _methodName = "GetOrderedColumns";
            this.logger.EntryMessage(_className, _methodName);

            List<string> orderedColumns = new List<string>();
            try
            {
                var sortedDictionary = this.GetDictionaryCopy(responses, false);
                string columnName = string.Empty;

                while (sortedDictionary.Count > 0)
                {
                    this.GetHigherColumnLevel(sortedDictionary, out columnName);
                    orderedColumns.Add(columnName);
                    sortedDictionary.Remove(columnName);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }

            this.logger.ExitMessage(_className, _methodName);
            return orderedColumns;
        }

        /// <summary>
        /// Picks the column to take next and returns its level, read from the column's first value.
        /// The highest level wins; among level-1 columns the one with the most values wins, the
        /// first on a tie; among deeper ties the first seen wins; among level-0 columns the last
        /// seen wins. Before any column with values is seen, the name follows each non-blank key,
        /// so when only empty columns remain the last of them is returned with level 0.
        /// </summary>
        private int GetHigherColumnLevel(Dictionary<string, List<ResponseData>> responses, out string columnName)
        {
            int higherLevel = 0;
            int lastColumnLevel = 0;
            int lastColumnIndex = 0;
            bool hasValues = false;

            columnName = string.Empty;

            foreach (var dataField in responses)
            {
                if (!hasValues && !string.IsNullOrWhiteSpace(dataField.Key))
                    columnName = dataField.Key;

                if (dataField.Value.Count > 0)
                {
                    lastColumnLevel = dataField.Value[0].level;
                    hasValues = true;

                    if (lastColumnLevel == 0 && higherLevel == 0)
                    {
                        higherLevel = lastColumnLevel;
                        columnName = dataField.Key;
                    }
                    else if (lastColumnLevel > higherLevel)
                    {
                        higherLevel = lastColumnLevel;
                        columnName = dataField.Key;
                        if (lastColumnLevel == 1)
                            lastColumnIndex = dataField.Value.Count;
                    }
                    else if (lastColumnLevel == higherLevel && lastColumnLevel == 1 && dataField.Value.Count > lastColumnIndex)
                    {
                        lastColumnIndex = dataField.Value.Count;
                        higherLevel = lastColumnLevel;
                        columnName = dataField.Key;
                    }
                }
            }
            return higherLevel;
        }

        /// <summary>
        /// Copies keys and list references, not the lists themselves. With isToCountRows the copy
        /// is ordered by value count, fewest first, which decides ties in GetHigherColumnLevel.
        /// </summary>
        private Dictionary<string, List<ResponseData>> GetDictionaryCopy(Dictionary<string, List<ResponseData>> dictionaryToCopy, bool isToCountRows = false)
        {
            var dictionaryCopy = new Dictionary<string, List<ResponseData>>();
            foreach (var item in dictionaryToCopy)
                dictionaryCopy.Add(item.Key, item.Value);

            if (isToCountRows)
                dictionaryCopy = dictionaryCopy.OrderBy(response => response.Value.Count).ToDictionary(x => x.Key, x => x.Value);

            return dictionaryCopy;
        }

        /// <summary>
        /// Counts rows from the deepest column down. The first pick with more than one value sets
        /// the count; a further pick at the same level adds its count only if the total so far is
        /// smaller; a second level-1 pick is skipped; and the loop stops at the first drop in
        /// level. For example, level 2 with 6 values and then level 1 with 5 values gives 6. The
        /// result is at least 1.
        /// </summary>
        public int GetRowsNumber(Dictionary<string, List<ResponseData>> responses)
        {
            string _methodName = "GetRowsNumber";
            this.logger.EntryMessage(_className, _methodName);

            int rowsNumber = 0;
            int lastColumnLevel = 0;
            int higherLevel = 0;

            try
            {
                bool isToCountRows = true;
                var sortedDictionary = this.GetDictionaryCopy(responses, isToCountRows);
                string columnName = string.Empty;

                while (sortedDictionary.Count > 0)
                {
                    higherLevel = this.GetHigherColumnLevel(sortedDictionary, out columnName);

                    if (higherLevel < lastColumnLevel)
                        break;
                    else if (lastColumnLevel == 1 && higherLevel == 1)
                    {
                        sortedDictionary.Remove(columnName);
                        continue;
                    }

                    lastColumnLevel = higherLevel;
                    sortedDictionary.TryGetValue(columnName, out List<ResponseData> responseData);

                    if (responseData != null && responseData.Count > 1 &&
                        rowsNumber < responseData.Count)
                        rowsNumber += responseData.Count;
                    
                    sortedDictionary.Remove(columnName);
                }

                if (rowsNumber == 0)
                    rowsNumber++;
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }

            this.logger.ExitMessage(_className, _methodName);
            return rowsNumber;
        }

        /// <summary>
        /// Walks the ordered columns from last to first. For each multi-value column, it checks
        /// every earlier column that has values, and for each of its own values with no
        /// earlier-column value sharing its index prefix, it inserts a null placeholder one level
        /// deeper whose indexes are the value's indexes plus 0. Insertion happens only while the
        /// earlier column has fewer values than rowsNumber, and it changes the caller's lists.
        /// </summary>
        public void CompleteMissingRows(Dictionary<string, List<ResponseData>> responses, List<string> orderedColumns, int rowsNumber)
        {
            string _methodName = "CompleteMissingRows";
            this.logger.EntryMessage(_className, _methodName);
            try
            {
                for (int columnIndex = orderedColumns.Count - 1; columnIndex > -1; columnIndex--)
                {
                    string columnName = orderedColumns[columnIndex];
                    responses.TryGetValue(columnName, out List<ResponseData> columnValues);
                    if (columnValues.Count > 0 && columnValues[0].multivalue && columnIndex - 1 != -1)
                        for (int outerColumnIndex = columnIndex - 1; outerColumnIndex > -1; outerColumnIndex--)
                        {
                            string outerColumnName = orderedColumns[outerColumnIndex];
                            responses.TryGetValue(outerColumnName, out List<ResponseData> outerColumnValues);
                            if (outerColumnValues.Count > 0)
                                foreach (var response in columnValues)
                                {
                                    if (outerColumnValues.Count < rowsNumber && !this.FoundResponseData(response, outerColumnValues))
                                    {
                                        ResponseData responseData = new ResponseData();
                                        responseData.initialized = true;
                                        responseData.multivalue = true;
                                        responseData.level = response.level + 1;
                                        List<int> indexes = new List<int>();
                                        foreach (var index in response.indexes)
                                            indexes.Add(index);

                                        indexes.Add(0);
                                        responseData.indexes = indexes;
                                        responseData.value = null;
                                        int insertIndex = this.GetInsertIndex(responseData, outerColumnValues);
                                        outerColumnValues.Insert(insertIndex, responseData);
                                    }
                                }
                        }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }
            this.logger.ExitMessage(_className, _methodName);
        }

        /// <summary>
        /// True when some response starts with all of data's indexes; for example, [1] matches
        /// [1,0] or [1,3] but not [2,0]. With an empty index list, the first response matches at
        /// once.
        /// </summary>
        private bool FoundResponseData(ResponseData data, List<ResponseData> responses)
        {
            foreach (var response in responses)
            {
                bool processFailed = true;
                for (int index = 0; index < data.indexes.Count; index++)
                {
                    if (data.indexes[index] != response.indexes[index])
                    {
                        processFailed = false;
                        break;
                    }
                }
                if (processFailed)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds where a placeholder goes so the list stays ordered by its leading indexes: each
        /// index except the last moves the start past entries with a smaller value at that
        /// position. For example, placeholder [1,0] in [0,0],[0,1],[2,0] gives 2, so it lands
        /// before [2,0].
        /// </summary>
        private int GetInsertIndex(ResponseData data, List<ResponseData> responses)
        {
            int searchStart = 0;
            for (int ctr = 0; ctr < data.indexes.Count - 1; ctr++)
            {
                searchStart += this.GetPartialIndex(ctr, data.indexes[ctr], searchStart, responses);
            }
            return searchStart;
        }

        /// <summary>
        /// Counts consecutive entries from searchStart whose index at this position is below
        /// dataIndex, stopping at the first that is not.
        /// </summary>
        private int GetPartialIndex(int index, int dataIndex, int searchStart, List<ResponseData> responses)
        {
            int insertIndex = 0;
            for (int ctr = searchStart; ctr < responses.Count; ctr++)
            {
                if (responses[ctr].indexes[index] < dataIndex)
                    insertIndex++;
                else
                    return insertIndex;
            }
            return insertIndex;
        }

        /// <summary>
        /// Builds a grid of rowsNumber rows by one column per dictionary entry, placing columns in
        /// the given order. A single value fills every row. The first multi-value column placed
        /// fills rows from the top and its level becomes the reference, and a later column at that
        /// same level above 1 also fills from the top. Any other column puts each value in every
        /// row whose placed multi-value cells share its leading indexes, or at its own position
        /// when none do. For example, level-2 values [0,0],[0,1],[1,0],[2,0] fill rows 0 to 3, and
        /// level-1 values [0],[1],[2] then go to rows 0 and 1, row 2, and row 3.
        /// </summary>
        public ResponseData[,] GetResponseMatrix(Dictionary<string, List<ResponseData>> responses, List<string> orderedColumns, int rowsNumber)
        {
            string _methodName = "GetResponseMatrix";
            this.logger.EntryMessage(_className, _methodName);

            ResponseData[,] responseMatrix = new ResponseData[rowsNumber, responses.Count];
            int lastColumnLevel = 0;
            int currentColumnLevel = 0;

            foreach (var columnName in orderedColumns)
            {
                responses.TryGetValue(columnName, out List<ResponseData> columnValues);
                if (columnValues != null && columnValues.Count > 0)
                {
                    int columnIndex = this.GeColumnIndex(columnName, responses);

                    if (columnValues.Count == 1)
                    {
                        for (int row = 0; row < rowsNumber; row++)
                            responseMatrix[row, columnIndex] = columnValues[0];
                    }
                    else if (this.ResponseMatrixIsEmpty(responseMatrix, rowsNumber, responses.Count))
                    {
                        for (int response = 0; response < columnValues.Count; response++)
                        {
                            responseMatrix[response, columnIndex] = columnValues[response];
                        }
                        lastColumnLevel = columnValues[0].level;
                    }
                    else
                    {
                        currentColumnLevel = columnValues[0].level;
                        if (lastColumnLevel == currentColumnLevel && currentColumnLevel > 1)
                        {
                            for (int row = 0; row < columnValues.Count; row++)
                                responseMatrix[row, columnIndex] = columnValues[row];
                        }
                        else
                            for (int response = 0; response < columnValues.Count; response++)
                            {
                                ResponseData responseData = columnValues[response];
                                List<int> rowsIndexes = this.GetRowIndexes(responseMatrix, responseData, rowsNumber, responses.Count, lastColumnLevel);
                                if (rowsIndexes.Count > 0)
                                {
                                    foreach (var rowIndex in rowsIndexes)
                                        responseMatrix[rowIndex, columnIndex] = responseData;
                                }
                                else
                                    responseMatrix[response, columnIndex] = responseData;
                            }
                    }
                }
            }
            this.logger.ExitMessage(_className, _methodName);
            return responseMatrix;
        }

        /// <summary>
        /// Returns the key's position in the dictionary's enumeration, which CopyValuesToDataTable
        /// then uses as the table column position; a missing name yields the entry count.
        /// </summary>
        private int GeColumnIndex(string columnName, Dictionary<string, List<ResponseData>> responses)
        {
            int index = 0;
            foreach (var item in responses)
            {
                if (item.Key.Equals(columnName))
                    break;
                else
                    index++;
            }
            return index;
        }

        /// <summary>
        /// A cell counts as filled once its initialized flag is set, so any filled cell means a
        /// column has already been placed.
        /// </summary>
        private bool ResponseMatrixIsEmpty(ResponseData[,] matrix, int rowsNumber, int columnsNUmber)
        {
            for (int row = 0; row < rowsNumber; row++)
            {
                for (int column = 0; column < columnsNUmber; column++)
                {
                    if (matrix[row, column].initialized)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Collects rows, once each, where any placed multi-value cell agrees with responseData on
        /// the leading indexes. With lastLevel 1 only the first index is compared; with a deeper
        /// lastLevel the first lastLevel-1 indexes are compared, skipping positions that either
        /// list lacks. Single-value cells have multivalue false, so they never select a row.
        /// </summary>
        private List<int> GetRowIndexes(ResponseData[,] responseMatrix, ResponseData responseData, int rowsNumber, int columnsNumber, int lastLevel)
        {
            List<int> rowIndexes = new List<int>();
            for (int column = 0; column < columnsNumber; column++)
            {
                for (int row = 0; row < rowsNumber; row++)
                {
                    if (!rowIndexes.Exists(x => x == row))
                    {
                        bool processFailed = true;
                        ResponseData combinationOfDataFields = responseMatrix[row, column];
                       
                        if (combinationOfDataFields.multivalue)
                        {
                            if (lastLevel == 1 && combinationOfDataFields.indexes[0] != responseData.indexes[0])
                                processFailed = false;

                            for (int level = 0; level < lastLevel - 1; level++)
                            {
                                if (responseData.indexes != null && combinationOfDataFields.indexes != null &&
                                    combinationOfDataFields.indexes.Count > level &&
                                    responseData.indexes.Count > level)
                                    if (combinationOfDataFields.indexes[level] != responseData.indexes[level])
                                    {
                                        processFailed = false;
                                        break;
                                    }
                            }
                            if (processFailed)
                                rowIndexes.Add(row);
                        }
                    }
                }
            }

            return rowIndexes;
        }

        /// <summary>
        /// Copies the first rowsNumber grid rows into the table by position, so a grid column maps
        /// to the table column with the same index. Unfilled cells become DBNull. With
        /// onlyAddFirstRow, only the first row is added.
        /// </summary>
        public void CopyValuesToDataTable(DataTable webApiTable, ResponseData[,] matrix, int rowsNumber, bool onlyAddFirstRow)
        {
            for (int row = 0; row < rowsNumber; row++)
            {
                DataRow newRow = webApiTable.NewRow();
                // ks_index, added to the table after its first load, has no column in the matrix.
                for (int column = 0; column < Math.Min(webApiTable.Columns.Count, matrix.GetLength(1)); column++)
                {
                    if (matrix[row, column].initialized)
                    {
                        // Decimal columns are matched by type name, since SqlDbType.Decimal prints
                        // as Decimal, as System.Decimal's name does. A value containing e, such as
                        // 1.5E3, is parsed as a double first and stored as 1500; if parsing fails,
                        // the cell keeps its default value. Other values are assigned as text and
                        // converted by the column.
                        if (webApiTable.Columns[column].DataType.Name == SqlDbType.Decimal.ToString() && matrix[row, column].value != null && matrix[row, column].value.ToLower().Contains("e"))
                        {
                            bool isValueConvertible = Double.TryParse(matrix[row, column].value, out double newvalue);
                            if (isValueConvertible)
                                newRow[column] = newvalue;
                        }
                        else
                            newRow[column] = matrix[row, column].value;
                    }
                    else
                        newRow[column] = DBNull.Value;
                }
                webApiTable.Rows.Add(newRow);

                if (onlyAddFirstRow)
                    break;
            }
        }
    }
}
