namespace MitaVel
{
    /// <summary>
    /// Application record, keyed by Ukey.
    /// </summary>
    public class KS_Application : KSEntity
    {
        public string Ukey { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }
}
