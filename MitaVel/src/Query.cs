using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MitaVel;
using System.ComponentModel;
using KSEnum;

namespace MitaVel
{
    /// <summary>
    /// Query inherits from KSEntity, which supplies DISPLAY_SEPARATOR and the Id copied into each
    /// column by setColumnDefinitions.
    /// </summary>
    public class Query : KSEntity
    {
        /// <summary>
        /// Caps the number of columns getColumnListSQL renders when forPreview is true; after this
        /// many it emits a notice literal instead of the remaining columns.
        /// </summary>
        public static int MAX_COLUMNS = 250;
        /// <summary>
        /// Line break appended after most SQL fragments the clause builders produce.
        /// </summary>
        public static String CRLF = "\r\n";

        /// <summary>
        /// Starts every list empty rather than null. Setters can still assign null later, so most
        /// getters below keep their null checks.
        /// </summary>
        public Query()
        {
            _application = new KS_Application(); 
            _columns = new List<ColumnDefinition>();
            _sortColumns = new List<SortColumn>();
            _tables = new List<TableDefintion>();
            _links = new List<TableJoin>();
            _whereFilters = new List<FilterDefinition>();
            _havingFilters = new List<FilterDefinition>();
            Parameters = new List<QueryParameter>();
            _changes = new List<QueryChangeDefinition>();
        }

        private KS_Application _application;
        public KS_Application Application {
            get
            {
                return _application;
            }
            set
            {
                _application = value;
            }
        }



        [JsonProperty("active")]
        public bool Active { get; set; }

        /// <summary>
        /// Flag as stored: true is written as "1" and false as "0". On read, only the exact string
        /// "1" gives true; null, "0", "true" or any other text leaves Active false.
        /// </summary>
        public String ActiveDB
        {
            get
            {
                if (Active == false)
                {
                    return "0";
                }
                else
                {
                    return "1";
                }
            }
            set
            {
                Active = false;
                if (value == null) return;
                if (value.Equals("1")) Active = true;
            }
        }

        public bool isNew { get; set; }


        public bool DistinctRows { get; set; }

        /// <summary>
        /// Same "1"/"0" encoding as ActiveDB, here for DistinctRows, which makes getColumnListSQL
        /// prefix the column list with DISTINCT.
        /// </summary>
        public String DistinctDB
        {
            get
            {
                if (DistinctRows == false)
                {
                    return "0";
                }
                else
                {
                    return "1";
                }
            }
            set
            {
                DistinctRows = false;
                if (value == null) return;
                if (value.Equals("1")) DistinctRows = true;
            }
        }
        

        public String Description { get; set; }

        public String Display { get; set; }

        public String Notes { get; set; }

        /// <summary>
        /// First column whose Unique flag is set, or null when the column list is null or no column
        /// has the flag. Any exception during the lookup is caught and also gives null.
        /// </summary>
        public ColumnDefinition Unique_Column
        {
            get
            {
                try
                {
                    if (ColumnList == null) return null;
                    return ColumnList.Where(c => c.Unique).ToArray().FirstOrDefault();
                }
                catch (Exception ex) { } 
                return null;
            }
        }

        /// <summary>
        /// Gives the unique column's Alias, not its Name, so an unaliased unique column yields its
        /// empty or null alias.
        /// </summary>
        public String UniqueColumnName
        {
            get
            {
                if (Unique_Column != null) return Unique_Column.Alias;
                return null;
            }            
        }

        /// <summary>
        /// Maps the unique column's type flags to a number: 1 for numeric, int or float, 2 for
        /// date-time, and 6 for strings, clobs, any other type and the case where there is no
        /// unique column. The flags are checked in that order, so a column flagged both numeric and
        /// date-time gets 1.
        /// </summary>
        public int UniqueColumnType
        {
            get
            {
                ColumnDefinition col = Unique_Column;
                if (col == null) return 6;
                if (col.IsNumeric || col.IsInt || col.IsFloat) return 1;
                if (col.IsDateTime) return 2;
                if (col.IsString || col.IsStringClob) return 6;
                return 6;
            }
        }

        public String UniqueColumnTable
        {
            get
            {
                if (Unique_Column != null) return Unique_Column.TableName;
                return null;
            }
        }


        public String SelectedTablesDB
        {
            get
            {
                if (_tables != null)
                {
                    return String.Join("\u0001", (from t in _tables select t.alias + "!" + t.name).ToArray());
                }
                return "";
            }
            set
            {
                // Clears the existing list in place, so any other holder of the same list
                // reference sees the new contents too.
                if (_tables != null)
                {
                    _tables.Clear();
                }
                else
                {
                    _tables = new List<TableDefintion>();
                }
                // Null or empty input leaves the table list empty, not null.
                if (string.IsNullOrEmpty(value)) return;

                string[] s = value.Split('\u0001');
                foreach (String st in s)
                {
                    TableDefintion def = new TableDefintion();
                    if (st.Contains("!"))
                    {
                        def.alias = st.Substring(0, st.IndexOf("!"));
                        def.name = st.Substring(st.IndexOf("!") + 1);
                        
                    }
                    else
                    {
                        def.name = def.alias = st;
                    }
                    // Each table restored from storage gets the table icon path used when it is
                    // displayed in a tree.
                    def.imageUrl = "Content/web/treeview/table.png";
                    _tables.Add(def);
                }
            }
        }

        /// <summary>
        /// Display-only form that lists table names without aliases, joined by DISPLAY_SEPARATOR.
        /// </summary>
        public String Selected_Tables
        {
            get
            {
                if (_tables != null)
                {
                    String[] s = (from t in _tables select t.name).ToArray();
                    return String.Join(KSEntity.DISPLAY_SEPARATOR, s);
                }
                return "";
            }
        }

