/*
 * Records who created and last modified a record, when, and under which version strings, through
 * plain get/set properties over private fields. The two dates are nullable, so an unrecorded time
 * stays null and is not confused with a default date. KSVersion is a separate pair of a code and
 * its value.
 */
using System;

namespace MitaVel
{
    public class HistoryItem
    {
        private String createdBy;

        public String CreatedBy
        {
            get { return createdBy; }
            set { createdBy = value; }
        }
        private String modifiedBy;

        public String ModifiedBy
        {
            get { return modifiedBy; }
            set { modifiedBy = value; }
        }
        /// <summary>
        /// Nullable so that "never recorded" stays null and is not read as DateTime.MinValue.
        /// </summary>
        private DateTime? createDate;

        public DateTime? CreateDate
        {
            get { return createDate; }
            set { createDate = value; }
        }
        private DateTime? modifiedDate;

        public DateTime? ModifiedDate
        {
            get { return modifiedDate; }
            set { modifiedDate = value; }
        }

        private String created_version;
        public String Created_version
        {
            get { return created_version; }
            set { created_version = value; }
        }

        private String modified_version;

        public String Modified_version
        {
            get { return modified_version; }
            set { modified_version = value; }
        }
    }

    /// <summary>
    /// Pairs a version code with its value; both are unvalidated strings.
    /// </summary>
    public class KSVersion
    {
        public String Code { get; set; }
        public String CodeValue { get; set; }
    }
}
