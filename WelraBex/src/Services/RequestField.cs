namespace WelraBex.Services
{
    /// <summary>
    /// A form field the designer offers for a Synergy request or document: its caption, the
    /// entity property it fills, whether it is mandatory or read-only, its default and its
    /// selection values.
    /// </summary>
    public class RequestField
    {
        public int Id { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public string Property { get; set; }
        public string DataType { get; set; }
        public string Default { get; set; }
        public string Value { get; set; }
        public bool Mandatory { get; set; }
        public bool Readonly { get; set; }
        public string[] SelectionValues { get; set; }
    }
}
