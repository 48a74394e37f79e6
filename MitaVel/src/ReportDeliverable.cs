/*
 * Report deliverable that wraps one report's details. The constructor makes Report non-null until
 * a caller replaces it.
 */
using Newtonsoft.Json;


namespace MitaVel
{
    public class ReportDeliverable : KSEntity, IDeliverable
    {
        /// <summary>
        /// DeliverableType is fixed per class, so it identifies the subtype without a stored field.
        /// </summary>
        public DeliverableTypes DeliverableType => DeliverableTypes.Report;
        public int DeliverableOrder { get; set; } = -1;
        private KSReportDetails _report;

        public ReportDeliverable()
        {
            _report = new KSReportDetails();
        }

        [JsonProperty(PropertyName = "report")]
        public KSReportDetails Report
        {
            get { return _report; }
            set { _report = value; }
        }
    }
}
