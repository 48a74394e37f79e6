/*
 * Extends KSEntity with an App property reading and writing one private KS_Application field.
 */
namespace MitaVel
{
    public class KSPermissions:KSEntity
    {
        private KS_Application _app;

        public KS_Application App
        {
            get { return _app; }
            set { _app = value; }
        }
        
    }
}
