namespace KSContracts
{
    /// <summary>
    /// One row whose credential columns are re-encrypted: its id and up to five column values.
    /// </summary>
    public class EntityToEncrypt
    {
        public int Id { get; set; }
        public string Column1 { get; set; }
        public string Column2 { get; set; }
        public string Column3 { get; set; }
        public string Column4 { get; set; }
        public string Column5 { get; set; }
    }
}
