namespace KSCrystalReportExecutor
{
    #region Using

    using CrystalDecisions.CrystalReports.Engine;
    using CrystalDecisions.Shared;
    using KSContracts;
    using KSDAO;
    using MitaVel;
    using GarbeTec;
    using System;
    using System.Configuration;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    #endregion Using

    /// <summary>
    /// CrystalReportExecutor
    /// </summary>
    public class CrystalReportExecutor : IReportExecutor
    {
        #region Private and Protected Members

        /// <summary>
        /// protected readonly string _className;
        /// </summary>
        protected readonly string _className;

        /// <summary>
        /// This is the logger
        /// </summary>
        protected IKSLogger _logger;

        /// <summary>
        /// protected readonly ReportDAO _reportDAO;
        /// </summary>
        protected readonly ReportDAO _reportDAO;

        /// <summary>
        /// protected readonly ReportCommonFeatures _rptComFeat;
        /// </summary>
        protected readonly ReportCommonFeatures _rptComFeat;

        /// <summary>
        /// The Crystal Reports Runtime compatibility statement
        /// </summary>
        private const string CompatibleVersion = "13.0.20 or below";

        #endregion Private and Protected Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CrystalReportExecutor"/> class
        /// </summary>
        /// <param name="logger">Logging module</param>
        public CrystalReportExecutor(IKSLogger logger)
        {
            // A fixed tag passed as the class name to every logger call in this class, so all log
            // lines from here can be grouped together.
            this._className = "CrystalReportExecutor";

            this._logger = logger;
            // The DAO and the common-features helper get the same logger as this class. The DAO
            // supplies stored parameter values and connection details, and the helper resolves
            // ODBC database names in processReport.
            this._reportDAO = new ReportDAO(logger);
            this._rptComFeat = new ReportCommonFeatures(logger);
        }

        #endregion Constructor

        #region Interface Members

