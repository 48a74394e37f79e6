namespace WelraBex.Entities
{
    /// <summary>
    /// One selectable ERP record for the designer's lists: its code, display texts and (for
    /// entities keyed by an integer "ID") its id. As a key set, the fields hold the names of the
    /// entity properties to read instead.
    /// </summary>
    public class Entity
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string AnotherDescription { get; set; }
        public string CompleteDescription { get; set; }
    }
}
