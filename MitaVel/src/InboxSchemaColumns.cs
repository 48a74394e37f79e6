/*
 * Describes one column's name, data type, nullability and optional maximum length.
 */
namespace MitaVel
{
    public class InboxSchemaColumns
    {
        public string ColummnName { get; set; }
        public string DataType { get; set; }
        public bool IsNullable { get; set; }
        public int? MaxLength { get; set; }
    }
}
