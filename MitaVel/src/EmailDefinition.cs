/*
 * Holds two plain data shapes for email events. EmailDefinition describes the event, its source
 * section and package, its target and which content to send, while EmailReports describes one
 * report file with its section and package.
 */
namespace MitaVel
{
    /// <summary>
    /// This is the parent class containing all the common descriptions of an email.exe event type.
    /// </summary>
    public class EmailDefinition
    {
        public bool Complete { get; set; }
        public int Status { get; set; }
        public string Description { get; set; }
        public int Section { get; set; }
        public int Section_Id { get; set; }
        public int Package_Id { get; set; }
        public int Target_Section { get; set; }
        public int Target_Id { get; set; }
        public bool Email_File { get; set; }
        public bool Email_Reports { get; set; }
        public bool Email_Wait { get; set; }
        public int Email_Id { get; set; }
    }

    /// <summary>
    /// Status here is a bool, unlike the int Status on EmailDefinition, so values cannot be copied
    /// between the two classes without conversion.
    /// </summary>
    public class EmailReports
    {
        public bool Complete { get; set; }
        public bool Status { get; set; }
        public string Description { get; set; }
        public int Section { get; set; }
        public int Section_Id { get; set; }
        public int Package_Id { get; set; }
        public int Report_ID { get; set; }
        public string FileName { get; set; }
    }
}
