/*
 * Turns a flat DataTable into JSON shaped by a template whose string values hold {COLUMN}
 * placeholders. GetColumns walks the template and pairs each placeholder with the path of the
 * object or array element that holds it. SplitDataTable copies the source table once per path,
 * keeping only that path's columns plus ks_index and a new fk column. FlatDataTables then
 * collapses runs of identical parent rows and writes into each child row's fk the position where
 * its parent's run starts. GetDataTableFromTokens and ReplaceTokens walk the template again
 * through GetJArray and IterateChildTokens, filling placeholders from matching rows and nesting
 * child tables found through fk or ks_index. The split tables need an integer ks_index column, and
 * every GetColumns call overwrites the Columns and JTokens properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TorroTec
{
    public class DataTableToJson
    {
        public int Levels { get; set; }
        /// <summary>
        /// Pairs a template path with the token found there: each non-empty object under its own
        /// path, and each placeholder string sitting directly inside an array under the string's
        /// own path, such as "tags[0]".
        /// </summary>
        public List<KeyValuePair<string, JToken>> JTokens { get; set; }
        /// <summary>
        /// Pairs each placeholder, kept with its braces as "{NAME}", with the path of the nearest
        /// enclosing non-empty object, or with its own path when it sits directly in an array.
        /// </summary>
        public List<KeyValuePair<string, string>> Columns { get; set; }

        /// <summary>
        /// Example: for {"a":"{X}","b":[{"c":"{Y}"}]} the result is ("", "{X}") and ("b[0]",
        /// "{Y}"), because the root object's path is empty and the object inside b has path "b[0]".
        /// </summary>
        public List<KeyValuePair<string, string>> GetColumns(string template)
        {
            // JToken.Parse throws on text that is not valid JSON, and it does so before Columns or
            // JTokens are reset.
            JToken token = JToken.Parse(template);
            Columns = new List<KeyValuePair<string, string>>();
            string path = token.Path;
            JTokens = new List<KeyValuePair<string, JToken>>();

            IterateTokens(token, Columns, JTokens, path);

            return Columns;
        }

        /// <summary>
        /// Adds a (name, name) pair for each parameter that no existing pair carries as its Value.
        /// The comparison is exact and case-sensitive, and a parameter listed twice is added once
        /// because the second check sees the first addition.
        /// </summary>
        public void SetColumnsWithWebApiParameters(List<KeyValuePair<string, string>> columns, List<string> webApiParameters)
        {
            foreach (string columnName in webApiParameters)
            {
                if (!columns.Exists(kvp => kvp.Value.Equals(columnName)))
                {
                    columns.Add(new KeyValuePair<string, string>(columnName, columnName));
                }
            }
        }

        /// <summary>
        /// Depth-first walk that only appends to columns and tokens. Because path is passed by
        /// value, a path set for one object applies to its descendants but not to its siblings.
        /// Properties pass straight to their value, arrays pass the current path to their elements,
        /// and numbers, booleans and nulls are ignored.
        /// </summary>
        public void IterateTokens(JToken token, List<KeyValuePair<string, string>> columns, List<KeyValuePair<string, JToken>> tokens, string path)
        {
            if (token != null)
            {
                JTokenType type = token.Type;
                if (type == JTokenType.String)
                {
                    string val = token.Value<string>();
                    // A string counts as a placeholder when it contains both braces anywhere;
                    // GetColumnName then cuts out the first "{...}" span.
                    if (val.Contains("{") & val.Contains("}"))
                    {
                        string columnName = this.GetColumnName(val);
                        // A placeholder directly inside an array is keyed by its own element path,
                        // such as "tags[0]", instead of the enclosing object's path, so it gets a
                        // split table of its own.
                        if (token.Parent.Type == JTokenType.Array)
                        {
                            path = token.Path;
                            tokens.Add(new KeyValuePair<string, JToken>(path, token));
                        }
                        columns.Add(new KeyValuePair<string, string>(path, columnName));
                    }
                }
                else if (type == JTokenType.Property)
                {
                    JToken firstToken = token.First;
                    IterateTokens(firstToken, columns, tokens, path);
                }
                else if (type == JTokenType.Object)
                {
                    // Empty objects neither change the path nor get recorded, so they produce no
                    // table.
                    if (token.Children().Count() > 0)
                    {
                        path = token.Path;
                        tokens.Add(new KeyValuePair<string, JToken>(token.Path, token));
                    }
                    foreach (JToken childToken in token.Children())
                    {
                        this.IterateTokens(childToken, columns, tokens, path);
                    }
                }
                else if (type == JTokenType.Array)
                {
                    foreach (JToken child in token.Children())
                    {
                        this.IterateTokens(child, columns, tokens, path);
                    }
                }
            }
        }

        /// <summary>
        /// Changes dt in place and returns it. A column is kept only when "{its name}" is among the
        /// values of columns, and ks_index is always kept; then a string column fk is appended for
        /// FlatDataTables to fill. Example: values "{ID}" and "{NAME}" on a table with ID, NAME,
        /// AGE and ks_index leave ID, NAME, ks_index and fk.
        /// </summary>
        public DataTable ReduceTable(DataTable dt, List<KeyValuePair<string, string>> columns)
        {
            List<string> columnNames = new List<string>();

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn columnDt = dt.Columns[i];
                List<string> columnNamesReduced = columns.Select(x => x.Value).ToList();

                if (!columnNamesReduced.Contains("{" + columnDt.ColumnName + "}") & columnDt.ColumnName != "ks_index")
                {
                    columnNames.Add(columnDt.ColumnName);
                }
            }

            // Names are collected first and removed afterwards, because removing inside the loop
            // over dt.Columns would shift the positions that loop relies on.
            foreach (string column in columnNames)
            {
                dt.Columns.Remove(column);
            }

            // Add(name) with no type creates a string column, so the integer positions later
            // written by SetForeingKey are stored as text; GetTblFiltered reads fk with
            // Field<string> to match.
            dt.Columns.Add("fk");

            return dt;
        }

        /// <summary>
        /// Produces one table per distinct path, in the order the paths first appear in columns.
        /// Each table is a full copy of dtReduced, so all of them start with the same rows in the
        /// same order, which FlatDataTables relies on when it pairs parent and child rows by
        /// position.
        /// </summary>
        public List<KeyValuePair<string, DataTable>> SplitDataTable(DataTable dtReduced, List<KeyValuePair<string, string>> columns)
        {
            List<string> distinctColumns = columns.Select(x => x.Key).Distinct().ToList();
            List<KeyValuePair<string, DataTable>> dataTables = new List<KeyValuePair<string, DataTable>>();

            foreach (string path in distinctColumns)
            {
                DataTable dt = new DataTable(path);
                dt = dtReduced.Copy();

                // The table name is the path, which AddIndexIfItemIsNotAnArray later tests for "["
                // to tell array element tables apart.
                dt.TableName = path;

                List<KeyValuePair<string, string>> columnsSelected = columns.Where(x => x.Key == path).ToList();
                // ReduceTable works in place, so its return value is not needed here.
                this.ReduceTable(dt, columnsSelected);
                dataTables.Add(new KeyValuePair<string, DataTable>(path, dt));
            }

            return dataTables;
        }

        /// <summary>
        /// Works through the list in order and replaces entries in place. For each table it treats
        /// every other entry whose key starts with the table's key as a child; the root key "" is a
        /// prefix of all keys. GetValidIndexes sets each child's fk values. When the table's path
        /// has no "[", the table is rebuilt with one row per run of identical rows. Child rows are
        /// matched to parent rows by position, so a child must still hold its original rows when
        /// its parent is handled.
        /// </summary>
        public void FlatDataTables(List<KeyValuePair<string, DataTable>> dataTables)
        {
            for (int i = 0; i < dataTables.Count; i++)
            {
                DataTable parent = dataTables[i].Value;
                string parentName = dataTables[i].Key;

                // Matching is by string prefix only, so a key such as "item" is treated as the
                // parent of "items[0]" as well as of "item.x".
                List<KeyValuePair<string, DataTable>> childTables = dataTables.Where(x => x.Key.StartsWith(parentName) && x.Key != parentName).ToList();
                List<int> indexes = new List<int>();

                foreach (KeyValuePair<string, DataTable> childPair in childTables)
                {
                    DataTable child = childPair.Value;
                    GetValidIndexes(parent, child, indexes);
                }

                // Start positions depend only on the parent's rows, so each child yields the same
                // list; Distinct keeps one copy of each, in ascending order.
                List<int> distinctIndexes = indexes.Distinct().ToList();

                // The list is empty when the table has no children or its path contains "[", and
                // in that case the table is left as it is.
                if (distinctIndexes.Count > 0)
                {
                    // Clone copies only the schema, so dtNew receives just the run-start rows, for
                    // example positions 0, 2 and 5 out of six rows.
                    DataTable dtNew = parent.Clone();

                    // With zero parent rows GetValidIndexes still reports position 0, so this
                    // guard keeps Rows[0] from being read on an empty table; the result is then an
                    // empty clone.
                    if (parent.Rows.Count > 0)
                    {
                        foreach (int index in distinctIndexes)
                        {
                            DataRow row = parent.Rows[index];
                            dtNew.Rows.Add(row.ItemArray);
                        }
                    }

                    dataTables[i] = new KeyValuePair<string, DataTable>(dataTables[i].Key, dtNew);
                }
            }
        }

        /// <summary>
        /// Groups consecutive parent rows whose values, excluding ks_index and fk, join into the
        /// same string. Example: parent contents A, A, B, B, B, C give runs 0–1, 2–4 and 5. Child
        /// rows 0–1 get fk 0 and rows 2–4 get fk 2, and for a non-array parent the start positions
        /// 0, 2 and 5 are added to indexes.
        /// </summary>
        public void GetValidIndexes(DataTable parent, DataTable child, List<int> indexes)
        {
            string match = string.Empty;
            int startIndex = 0;
            string concatnated = string.Empty;
            int endIndex = 0;
            bool indexesWereUpdated = false;

            for (int i = 0; i < parent.Rows.Count; i++)
            {
                DataRow rowParent = parent.Rows[i];
                concatnated = string.Empty;

                for (int j = 0; j < parent.Columns.Count; j++)
                {
                    DataColumn column = parent.Columns[j];

                    if (column.ColumnName != "ks_index" & column.ColumnName != "fk")
                    {
                        // Values are joined with no separator, so rows holding "ab","c" and
                        // "a","bc" compare as equal.
                        concatnated += rowParent[j].ToString();
                    }
                }

                // match stays empty while leading rows join to an empty string, so those rows fall
                // into the first non-empty run.
                if (string.IsNullOrEmpty(match))
                {
                    match = concatnated;
                }

                // A change of content closes the run that ended at row i - 1. Passing true makes
                // SetForeingKey keep the given endIndex, so exactly that run's child rows are
                // written.
                if (match != concatnated & match != String.Empty)
                {
                    endIndex = i - 1;
                    this.AddIndexIfItemIsNotAnArray(parent.TableName, indexes, startIndex);
                    SetForeingKey(child, startIndex, endIndex, startIndex, true);
                    startIndex = i;
                    match = concatnated;
                }
            }

            AddIndexIfItemIsNotAnArray(parent.TableName, indexes, startIndex);
            // The last run is closed with false, so SetForeingKey replaces its end with
            // GetLastIndex(child). That is the child's last row when the child's rows are not all
            // the same, and 0 otherwise; in the second case only a run starting at row 0 gets any
            // fk written.
            SetForeingKey(child, startIndex, parent.Rows.Count - 1, startIndex, indexesWereUpdated);
        }

        /// <summary>
        /// Records a run start only for tables whose name, set by SplitDataTable to the template
        /// path, has no "["; array element tables keep all their rows.
        /// </summary>
        private void AddIndexIfItemIsNotAnArray(string pathName, List<int> indexes, int index)
        {
            if (!pathName.Contains("[")) // If the name is an array, don't save itemArray
            {
                indexes.Add(index);
            }
        }

        /// <summary>
        /// Writes value into fk for rows startIndex through endIndex inclusive. When
        /// indexesWereUpdated is false, the given endIndex is ignored and taken from GetLastIndex
        /// instead. AcceptChanges then commits the writes.
        /// </summary>
        private void SetForeingKey(DataTable dataTable, int startIndex, int endIndex, int value, bool indexesWereUpdated)
        {
            if (!indexesWereUpdated)
            {
                endIndex = GetLastIndex(dataTable);
            }

            for (int i = startIndex; i <= endIndex; i++)
            {
                dataTable.Rows[i]["fk"] = value;
            }

            dataTable.AcceptChanges();
        }

        /// <summary>
        /// Returns dataTable.Rows.Count - 1 as soon as any row's joined content, excluding ks_index
        /// and fk, differs from the first non-empty one. It returns 0 when all rows agree or the
        /// table is empty.
        /// </summary>
        private int GetLastIndex(DataTable dataTable)
        {
            string match = string.Empty;
            int endIndex = 0;
            string concatnated;

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DataRow rowParent = dataTable.Rows[i];
                concatnated = string.Empty;

                for (int j = 0; j < dataTable.Columns.Count; j++)
                {
                    DataColumn column = dataTable.Columns[j];

                    if (column.ColumnName != "ks_index" & column.ColumnName != "fk")
                    {
                        concatnated += rowParent[j].ToString();
                    }
                }

                if (string.IsNullOrEmpty(match))
                {
                    match = concatnated;
                }

                if (match != concatnated & match != String.Empty)
                {
                    endIndex = dataTable.Rows.Count - 1;
                    break;
                }
            }

            return endIndex;
        }

        /// <summary>
        /// Renders the template against the flattened tables. It returns one JSON_REQUEST row per
        /// rendered object, or a single row holding the whole array for an array template. The
        /// parent table is the one keyed by the root path, or by "[0]" for an array root; when no
        /// key matches, the first table is used. Calling GetColumns here also replaces the Columns
        /// and JTokens properties.
        /// </summary>
        public DataTable GetDataTableFromTokens(List<KeyValuePair<string, DataTable>> dataTables, string template)
        {
            JToken token = JToken.Parse(template);
            List<string> columnNames = GetColumns(template).Select(x => x.Value).ToList();
            string path = token.Path;

            if (token.Type == JTokenType.Array)
            {
                path = token.First.Path;
            }

            // FirstOrDefault over KeyValuePair items yields a default pair when nothing matches,
            // and its Value is null; the fallback below covers that.
            DataTable parent = dataTables.FirstOrDefault(x => x.Key == path).Value;
            if (parent == null & (dataTables.Count > 0))
            {
                parent = dataTables[0].Value;
            }
            // Index "0" selects row 0 of each element's table when an array root lists several
            // elements; for a single-element array root it is replaced by each row's ks_index.
            JArray tokens = GetJArray(parent, token, dataTables, path, columnNames, "0");

            DataTable dt = BuildDataTableWithJResult(tokens, template);

            return dt;
        }

        /// <summary>
        /// Keeps only the rows of reducedDT whose position appears among the ks_index values of
        /// firstTable, so ks_index is read as a position in reducedDT. Example: ks_index values 0
        /// and 3 in a five-row table keep rows 0 and 3. ks_index must be a non-null int, or
        /// Field&lt;int&gt; throws.
        /// </summary>
        public void FilterValues(DataTable reducedDT, DataTable firstTable)
        {
            List<int> indexes = firstTable.AsEnumerable().Select(r => r.Field<int>("ks_index")).ToList();

            // Walks backwards so positions not yet visited are unaffected by deletions. Rows added
            // since the last AcceptChanges disappear at once on Delete, which would shift later
            // positions in a forward walk.
            for (int i = reducedDT.Rows.Count - 1; i >= 0; --i)
            {
                if (!indexes.Contains(i))
                {
                    reducedDT.Rows[i].Delete();
                }
            }

            reducedDT.AcceptChanges();
        }

        /// <summary>
        /// Trims reducedDT to the row count of tokens, then joins the two tables side by side
        /// through JoinTables. Row j of tokens fills row j of the copy, and a tokens column whose
        /// name reducedDT already has is skipped. Both tables are added to a new DataSet, so
        /// neither may already belong to another DataSet.
        /// </summary>
        public DataTable MergeResults(DataTable reducedDT, DataTable tokens)
        {
            int numberRows = tokens.Rows.Count;

            if (numberRows < reducedDT.Rows.Count)
            {
                for (int i = reducedDT.Rows.Count - 1; i >= numberRows; --i)
                {
                    reducedDT.Rows[i].Delete();
                }

                reducedDT.AcceptChanges();
            }

            DataSet dsMain = new DataSet();
            dsMain.Tables.Add(reducedDT);
            dsMain.Tables.Add(tokens);

            return JoinTables(dsMain);
        }

        /// <summary>
        /// Renders like GetDataTableFromTokens but returns text. An object template yields its
        /// first rendered object. An array template, or an object template that rendered nothing,
        /// yields the whole array, which is "[]" when empty.
        /// </summary>
        public string ReplaceTokens(List<KeyValuePair<string, DataTable>> dataTables, string template)
        {
            JToken token = JToken.Parse(template);
            List<string> columnNames = GetColumns(template).Select(x => x.Value).ToList();
            string path = token.Path;

            if (token.Type == JTokenType.Array)
            {
                path = token.First.Path;
            }

            var parentTable = dataTables.FirstOrDefault(x => x.Key == path);
            DataTable parent = parentTable.Value;
            if (parent == null & (dataTables.Count > 0))
            {
                parent = dataTables[0].Value;
            }
            JArray tokens = GetJArray(parent, token, dataTables, path, columnNames, "0");

            // The template is told apart by its first non-space character rather than by
            // token.Type. The Count check keeps FirstOrDefault from returning null on an empty
            // result.
            if ((template.Trim().StartsWith("{") & tokens.Count>0))
            {
                return tokens.FirstOrDefault().ToString();
            }
            return tokens.ToString();
        }

        /// <summary>
        /// An array template with results becomes one row holding the full array. Otherwise each
        /// rendered object gets its own row, so an empty result gives a table with the column and
        /// no rows.
        /// </summary>
        private DataTable BuildDataTableWithJResult(JArray tokens, string template)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("JSON_REQUEST");

            if ((template.Trim().StartsWith("[") & tokens.Count > 0))
            {
                DataRow dr = dt.NewRow();
                dr["JSON_REQUEST"] = tokens.ToString();
                dt.Rows.Add(dr);
            }
            else
            {
                foreach (JToken tokenResult in tokens)
                {
                    DataRow dr = dt.NewRow();
                    dr["JSON_REQUEST"] = tokenResult.ToString();
                    dt.Rows.Add(dr);
                }
            }

            return dt;
        }

        /// <summary>
        /// Renders jToken against dataTable. An object template yields one object per row, each
        /// carrying that row's ks_index as indexString. A one-element array goes through
        /// IterateRowsInDataTableWithChildren. With several elements, each element is rendered once
        /// from the row at position indexString in the table keyed by that element's path, such as
        /// "[0]" or "[1]".
        /// </summary>
        public JArray GetJArray(DataTable dataTable, JToken jToken, List<KeyValuePair<string, DataTable>> dataTables, string path, List<string> columnNames, string indexString=null)
        {
            JArray jArray = new JArray();
            JToken myjToken;

            if (jToken.Type == JTokenType.Array) // json body is an array definition
            {
                if (jToken.Children().Count() == 1) // Array is a simple definition, has less than two objects inside. Ex: [{ }]
                {
                    indexString = IterateRowsInDataTableWithChildren(dataTable, jToken, dataTables, path, columnNames, indexString, jArray);
                }
                else // Array has more than 1 object inside, definition is complex. Ex: [{ }, {}]
                {
                    // Int32.Parse throws on null or non-numeric text, so this branch needs a
                    // numeric index; both public callers pass "0".
                    int myIndex = Int32.Parse(indexString);

                    foreach (JToken childToken in jToken)
                    {
                        path = childToken.Path;
                        // Each element needs its own table; a path with no table leaves dataTable
                        // null, and the next line then throws.
                        dataTable = dataTables.FirstOrDefault(x => x.Key == path).Value;
                        DataRow myDataRow = dataTable.Rows[myIndex];
                        JObject newJToken = IterateChildTokens(dataTable, childToken, dataTables, path, columnNames, myDataRow, indexString);

                        jArray.Add(newJToken);
                    }
                }
            }
            else if (jToken.Type == JTokenType.Object) // json body doesn't have brackets on the outside, ex: { }
            {
                myjToken = jToken;

                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    DataRow myDataRow = dataTable.Rows[i];
                    // The row's own ks_index is passed down so nested arrays can find their
                    // matching rows in child tables.
                    string indexStr = myDataRow["ks_index"].ToString();

                    JObject newJToken = IterateChildTokens(dataTable, myjToken, dataTables, path, columnNames, myDataRow, indexStr);
                    jArray.Add(newJToken);
                }
            }

            return jArray;
        }

        /// <summary>
        /// Renders the single array element, jToken.First(), once per row and appends each result
        /// unless it equals the one before. A path with one "[", such as "[0]", makes indexString
        /// follow each row's ks_index. A path with more, such as "[0].items[0]", renders one object
        /// from the row picked by indexString and stops. With an empty indexString every row is
        /// rendered. Returns the last index used.
        /// </summary>
        private string IterateRowsInDataTableWithChildren(DataTable dataTable, JToken jToken, List<KeyValuePair<string, DataTable>> dataTables, string path, List<string> columnNames, string indexString, JArray jArray)
        {
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                // If array doesn't have parents, each time the index is recalculated to validate data belongs to correct things
                if (path.Count(x => x == '[') == 1)
                {
                    indexString = dataTable.Rows[i]["ks_index"].ToString();
                }

                DataRow myDataRow = null;
                JObject newJObject = null;

                // Validate if there is an ancestor array, to enter into this if
                if (!string.IsNullOrEmpty(indexString))
                {
                    if (path.Count(x => x == '[') > 1)
                    {
                        IterateBasedOnIndexIfThereIsAnotherJArray(dataTable, jToken, dataTables, path, columnNames, indexString, jArray, ref myDataRow, ref newJObject);

                        // Stops after one object, because for a nested array the index already
                        // names the single row belonging to the outer element.
                        break;
                    }
                }

                myDataRow = dataTable.Rows[i];
                newJObject = IterateChildTokens(dataTable, jToken.First(), dataTables, path, columnNames, myDataRow, indexString);
                AddJObjectInArrayNoDuplicated(jArray, newJObject);
            }

            return indexString;
        }

        /// <summary>
        /// Only compares against the last element, so duplicates that are not adjacent are kept.
        /// When hasArray is false, an object deep-equal to the last one is dropped, which collapses
        /// the repeated rows left by the flat source table.
        /// </summary>
        private void AddJObjectInArrayNoDuplicated(JArray jArray, JObject newJObject)
        {
            bool hasArray = newJObject.Properties().Any(p => p.Type == JTokenType.Array);
            if (jArray.Count > 0)
            {
                if (!hasArray)
                {
                    if (!JToken.DeepEquals(newJObject, jArray[jArray.Count - 1]))
                    {
                        jArray.Add(newJObject);
                    }
                }
                else
                {
                    jArray.Add(newJObject);
                }
            }
            else
            {
                jArray.Add(newJObject);
            }
        }

        /// <summary>
        /// Same rule for plain values: a value equal to the last one added is skipped, so rows "a",
        /// "a", "b", "a" give ["a","b","a"].
        /// </summary>
        private void AddJValueInArrayNoDuplicated(JArray jArray, JValue value)
        {
            if (jArray.Count > 0)
            {
                if (!JToken.DeepEquals(value, jArray[jArray.Count - 1]))
                {
                    jArray.Add(value);
                }
            }
            else
            {
                jArray.Add(value);
            }
        }


        /// <summary>
        /// Picks one row for index: a single-row table gives its only row, and otherwise
        /// GetDataRowBasedOnIndex searches ks_index. When no row is found, myDataRow stays as
        /// passed in (null from the caller) and nothing is added.
        /// </summary>
        private void IterateBasedOnIndexIfThereIsAnotherJArray(DataTable dataTable, JToken jToken, List<KeyValuePair<string, DataTable>> dataTables, string path, List<string> columnNames, string indexString, JArray jArray, ref DataRow myDataRow, ref JObject newJObject)
        {
            int index = int.Parse(indexString);

            if (dataTable.Rows.Count == 1) // path belongs to parent table, use firts row
            {
                myDataRow = dataTable.Rows[0];
            }
            else
            {
                myDataRow = GetDataRowBasedOnIndex(dataTable, myDataRow, index);
            }

            if (myDataRow != null)
            {
                newJObject = IterateChildTokens(dataTable, jToken.First(), dataTables, path, columnNames, myDataRow, indexString);
                this.AddJObjectInArrayNoDuplicated(jArray, newJObject);
            }
        }

        /// <summary>
        /// Looks for the row whose integer ks_index equals index, and failing that the nearest
        /// lower ks_index down to 0. Example: ks_index values 0, 3 and 7 with index 5 check 5, then
        /// 4, then return the row with 3. With no match at or below index, myDataRow is returned
        /// unchanged.
        /// </summary>
        private static DataRow GetDataRowBasedOnIndex(DataTable dataTable, DataRow myDataRow, int index)
        {
            // get datarow based on index - ks_index
            var rows = dataTable.AsEnumerable().Where(row => Convert.ToString(row.Field<int>("ks_index")) == Convert.ToString(index));
            if (rows != null & rows.Count() == 0)
            {
                // if not found, clnosest previous index
                int previousIndex = index - 1;
                while (previousIndex >= 0)
                {
                    rows = dataTable.AsEnumerable().Where(row => Convert.ToString(row.Field<int>("ks_index")) == Convert.ToString(previousIndex));

                    if (rows != null & rows.Count() > 0)
                    {
                        //if found, break
                        myDataRow = rows.First();
                        break;
                    }

                    previousIndex--;
                }
            }
            else
            {
                //if found in ks_index, use it
                DataTable dtFiltered = rows.CopyToDataTable();
                // A direct hit returns the first match from a copied table, not the row inside
                // dataTable itself.
                myDataRow = dtFiltered.Rows[0];
            }

            return myDataRow;
        }

        /// <summary>
        /// Lets an object template and a bracketed [ { } ] template render the same way; for an
        /// array only the first element is used.
        /// </summary>
        public JToken GetJObject(DataTable dataTable, JToken jToken, List<KeyValuePair<string, DataTable>> dataTables, string path, List<string> columnNames, DataRow dataRow, string indexString=null)
        {
            JToken myjToken = jToken;

            if (jToken.Type == JTokenType.Array)
            {
                // If token is json with brackets
                myjToken = jToken.First();
            }

            return IterateChildTokens(dataTable, myjToken, dataTables, path, columnNames, dataRow, indexString);
        }

        /// <summary>
        /// Builds one object from the template's properties and a single dataRow. Placeholder
        /// strings are filled from dataRow, and other scalars are copied. Array properties become
        /// arrays rendered from the matching child table. Object properties are rendered from their
        /// own table's matching row, or from the same row when their path has no table. path is
        /// overwritten per property and read only right after being set.
        /// </summary>
        public JObject IterateChildTokens(DataTable dataTable, JToken myjToken, List<KeyValuePair<string, DataTable>> dataTables, string path, List<string> columnNames, DataRow dataRow, string indexString = null)
        {
            JObject jObject = new JObject();

            if (myjToken != null)
            {
                foreach (JToken token in myjToken.Children())
                {
                    JToken childToken = token.First();
                    if (childToken.Type == JTokenType.String)
                    {
                        string val = childToken.Value<string>();
                        // Picks the first known placeholder found anywhere in the value.
                        string token2Replace = columnNames.FirstOrDefault(x=> val.Contains(x));

                        if (token2Replace != null)
                        {
                            // Only the first and last characters are stripped, so a column is
                            // found only when the whole value is the placeholder, for example
                            // "{ID}" gives "ID". If neither branch below applies, the property is
                            // left out of the result.
                            string columnName = val.Substring(1, val.Length - 2);

                            //if there is an external column
                            if (dataTable.Columns.Contains(columnName))
                            {
                                JProperty property = new JProperty((JProperty)token);
                                // The filled value is always a string, whatever the column's type.
                                property.Value = val.Replace(token2Replace, dataRow[columnName].ToString()); ;
                                jObject.Add(property);
                            }
                            else if (val.Contains("}#")) // typeof numbers. Ex. {ID_ADMISSION}#3
                            {
                                // Numeric form "{NAME}#": dropping three characters removes the
                                // braces and the trailing character. Example: "{ID}#" gives column
                                // ID; with ID = 42 the value becomes "42#", its last character is
                                // removed, and the property becomes the integer 42. "4.5" would
                                // become the decimal 4.5, parsed in the current culture. If
                                // neither parse succeeds, the copied template text stays as the
                                // value.
                                columnName = val.Substring(1, val.Length - 3);
                                JProperty property = new JProperty((JProperty)token);
                                if (dataTable.Columns.Contains(columnName))
                                {
                                    string newValue = val.Replace(token2Replace, dataRow[columnName].ToString());
                                    newValue = newValue.Remove(newValue.Length - 1);

                                    decimal d;
                                    if (newValue.Contains(".") && decimal.TryParse(newValue, out d))
                                    {
                                        property.Value = d;
                                    }
                                    else
                                    {
                                        int i;
                                        if (int.TryParse(newValue, out i))
                                        {
                                            property.Value = i;
                                        }
                                    }

                                    jObject.Add(property);
                                }
                            }
                        }
                        else
                        {
                            jObject.Add(token);
                        }

                    }
                    else if (childToken.Type == JTokenType.Array)
                    {
                        // Only the array's first element serves as the item template, and its
                        // path, such as "items[0]", names the child table.
                        JToken childArray = childToken.First;
                        path = childArray.Path;

                        DataTable childTable = dataTables.FirstOrDefault(x => x.Key == path).Value; // searches if there is a new table for this path
                        DataTable newTable = null;

                        if (childTable != null)
                        {
                            // Child rows are narrowed to those belonging to dataRow; without a
                            // table for this path, items are read from the current table.
                            newTable = GetTblFiltered(dataRow, childTable);
                        }
                        else
                        {
                            newTable = dataTable;
                        }

                        if (childArray.Type == JTokenType.String)
                        {
                            string val = childArray.Value<string>();

                            if (val.Contains("{") && val.Contains("}"))
                            {
                                // An array holding one placeholder string, such as ["{TAG}"],
                                // becomes the list of that column's values across newTable.
                                JArray newJArray = IterateAndReplaceTokensOneTableInArray(newTable, childArray);
                                JProperty property = new JProperty((JProperty)token);
                                property.Value = newJArray;
                                jObject.Add(property);
                            }
                            else
                            {
                                jObject.Add(token);
                            }
                        }
                        else
                        {
                            // Arrays of objects recurse through GetJArray with the narrowed table,
                            // passing the current indexString so nested lookups stay tied to the
                            // outer row.
                            JArray newJArray = GetJArray(newTable, childToken, dataTables, path, columnNames, indexString); // caso cuando su array esta definido dentro de un objeto property
                            JProperty property = new JProperty((JProperty)token);
                            property.Value = newJArray;
                            jObject.Add(property);
                        }
                    }
                    else if (childToken.Type == JTokenType.Object)
                    {
                        path = childToken.Path;
                        DataTable childTable = dataTables.FirstOrDefault(x => x.Key == path).Value; // searches if there is a new table for this path

                        if(childTable != null)
                        {
                            // GetTblFiltered falls back to the whole child table when nothing
                            // matches, so Rows[0] exists unless the child table is empty.
                            DataTable dtFiltered = GetTblFiltered(dataRow, childTable);
                            DataRow childRow = dtFiltered.Rows[0]; // Siempre va a ser solo un row, cuando es un objeto { }

                            JToken newJObject = GetJObject(dtFiltered, childToken, dataTables, path, columnNames, childRow, indexString);
                            JProperty property = new JProperty((JProperty)token);
                            property.Value = newJObject;
                            jObject.Add(property);
                        }
                        else
                        {
                            // Without its own table, the nested object is filled from the same
                            // row, so its placeholders must name columns of the current table.
                            JToken newJObject = GetJObject(dataTable, childToken, dataTables, path, columnNames, dataRow, indexString);
                            JProperty property = new JProperty((JProperty)token);
                            property.Value = newJObject;
                            jObject.Add(property);
                        }
                    }
                    else
                    {
                        // Numbers, booleans, nulls and other non-string scalars are copied
                        // unchanged.
                        jObject.Add(token);
                    }
                }
            }

            return jObject;
        }

        /// <summary>
        /// Chooses child rows for one parent row in three steps: rows whose fk text equals the
        /// parent's ks_index, else rows whose integer ks_index equals it, else the whole child
        /// table. fk holds run-start positions written by GetValidIndexes, so the first step
        /// matches when the parent's ks_index equals that position. Matches are copied into a new
        /// table, while the fallback returns ChildTable itself.
        /// </summary>
        private static DataTable GetTblFiltered(DataRow dataRow, DataTable ChildTable)
        {
            DataTable dtFiltered;

            // Filter datatable based on ks_index (fk = ks_index)
            var rows = ChildTable.AsEnumerable().Where(row => Convert.ToString(row.Field<string>("fk")) == Convert.ToString(dataRow["ks_index"]));
            if (rows != null && rows.Count() > 0)
            {
                dtFiltered = rows.CopyToDataTable();
            }
            else
            {
                // Filter datatable based on ks_index
                rows = ChildTable.AsEnumerable().Where(row => Convert.ToString(row.Field<int>("ks_index")) == Convert.ToString(dataRow["ks_index"]));

                if (rows != null && rows.Count() > 0)
                {
                    dtFiltered = rows.CopyToDataTable();
                }
                else
                {
                    dtFiltered = ChildTable;
                }
            }

            return dtFiltered;
        }

        /// <summary>
        /// jToken must be a string that is exactly a placeholder such as "{TAG}". The braces are
        /// stripped to get the column, each row's value becomes a string, and adjacent repeats are
        /// skipped.
        /// </summary>
        public JArray IterateAndReplaceTokensOneTableInArray(DataTable dataTable, JToken jToken)
        {
            JArray jArray = new JArray();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DataRow dataRow = dataTable.Rows[i];
                string val = jToken.Value<string>();
                string columnName = val.Substring(1, val.Length - 2);
                JValue value = new JValue(dataRow[columnName].ToString());

                AddJValueInArrayNoDuplicated(jArray, value);
            }

            return jArray;
        }

        /// <summary>
        /// Starts from a copy of the first table. For each later table it appends every column
        /// whose name is new, copying values by row position. The first table must have at least as
        /// many rows as each later one. Rows past a later table's end keep DBNull in its columns,
        /// and for duplicate column names the first table's values win.
        /// </summary>
        public DataTable JoinTables(DataSet dataset)
        {
            DataTable dtJoined = new DataTable();

            if (dataset.Tables.Count > 0)
            {
                dtJoined = dataset.Tables[0].Copy();

                for (int i = 1; i < dataset.Tables.Count; i++)
                {
                    DataTable otherDT = dataset.Tables[i];

                    foreach (DataColumn columnDT in otherDT.Columns)
                    {
                        if (!dtJoined.Columns.Contains(columnDT.ColumnName))
                        {
                            dtJoined.Columns.Add(columnDT.ColumnName, columnDT.DataType);
                            for (int j = 0; j < otherDT.Rows.Count; j++)
                            {
                                DataRow row = otherDT.Rows[j];
                                dtJoined.Rows[j][columnDT.ColumnName] = row[columnDT.ColumnName];
                            }
                        }
                    }
                }
                dtJoined.AcceptChanges();
            }

            return dtJoined;
        }

        /// <summary>
        /// Returns the first "{...}" span with its braces. Example: in "id-{ID}-x", indexA is 3 and
        /// indexB is 6, so Substring(3, 4) gives "{ID}". The first "}" must come after the first
        /// "{", or the length is negative and Substring throws.
        /// </summary>
        public string GetColumnName(string value)
        {
            int indexA = value.IndexOf("{");
            int indexB = value.IndexOf("}");
            string substring = value.Substring(indexA, indexB + 1 - indexA);

            return substring;
        }
    }
}
