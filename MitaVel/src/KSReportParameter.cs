/*
 * Models one report parameter and also converts between a list of parameters and \x01-delimited
 * strings, one string per field. setParameters splits parallel delimited strings (names, types,
 * defaults, prompts, values, range-or-discrete) into new parameter objects. A list assigned
 * through the write-only ParameterList is joined back by the *DB getters and RangeOrDiscreteTypes.
 * setParameters neither reads nor changes that stored list, so its result must be assigned to
 * ParameterList before the getters reflect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// This is a single report parameter, it is mostly used within a KSReportDetails class.
    /// </summary>
    public class KSReportParameter : KSEntity
    {
        private string _pName;

        public string Name
        {
            get { return this._pName; }
            set { this._pName = value; }
        }

        /// <summary>
        /// Value, Default, Prompt and Name start null, and a null field adds nothing to a joined
        /// string, which leaves an empty slot between delimiters.
        /// </summary>
        private string _pValue = null;

        [JsonProperty("value")]
        public string Value
        {
            get { return this._pValue; }
            set { this._pValue = value; }
        }

        private string _pDefault = null;

        public string Default
        {
            get { return this._pDefault; }
            set { this._pDefault = value; }
        }

        private string _prompt = null;

        [JsonProperty("prompt")]
        public string Prompt
        {
            get { return this._prompt; }
            set { this._prompt = value; }
        }

        /// <summary>
        /// Defaults to 0 until set, and setParameters fills it from the types string.
        /// </summary>
        private int _pType;

        public int ParamType
        {
            get { return this._pType; }
            set { this._pType = value; }
        }

        public string RangeOrDiscrete { get; set; }

        /// <summary>
        /// Joins RangeOrDiscrete of each listed parameter with \x01 between entries and none after
        /// the last; counting parameterCount down to 1 is what suppresses the trailing delimiter.
        /// For example, entries "a" and "b" give "a\x01b", and an empty list gives "".
        /// </summary>
        public string RangeOrDiscreteTypes
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp.RangeOrDiscrete);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        public string Ukey { get; set; }
        public int EPak_Id { get; set; }
        public int Section { get; set; }
        public int Section_Id { get; set; }
        public int Report_Id { get; set; }


        /// <summary>
        /// Uses the same join as RangeOrDiscreteTypes, applied to Name, and produces the names
        /// string that setParameters splits. For example, names From, To and Region give
        /// "From\x01To\x01Region".
        /// </summary>
        public string ParameterNamesDB
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp.Name);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        /// <summary>
        /// Null values add nothing, so two items with values null and "5" give "\x015", which
        /// setParameters splits back into an empty value and "5".
        /// </summary>
        public string ParameterValuesDB
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp._pValue);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        public string ParameterDefaultsDB
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp._pDefault);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        /// <summary>
        /// Types are ints, so each entry is its decimal text: 12 and 7 give "12\x017", which
        /// Convert.ToInt16 in setParameters parses back.
        /// </summary>
        public string ParameterTypesDB
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp._pType);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        public string ParameterPromptsDB
        {
            get
            {
                StringBuilder outVal = new StringBuilder();
                int parameterCount = _parameterList.Count;
                foreach (KSReportParameter rp in _parameterList)
                {
                    outVal.Append(rp._prompt);
                    if (parameterCount > 1)
                    {
                        outVal.Append('\x01');
                    }
                    parameterCount--;
                }
                return outVal.ToString();
            }
        }

        /// <summary>
        /// Starts empty, so the getters return "" before any list is assigned. ParameterList must
        /// not be set to null because every getter enumerates this list.
        /// </summary>
        private List<KSReportParameter> _parameterList = new List<KSReportParameter>();

        /// <summary>
        /// Used to set the list of parameters based upon what is stored within the database as parameters for KSReportDetails.
        /// </summary>
        /// <param name="paramNames"></param>
        /// <param name="paramTypes"></param>
        /// <param name="paramDefaults"></param>
        /// <param name="paramprompts"></param>
        /// <param name="paramValues"></param>
        /// <param name="paramObj"></param>
        /// <returns></returns>
        public List<KSReportParameter> setParameters(string paramNames, string paramTypes, string paramDefaults, string paramprompts, string paramValues, KSReportParameter paramObj, string parameter_rangeOrDiscrete = "")
        {
            // A fresh list is returned, and it stays empty when no names are given.
            List<KSReportParameter> returnVal = new List<KSReportParameter>();
            try
            {
                // Null or whitespace-only inputs become empty strings so Split never sees null,
                // and splitting an empty string yields a single empty entry, which the names check
                // below relies on.
                paramNames = string.IsNullOrWhiteSpace(paramNames) ? string.Empty : paramNames;
                paramValues = string.IsNullOrWhiteSpace(paramValues) ? string.Empty : paramValues;
                paramTypes = string.IsNullOrWhiteSpace(paramTypes) ? string.Empty : paramTypes;
                paramDefaults = string.IsNullOrWhiteSpace(paramDefaults) ? string.Empty : paramDefaults;
                paramprompts = string.IsNullOrWhiteSpace(paramprompts) ? string.Empty : paramprompts;
                parameter_rangeOrDiscrete = string.IsNullOrWhiteSpace(parameter_rangeOrDiscrete) ? string.Empty : parameter_rangeOrDiscrete;

                string[] paramNameArray = paramNames.Split(new char[1] { '\x01' });
                string[] paramValuesArray = paramValues.Split(new char[1] { '\x01' });
                string[] paramTypeArray = paramTypes.Split(new char[1] { '\x01' });
                string[] paramDefaultArray = paramDefaults.Split(new char[1] { '\x01' });
                string[] paramPromptArray = paramprompts.Split(new char[1] { '\x01' });
                string[] paramRangeOrDiscrete = parameter_rangeOrDiscrete.Split(new char[1] { '\x01' });

                if (paramNameArray[0] != "") //Empty report but with parameter definitions.
                {
                    // The names decide the count: each name yields one parameter, and the other
                    // arrays are read at the same index.
                    for (int counter = 0; counter < paramNameArray.Count(); counter++)
                    {
                        KSReportParameter rp = new KSReportParameter();
                        rp.Name = paramNameArray[counter];
                        // The types string must hold a numeric entry for every name. It is indexed
                        // without a length check, and Convert.ToInt16 throws on empty, non-numeric
                        // or out-of-range text (outside -32768 to 32767). For example, names
                        // "A\x01B" with types "3" throw IndexOutOfRangeException on B.
                        rp.ParamType = Convert.ToInt16(paramTypeArray[counter]);
                        // Values, defaults, prompts and range-or-discrete may be shorter than the
                        // names, and missing entries become empty strings. For example, names
                        // "A\x01B\x01C" with values "1\x012" give C an empty value.
                        rp.Value = (paramValuesArray.Length > counter) ? paramValuesArray[counter] : string.Empty;
                        rp.Default = (paramDefaultArray.Length > counter) ? paramDefaultArray[counter] : string.Empty;
                        rp.Prompt = (paramPromptArray.Length > counter) ? paramPromptArray[counter] : string.Empty;
                        // Identity fields come from paramObj, so every returned parameter shares
                        // its Id, Section, Section_Id and Output_Style, and paramObj must be
                        // non-null whenever any name is present.
                        rp.Id = paramObj.Id;
                        rp.Section = paramObj.Section;
                        rp.Section_Id = paramObj.Section_Id;
                        rp.Output_Style = paramObj.Output_Style;
                        rp.RangeOrDiscrete = (paramRangeOrDiscrete.Length > counter) ? paramRangeOrDiscrete[counter] : string.Empty;

                        returnVal.Add(rp);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception reaches the caller, and no partial list is returned.
                throw ex;
            }
            return returnVal;
        }

        public int Output_Style { get; set; }

        /// <summary>
        /// Write-only and stored by reference, so later changes to the caller's list show up in the
        /// *DB getters.
        /// </summary>
        public List<KSReportParameter> ParameterList
        {
            set
            {
                this._parameterList = value;
            }
        }

        public string ParameterType { get; set; }
    }
}
