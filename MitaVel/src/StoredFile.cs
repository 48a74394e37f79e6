namespace MitaVel {
	using System;

	/// <summary>
	/// Stored File class
	/// </summary>
	public class StoredFile : KSEntity {

        /// <summary>
        /// File Unique Row ID in database
        /// </summary>
		public Int32 Owner_ID { get; set; }

        /// <summary>
        /// File Element Type, see ElementType enum
        /// </summary>
		public KSEnum.ElementType ElementType { get; set; }

        /// <summary>
        /// File path. Starts with \\\\ to indicate network share
        /// </summary>
		public String Filespec { get; set; }

        /// <summary>
        /// Name of original file
        /// </summary>
		public String Filename { get; set; }

        /// <summary>
        /// Byte array with the file content
        /// </summary>
		public Byte[] Content { get; set; }

	}
}
