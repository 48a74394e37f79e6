/*
 * Trigger that runs a query and stores its parameter names and values as strings separated by
 * U+0001. ParameterNamesDB and ParameterValuesDB encode Parameters in list order, so the nth name
 * pairs with the nth value. setParameters decodes such strings against a query's parameter
 * definitions and writes the result into that query's list, not into Parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace MitaVel
{
    public class EventQueryLink : Trigger
    {
        private List<QueryParameter> _params = new List<QueryParameter>();

        private Query _query;
        private int _andOr;

        public Query Query
        {
            get { return _query; }
            set { _query = value; }
        }

        public List<QueryParameter> Parameters { get; set; } = new List<QueryParameter>();

        /// <summary>
        /// Each name is wrapped as !!, name, sequence, !!, except that the leading or trailing !!
        /// is skipped when the name already starts or ends with it. Separators go only between
        /// items. Example: Cust with sequence 1 and Date with sequence 2 give !!Cust1!!, U+0001,
        /// !!Date2!!.
        /// </summary>
        public string ParameterNamesDB
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                int i = Parameters.Count;

                foreach (QueryParameter qp in Parameters)
                {
                    if (!(qp.Name).StartsWith("!!"))
                        sb.Append("!!");
                    sb.Append(qp.Name);
                    sb.Append(qp.Sequence);
                    if (!(qp.Name).EndsWith("!!"))
                        sb.Append("!!");
                    if (i > 1)
                        sb.Append('\u0001');
                    i--;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Values are written raw, in the same order and with the same separators; an empty list
        /// gives an empty string.
        /// </summary>
        public string ParameterValuesDB
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                int i = Parameters.Count;

                foreach (QueryParameter qp in Parameters)
                {
                    sb.Append(qp.Value);
                    if (i > 1)
                        sb.Append('\u0001');
                    i--;
                }
                return sb.ToString();
            }
        }

        public int AndOr
        {
            get { return _andOr; }
            set { _andOr = value; }
        }

        /// <summary>
        /// queryParams holds groups of four fields: encoded name, plain name, data type and prompt.
        /// A group's value is found by locating its encoded name in paramNames and taking the entry
        /// at the same index in paramValues.
        /// </summary>
        public void setParameters(string queryParams, string paramNames, string paramValues, Query q)
        {
            try
            {
                queryParams = queryParams.Trim();
                paramNames = paramNames.Trim();
                paramValues = paramValues.Trim();

                string[] arrParams = queryParams.Split('\u0001');
                string[] arrNames = paramNames.Split('\u0001');
                string[] arrValues = paramValues.Split('\u0001');

                q.Parameters.Clear();
                // Stopping before the last element means a trailing empty field left by a final
                // separator cannot start a new group.
                for (var i = 0; i < arrParams.Count() - 1; i += 4)
                {
                    string pNameWithoutChar = arrParams[i + 1];
                    QueryParameter qp = new QueryParameter();
                    bool found = false;

                    for (int j = 0; j < arrNames.Count(); j++)
                    {
                        if (arrParams[i].Equals(arrNames[j]))
                        {
                            found = true;
                            qp.Name = pNameWithoutChar;
                            qp.Prompt = arrParams[i + 3];
                            qp.Value = arrValues[j];
                            // Strips the leading !! plus the plain name, and the trailing !!.
                            // Example: for !!Cust12!! and Cust, Substring(6, 10 - 4 - 4) yields
                            // 12. Non-numeric or out-of-range text makes Convert.ToInt16 throw.
                            string pSeq = arrParams[i].Substring(pNameWithoutChar.Length + 2, arrParams[i].Length - pNameWithoutChar.Length - 4);
                            qp.Sequence = Convert.ToInt16(pSeq);
                            qp.DataType = Convert.ToInt16(arrParams[i + 2]);
                            q.Parameters.Add(qp);
                            break;
                        }
                    }

                    // An unmatched group gets an empty value and the next sequence number after
                    // the parameters already added.
                    if (!found)
                    {
                        qp.Name = arrParams[i + 1];
                        qp.Prompt = arrParams[i + 3];
                        qp.Value = string.Empty;
                        qp.Sequence = Convert.ToInt16(q.Parameters.Count() + 1);
                        qp.DataType = Convert.ToInt16(arrParams[i + 2]);
                        q.Parameters.Add(qp);
                    }
                }

                // Sorting restores sequence order, because unmatched parameters were given counted
                // positions rather than stored ones.
                q.Parameters = q.Parameters.OrderBy(p => p.Sequence).ToList();

            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
