/*
 * Holds the chart settings that are deserialized from the JObject built in
 * ChartBuilder.ParseToChartParameters.
 */
namespace KSClientDAO.Charts
{
    public class ChartParameters
    {
        private string title;
        private string xAxis;
        private string yAxis;

        public int Application { get; set; }
        public string Format { get; set; }
        public bool Multicolor { get; set; }
        public string Style { get; set; }

        /// <summary>
        /// Title, XAxis and YAxis turn the literal text "undefined" into an empty string, so unset
        /// labels render blank. Their setters call ToString on the value, so it must be non-null.
        /// </summary>
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value.ToString() == "undefined" ? "" : value;
            }
        }

        /// <summary>
        /// ColumnBuilder reads this without a null check, so a parameter string without a type
        /// fails there.
        /// </summary>
        public string Type { get; set; }

        public string XAxis
        {
            get
            {
                return xAxis;
            }
            set
            {
                xAxis = value.ToString() == "undefined" ? "" : value;
            }
        }

        public string YAxis
        {
            get
            {
                return yAxis;
            }
            set
            {
                yAxis = value.ToString() == "undefined" ? "" : value;
            }
        }
    }
}
