/*
 * Folder entity for the application tree: the constructor sets its Type to Folder and gives it an
 * empty child list, and the fields hold owner, section, end-node, code, description and connection
 * values through plain accessors.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using GarbeTec;

using JsonSubTypes;
using KSEnum;


namespace MitaVel
{
    /// <summary>
    /// This class create the model of KSEntity Folder.
    /// This class contains all model of parameter of KSEntity Folder.
    /// </summary>
    public class KSFolder : KSApplicationBase
    {

        public KSFolder()
        {
            // KSEntity starts every entity as Default, so without this a folder would report the
            // Default type.
            _type = EntityTypes.Folder;
            // Writing the field directly bypasses the Items setter, so no child ParentId update
            // runs here.
            _items = new List<KSEntity>();

        }

        private int connection_id;

        private int owner_id;

        public int Owner_id
        {
            get { return owner_id; }
            set { owner_id = value; }
        }

        private int section;

        public int Section
        {
            get { return section; }
            set { section = value; }
        }

        private int end_node;

        public int End_node
        {
            get { return end_node; }
            set { end_node = value; }
        }

        private string icode;

        public string Icode
        {
            get { return icode; }
            set { icode = value; }
        }

        private string description;

        public string Description
        {
            get { return description; }
            set { description = value; }
        }


        public int ConnectionId { get { return connection_id; } set { connection_id = value; } }

    }
}