        /// <summary>
        /// Get Updated Param Type
        /// </summary>
        /// <param name="type">type of crystal param</param>
        /// <returns>int value</returns>
        public int GetUpdatedParamType(CrystalDecisions.Shared.ParameterValueKind type)
        {
            // Each listed kind is converted to its own numeric enum value, so the result is the
            // kind as an int that the other switches in this class compare against. A kind outside
            // the seven cases falls through and returns the initial 0.
            int paramType = 0;
            switch (type)
            {
                case ParameterValueKind.NumberParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.NumberParameter);
                    break;
                case ParameterValueKind.StringParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.StringParameter);
                    break;
                case ParameterValueKind.CurrencyParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.CurrencyParameter);
                    break;
                case ParameterValueKind.DateTimeParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.DateTimeParameter);
                    break;
                case ParameterValueKind.BooleanParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.BooleanParameter);
                    break;
                case ParameterValueKind.DateParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.DateParameter);
                    break;
                case ParameterValueKind.TimeParameter:
                    paramType = Convert.ToInt32(ParameterValueKind.TimeParameter);
                    break;
            }

            return paramType;
        }

        /// <summary>
        /// Configure Crystal Report Parameters
        /// </summary>
        /// <param name="report">report Object</param>
        /// <param name="rpt">Crystal Report Document</param>
        public void SetReportParameters(KSOutReport report, ReportDocument rpt)
        {
            // Runs after processReport has loaded the document, because it writes into
            // rpt.ParameterFields and a later Load would replace those values.
            string methodName = "SetReportParameters";
            _logger.EntryMessage(_className, methodName);
            List<KSReportParameter> parameters = new List<KSReportParameter>();
            int paramType = 0;

            // Any exception in the loop is logged and swallowed, so parameters after the one that
            // failed stay unset and the caller still goes on to render.
            try
            {
                ParameterFields currentParams = rpt.ParameterFields;

                // Get default Params from the XML Def
                parameters = this.ReadReportParametersFromDB(report);

                // The stored list comes from ReadReportParametersFromDB, which returns an empty
                // list on its own failure; in that case no parameter receives a value here.
                if (currentParams.Count > 0)
                {
                    // Looping through current report params.
                    for (int integer = 0; integer < currentParams.Count; integer++)
                    {
                        // The same index is used on DataDefinition.ParameterFields and on
                        // rpt.ParameterFields, so the code relies on both collections listing
                        // parameters in the same order. Parameters the engine reports as linked
                        // are skipped and get no value from this method.
                        if (!rpt.DataDefinition.ParameterFields[integer].IsLinked())
                        {
                            ParameterField rptParam = currentParams[integer];
                            string paramName = rptParam.Name;
                            string paramPromptText = rptParam.PromptText;
                            var paramValueType = rptParam.ParameterValueType;
                            paramType = GetUpdatedParamType(paramValueType);
                            if (paramName.StartsWith("{?") && paramName.EndsWith("}"))
                            {
                                paramName = paramName.Substring(2);
                                paramName = paramName.Substring(0, paramName.Length - 1);
                            }

                            if (paramName.Contains('\0'))
                            {
                                paramName = paramName.Substring(0, paramName.IndexOf('\0'));
                            }

                            // The prompt text is trimmed at the first NUL character and then only
                            // used in the log line below. For example, a prompt of "Region\0extra"
                            // is logged as "Region".
                            if (!string.IsNullOrEmpty(paramPromptText))
                            {
                                if (paramPromptText.Contains('\0'))
                                {
                                    paramPromptText = paramPromptText.Substring(0, paramPromptText.IndexOf('\0'));
                                }
                                else
                                {
                                    paramPromptText = string.IsNullOrEmpty(rptParam.PromptText) ? rptParam.Name : paramPromptText;
                                }
                            }

                            _logger.Info(_className, methodName, string.Format("Parameter Prompt: {0}, Discreet or RangeType: {1}, Enable Multiple Values: {2}", paramPromptText, rptParam.PromptingType, rptParam.EnableAllowMultipleValue));

                            // The multi-value flag decides whether the stored string is split on
                            // commas and added piece by piece, or added as one value.
                            bool isMultipleParameterValue = rptParam.EnableAllowMultipleValue;

                            foreach (KSReportParameter item in parameters)
                            {
                                // Matching uses the engine's raw Name, compared case-insensitively
                                // in the current culture. The break means only the first stored
                                // entry with a matching name is used; later duplicates are
                                // ignored.
                                if (rptParam.Name.Equals(item.Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    string parameterValue = item.Value;

                                    // Only an optional prompt with an empty stored value gets a
                                    // typed default, such as "0" for number and currency or
                                    // "False" for boolean. A required parameter with an empty
                                    // value is passed on unchanged, and the conversion failure is
                                    // logged in SetParameterValue's catch.
                                    if (string.IsNullOrEmpty(parameterValue) && rptParam.IsOptionalPrompt)
                                    {
                                        parameterValue = GetDefaultValue(paramType);
                                    }

                                    _logger.Info(_className, methodName, string.Format("Parameter Name: {0}, Parameter Type: {1}, Parameter Value: {2}", rptParam.Name, paramValueType, parameterValue));

                                    if (isMultipleParameterValue)
                                    {
                                        string[] arrParameterValues = parameterValue.Split(',');

                                        foreach (string data in arrParameterValues)
                                        {
                                            this.SetParameterValue(rptParam, data, paramType);
                                        }
                                    }
                                    else
                                    {
                                        this.SetParameterValue(rptParam, parameterValue, paramType);
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }

            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Get default value for the parameter, based on the parameter type
        /// </summary>
        /// <param name="paramType">parameter type</param>
        /// <returns>default value</returns>
        private string GetDefaultValue(int paramType)
        {
            // The default is produced as a string through ToString, so it goes back through the
            // same Convert and ConvertToDateTime parsing as a stored value. Number and currency
            // give "0", boolean "False", string "", and date kinds the minimum DateTime formatted
            // in the current culture.
            object defaultValue = null;

            switch (paramType)
            {
                case (int)ParameterValueKind.NumberParameter:
                case (int)ParameterValueKind.CurrencyParameter:
                    defaultValue = 0;
                    break;
                case (int)ParameterValueKind.BooleanParameter:
                    defaultValue = false;
                    break;
                case (int)ParameterValueKind.DateParameter:
                case (int)ParameterValueKind.DateTimeParameter:
                case (int)ParameterValueKind.TimeParameter:
                    defaultValue = default(DateTime);
                    break;
                case (int)ParameterValueKind.StringParameter:
                    defaultValue = string.Empty;
                    break;
            }

            return defaultValue.ToString();
        }

        /// <summary>
        /// Set Parameter Values
        /// </summary>
        /// <param name="parameter">Crystal Report Params</param>
        /// <param name="parameterValue">parameter value</param>
        /// <param name="parameterType">parameter type</param>
        private void SetParameterValue(ParameterField parameter, string parameterValue, int parameterType)
        {
            // Appends one value to parameter.CurrentValues rather than replacing existing ones,
            // which is what lets repeated calls from SetReportParameters build a multi-value list.
            // The prompting type chooses a range or discrete value, and the numeric kind chooses
            // the conversion.
            _logger.EntryMessage(_className, "SetParameterValue");
            DiscreteOrRangeKind discreteOrRangeKind = parameter.PromptingType;

            try
            {
                switch (discreteOrRangeKind)
                {
                    case DiscreteOrRangeKind.RangeValue:
                        string startValue;
                        string endValue;
                        string[] rangeValue = parameterValue.Split('\u0005');

                        if (rangeValue.Length > 1)
                        {
                            startValue = rangeValue[0];
                            endValue = rangeValue[1];
                        }
                        else
                        {
                            startValue = parameterValue;
                            endValue = parameterValue;
                        }

                        // Numbers become double; currency becomes a decimal formatted with "C" in
                        // the current culture; booleans go through Convert.ToBoolean, which
                        // accepts only "True" or "False" in any case. Date parameters receive the
                        // ConvertToDateTime string, while date-time and time parameters receive it
                        // parsed into a DateTime. A kind outside these cases adds nothing.
                        switch (parameterType)
                        {
                            case (int)ParameterValueKind.NumberParameter:
                                ParameterRangeValue numRangeValue = new ParameterRangeValue();
                                numRangeValue.StartValue = Convert.ToDouble(startValue);
                                numRangeValue.EndValue = Convert.ToDouble(endValue);
                                parameter.CurrentValues.Add(numRangeValue);
                                break;
                            case (int)ParameterValueKind.CurrencyParameter:
                                ParameterRangeValue currRangeValue = new ParameterRangeValue();
                                currRangeValue.StartValue = Convert.ToDecimal(startValue).ToString("C");
                                currRangeValue.EndValue = Convert.ToDecimal(endValue).ToString("C");
                                parameter.CurrentValues.Add(currRangeValue);
                                break;
                            case (int)ParameterValueKind.BooleanParameter:
                                ParameterRangeValue booleanValue = new ParameterRangeValue();
                                booleanValue.StartValue = Convert.ToBoolean(startValue);
                                booleanValue.EndValue = Convert.ToBoolean(endValue);
                                parameter.CurrentValues.Add(booleanValue);
                                break;
                            case (int)ParameterValueKind.DateParameter:
                                ParameterRangeValue dateTimeRangeVal = new ParameterRangeValue();
                                dateTimeRangeVal.StartValue = ConvertToDateTime(startValue);
                                dateTimeRangeVal.EndValue = ConvertToDateTime(endValue);
                                parameter.CurrentValues.Add(dateTimeRangeVal);
                                break;
                            case (int)ParameterValueKind.StringParameter:
                                ParameterRangeValue stringRangeValue = new ParameterRangeValue();
                                stringRangeValue.StartValue = startValue;
                                stringRangeValue.EndValue = endValue;
                                parameter.CurrentValues.Add(stringRangeValue);
                                break;
                            case (int)ParameterValueKind.DateTimeParameter:
                            case (int)ParameterValueKind.TimeParameter:
                                ParameterRangeValue dateRangeVal = new ParameterRangeValue();
                                dateRangeVal.StartValue = Convert.ToDateTime(ConvertToDateTime(startValue));
                                dateRangeVal.EndValue = Convert.ToDateTime(ConvertToDateTime(endValue));
                                parameter.CurrentValues.Add(dateRangeVal);
                                break;
                        }

                        break;
                    // A discrete prompt takes the whole string as a single value, using the same
                    // per-kind conversions as the range branch.
                    case DiscreteOrRangeKind.DiscreteValue:
                        switch (parameterType)
                        {
                            case (int)ParameterValueKind.NumberParameter:
                                parameter.CurrentValues.AddValue(Convert.ToDouble(parameterValue));
                                break;
                            case (int)ParameterValueKind.CurrencyParameter:
                                parameter.CurrentValues.AddValue(Convert.ToDecimal(parameterValue).ToString("C"));
                                break;
                            case (int)ParameterValueKind.BooleanParameter:
                                parameter.CurrentValues.AddValue(Convert.ToBoolean(parameterValue));
                                break;
                            case (int)ParameterValueKind.DateParameter:
                                parameter.CurrentValues.AddValue(ConvertToDateTime(parameterValue));
                                break;
                            case (int)ParameterValueKind.StringParameter:
                                parameter.CurrentValues.AddValue(parameterValue);
                                break;
                            case (int)ParameterValueKind.DateTimeParameter:
                            case (int)ParameterValueKind.TimeParameter:
                                parameter.CurrentValues.AddValue(Convert.ToDateTime(ConvertToDateTime(parameterValue)));
                                break;
                        }

                        break;
                    case DiscreteOrRangeKind.DiscreteAndRangeValue:
                        string[] rangVal = parameterValue.Split('\u0005');

                        if (rangVal.Length > 1)
                        {
                            startValue = rangVal[0];
                            endValue = rangVal[1];
                            switch (parameterType)
                            {
                                case (int)ParameterValueKind.NumberParameter:
                                    ParameterRangeValue numRangeValue = new ParameterRangeValue();
                                    numRangeValue.StartValue = Convert.ToDouble(startValue);
                                    numRangeValue.EndValue = Convert.ToDouble(endValue);
                                    parameter.CurrentValues.Add(numRangeValue);
                                    break;
                                case (int)ParameterValueKind.CurrencyParameter:
                                    ParameterRangeValue currRangeValue = new ParameterRangeValue();
                                    currRangeValue.StartValue = Convert.ToDecimal(startValue).ToString("C");
                                    currRangeValue.EndValue = Convert.ToDecimal(endValue).ToString("C");
                                    parameter.CurrentValues.Add(currRangeValue);
                                    break;
                                case (int)ParameterValueKind.BooleanParameter:
                                    ParameterRangeValue booleanValue = new ParameterRangeValue();
                                    booleanValue.StartValue = Convert.ToBoolean(startValue);
                                    booleanValue.EndValue = Convert.ToBoolean(endValue);
                                    parameter.CurrentValues.Add(booleanValue);
                                    break;
                                case (int)ParameterValueKind.DateParameter:
                                    ParameterRangeValue dateTimeRangeVal = new ParameterRangeValue();
                                    dateTimeRangeVal.StartValue = ConvertToDateTime(startValue);
                                    dateTimeRangeVal.EndValue = ConvertToDateTime(endValue);
                                    parameter.CurrentValues.Add(dateTimeRangeVal);
                                    break;
                                case (int)ParameterValueKind.StringParameter:
                                    ParameterRangeValue stringRangeValue = new ParameterRangeValue();
                                    stringRangeValue.StartValue = startValue;
                                    stringRangeValue.EndValue = endValue;
                                    parameter.CurrentValues.Add(stringRangeValue);
                                    break;
                                case (int)ParameterValueKind.DateTimeParameter:
                                case (int)ParameterValueKind.TimeParameter:
                                    ParameterRangeValue dateRangeVal = new ParameterRangeValue();
                                    dateRangeVal.StartValue = Convert.ToDateTime(ConvertToDateTime(startValue));
                                    dateRangeVal.EndValue = Convert.ToDateTime(ConvertToDateTime(endValue));
                                    parameter.CurrentValues.Add(dateRangeVal);
                                    break;
                            }
                        }
                        else
                        {
                            switch (parameterType)
                            {
                                case (int)ParameterValueKind.NumberParameter:
                                    // In this single-value branch a number is added as a decimal,
                                    // while the discrete branch above adds it as a double.
                                    parameter.CurrentValues.AddValue(Convert.ToDecimal(parameterValue));
                                    break;
                                case (int)ParameterValueKind.CurrencyParameter:
                                    parameter.CurrentValues.AddValue(Convert.ToDecimal(parameterValue).ToString("C"));
                                    break;
                                case (int)ParameterValueKind.BooleanParameter:
                                    parameter.CurrentValues.AddValue(Convert.ToBoolean(parameterValue));
                                    break;
                                case (int)ParameterValueKind.DateParameter:
                                    parameter.CurrentValues.AddValue(ConvertToDateTime(parameterValue));
                                    break;
                                case (int)ParameterValueKind.StringParameter:
                                    parameter.CurrentValues.AddValue(parameterValue);
                                    break;
                                case (int)ParameterValueKind.DateTimeParameter:
                                case (int)ParameterValueKind.TimeParameter:
                                    parameter.CurrentValues.AddValue(Convert.ToDateTime(ConvertToDateTime(parameterValue)));
                                    break;
                            }
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "SetParameterValue", ex);

                // Only a required prompt with an empty value is reported as missing; optional
                // prompts normally reach this method with a default from GetDefaultValue.
                if (parameter != null && (!parameter.IsOptionalPrompt && string.IsNullOrEmpty(parameterValue)))
                {
                    _logger.Error(_className, "SetParameterValue", "Missing Parameter.");
                }

                // The value is parsed again with TryParse to tell a type mismatch apart from other
                // failures, and the mismatch message shows the expected engine type next to the
                // raw string.
                if (IsParameterMismatch(parameter, parameterValue, parameterType))
                {
                    _logger.Error(_className, "SetParameterValue", string.Format("Parameter type mismatch. Expected type: {0}; Actual Value: {1}", parameter.ParameterValueType, parameterValue));
                }

                // This final line is written for every failure and records the prompting type, the
                // multi-value flag and the optional flag, which together decide which branch of
                // SetParameterValue ran.
                _logger.Error(_className, "SetParameterValue",
                    string.Format("Parameter name: {0}; Parameter value: {1}; Parameter type: {2}; ", parameter.Name, parameterValue, parameter.ParameterValueType) +
                    string.Format("Parameter PromptingType: {0}; Is multi value parameter?: {1}; Is Optional?: {2}", parameter.PromptingType, parameter.EnableAllowMultipleValue, parameter.IsOptionalPrompt));
            }

            _logger.ExitMessage(_className, "SetParameterValue");
        }

        /// <summary>
        /// Checks if given parameter value has type mismatch
        /// </summary>
        /// <param name="parameter">the parameter</param>
        /// <param name="parameterValue">the value of the parameter</param>
        /// <param name="parameterType">the type of the parameter</param>
        /// <returns>true if the paramter-value has type mismatch</returns>
        private bool IsParameterMismatch(ParameterField parameter, string parameterValue, int parameterType)
        {
            bool result = false;

            // Only writes a warning for an empty value; it returns nothing, so it does not affect
            // the result.
            IsParameterEmpty(parameter, parameterValue);

            if (parameter != null && !string.IsNullOrEmpty(parameterValue))
            {
                if (parameter.PromptingType == DiscreteOrRangeKind.RangeValue || parameter.PromptingType == DiscreteOrRangeKind.DiscreteAndRangeValue)
                {
                    string startValue;
                    string endValue;
                    string[] rangeValue = parameterValue.Split('\u0005');

                    if (rangeValue.Length > 1)
                    {
                        startValue = rangeValue[0];
                        endValue = rangeValue[1];
                    }
                    else
                    {
                        startValue = parameterValue;
                        endValue = parameterValue;
                    }

                    result = this.IsNotValidTransform(startValue, parameterType) || this.IsNotValidTransform(endValue, parameterType);
                }
                else
                {
                    result = this.IsNotValidTransform(parameterValue, parameterType);
                }
            }

            return result;
        }

        /// <summary>
        /// Simply checks if parameter is empty, and logs it to the logger, if it is, as warning
        /// </summary>
        /// <param name="parameter">the parameter</param>
        /// <param name="parameterValue">the value of the parameter</param>
        private void IsParameterEmpty(ParameterField parameter, string parameterValue)
        {
            string methodName = "IsParameterEmpty";

            if (parameter != null && string.IsNullOrEmpty(parameterValue))
            {
                _logger.Warning(_className, methodName, "Parameter value is empty for " + parameter.Name + ".");
            }
        }

        /// <summary>
        /// Checks whether the given value converts to the type
        /// </summary>
        /// <param name="parameterValue">the value of the parameter</param>
        /// <param name="parameterType">the type of the parameter</param>
        /// <returns>true if the given value has mismatch</returns>
        private bool IsNotValidTransform(string parameterValue, int parameterType)
        {
            // Uses TryParse in the current culture, so it does not throw. String and date kinds,
            // and any kind not listed, are reported as valid. For example, "yes" fails
            // bool.TryParse while " True " passes, since bool.TryParse accepts surrounding white
            // space.
            bool result = false;

            switch (parameterType)
            {
                case (int)ParameterValueKind.NumberParameter:
                    double double_res;
                    result = !double.TryParse(parameterValue, out double_res);
                    break;
                case (int)ParameterValueKind.CurrencyParameter:
                    decimal decimal_res;
                    result = !decimal.TryParse(parameterValue, out decimal_res);
                    break;
                case (int)ParameterValueKind.BooleanParameter:
                    bool bool_res;
                    result = !bool.TryParse(parameterValue, out bool_res);
                    break;
                case (int)ParameterValueKind.DateTimeParameter:
                case (int)ParameterValueKind.TimeParameter:
                    DateTime date_time_res;
                    // The value goes through ConvertToDateTime first, so brace-wrapped values are
                    // judged after the same translation that SetParameterValue applies.
                    result = !DateTime.TryParse(this.ConvertToDateTime(parameterValue), out date_time_res);
                    break;
            }

            return result;
        }

        /// <summary>
        /// ReadReportParametersFromDB
        /// </summary>
        /// <param name="repDet">report details</param>
        /// <returns>list of report params</returns>
        public List<KSReportParameter> ReadReportParametersFromDB(KSOutReport repDet)
        {
            List<KSReportParameter> lResult = new List<KSReportParameter>();
            KSReportParameter repPrme = new KSReportParameter();
            string methodName = "ReadReportParametersFromDB";
            _logger.EntryMessage(this._className, methodName);

            try
            {
                // GetReportParameters loads the stored values for this report, and the same list
                // is then handed with the report to ReplaceReportParameters; whatever that call
                // leaves in the list is what SetReportParameters sees. If either call throws, the
                // error is logged and the list held at that point is returned.
                lResult = this._reportDAO.GetReportParameters(repDet);
                this._reportDAO.ReplaceReportParameters(lResult, repDet);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }

            _logger.ExitMessage(this._className, methodName);

            return lResult;
        }

        /// <summary>
        /// ReadReportParametersFromReport
        /// </summary>
        /// <param name="repDet">report details</param>
        /// <returns>list of KSReportParameter</returns>
        public List<KSReportParameter> ReadReportParametersFromReport(KSReportDetails repDet)
        {
            string methodName = "ReadReportParametersFromReport";
            _logger.EntryMessage(_className, methodName);
            List<KSReportParameter> parameters = new List<KSReportParameter>();

            try
            {
                // The document is loaded only to read parameter definitions and is disposed by the
                // using block; GC.Collect then runs after the block.
                using (ReportDocument rpt = new ReportDocument())
                {
                    this._logger.Info(this._className, methodName, "Reading parameters ");
                    rpt.Load(repDet.FileSpec);

                    ParameterFields currentParams = rpt.ParameterFields;

                    for (int integer = 0; integer < currentParams.Count; integer++)
                    {
                        // As in SetReportParameters, parameters the engine reports as linked are
                        // left out, so the list matches the ones SetReportParameters would fill.
                        if (!rpt.DataDefinition.ParameterFields[integer].IsLinked())
                        {
                            ParameterField rptParam = currentParams[integer];
                            KSReportParameter param = new KSReportParameter();

                            var paramtype = rptParam.ParameterValueType;
                            // The prompting type is stored as its numeric enum value written as a
                            // string, and the value kind goes through GetUpdatedParamType into the
                            // same int scheme the rest of the class uses.
                            param.RangeOrDiscrete = ((int)rptParam.PromptingType).ToString();
                            int paramType = GetUpdatedParamType(paramtype);
                            param.Name = rptParam.Name;
                            param.Value = rptParam.CurrentValues.ToString();
                            param.ParamType = paramType;
                            param.Default = rptParam.DefaultValues.ToString();
                            // The name is used as the prompt only when PromptText is null; an
                            // empty prompt text is kept as empty.
                            param.Prompt = rptParam.PromptText != null ? rptParam.PromptText.ToString() : rptParam.Name;
                            if (rptParam.IsOptionalPrompt == true)
                            {
                                // Only the last colon is removed before the suffix is added.
                                // Example: "Start date:" becomes "Start date (Optional):",
                                // "Region" becomes "Region (Optional):", and "A:B:" becomes "A:B
                                // (Optional):".
                                int colonIdx = param.Prompt.LastIndexOf(':');
                                if (colonIdx != -1)
                                {
                                    param.Prompt = param.Prompt.Remove(colonIdx, 1);
                                }

                                param.Prompt = param.Prompt + " (Optional):";
                            }

                            parameters.Add(param);
                        }
                    }
                }

                GC.Collect();
            }
            catch (Exception ex)
            {
                // A failure to load or read the file is logged, and the parameters collected
                // before the failure (none if Load failed) are returned.
                this._logger.Error(this._className, methodName, ex);
            }

            this._logger.ExitMessage(this._className, methodName);
            return parameters;
        }

        /// <summary>
        /// ReadSubReportsFromReport
        /// </summary>
        /// <param name="repDet">reprort details</param>
        /// <returns>All sub reports in the report</returns>
        public List<KSSubReport> ReadSubReportsFromReport(KSReportDetails repDet)
        {
            string methodName = "ReadSubReportsFromReport";
            _logger.EntryMessage(_className, methodName);
            List<KSSubReport> subrpts = new List<KSSubReport>();

            try
            {
                using (ReportDocument rpt = new ReportDocument())
                {
                    rpt.Load(repDet.FileSpec);
                    // Only each subreport's Name is copied into the result. If loading fails, the
                    // error is logged and an empty or partial list is returned.
                    foreach (ReportDocument subrpt in rpt.Subreports)
                    {
                        KSSubReport item = new KSSubReport();
                        item.Name = subrpt.Name;
                        subrpts.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }

            this._logger.ExitMessage(this._className, methodName);
            return subrpts;
        }

        #endregion Interface Members

        #region Private Methods

        /// <summary>
        /// SetReportLogonProperties. Sets the Report properties for each table in the package
        /// </summary>
        /// <param name="report">report Object</param>
        /// <param name="rpt">Crystal Report Document</param>
        private void SetReportLogonProperties(KSOutReport report, ReportDocument rpt)
        {
            // For every table in the document, reads the connection's "Database DLL" attribute and
            // fills server, database and credentials from report.ReportConnection in the way that
            // driver needs, then applies and tests the logon. A failed connectivity test is only
            // logged and does not stop the loop.
            _logger.EntryMessage(_className, "SetReportLogonProperties");
            CrystalDecisions.CrystalReports.Engine.Tables tables = rpt.Database.Tables;
            // Declared outside the table loop, so a provider found for one table is still set when
            // a later table reaches the crdb_dao.dll branch without its own QE_DatabaseType.
            string databaseType = string.Empty;
            foreach (CrystalDecisions.CrystalReports.Engine.Table requiredTable in tables)
            {
                TableLogOnInfo tableLogOnInfo = requiredTable.LogOnInfo;
                ConnectionInfo connectionInfo = tableLogOnInfo.ConnectionInfo;
                CrystalDecisions.Shared.NameValuePairs2 nameValuePairs2 = connectionInfo.Attributes.Collection;
                DbConnectionAttributes dbconnAtrtibutes = connectionInfo.Attributes;
                string serverName = report.ReportConnection.Server;
                string databaseName = report.ReportConnection.Database;
                // The stored username and password are kept encrypted and are decrypted with
                // AESCryption for each table before use.
                string userName = AESCryption.DecryptStringAES(report.ReportConnection.Username);
                string password = AESCryption.DecryptStringAES(report.ReportConnection.Password);
                foreach (NameValuePair2 nameValuePair2 in nameValuePairs2)
                {
                    // Only the "Database DLL" pair is acted on; every other attribute in the
                    // collection is skipped.
                    if (nameValuePair2.Name.ToString() != "Database DLL")
                    {
                        continue;
                    }

                    switch (nameValuePair2.Value.ToString())
                    {
                        case "crdb_ado.dll":
                            // Here continue moves to the next attribute, not the next table, so a
                            // table without QE_DatabaseType keeps its logon info as read but still
                            // goes through ApplyLogOnInfo and the connectivity test.
                            if (!dbconnAtrtibutes.Collection.ContainsKey("QE_DatabaseType"))
                            {
                                continue;
                            }

                            // When QE_DatabaseType contains the tested marker, the table uses the
                            // separate API credentials and its Location is replaced with Apiname
                            // instead of using the regular username and password.
                            if (dbconnAtrtibutes.Collection.LookupNameValuePair("QE_DatabaseType").Value.ToString().Contains("slx"))
                            {
                                databaseType = "SQLOLEDB.1";
                                tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                                tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;

                                tableLogOnInfo.ConnectionInfo.UserID = AESCryption.DecryptStringAES(report.ReportConnection.ApiUsername);
                                tableLogOnInfo.ConnectionInfo.Password = AESCryption.DecryptStringAES(report.ReportConnection.ApiPassword);
                                requiredTable.Location = report.ReportConnection.Apiname;
                            }
                            else
                            {
                                tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                                tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                                // The test is on the stored (encrypted) values: both empty means
                                // integrated security, and any other case uses the decrypted
                                // username and password.
                                if (string.IsNullOrEmpty(report.ReportConnection.Username) && string.IsNullOrEmpty(report.ReportConnection.Password))
                                {
                                    tableLogOnInfo.ConnectionInfo.IntegratedSecurity = true;
                                    _logger.Info(_className, "SetReportLogonProperties", "Authentication Type: Integrated Security");
                                }
                                else
                                {
                                    _logger.Info(_className, "SetReportLogonProperties", "Authentication Type: Not Integrated Security");
                                    tableLogOnInfo.ConnectionInfo.IntegratedSecurity = false;
                                    tableLogOnInfo.ConnectionInfo.UserID = userName;
                                    tableLogOnInfo.ConnectionInfo.Password = password;
                                }
                            }

                            break;
                        case "crdb_dao.dll":
                            // For this driver the provider read from QE_DatabaseType is written
                            // back to the attribute collection; only the database name is set, and
                            // no server or credentials are changed.
                            if (dbconnAtrtibutes.Collection.ContainsKey("QE_DatabaseType"))
                            {
                                NameValuePair2 databaseTypeAttribute = dbconnAtrtibutes.Collection.LookupNameValuePair("QE_DatabaseType");

                                if (databaseTypeAttribute != null && databaseTypeAttribute.Value != null)
                                {
                                    databaseType = databaseTypeAttribute.Value.ToString();
                                }
                            }

                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;

                            if (!string.IsNullOrEmpty(databaseType))
                            {
                                dbconnAtrtibutes.Collection.Set("QE_DatabaseType", databaseType);
                                _logger.Info(_className, "SetReportLogonProperties", "QE_DatabaseType set to provider: " + databaseType);
                            }
                            else
                            {
                                _logger.Warning(_className, "SetReportLogonProperties", "QE_DatabaseType provider empty or not found. Skipping Set.");
                            }

                            break;
                        // crdb_oracle.dll gets server and credentials but no database name. The
                        // four drivers that follow get database and credentials but no server. The
                        // last three get all four fields. Any DLL not listed falls to default and
                        // keeps the logon info it was read with.
                        case "crdb_oracle.dll":
                            tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2bact3.dll":
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2bbde.dll":
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2xbse.dll":
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2bbtrv.dll":
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2ctbtrv.dll":
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2sdb2.dll":
                            tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_p2ssyb10.dll":
                            tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        case "crdb_sifmx.dll":
                            tableLogOnInfo.ConnectionInfo.ServerName = serverName;
                            tableLogOnInfo.ConnectionInfo.DatabaseName = databaseName;
                            tableLogOnInfo.ConnectionInfo.UserID = userName;
                            tableLogOnInfo.ConnectionInfo.Password = password;
                            break;
                        default:
                            break;
                    }
                }

                // The edited logon info is handed to the table here, before connectivity is
                // tested, so the test and the later VerifyDatabase use the new settings.
                requiredTable.ApplyLogOnInfo(tableLogOnInfo);
                // The test result is only logged. Passwords are never written to the log, and the
                // user ID is left out when integrated security is in use.
                if (!requiredTable.TestConnectivity())
                {
                    if (!tableLogOnInfo.ConnectionInfo.IntegratedSecurity)
                    {
                        _logger.Error(_className, "SetReportLogonProperties", "Test connectivity - Failed");
                        _logger.Error(_className, "SetReportLogonProperties", "Connection Server Name: " + tableLogOnInfo.ConnectionInfo.ServerName);
                        _logger.Error(_className, "SetReportLogonProperties", "Connection Database Name: " + tableLogOnInfo.ConnectionInfo.DatabaseName);
                        _logger.Error(_className, "SetReportLogonProperties", "Connection User ID: " + tableLogOnInfo.ConnectionInfo.UserID);
                    }
                    else
                    {
                        _logger.Error(_className, "SetReportLogonProperties", "Test connectivity for Integrated Security - Failed");
                    }
                }
                else
                {
                    _logger.Info(_className, "SetReportLogonProperties", "Test Connectivity - Successful");
                    _logger.Info(_className, "SetReportLogonProperties", "Connection Server Name: " + tableLogOnInfo.ConnectionInfo.ServerName);
                    _logger.Info(_className, "SetReportLogonProperties", "Connection Database Name: " + tableLogOnInfo.ConnectionInfo.DatabaseName);

                    if (!tableLogOnInfo.ConnectionInfo.IntegratedSecurity)
                    {
                        _logger.Info(_className, "SetReportLogonProperties", "Connection User ID: " + tableLogOnInfo.ConnectionInfo.UserID);
                    }
                }
            }

            _logger.ExitMessage(_className, "SetReportLogonProperties");
        }

        /// <summary>
        /// Export Report
        /// </summary>
        /// <param name="report">reprort object</param>
        /// <param name="reportObject">crystal report object</param>
        public void RenderReport(KSOutReport report, object reportObject)
        {
            // The passed object must be a ReportDocument or the cast throws. The using disposes it
            // when rendering ends, so the caller cannot use the document after this method
            // returns.
            using (ReportDocument rpt = (ReportDocument)reportObject)
            {
                string methodName = string.Empty;
                this._logger.EntryMessage(this._className, methodName);

                ExportFormatType exportFormatType = ExportFormatType.NoFormat;
                ExcelFormatOptions excelOptions = new ExcelFormatOptions();
                KSReportDefinitionBase.ReportFormatEnum repOutputType = report.ReportDetails.OutputFormat;
                switch (repOutputType)
                {
                    case KSReportDefinitionBase.ReportFormatEnum.TEXT:
                        exportFormatType = ExportFormatType.Text;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.PDF:
                        exportFormatType = ExportFormatType.PortableDocFormat;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.HTML3:
                        if (report.Description.Contains("3.2"))
                        {
                            exportFormatType = ExportFormatType.HTML40;
                        }
                        else
                        {
                            exportFormatType = ExportFormatType.HTML32;
                        }

                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.HTML1:
                    case KSReportDefinitionBase.ReportFormatEnum.HTML2:
                        exportFormatType = ExportFormatType.HTML40;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.EXCEL1:
                    case KSReportDefinitionBase.ReportFormatEnum.EXCEL2:
                    case KSReportDefinitionBase.ReportFormatEnum.EXCEL:
                    case KSReportDefinitionBase.ReportFormatEnum.EXCEL3:
                    case KSReportDefinitionBase.ReportFormatEnum.EXCEL4:
                        // ExcelUseConstantColumnWidth: Retrieves a value indicating whether columns widths are same or not
                        excelOptions.ExcelUseConstantColumnWidth = false;
                        excelOptions.ExcelAreaType = AreaSectionKind.WholeReport;
                        excelOptions.ShowGridLines = true;
                        exportFormatType = ExportFormatType.Excel;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.XLSX:
                    case KSReportDefinitionBase.ReportFormatEnum.EXCELOPENXML:
                        excelOptions.ExcelUseConstantColumnWidth = false;
                        excelOptions.ExcelAreaType = AreaSectionKind.WholeReport;
                        excelOptions.ShowGridLines = true;
                        exportFormatType = ExportFormatType.ExcelWorkbook;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.TAB:
                        exportFormatType = ExportFormatType.TabSeperatedText;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.RPT:
                        exportFormatType = ExportFormatType.CrystalReport;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.XML:
                        exportFormatType = ExportFormatType.Xml;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.CSV:
                    case KSReportDefinitionBase.ReportFormatEnum.CSV_PIPE:
                        // CSV and CSV_PIPE set up the document's own export options, destination
                        // file and separator in GetExportFormatType and later export through
                        // rpt.Export. CSV_DEFAULT skips that setup and goes to ExportToDisk with
                        // the engine's default CSV options.
                        exportFormatType = GetExportFormatType(report, rpt, repOutputType);
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.CSV_DEFAULT:
                        exportFormatType = ExportFormatType.CharacterSeparatedValues;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.RTF:
                        exportFormatType = ExportFormatType.EditableRTF;
                        break;
                    case KSReportDefinitionBase.ReportFormatEnum.WORD:
                    case KSReportDefinitionBase.ReportFormatEnum.DOC:
                        exportFormatType = ExportFormatType.WordForWindows;
                        break;
                    // Other formats (IMAGE, MHTML, PNG, JPG, SVG) leave exportFormatType as NoFormat
                    // and still reach ExportRequiredReport with that value.
                }

                // The output path is report.PrintFileName, which CreateOutput logs as the output
                // file path, not the ReportDetails.PrintFileName value it logs separately.
                this.ExportRequiredReport(exportFormatType, rpt, report.PrintFileName, repOutputType);

                this._logger.Info(this._className, methodName, string.Format("Exported Report: {0}; Export Format Type: {1}", report.PrintFileName, exportFormatType));
                this._logger.ExitMessage(this._className, methodName);
            }

            // Runs after the using block has disposed the document.
            GC.Collect();
        }

        /// <summary>
        /// Configures a CSV export straight to disk at report.PrintFileName: fields are wrapped in
        /// the double-quote delimiter and separated by "," for CSV or "|" for CSV_PIPE, in standard
        /// mode with report sections isolated and group sections exported. It returns
        /// CharacterSeparatedValues for both formats, which steers ExportRequiredReport onto the
        /// rpt.Export path that uses these options.
        /// </summary>
        private static ExportFormatType GetExportFormatType(KSOutReport report, ReportDocument rpt, KSReportDefinitionBase.ReportFormatEnum reportFormat)
        {
            DiskFileDestinationOptions options = new DiskFileDestinationOptions();
            options.DiskFileName = report.PrintFileName;
            rpt.ExportOptions.ExportDestinationType = ExportDestinationType.DiskFile;
            rpt.ExportOptions.DestinationOptions = options;
            rpt.ExportOptions.ExportFormatType = ExportFormatType.CharacterSeparatedValues;
            CharacterSeparatedValuesFormatOptions csvOption = new CharacterSeparatedValuesFormatOptions();
            csvOption.Delimiter = "\"";

            if (KSReportDefinitionBase.ReportFormatEnum.CSV.Equals(reportFormat))
            {
                csvOption.SeparatorText = ",";
            }
            else if (KSReportDefinitionBase.ReportFormatEnum.CSV_PIPE.Equals(reportFormat))
            {
                csvOption.SeparatorText = "|";
            }

            csvOption.ExportMode = CsvExportMode.Standard;
            csvOption.ReportSectionsOption = CsvExportSectionsOption.ExportIsolated;
            csvOption.GroupSectionsOption = CsvExportSectionsOption.Export;
            rpt.ExportOptions.FormatOptions = csvOption;
            return ExportFormatType.CharacterSeparatedValues;
        }

        /// <summary>
        /// ExportRequiredReport
        /// </summary>
        /// <param name="formatType">Export Format</param>
        /// <param name="rpt">Report Document</param>
        /// <param name="fileName">Export Reports Name</param>
        /// <param name="reportFormat">Report Output Format</param>
        public void ExportRequiredReport(ExportFormatType formatType, ReportDocument rpt, string fileName, KSReportDefinitionBase.ReportFormatEnum reportFormat)
        {
            string methodName = "ExportRequiredReport";
            _logger.EntryMessage(_className, methodName);

            // A CSV format other than CSV_DEFAULT relies on the ExportOptions set earlier by
            // GetExportFormatType, so fileName is not used on that path. Every other format,
            // including NoFormat, goes to ExportToDisk with fileName.
            if (formatType == ExportFormatType.CharacterSeparatedValues && !KSReportDefinitionBase.ReportFormatEnum.CSV_DEFAULT.Equals(reportFormat))
            {
                rpt.Export();
            }
            else
            {
                rpt.ExportToDisk(formatType, fileName);
            }

            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// GetReportConnectionInformation
        /// </summary>
        /// <param name="serverName">server name</param>
        /// <param name="databaseName">database name</param>
        /// <returns>ClientConnection</returns>
        public ClientConnection GetReportConnectionInformation(string serverName, string databaseName)
        {
            ClientConnection reportConnection = new ClientConnection();
            string methodName = "GetReportConnectionInformation";
            _logger.EntryMessage(_className, methodName);

            try
            {
                // On any DAO failure the error is logged and a new, empty ClientConnection is
                // returned rather than null.
                reportConnection = this._reportDAO.GetReportConnectionDetails(serverName, databaseName);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }

            _logger.ExitMessage(_className, methodName);

            return reportConnection;
        }

        /// <summary>
        /// GetCrystalReportTableQualifiedName
        /// </summary>
        /// <param name="requiredTable">table object</param>
        /// <param name="strRealDBName">database name</param>
        /// <param name="con">Client Connection</param>
        public void GetCrystalReportTableQualifiedName(Table requiredTable, string strRealDBName, ClientConnection con)
        {
            string methodName = "GetCrystalReportTableQualifiedName";
            _logger.EntryMessage(_className, methodName);
            string strLocation = string.Empty;

            try
            {
                strLocation = requiredTable.Location;
                // Only a table whose Location comes back empty is changed; a table with a location
                // keeps it untouched. Exceptions inside are logged and not rethrown.
                if (string.IsNullOrEmpty(strLocation))
                {
                    this._logger.Info(this._className, methodName, "Unable To read table location");
                    this._logger.Info(this._className, methodName, "Setting location manually to:" + strRealDBName + ".dbo." + requiredTable.Location);

                    strLocation = strRealDBName + ".dbo." + requiredTable.Location;
                    // The schema part is "dbo" unless the connection username contains "sysdba" or
                    // the database name contains the second tested marker, in which case it is
                    // "sysdba". Example: database "Sales" and user "sa" give "Sales.dbo." followed
                    // by the current Location value.
                    if (con.Username.Contains("sysdba") || strRealDBName.Contains("saleslogix"))
                    {
                        strLocation = strRealDBName + ".sysdba." + requiredTable.Location;
                    }

                    requiredTable.Location = strLocation;
                    int indexPosDot = strLocation.IndexOf(".");
                    int indexDBSplitter = strRealDBName.IndexOf("\\");
                    if (strLocation.Substring(indexPosDot) != strRealDBName && !string.IsNullOrEmpty(strLocation))
                    {
                        this._logger.Info(this._className, methodName, "Reports developed on another db, resetting db: ");
                        // IndexOf returns 0 only when the database name starts with a backslash,
                        // so only then is the location rewritten; every other name just gets a log
                        // line.
                        if (indexDBSplitter == 0)
                        {
                            this._logger.Info(this._className, methodName, "SQL Database");
                            requiredTable.Location = indexPosDot > 0 ? strRealDBName + strLocation.Substring(indexPosDot) : strRealDBName + "." + strLocation;
                        }
                        else
                        {
                            this._logger.Info(this._className, methodName, "NONSQL database");
                        }
                    }
                    else
                    {
                        this._logger.Info(this._className, methodName, "Leave db settings alone!");
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }

            this._logger.ExitMessage(this._className, methodName);
        }

        /// <summary>
        /// CreateOutput
        /// </summary>
        /// <param name="report">report object</param>
        public void CreateOutput(KSOutReport report)
        {
            string methodName = "CreateOutput";
            _logger.EntryMessage(_className, methodName);
            // strLastDSN is compared with each table's ServerName in processReport. Because a
            // string is passed by value, every processReport call, for the main report and for
            // each subreport, starts from this seed, and the first table compared with it is set
            // up.
            string strLastDSN = "%#$";
            string message = string.Empty;
            KSReportDetails repDetails = new KSReportDetails();
            // The runtime version from the application settings is used only for log lines, both
            // at the start and again in the catch block.
            string versionRuntime = ConfigurationManager.AppSettings["RuntimeVersion"];
            try
            {
                using (ReportDocument rpt = new ReportDocument())
                {
                    if (!string.IsNullOrEmpty(versionRuntime))
                    {
                        this._logger.Info(this._className, methodName, "Crystal Reports Runtime " + versionRuntime + " installed");
                        this._logger.Info(this._className, methodName, "KnowledgeSync is compatible with Crystal Reports Runtime " + CompatibleVersion);
                    }
                    else
                    {
                        this._logger.Info(this._className, methodName, "Cannot find any version of Crystal Reports Runtime installed");
                    }
                    this._logger.Info(this._className, methodName, "Report Definition File Path: " + report.ReportDetails.FileSpec);
                    this._logger.Info(this._className, methodName, "Report Definition File Name: " + report.ReportDetails.Name);
                    this._logger.Info(this._className, methodName, string.IsNullOrEmpty(report.ReportDetails.PrintFileName) ? "Report Definition Output File Name: " + "\"Output file name blank\"" : "Report Definition Output File Name: " + report.ReportDetails.PrintFileName);
                    this._logger.Info(this._className, methodName, string.Format("Report Output Format: {0}", report.ReportDetails.OutputFormat));
                    this._logger.Info(this._className, methodName, "Report Output File Path: " + report.PrintFileName);
                    // Order matters: processReport loads the file and sets the table connections,
                    // parameters are set only after the load, subreports are then connected, and
                    // rendering comes last because RenderReport disposes rpt.
                    this.processReport(report, rpt, strLastDSN);
                    // The first data-source connection is turned into a prefix for the error text.
                    // Example: a server "SRV1" and database "Sales" give "Server Name: SRV1 |
                    // Database: Sales | "; the database part is dropped when it is empty or equal
                    // to the server name, and IsOdbc, set by processReport, switches the label to
                    // "ODBC DSN".
                    if (rpt != null && rpt.DataSourceConnections.Count > 0)
                    {
                        IConnectionInfo dsn = rpt.DataSourceConnections[0];
                        message = (report.ReportConnection.IsOdbc ? "ODBC DSN" : "Server Name") + ": " + dsn.ServerName + " " + (string.IsNullOrEmpty(dsn.DatabaseName) || dsn.DatabaseName == dsn.ServerName ? string.Empty : "| Database: " + dsn.DatabaseName) + " | ";
                    }

                    // sets the the report parameters
                    this._logger.Info(this._className, methodName, "Processing Report Parameters");
                    this.SetReportParameters(report, rpt);
                    this._logger.Info(this._className, methodName, "Completed the Processing of Report Parameters");
                    this._logger.Info(this._className, methodName, "Processing SubReports");
                    Subreports subrpts = rpt.Subreports;
                    if (subrpts.Count > 0)
                    {
                        // ProcessSubReports can replace report.ReportConnection when
                        // KeepReportConnection is set, so the connection on report may differ
                        // after this call.
                        this.ProcessSubReports(subrpts, report, strLastDSN);
                    }

                    this._logger.Info(this._className, methodName, "Completed Processing SubReports");
                    this._logger.Info(this._className, methodName, "Processing the rendering of report");
                    // RenderReport disposes rpt inside its own using, so nothing after this line
                    // may use the document.
                    this.RenderReport(report, rpt);
                    this._logger.Info(this._className, methodName, "Completed the Processing of rendering of report");
                }

                GC.Collect();
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(versionRuntime))
                {
                    this._logger.Error(this._className, methodName, "Crystal Reports Runtime " + versionRuntime + " installed");
                    this._logger.Error(this._className, methodName, "KnowledgeSync is compatible with Crystal Reports Runtime " + CompatibleVersion);
                }
                else
                {
                    this._logger.Error(this._className, methodName, "Cannot find any version of Crystal Reports Runtime installed");
                }
                this._logger.Error(this._className, methodName, ex);
                // Every failure is rethrown as a new Exception whose message begins with the
                // connection prefix built above; the text "Failed to open the connection.\r" is
                // removed from the inner message, and the original exception is kept as
                // InnerException.
                throw new Exception(message + " " + ex.Message.Replace("Failed to open the connection.\r", string.Empty), ex);
            }

            this._logger.ExitMessage(this._className, methodName);
        }

        /// <summary>
        /// ProcessSubReports
        /// </summary>
        /// <param name="subrpts">list of sub reports</param>
        /// <param name="report">report object</param>
        /// <param name="strLastDSN">last dsn</param>
        public void ProcessSubReports(Subreports subrpts, KSOutReport report, string strLastDSN)
        {
            string methodName = "ProcessSubReports";
            _logger.EntryMessage(_className, methodName);
            // The main connection is captured before the loop so it can be restored before each
            // subreport under KeepReportConnection.
            ClientConnection mainConnection = report.ReportConnection;
            foreach (ReportDocument rpt in subrpts)
            {
                // Only documents the engine flags as subreports are processed; each is passed with
                // isSubreport true, so processReport does not load a file into it and works on the
                // tables it already holds.
                if (rpt.IsSubreport)
                {
                    string subReportName = rpt.Name;
                    this._logger.Info(this._className, methodName, "Processing SubReport" + subReportName);
                    // With KeepReportConnection, the report's connection is replaced by the
                    // subreport's own connection when one is stored. The main connection is put
                    // back before each subreport, so later subreports without their own
                    // connection use it; the caller sees the last one assigned.
                    if (report.ReportDetails.KeepReportConnection)
                    {
                        report.ReportConnection = mainConnection;
                        report.ReportConnection = FindClientConnectionByReportName(report, rpt.Name);
                        this.processReport(report, rpt, strLastDSN, true);
                    }
                    else
                    {
                        this.processReport(report, rpt, strLastDSN, true);
                    }
                }
            }

            this._logger.ExitMessage(this._className, methodName);
        }

        /// <summary>
        /// FindClientConnectionByReportName
        /// </summary>
        /// <param name="outReport">KSOutReport object</param>
        /// <param name="reportName">report name</param>
        /// <returns>ClientConnection</returns>
        private ClientConnection FindClientConnectionByReportName(KSOutReport outReport, string reportName)
        {
            // Matches the subreport by exact, case-sensitive name and takes the first match.
            // Without a matching entry, or when the entry has no Connection, the current report
            // connection is returned, which ProcessSubReports has just reset to the main one.
            var subReportDetails = outReport.ReportDetails.SubReports.FirstOrDefault(x => x.Name == reportName);

            if (subReportDetails != null && subReportDetails.Connection != null)
            {
                return subReportDetails.Connection;
            }

            return outReport.ReportConnection;
        }

        /// <summary>
        /// processReport
        /// </summary>
        /// <param name="report">report object</param>
        /// <param name="crRpt">crystal report document</param>
        /// <param name="strLastDSN">last dsn</param>
        /// <param name="isSubreport">flag indicating whether the report is sub-report or not</param>
        public void processReport(KSOutReport report, ReportDocument crRpt, string strLastDSN, bool isSubreport = false)
        {
            // An empty FileSpec makes this method do nothing: no load, no connection setup and no
            // VerifyDatabase, for a main report or a subreport alike.
            KSReportDetails details = report.ReportDetails;

            if (!string.IsNullOrEmpty(details.FileSpec))
            {
                if (!isSubreport)
                {
                    string fileSpec = details.FileSpec;
                    crRpt.Load(fileSpec);
                }
                
                CrystalDecisions.CrystalReports.Engine.Tables tables = crRpt.Database.Tables;
                if (tables != null && tables.Count > 0)
                {
                    foreach (CrystalDecisions.CrystalReports.Engine.Table requiredTable in tables)
                    {
                        ClientConnection connection = new ClientConnection();
                        TableLogOnInfo tableLogOnInfo = requiredTable.LogOnInfo;
                        ConnectionInfo connectionInfo = tableLogOnInfo.ConnectionInfo;
                        // A table whose ServerName equals the last one handled is skipped.
                        // Example: tables on servers A, A, B handle the first and third, and
                        // strLastDSN takes the server name as read, before any change.
                        if (tableLogOnInfo != null && !strLastDSN.Equals(tableLogOnInfo.ConnectionInfo.ServerName))
                        {
                            strLastDSN = tableLogOnInfo.ConnectionInfo.ServerName;
                            connection = report.ReportConnection;
                            NameValuePairs2 atrtributeCollection = connectionInfo.Attributes.Collection;

                            bool isOdbc = false;

                            // A table counts as ODBC when its "Database DLL" value contains "odbc"
                            // in lower case; the search stops at the first match.
                            foreach (NameValuePair2 nameValuePair2 in atrtributeCollection)
                            {
                                if (nameValuePair2.Name.ToString() == "Database DLL" && nameValuePair2.Value.ToString().Contains("odbc"))
                                {
                                    isOdbc = true;
                                    break;
                                }
                            }

                            if (isOdbc)
                            {
                                // IsOdbc is set on the shared connection object, and CreateOutput
                                // reads it later for the label in its error text.
                                report.ReportConnection.IsOdbc = true;
                                _logger.Info(_className, "processReport", "Connection Type: ODBC");

                                // The database name comes from ReportConnection.Database, then
                                // from GetODBCDatabaseInfoForReport for the DSN, then from the DSN
                                // itself. Example: an empty Database and DSN "SalesDSN" give
                                // whatever the lookup returns, or "SalesDSN" if it returns
                                // nothing.
                                string dsn = connection.Database;
                                bool isDsnEmpty = false;

                                if (string.IsNullOrEmpty(dsn))
                                {
                                    dsn = _rptComFeat.GetODBCDatabaseInfoForReport(report.ReportConnection.Dsn);

                                    if (string.IsNullOrEmpty(dsn))
                                    {
                                        isDsnEmpty = true;
                                    }                               
                                }

                                // All attributes of the connection info are cleared before the
                                // fields are set, so the driver attributes read from the file do
                                // not carry into the applied logon.
                                connectionInfo.Attributes.Collection.Clear();
                                connectionInfo.DatabaseName = (!isDsnEmpty) ? dsn : report.ReportConnection.Dsn;

                                if (string.IsNullOrEmpty(report.ReportConnection.Username) && string.IsNullOrEmpty(report.ReportConnection.Password))
                                {
                                    _logger.Info(_className, "processReport", "Authentication Type: Integrated Security");
                                    connectionInfo.IntegratedSecurity = true;
                                }
                                else
                                {
                                    _logger.Info(_className, "processReport", "Authentication Type: Not Integrated Security");
                                    connectionInfo.IntegratedSecurity = false;
                                    connectionInfo.UserID = AESCryption.DecryptStringAES(report.ReportConnection.Username);
                                    connectionInfo.Password = AESCryption.DecryptStringAES(report.ReportConnection.Password);
                                }

                                // The server name is replaced by the DSN only when one is stored;
                                // otherwise the server name read from the file stays.
                                if (!string.IsNullOrEmpty(report.ReportConnection.Dsn))
                                {
                                    connectionInfo.ServerName = report.ReportConnection.Dsn;
                                }

                                tableLogOnInfo.ConnectionInfo = connectionInfo;
                                requiredTable.ApplyLogOnInfo(tableLogOnInfo);

                                // As in SetReportLogonProperties, the connectivity result is only
                                // logged and the password is never written out.
                                if (!requiredTable.TestConnectivity())
                                {
                                    if (!connectionInfo.IntegratedSecurity)
                                    {
                                        _logger.Error(_className, "processReport", "Test connectivity - Failed");
                                        _logger.Error(_className, "processReport", "Connection Server Name: " + connectionInfo.ServerName);
                                        _logger.Error(_className, "processReport", "Connection Database Name: " + connectionInfo.DatabaseName);
                                        _logger.Error(_className, "processReport", "Connection User ID: " + connectionInfo.UserID);
                                    }
                                    else
                                    {
                                        _logger.Error(_className, "processReport", "Test connectivity for Integrated Security - Failed");
                                    }
                                }
                                else
                                {
                                    _logger.Info(_className, "processReport", "Test Connectivity - Successful");
                                    _logger.Info(_className, "processReport", "Connection Server Name: " + connectionInfo.ServerName);
                                    _logger.Info(_className, "processReport", "Connection Database Name: " + connectionInfo.DatabaseName);

                                    if (!connectionInfo.IntegratedSecurity)
                                    {
                                        _logger.Info(_className, "processReport", "User ID: " + connectionInfo.UserID);
                                    }
                                }

                                // The dsn passed here is the value found before the fallback, so
                                // it can be empty even when DatabaseName was set to the DSN.
                                this.GetCrystalReportTableQualifiedName(requiredTable, dsn, connection);
                            }
                            else
                            {
                                // For a non-ODBC table the logon of every table in crRpt is set,
                                // not only the current one.
                                this.SetReportLogonProperties(report, crRpt);
                            }
                        }
                    }

                    try
                    {
                        // VerifyDatabase runs once after all tables have been handled. Any failure
                        // whose message lacks "Log on failed" is rethrown to the caller, which for
                        // CreateOutput ends in its catch block.
                        crRpt.VerifyDatabase();
                        _logger.Info(_className, "processReport", "VerifyDatabase - Successful");
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.Contains("Log on failed"))
                        {
                            throw;
                        }
                        else
                        {
                            // On a logon failure with stored credentials, the credentials are
                            // cleared and the report is processed again, which leads to integrated
                            // security. The retry runs at most once, because the cleared
                            // credentials fail this test. The stored credentials on the shared
                            // connection are lost for the rest of the run. The subreport flag is
                            // passed on, so a subreport is not reloaded with the main FileSpec.
                            if (!string.IsNullOrEmpty(report.ReportConnection.Username) && !string.IsNullOrEmpty(report.ReportConnection.Password))
                            {
                                report.ReportConnection.Username = string.Empty;
                                report.ReportConnection.Password = string.Empty;
                                this.processReport(report, crRpt, strLastDSN, isSubreport);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts date time string value, from the format as such; {d'1899-12'} to 1899-12-01, for all the known date and time views.
        /// </summary>
        /// <param name="date">The value to be converted</param>
        /// <returns>The converted value</returns>
        private string ConvertToDateTime(string date)
        {
            // Strips one leading "{" and one trailing "}" when both are present, so "{X}" becomes
            // "X"; other text, and null or empty input, goes to
            // DateCalculation.TranslateDateVariable unchanged. The result is a string, which
            // callers add as is or parse into a DateTime.
            string convertedDateTime = date;
            if (!string.IsNullOrEmpty(convertedDateTime) && convertedDateTime.StartsWith("{") && convertedDateTime.EndsWith("}"))
            {
                convertedDateTime = convertedDateTime.Remove(0, 1);
                convertedDateTime = convertedDateTime.Remove(convertedDateTime.Length - 1, 1);
            }

            return DateCalculation.TranslateDateVariable(convertedDateTime);
        }

        #endregion Private Methods
    }
}
