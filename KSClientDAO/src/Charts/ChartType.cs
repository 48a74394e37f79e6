namespace KSClientDAO.Charts
{
    /// <summary>
    /// Chart types by the title-cased name stored in the chart parameters ({type}). Only Bar,
    /// Column and Pie have builders; the others parse but build nothing.
    /// </summary>
    public enum ChartType
    {
        Bar,
        Column,
        Pie,
        Line,
        Area,
        Scatter,
        Gauge
    }
}