        /// <summary>
        /// Like Selected_Tables, but writes "alias!name" when the alias differs from the name and
        /// the bare name when they match.
        /// </summary>
        [JsonProperty("selectedTablesAndAlias")]
        public String Selected_TablesAndAlias
        {
            get
            {
                if (_tables != null)
                {
                    String[] s = (from t in _tables select t.name == t.alias ? t.name : t.alias + "!" + t.name).ToArray();
                    return String.Join(KSEntity.DISPLAY_SEPARATOR, s);
                }
                return "";
            }
        }

        private List<TableDefintion> _tables;

        public List<TableDefintion> SelectedTables
        {
            get
            {
                return _tables;
            }
            set
            {
                _tables = value;
            }
        }

        private List<ColumnDefinition> _columns;

        /// <summary>
        /// Display form of the column names. The setter rebuilds the list from names only,
        /// splitting on the first character of DISPLAY_SEPARATOR, so aliases, styles, types and
        /// unique flags are lost.
        /// </summary>
        public String Columns 
        { 
            get
            {
                if (_columns != null)
                {
                    String[] s = (from c in _columns select c.Name).ToArray() ;
                    return String.Join(KSEntity.DISPLAY_SEPARATOR, s);
                }
                return "";
            }
            set
            {
                try
                {
                    _columns = new List<ColumnDefinition>();
                    String str = value;
                    String[] names = new String[0];
                    if (str != null && str != string.Empty)
                    {
                        // Splits on a single character. A null or empty value therefore gives an
                        // empty list rather than one column with an empty name.
                        names = str.Split(KSEntity.DISPLAY_SEPARATOR[0]);
                    }
                    foreach (String nameToken in names)
                    {
                        ColumnDefinition def = new ColumnDefinition();
                        def.Name = nameToken;
                        _columns.Add(def);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        public String ColumnsDB
        {
            get
            {
                if (_columns != null)
                {
                    String[] s = (from c in _columns select c.Name).ToArray();
                    String str = String.Join('\u0001'.ToString(), s);
                    return str;

                }
                return "";
            }
            set
            {
                try
                {
                    _columns = new List<ColumnDefinition>();
                    String str = value;
                    String[] names = new String[0];
                    if (str != null && str != string.Empty)
                    {
                        names = str.Split('\u0001');
                    }
                    foreach (String nameToken in names)
                    {
                        ColumnDefinition def = new ColumnDefinition();
                        def.Name = nameToken;
                        _columns.Add(def);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The alias, style, type and unique strings below are all written in column order.
        /// setColumnDefinitions reads them back by position, so index i of each string belongs to
        /// column i.
        /// </summary>
        public String ColumnAliasesDB
        {
            get
            {
                if (_columns == null) return "";
                String[] s = (from cd in _columns select cd.Alias).ToArray();
                return String.Join('\u0001'.ToString(), s);
            }
        }

        public List<ColumnDefinition> ColumnList
        {
            get
            {
                return _columns;
            }
            set
            {
                _columns = value;
            }
        }

        public String ColumnStylesDB
        {
            get
            {
                if (_columns == null) return "";
                String[] s = (from cd in _columns select cd.StyleDB).ToArray();
                return String.Join('\u0001'.ToString(), s);
            }
        }

        public String ColumnTypesDB
        {
            get
            {
                if (_columns == null) return "";
                String[] s = (from cd in _columns select cd.TypeDB).ToArray();
                return String.Join('\u0001'.ToString(), s);
            }
        }

        public String ColumnUniquesDB
        {
            get
            {
                if (_columns == null) return "";
                String[] s = (from cd in _columns select cd.UniqueDB).ToArray();
                return String.Join('\u0001'.ToString(), s);
            }
        }

        public String LinksDB
        {
            get
            {
                String str = "";
                int count = 0;
                if (_links != null)
                {
                    foreach (TableJoin tj in _links)
                    {
                        count++;
                        String jointypestr = String.Empty;

                        // Maps join text to the stored letter: J, L, I, R, F. Any unrecognised
                        // join text is stored as J.
                        switch (tj.JoinTypeString)
                        {
                            case "JOIN":
                                jointypestr = "J";
                                break;
                            case "LEFT OUTER JOIN":
                                jointypestr = "L";
                                break;
                            case "INNER JOIN":
                                jointypestr = "I";
                                break;
                            case "RIGHT OUTER JOIN":
                                jointypestr = "R";
                                break;
                            case "FULL OUTER JOIN":
                                jointypestr = "F";
                                break;
                            default:
                                jointypestr = "J";
                                break;
                        }

                        str = str + tj.Table + '!' + tj.TableName + "\u0001" + jointypestr + "\u0001" + tj.LinkedToTable + '!' + tj.LinkedToTableName + "\u0001" + tj.Column + "\u0001" + tj.LinkedToColumn;
                        if (count != _links.Count) str += "\u0001";
                    }
                }
                return str;
            }
            set
            {
                // Null or empty input returns before the list is replaced, so the existing joins
                // stay as they are.
                if (value == null || value.Equals("")) return;
                string[] tokens = value.Split('\u0001');
                _links = new List<TableJoin>();
                // Reads five tokens per join. A token count that is not a multiple of five makes
                // tokens[i + n] run past the end of the array and throws IndexOutOfRangeException.
                for (int i = 0; i < tokens.Count(); i += 5)
                {
                    String[] tokenT1 = tokens[i].Split('!');
                    string table;
                    string alias;

                    GetTableWithAlias(tokens[i], out table, out alias);
                    
                    String table2;
                    String alias2;

                    GetTableWithAlias(tokens[i + 2],out table2, out alias2);
                    
                    String column1 = tokens[i + 3];
                    String column2 = tokens[i + 4];
                    TableJoin.JoinTypes type;
                    // Reverses the letter mapping of the getter. An unknown letter becomes a plain
                    // Join.
                    switch (tokens[i + 1])
                    {
                        case "J":
                            type = TableJoin.JoinTypes.Join;
                            break;
                        case "L":
                            type = TableJoin.JoinTypes.LeftOuterJoin;
                            break;
                        case "I":
                            type = TableJoin.JoinTypes.InnerJoin;
                            break;
                        case "R":
                            type = TableJoin.JoinTypes.RightOuterJoin;
                            break;
                        case "F":
                            type = TableJoin.JoinTypes.FullOuterJoin;
                            break;
                        default:
                            type = TableJoin.JoinTypes.Join;
                            break;
                    }
                    _links.Add(new TableJoin(table, table2, column1, column2, type,alias,alias2));
                }
            }
        }
      

        /// <summary>
        /// Splits "alias!table" into its two parts. Text without '!' is used for both. For "a!b!c"
        /// only "a" and "b" are kept, because elements after index 1 are ignored.
        /// </summary>
        private void GetTableWithAlias(string token, out string table, out string alias)
        {
            String[] tokenT1 = token.Split('!');
            if (tokenT1.Count() > 1)
            {
                alias = tokenT1[0];
                table = tokenT1[1];
            }
            else
            {
                alias = tokenT1[0];
                table = tokenT1[0];
            }
        }

        public String SortingDB
        {
            get
            {
                String str = "";

                if (_sortColumns == null) return "";
                for (int i = 0; i < _sortColumns.Count(); i++)
                {
                    SortColumn sc = _sortColumns[i];
                    str = str + sc.Name;
                    str += "\u0001";
                    str += sc.SortDB;
                    if (i != (_sortColumns.Count() - 1))
                        str += "\u0001";                        
                }
                return str;
            }
            set
            {
                try
                {
                    if (value == null || value == string.Empty)
                    {
                        _sortColumns = new List<SortColumn>();
                        return;
                    }
                    String[] tokens = value.Split('\u0001');
                    _sortColumns = new List<SortColumn>();
                    // Stepping by two up to Count-1 drops an unpaired trailing token. Each
                    // column's id is its token index, so ids run 0, 2, 4 rather than 0, 1, 2.
                    for (int i = 0; i < (tokens.Count() - 1); i += 2)
                    {
                        SortColumn col = new SortColumn();
                        col.Name = tokens[i];
                        col.id = i;
                        col.SortDB = tokens[i + 1];
                        _sortColumns.Add(col);
                    }
                    // Copies the parsed sort types onto matching column definitions.
                    // setColumnDefinitions does the same from its side, so the result is the same
                    // whichever of the two is loaded first.
                    if(_columns != null)
                        _populateSortTypes();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        public List<SortColumn> SortColumnList
        {
            get
            {
                return _sortColumns;
            }
            set
            {
                _sortColumns = value;
            }
        }

        private List<SortColumn> _sortColumns;


        public bool LinkOverride { get; set; }
        
        /// <summary>
        /// Same "1"/"0" encoding as ActiveDB. When LinkOverride is true, getFromList writes
        /// LinkOverrideData as the FROM body instead of building joins.
        /// </summary>
        public String LinkOverrideDB 
        {
            get
            {
                if (LinkOverride == false)
                {
                    return "0";
                }
                else
                {
                    return "1";
                }
            }
            set
            {
                if ((value == null) || (value.Equals("1")==false))
                {
                    LinkOverride = false;
                } else
                {
                    LinkOverride = true;
                }              
            }
        }
        
        public String LinkOverrideData { get; set; }


        public void setColumnDefinitions(String cols, String aliases, String styles, String types, String unique)
        {
            try
            {
                if (cols == null || cols == string.Empty)
                {
                    _columns = new List<ColumnDefinition>();
                    return;
                }
                if (aliases == null) aliases = "";
                if (styles == null) styles = "";
                if (types == null) types = "";
                if (unique == null) unique = "";

                String[] columnnames = cols.Split('\u0001');
                String[] aliasnames = aliases.Split('\u0001');
                String[] stylenames = styles.Split('\u0001');
                String[] typenames = types.Split('\u0001');
                String[] uniquenames = unique.Split('\u0001');

                int length = columnnames.Count();
                    
                // With mismatched counts, only the shortest length is used. For example, 3 names
                // with 2 aliases gives 2 columns, and the third name is dropped.
                if (columnnames.Count() != stylenames.Count() || stylenames.Count() != aliasnames.Count() 
                    || aliasnames.Count() != typenames.Count() || typenames.Count() != uniquenames.Count())
                {
                    length = stylenames.Count() < length? stylenames.Count() : length;
                    length = aliasnames.Count() < length ? aliasnames.Count() : length;
                    length = typenames.Count() < length ? typenames.Count() : length;
                    length = uniquenames.Count() < length ? uniquenames.Count() : length;
                }
                _columns = new List<ColumnDefinition>();
                for (int i = 0; i < length; i++)
                {
                    ColumnDefinition def = new ColumnDefinition();
                    def.Name = (columnnames[i]);
                    def.Alias = (aliasnames[i]);
                    def.Style = (stylenames[i]);
                    def.TypeDB = (typenames[i]);
                    def.UniqueDB = (uniquenames[i]);
                    // Each column records this query's Id and Description as its trigger fields.
                    def.TriggerID = this.Id;
                    def.TriggerDescription = this.Description;
                    _columns.Add(def);
                }
                // Re-applies any sort types that were already loaded, so the new column objects do
                // not lose them.
                if (_sortColumns != null)
                    _populateSortTypes();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the columns whose UniqueDB is exactly "-1". It returns null, not an empty list,
        /// when there are no columns, and it throws if the column list itself is null.
        /// </summary>
        public List<ColumnDefinition> GetUniqueColumns()
        {
            if (_columns.Any())
            {
                return (from c in _columns where c.UniqueDB.Equals("-1") select c).ToList();
            }
            return null;
        }
        /// <summary>
        /// Compares two column lists by Name only. The counts must match, and every name in x must
        /// find a match in y according to Anonym&lt;string&gt;'s equality; y is not separately
        /// checked against x. Either list being null gives false.
        /// </summary>
        public bool IsEquals(List<ColumnDefinition> x, List<ColumnDefinition> y)
        {
            if (x == null || y == null)  return false;            

            IEnumerable<Anonym<string>> anonymsX = from cd in x select new Anonym<string>(cd.Name);
            IEnumerable<Anonym<string>> anonymY = from cd in y select new Anonym<string>(cd.Name);
            return anonymsX.Count() == anonymY.Count() && !(anonymsX.Except(anonymY)).Any();
        }

        /// <summary>
        /// Pushes each sort column's Sort value onto every column definition with the same Name,
        /// which is an exact, case-sensitive match. Columns with no sort entry keep their current
        /// SortTypeEnum.
        /// </summary>
        private void _populateSortTypes()
        {
            if (ColumnList == null||SortColumnList == null) return;
            foreach (SortColumn sc in SortColumnList)
            {
                foreach (ColumnDefinition cd in _columns)
                {
                    if (cd.Name.Equals(sc.Name))
                    {
                        cd.SortTypeEnum = sc.Sort;
                    }
                }
            }
        }

        public List<FilterDefinition> FilterList
        {
            get
            {
                return _whereFilters;
            }
            set
            {
                _whereFilters = value;
            }
        }

        private List<FilterDefinition> _whereFilters;

        public String WhereFiltersDB
        {
            get
            {
                if (_whereFilters == null) return "";
                String str = String.Empty;
                int count = 1;
                foreach (FilterDefinition fd in _whereFilters)
                {
                    str += fd.ToStringDB();
                    if (count < _whereFilters.Count)
                    {
                        str += "\u0001";
                    }
                    count++;
                }
                return str;
            }
            set
            {
                _whereFilters = new List<FilterDefinition>();
                // Parsing also renumbers parameter placeholders across both the where and the
                // having filters.
                _populateFilterList(_whereFilters, value);

            }
        }

        /// <summary>
        /// Same format and behaviour as WhereFiltersDB, here for the HAVING filters.
        /// </summary>
        public String HavingFiltersDB
        {
            get
            {
                if (_havingFilters == null) return "";
                String str = String.Empty;
                int count = 1;
                foreach (FilterDefinition fd in _havingFilters)
                {
                    str += fd.ToStringDB();
                    if (count < _havingFilters.Count)
                    {
                        str += "\u0001";
                    }
                    count++;
                }
                return str;
            }
            set
            {
                _havingFilters = new List<FilterDefinition>();
                _populateFilterList(_havingFilters, value);
            }
        }

        private List<FilterDefinition> _havingFilters;

        public List<FilterDefinition> HavingFilters
        {
            get
            {
                return _havingFilters;
            }
            set
            {
                _havingFilters = value;
            }
        }

        /// <summary>
        /// Each filter takes eight consecutive tokens: column, negation, operator, value, data
        /// type, and/or connector, raw data type, prompt. Fewer than eight tokens adds nothing, and
        /// a trailing incomplete group is skipped.
        /// </summary>
        private void _populateFilterList(List<FilterDefinition> list, String filterStr) 
        {
            try
            {
                if (filterStr == null || filterStr.Equals("")) return;

                String[] tokens = filterStr.Split('\u0001');
                if (tokens.Count() < 8) return;

                for (int i = 0; i < (tokens.Count()); i += 8)
                {
                    if ((i + 7) >= tokens.Count()) break;
                    FilterDefinition def = new FilterDefinition();
                    def.Column = (tokens[i]);
                    def.IsOrNotDB = (tokens[i + 1]);
                    def.CompareOperatorDB = (tokens[i + 2]);
                    def.CompareValue = (tokens[i + 3]);
                    def.DataTypeDB = (tokens[i + 4]);
                    def.AndOrDB = (tokens[i + 5]);
                    def.RawDataTypeDB = (tokens[i + 6]);
                    def.Prompt = tokens[i + 7];
                    list.Add(def);
                }
                // Renumbering runs over both filter lists together, so where filters are always
                // numbered before having filters.
                assignParameterSequenceNumbers();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private int connection_id;

        public int ConnectionId
        {
            get
            {
                return connection_id;
            }
            set
            {
                connection_id = value;
            }
        }

        private String appName;

        public String AppName
        {
            get
            {
                return appName;
            }
            set
            {
                appName = value;
            }
        }

        private String sqlText;

        public String SqlText
        {
            get
            {
                return sqlText;
            }
            set
            {
                sqlText = value;
            }
        }

        private bool sqlOverride;

        public bool SqlOverride
        {
            get
            {
                return sqlOverride;
            }
            set
            {
                sqlOverride = value;
            }
        }

        /// <summary>
        /// The SQL text actually used: SqlOverrideText when SqlOverride is set, otherwise SqlText.
        /// </summary>
        public String QueryString
        {
            get
            {
                if (!SqlOverride)
                {
                    return SqlText;
                }
                return SqlOverrideText;
            }
        }

        private String sqlOverrideText;

        public String SqlOverrideText
        {
            get
            {
                return sqlOverrideText;
            }
            set
            {
                sqlOverrideText = value;
            }
        }

        [JsonProperty("Parameters")]
        public List<QueryParameter> Parameters { get; set; }

        /// <summary>
        /// Gives each placeholder in the filter values a running number, starting at 1. A filter's
        /// CompareValue is split on '\x0002', and each piece that exactly equals one of the five
        /// placeholder forms gets the next number. For example, where values "?\x0002abc\x0002'?'"
        /// get [1, 2], and a following having value "[?]" gets [3].
        /// </summary>
        public void assignParameterSequenceNumbers()
        { 
            string[] canarrays = new string[]{ "?","'?'","[?]","{?}","#?#"};
            Int32 count = 1;
            if (FilterList != null)
            {
                foreach (FilterDefinition fd in FilterList)
                {
                    // Clearing first keeps numbers from piling up when this runs again after a
                    // reload.
                    fd.ParamSequenceNumberList.Clear();
                    List<String> vals = new List<String>();
                    if (fd.CompareValue != null) 
                        vals=fd.CompareValue.Split('\x0002').ToList();
                    if (vals.Count > 0)
                    {
                        foreach (String val in vals)
                        {
                            foreach (String p in canarrays)
                            {
                                // Matching is exact, so " ?" with a space or "? " is not treated
                                // as a placeholder.
                                if(val.Equals(p))
                                {
                                    fd.ParamSequenceNumberList.Add(count++);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (_havingFilters != null)
            {
                foreach (FilterDefinition fd in _havingFilters)
                {
                    fd.ParamSequenceNumberList.Clear();
                    List<String> vals = new List<String>();
                    if (fd.CompareValue != null)
                        vals = fd.CompareValue.Split('\x0002').ToList();
                    if (vals.Count > 0)
                    {
                        foreach (String val in vals)
                        {
                            foreach (String p in canarrays)
                            {
                                if(val.Equals(p))
                                {
                                    fd.ParamSequenceNumberList.Add(count++);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        public String ParametersDB
        {
            get
            {
                string[] canarrays = new string[] { "?", "'?'", "[?]", "{?}", "#?#" };
                string str = "";
                Int32 count = 1;
                if (FilterList != null)
                {
                    foreach (FilterDefinition fd in FilterList)
                    {
                        List<String> vals = new List<String>();
                        
                        if(fd.CompareValue != null) vals = fd.CompareValue.Split('\x0002').ToList();
                        
                        foreach (String val in vals)
                        {
                            foreach (String p in canarrays)
                            {
                                if(val.Equals(p))
                                {
                                    string pdb = "!!" + fd.Column + count + "!!";
                                    pdb += "\u0001";
                                    pdb += fd.Column;
                                    pdb += "\u0001";
                                    pdb += count;
                                    pdb += "\u0001";
                                    pdb += fd.Prompt;
                                    str = str + pdb + "\u0001";
                                    count++;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (_havingFilters != null)
                {
                    foreach (FilterDefinition fd in _havingFilters)
                    {
                        List<String> vals = new List<String>();
                        if(fd.CompareValue != null)
                            vals = fd.CompareValue.Split('\x0002').ToList();
                        foreach (String val in vals)
                        {
                            foreach (String p in canarrays)
                            {
                                if(val.Equals(p))
                                {
                                    string pdb = "!!" + fd.Column + count + "!!";
                                    pdb += "\u0001";
                                    pdb += fd.Column;
                                    pdb += "\u0001";
                                    pdb += count;
                                    pdb += "\u0001";
                                    pdb += fd.Prompt;
                                    str = str + pdb + "\u0001";
                                    count++;
                                    break;
                                }
                            }
                        }
                    }
                }
                return str;
            }
            set
            {
                try
                {
                    if (value == null) value = "";
                    value = value.Trim();

                    Parameters = new List<QueryParameter>();
                    String[] tokens = value.Split('\u0001');
                    for (int i = 0; i < (tokens.Count()-1); i += 4)
                    {
                        QueryParameter param = new QueryParameter();
                        String str = tokens[i];
                        param.Name = tokens[i + 1];
                        // Extracts the number by skipping "!!" plus the name and dropping the
                        // closing "!!". For "!!Dept1!!" (length 9) and name "Dept" (length 4), it
                        // starts at 6 and takes 1 character, giving "1".
                        String seqStr = str.Substring(2 + param.Name.Length, str.Length - param.Name.Length - 4);
                        param.Sequence = Convert.ToInt16(seqStr);
                        // The third field of each group is parsed into DataType; a non-numeric
                        // value throws FormatException, which is rethrown.
                        param.DataType = Convert.ToInt16(tokens[i + 2]);
                        param.Prompt = tokens[i + 3];
                        Parameters.Add(param);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Writes each change's Name followed by ";index" for every column with that name, and
        /// joins the changes with ",". For example, columns [A, B, A] and a change named A give
        /// "A;0;2".
        /// </summary>
        public String ChangesDB
        {
            get
            {
                String str = "";
                int count = 0;
                if (Changes != null)
                {
                    foreach (QueryChangeDefinition qcd in Changes)
                    {
                        str += qcd.Name;
                        for (int i = 0; i < ColumnList.Count(); i++)
                        {
                            if (ColumnList[i].Name.Equals(qcd.Name))
                            {
                                str += ";";
                                str += i.ToString();
                            }
                        }
                        if (count < Changes.Count() - 1)
                        {
                            str += ",";
                        }
                        count++;
                    }
                }
                return str;
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    Changes = new List<QueryChangeDefinition>();
                    return;
                }
                // Non-empty input is added to the current Changes list rather than replacing it.
                // Entries without ';', or whose first index is not an integer, are skipped, and
                // only the first index is kept as Order.
                String[] toks = value.Split(',');
                for (int j = 0; j < toks.Length; j++)
                {
                    if (toks[j].IndexOf(';') != -1)
                    {
                        String name = toks[j].Substring(0, toks[j].IndexOf(';'));
                        String stuff = toks[j].Substring(toks[j].IndexOf(';') + 1);
                        if (!string.IsNullOrEmpty(stuff))
                        {
                            String[] stufftoks = stuff.Split(';');
                            int order;
                            if (Int32.TryParse(stufftoks.Length != 0 ? stufftoks[0] : stuff, out order))
                            {
                                QueryChangeDefinition def = new QueryChangeDefinition();
                                def.Name = name;
                                def.Order = order;
                                Changes.Add(def);
                            }
                        }
                    }
                }
            }
        }

        
        private List<TableJoin> _links;

        public List<TableJoin> Links
        {
            get
            {
                return _links;
            }
            set
            {
                _links = value;
            }
        }

        private List<QueryChangeDefinition> _changes;

        [JsonProperty("columnsChangeList")]
        public List<QueryChangeDefinition> Changes
        {
            get
            {
                return _changes;
            }
            set
            {
                _changes = value;
            }
        }


        /// <summary>
        /// True only when the columns mix aggregated and Normal styles. In that case
        /// getGroupByClause must list the Normal ones. All-Normal or all-aggregated columns give
        /// false.
        /// </summary>
        public Boolean NeedsGroupBy()
        {
            if (ColumnList == null) return false;
            if (ColumnList.Exists(c=>c.StyleEnum != ColumnDefinition.Styles.Normal))
            {
                if (ColumnList.Where(c => c.StyleEnum == ColumnDefinition.Styles.Normal).Count()>0)
                {
                    return true;
                }                
            }
           
            return false;
        }

        /// <summary>
        /// True when at least one column has a style other than Normal.
        /// </summary>
        public Boolean HasAggregates()
        {
            if (ColumnList == null) return false;
            if (ColumnList.Exists(c => c.StyleEnum != ColumnDefinition.Styles.Normal))
            {
               
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists only Normal-style columns by Name, separated by DISPLAY_SEPARATOR, with a line
        /// break after each one. Aggregated columns are left out.
        /// </summary>
        public String getGroupByClause(ClientConnection conn, Boolean forPreview)
        {
            String str = "GROUP BY " + Query.CRLF;
            bool firstone = true;
            foreach (ColumnDefinition cd in ColumnList)
            {
                if (cd.StyleEnum == ColumnDefinition.Styles.Normal)
                {
                    if (!firstone) str += KSEntity.DISPLAY_SEPARATOR;
                    firstone = false;
                    str += cd.Name + Query.CRLF;
                }
            }
            return str;
        }

        /// <summary>
        /// Renders the select list with no SELECT keyword. Aggregate styles wrap the name, for
        /// example "SUM( t.Amount)". A non-empty alias adds " AS " with the alias wrapped in
        /// conn.As_char on both sides.
        /// </summary>
        public String getColumnListSQL(ClientConnection conn, Boolean forPreview)
        {
            String str = "";
            if (DistinctRows == true) str += "DISTINCT " + Query.CRLF;
            int count = 0;
            foreach (ColumnDefinition cd in ColumnList)
            {
                // The check runs before column MAX_COLUMNS+1 is written. The separator after the
                // previous column is already in place, so the notice literal becomes an extra
                // output column and the loop stops.
                if (count >= MAX_COLUMNS && forPreview)
                {
                    str += "'Too many columns to preview. Displaying first " + Query.MAX_COLUMNS.ToString() + " columns only'";
                    break;
                }
                switch (cd.StyleEnum)
                {
                    case ColumnDefinition.Styles.Average:
                        str += "AVG( " + cd.Name + ")";
                        break;
                    case ColumnDefinition.Styles.Count:
                        str += "COUNT( " + cd.Name + ")";
                        break;
                    case ColumnDefinition.Styles.Maximum:
                        str += "MAX( " + cd.Name + ")";
                        break;
                    case ColumnDefinition.Styles.Minimum:
                        str += "MIN( " + cd.Name + ")";
                        break;
                    case ColumnDefinition.Styles.Normal:
                        if (forPreview)
                        {
                            str += cd.Name;
                        }
                        else
                        {
                            str += cd.Name;
                        }
                        break;
                    case ColumnDefinition.Styles.Summarize:
                        str += "SUM( " + cd.Name + ")";
                        break;
                    default:
                        if (forPreview)
                        {
                            str += cd.Name;
                        }
                        else
                        {
                            str += cd.Name;
                        }
                        break;
                }
                if (!String.IsNullOrEmpty(cd.Alias))
                    str += " AS " + conn.As_char + cd.Alias + conn.As_char;
                count++;
                if (count < ColumnList.Count()) str += KSEntity.DISPLAY_SEPARATOR;
            }
            str += Query.CRLF;
            return str;
        }

        /// <summary>
        /// Chooses the FROM body. LinkOverride writes LinkOverrideData as it is. When joins exist
        /// and the connection is not an Oracle type, it writes an ANSI join chain. Otherwise it
        /// writes the qualified table names separated by DISPLAY_SEPARATOR, and the join conditions
        /// go into WHERE.
        /// </summary>
        public String getFromList(ClientConnection conn, Boolean forPreview)
        {
            String str = " FROM " + Query.CRLF;
            try
            {
                if (LinkOverride)
                {
                    str += LinkOverrideData + " " + Query.CRLF;
                }
                else if (Links != null && Links.Count() > 0 && !conn.IsOracleConnectionType())
                {
                   str += getJoinList(conn, forPreview);
                }
                else
                {
                    if (SelectedTables == null || SelectedTables.Count() == 0)
                    {
                        // Without tables the whole clause is just " ", with no FROM keyword.
                        return " ";
                    }
                    if (!LinkOverride || conn.IsOracleConnectionType())
                    {
                        //separate tables with commas for old school joins in where clause vs join statements
                        int count = 0;
                        foreach (TableDefintion tablestr in SelectedTables)
                        {
                            str += tablestr.QualifiedName;
                            count++;
                            if (count < SelectedTables.Count()) str += KSEntity.DISPLAY_SEPARATOR;
                        }
                        str += " " + Query.CRLF;
                    }
                    else
                    {
                        str += LinkOverrideData + " " + Query.CRLF;
                    }
                }
            }
            catch (Exception e)
            {}
            return str;
        }

        /// <summary>
        /// Builds one join chain that starts from the first link's left table; each link then adds
        /// only its linked-to table. The left tables of later links are never written, so they must
        /// already appear earlier in the chain. Unless conn.Remove_parentheses, the chain opens
        /// with one "(" per link, and each join closes one of them.
        /// </summary>
        public String getJoinList(ClientConnection conn, Boolean forPreview)
        {
            String str = "";
            try
            {
                if (Links == null || Links.Count() == 0)
                {
                    return "";
                }
                {
                    String leftpar = "";
                    String rigthpar = "";
                    if (!conn.Remove_parentheses)
                    {
                        leftpar = "(";
                        rigthpar = ")";
                    }
                    String lpar = "";
                    // With two links this gives "((Left JOIN T2 ON a = b )" followed by " LEFT
                    // OUTER JOIN T3 ON c = d )", so each join is nested inside the next.
                    for (int i = 0; i < Links.Count(); i++)
                    {
                        lpar += leftpar;
                    }
                    str += lpar;
                    str += getQualifiedTableName(Links[0]);

                    foreach (TableJoin tj in Links)
                    {
                        String jointypestring = tj.JoinTypeString;

                        String linkTo = getQualifiedLinkedToTableName(tj);

                        str += " " + jointypestring + " " + linkTo;
                        str += " ON ";
                        str += tj.Column;
                        str += " = ";
                        str += tj.LinkedToColumn;
                        str += " " + rigthpar;
                        str += Query.CRLF;
                    }
                }
            }
            catch (Exception e)
            {
                throw;
            }
            return str;        
        }

        /// <summary>
        /// Writes "name alias" when the alias is set and differs from the name, otherwise just the
        /// name.
        /// </summary>
        private String getQualifiedTableName(TableJoin tableJoin)
        {
            if (String.IsNullOrEmpty(tableJoin.Table) || tableJoin.Table == tableJoin.TableName)
            {
                return tableJoin.TableName;
            }
            return tableJoin.TableName + " " + tableJoin.Table;
        }

        private String getQualifiedLinkedToTableName(TableJoin tableJoin)
        {
            if (String.IsNullOrEmpty(tableJoin.LinkedToTable) || tableJoin.LinkedToTable == tableJoin.LinkedToTableName)
            {
                return tableJoin.LinkedToTableName;
            }
            return tableJoin.LinkedToTableName + " " + tableJoin.LinkedToTable;
        }

        /// <summary>
        /// Turns the joins into WHERE conditions joined by " AND ". Oracle marks outer joins with
        /// "(+)": left joins put it after the first column and right joins after the linked column.
        /// Plain, inner and full joins add a condition only on Oracle, Providex or COdbc
        /// connections.
        /// </summary>
        public String getJoinsAsWhere(ClientConnection conn, Boolean forPreview)
        {
            String str = "";
            try
            {
                if (Links == null || Links.Count() == 0)
                {
                    return "";
                }
                foreach (TableJoin tj in Links)
                {
                    if (!String.IsNullOrEmpty(str))
                        str += " AND ";
                    switch (tj.JoinTypeEnum)
                    {
                        case TableJoin.JoinTypes.Join:

                            if (conn.IsOracle() || conn.IsProvidex() || conn.IsCOdbc()) str += tj.Column + " = " + tj.LinkedToColumn;

                            break;
                        case TableJoin.JoinTypes.LeftOuterJoin:
                            if (conn.IsOracle())
                            {
                                str += tj.Column + "(+) = " + tj.LinkedToColumn;
                            }
                            else
                            {
                                str += tj.Column + " = " + tj.LinkedToColumn;
                            }
                            break;
                        case TableJoin.JoinTypes.InnerJoin:
                            if (conn.IsOracle() || conn.IsProvidex() || conn.IsCOdbc()) str += tj.Column + " = " + tj.LinkedToColumn;
                            break;
                        case TableJoin.JoinTypes.RightOuterJoin:
                            if (conn.IsOracle())
                            {
                                str += tj.Column + " = " + tj.LinkedToColumn + "(+)";
                            }
                            else
                            {
                                str += tj.Column + " = " + tj.LinkedToColumn;
                            }
                            break;
                        case TableJoin.JoinTypes.FullOuterJoin:
                            if (conn.IsOracle() || conn.IsProvidex() || conn.IsCOdbc()) str += tj.Column + " = " + tj.LinkedToColumn;
                            break;
                    }
                    str += Query.CRLF;
                }
            }
            catch (Exception e)
            {
                throw;
            }
            return str;
        }



        public String getWhereClause(ClientConnection conn, Boolean forPreview)
        {
            String str = "";
            String joinstr = "";
            try
            {
                // Join conditions go into WHERE only for these three connection kinds; other
                // connections get their joins from getFromList's join chain instead.
                if (conn.IsOracle()||conn.IsProvidex()|| conn.IsCOdbc())
                {
                    joinstr = getJoinsAsWhere(conn, forPreview);
                }
                if (!String.IsNullOrEmpty(joinstr) || (_whereFilters.Count() > 0))
                {
                    str = " WHERE " + joinstr;
                    if ((_whereFilters.Count() > 0) && !String.IsNullOrEmpty(joinstr))
                        str += " AND ";
                }
                int count = 0;
                foreach (FilterDefinition fd in _whereFilters)
                {
                    str += fd.GetSQL(conn, forPreview);
                    count++;
                    if (count < _whereFilters.Count())
                    {
                        // The connector written after a filter comes from that filter's own AndOr
                        // value, so the last filter's connector is never used.
                        if (fd.AndOr == FilterDefinition.AndOrTypes.Or)
                        {
                            str += " OR ";
                        }
                        else
                        {
                            str += " AND ";
                        }
                    }
                    str += Query.CRLF;
                }
            }
            catch (Exception e)
            {
                throw;
            }
            return str;
        }

        /// <summary>
        /// Returns "" when there are no having filters. Otherwise the filters are joined the same
        /// way as in getWhereClause.
        /// </summary>
        public String getHavingClause(ClientConnection conn, Boolean forPreview)
        {
            String str = " HAVING ";
            try
            {
                if (_havingFilters == null || _havingFilters.Count() == 0)
                {
                    return "";
                }
                Int32 count = 0;
                foreach (FilterDefinition fd in _havingFilters)
                {
                    str += fd.GetSQL(conn, forPreview);
                    count++;
                    if (count < _havingFilters.Count())
                    {
                        if (fd.AndOr == FilterDefinition.AndOrTypes.Or)
                        {
                            str += " OR ";
                        }
                        else
                        {
                            str += " AND ";
                        }
                    }
                    str += Query.CRLF;
                }
            }
            catch (Exception e)
            {
                throw;
            }
            return str;
        }

        /// <summary>
        /// Sort types are first refreshed from the column definitions, so the column settings
        /// decide ASC or DESC. Each entry is rendered through GetColumnContent, so an aggregated
        /// column is sorted by the same expression used in the select list.
        /// </summary>
        public String getOrderByClause(ClientConnection conn, Boolean forPreview)
        {
            String str = "";
            try
            {
                if (SortColumnList != null && SortColumnList.Count() > 0)
                {
                    UpdateSortColumns();
                    str = " ORDER BY " + Query.CRLF;
                    for (int i = 0; i < SortColumnList.Count(); i++) 
                    {
                        SortColumn sc = SortColumnList[i];
                        // A sort name that matches no column renders as an empty string, and any
                        // sort type other than ascending or descending adds no direction.
                        str += GetColumnContent(sc.Name);
                        switch (sc.Sort)
                        {
                            case SortColumn.SortTypes.Ascending:
                                str += " ASC ";
                                break;
                            case SortColumn.SortTypes.Descending:
                                str += " DESC ";
                                break;
                        }

                        if (i < (SortColumnList.Count()-1)) str += KSEntity.DISPLAY_SEPARATOR;
                        str += Query.CRLF;
                    }
                }
            }
            catch (Exception e)
            { 
            }
            return str;
        }

        /// <summary>
        /// The reverse of _populateSortTypes: each sort column takes SortTypeEnum from the first
        /// column definition with the same Name. Sort columns with no matching column keep their
        /// value.
        /// </summary>
        void UpdateSortColumns()
        {
            foreach (var column in SortColumnList)
            {
                var meta = _columns.FirstOrDefault(c => c.Name.Equals(column.Name));
                if (meta != null)
                {
                    column.Sort = meta.SortTypeEnum;
                }
            }
        }

        /// <summary>
        /// Gives the SQL expression for a column name: the bare name for Normal or unknown styles,
        /// or the name wrapped in the matching aggregate function. A name with no matching column
        /// gives "".
        /// </summary>
        public string GetColumnContent(string name)
        {
            string str = "";
            var colDef =ColumnList.Find(col=>col.Name.Equals(name));
            if (colDef != null)
            {
                switch (colDef.StyleEnum)
                {
                    case ColumnDefinition.Styles.Average:
                        str += "AVG( " + name + ")";
                        break;
                    case ColumnDefinition.Styles.Count:
                        str += "COUNT( " + name + ")";
                        break;
                    case ColumnDefinition.Styles.Maximum:
                        str += "MAX( " + name + ')';
                        break;
                    case ColumnDefinition.Styles.Minimum:
                        str += "MIN( " + name + ")";
                        break;
                    case ColumnDefinition.Styles.Summarize:
                        str += "SUM( " + name + ")";
                        break;
                    case ColumnDefinition.Styles.Normal:
                    default:
                        str += name;
                        break;
                }
            }
            return str;
        }

        /// <summary>
        /// Turns "x!y" into "x y", splitting at the first '!'. Text without '!', including null, is
        /// returned unchanged.
        /// </summary>
        private String getQualifiedTableName(string t)
        {
            string tableName;
            if (t != null && t.Contains("!"))
            {
                string table = t.Substring(t.IndexOf("!")+1);
                tableName = t.Substring(0, t.IndexOf("!")) + " " + table;
            }
            else
            {
                tableName = t;
            }
            return tableName;
        }
    }
}
