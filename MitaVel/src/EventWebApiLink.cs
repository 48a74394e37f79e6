/*
 * Trigger that calls a web API definition and holds the parameter values to send. setParameters
 * rebuilds Parameters from the definition's parameter list, filling in values stored earlier as
 * U+0001-separated name and value strings. ParameterNamesDB and ParameterValuesDB turn the list
 * back into such strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MitaVel
{
    public class EventWebApiLink : Trigger
    {
        private WebAPIDefinition _webApi;
        public WebAPIDefinition WebApi
        {
            get { return _webApi; }
            set { _webApi = value; }
        }

        public ClientConnection Connection { get; set; }

        public List<WebAPIParameter> Parameters { get; set; } = new List<WebAPIParameter>();

        /// <summary>
        /// Names are passed to the helper in list order, so they line up by position with
        /// ParameterValuesDB.
        /// </summary>
        public string ParameterNamesDB
        {
            get
            {
                return UtilityEntity.TransformParametersToString(Parameters.Select(e => e.Name).ToList<string>(), '\u0001');
            }
        }

        public string ParameterValuesDB
        {
            get
            {
                return UtilityEntity.TransformParametersToString(Parameters.Select(e => e.Value).ToList<string>(), '\u0001');

            }
        }

        /// <summary>
        /// The output order follows wParams. A definition whose name matches a stored name gets a
        /// new parameter carrying that stored value, taken from the same position in paramValues.
        /// </summary>
        public void setParameters(List<WebAPIParameter> wParams, string paramNames, string paramValues)
        {
            try
            {
                paramNames = paramNames.Trim();
                paramValues = paramValues.Trim();

                string[] arrNames = paramNames.Split('\u0001');
                string[] arrValues = paramValues.Split('\u0001');

                Parameters.Clear();
                for (var i = 0; i < wParams.Count; i++)
                {
                    string pName = wParams[i].Name;
                    WebAPIParameter ap = new WebAPIParameter();
                    bool found = false;

                    // Matching is exact and case-sensitive. The first equal name wins, so later
                    // duplicates in paramNames are ignored.
                    for (int j = 0; j < arrNames.Count(); j++)
                    {
                        if (pName == arrNames[j])
                        {
                            ap.Name = pName;
                            ap.ParameterType = wParams[i].ParameterType;
                            ap.IsRuntimeParam = wParams[i].IsRuntimeParam;
                            ap.Value = arrValues[j];
                            Parameters.Add(ap);
                            found = true;
                            break;
                        }
                    }

                    // An unmatched definition is added as passed in and keeps whatever value it
                    // already carries.
                    if (!found)
                    {
                        Parameters.Add(wParams[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
