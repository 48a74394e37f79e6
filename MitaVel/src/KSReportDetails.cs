/*
 * Holds report details extending KSReportDefinitionBase: the parameter list, server details and
 * sub reports, plus a raw parameter string. The constructor creates an empty parameter list and
 * server details object. Assigning ParametersDB also fills ParametersDisplay with a
 * semicolon-separated form.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MitaVel
{
    public class KSReportDetails : KSReportDefinitionBase
    {
        public KSReportDetails()
        {
            ReportParameters = new List<KSReportParameter>();
            ReportServerDetails = new KSReportServerDetails();
        }

        public string DiscreteOrRange { get; set; }

        [JsonProperty("paramsList")]
        public List<KSReportParameter> ReportParameters { get; set; }

        [JsonProperty("params")]
        public string ParametersDisplay { get; set; }

        private string parametersDB = string.Empty;

        /// <summary>
        /// Setting a non-empty value stores it and replaces each \x01 delimiter with ';' for
        /// display, so "From\x01To" becomes "From;To" in ParametersDisplay. A null or empty value
        /// is stored but leaves ParametersDisplay unchanged.
        /// </summary>
        public string ParametersDB
        {
            get { return parametersDB; }
            set
            {
                parametersDB = value;
                if (value != string.Empty && value != null)
                {
                    // replace the dbm delimiter with our delimiter
                    this.ParametersDisplay = parametersDB.Replace('\x01', ';');
                }
            }
        }

        

        [JsonProperty("reportServerDetails")]
        public KSReportServerDetails ReportServerDetails { get; set; }
        public int ReportServerID { get; set; }

        public string ChartParameters { get; set; }

        /// <summary>
        /// Unlike ReportParameters, no default list is created here, so SubReports is null until
        /// assigned.
        /// </summary>
        [JsonProperty("subReports")]
        public List<KSSubReport> SubReports { get; set; }
    }
}
