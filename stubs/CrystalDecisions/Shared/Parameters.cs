// Stand-in for the parameter types of CrystalDecisions.Shared (Crystal Reports runtime, not served):
// plain holders for the report parameters KSCrystalReportExecutor reads and fills.
using System.Collections;
using System.Collections.Generic;

namespace CrystalDecisions.Shared
{
    public enum ParameterValueKind
    {
        NumberParameter,
        CurrencyParameter,
        BooleanParameter,
        DateParameter,
        StringParameter,
        DateTimeParameter,
        TimeParameter
    }

    public enum DiscreteOrRangeKind
    {
        DiscreteValue,
        RangeValue,
        DiscreteAndRangeValue
    }

    public abstract class ParameterValue
    {
    }

    public class ParameterDiscreteValue : ParameterValue
    {
        public object Value { get; set; }
    }

    public class ParameterRangeValue : ParameterValue
    {
        public object StartValue { get; set; }
        /// <summary>
        /// Only the two ends are held here, whereas the Crystal Reports class also has
        /// LowerBoundType and UpperBoundType, which say whether each end is included.
        /// </summary>
        public object EndValue { get; set; }
    }

    public class ParameterValues : IEnumerable<ParameterValue>
    {
        private readonly List<ParameterValue> _values = new List<ParameterValue>();

        public int Count { get { return _values.Count; } }
        public ParameterValue this[int index] { get { return _values[index]; } }

        public void Add(ParameterValue value)
        {
            _values.Add(value);
        }

        public void AddValue(object value)
        {
            _values.Add(new ParameterDiscreteValue { Value = value });
        }

        public IEnumerator<ParameterValue> GetEnumerator() { return _values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ParameterField
    {
        public string Name { get; set; }
        public string PromptText { get; set; }
        public ParameterValueKind ParameterValueType { get; set; }
        public DiscreteOrRangeKind PromptingType { get; set; }
        public bool EnableAllowMultipleValue { get; set; }
        public bool IsOptionalPrompt { get; set; }
        public ParameterValues CurrentValues { get; } = new ParameterValues();
        public ParameterValues DefaultValues { get; } = new ParameterValues();
    }

    public class ParameterFields : IEnumerable<ParameterField>
    {
        /// <summary>
        /// With no Add method, this collection stays empty in this stub, whereas the Crystal
        /// Reports ParameterFields lets fields be added.
        /// </summary>
        private readonly List<ParameterField> _fields = new List<ParameterField>();

        public int Count { get { return _fields.Count; } }
        public ParameterField this[int index] { get { return _fields[index]; } }

        public IEnumerator<ParameterField> GetEnumerator() { return _fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
