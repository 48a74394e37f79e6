using System;

namespace MitaVel
{
    public class JobStream
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is new.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is new; otherwise, <c>false</c>.
        /// </value>
        public bool IsNew { get; set; }
        public Int32 ID { get; set; }
        public string Description { get; set; }
        public Boolean Active { get; set; }
        /// <summary>
        /// Defaults to 0 when never assigned, like ID.
        /// </summary>
        public Int32 SQLObject_Id { get; set; }
        public string Mapping { get; set; }
        public string MappingType { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Nullable, so a record without audit data holds null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Changed_DT { get; set; }
        public string Changed_User { get; set; }
        public DateTime? Created_DT { get; set; }
        public string Created_User { get; set; }
        public string Changed_Version { get; set; }
        public string Created_Version { get; set; }
        public Boolean CanBeEdited { get; set; }
    }
}
