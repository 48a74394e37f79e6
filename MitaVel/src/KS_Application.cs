/*
 * ConnectionId and ConnectionDesc read and write through the Connection object rather than storing
 * values, so the order in which callers set them matters. The other members are plain stored
 * fields. The constructor sets the node type, the six section children and an empty connection.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MitaVel
{
    /// <summary>
    /// Application record, keyed by Ukey.
    /// An application entry. It carries its connection and a fixed set of section nodes in which
    /// its definitions are grouped.
    /// </summary>
    public class KS_Application : KSApplicationBase
    {
        [JsonProperty("connection")]
        public ClientConnection Connection { get; set; }

        public int ConnectionId
        {
            get
            {
                // Returns -1 when Connection is null, for example after a payload sets connection
                // to null; otherwise returns the connection's own Id.
                if (Connection == null) { return -1; } else { return Connection.Id; }
            }
            set
            {
                // Replaces the whole connection with a new object holding only the id, so a
                // description set earlier is lost; set ConnectionId before ConnectionDesc.
                Connection = new ClientConnection();
                Connection.Id = value;
            }
        }

        public string ConnectionDesc
        {
            get
            {
                if (Connection == null) { return null; }
                else { return Connection.Text; }
            }
            set
            {
                // Writes into the existing Connection, so Connection must be non-null. The
                // constructor supplies one, but after a null assignment this setter throws
                // NullReferenceException.
                Connection.Text = value;
            }
        }

        public string Name { get; set; }
        public bool IsActive { get; set; }

        int connection_id = 0;
        int owner_id = 0;
        int section = 0;
        int end_node = 0;
        string icode, description;


        public int Owner_id { get { return owner_id; } set { owner_id = value; } }
        public int Section { get { return section; } set { section = value; } }
        public int End_node { get { return end_node; } set { end_node = value; } }
        public string Icode { get { return icode; } set { icode = value; } }
        public string Description { get { return description; } set { description = value; } }

        /// <summary>
        /// Uses its own backing field, unrelated to Connection; the false argument makes any use a
        /// compiler warning, not an error.
        /// </summary>
        [Obsolete("Connection_id is deprecated, please use ConnectionId", false)]
        public int Connection_id { get { return connection_id; } set { connection_id = value; } }

        public KS_Application()
        {
            _type = EntityTypes.Application;
            // Ids 1 to 6 identify the fixed sections, each typed by EntityTypes and created with
            // Items set to null.
            _items = new List<KSEntity>() {
                new KSEntity(){ Id=1,Text="Queries",Items = null,Type=EntityTypes.QueryDefinitions,ImageUrl = "Content/web/event/query-2.png"},
                new KSEntity(){ Id=2,Text="Events",Items = null,Type=EntityTypes.EventDefinitions,ImageUrl = "Content/web/event/event-2.png"},
                new KSEntity(){ Id=3,Text="Charts",Items = null,Type=EntityTypes.ChartDefinitions,ImageUrl = "Content/web/event/bar-chart-2.png"},
                new KSEntity(){ Id=4,Text="Reports",Items = null,Type=EntityTypes.ReportDefinitions,ImageUrl = "Content/web/event/report-2.png"},
                new KSEntity(){ Id=5,Text="Web API",Items = null,Type=EntityTypes.WebAPI,ImageUrl = "Content/web/event/web-api-2.png"},
                new KSEntity(){ Id=6,Text="Basic Scripts",Items = null,Type=EntityTypes.Scripts,ImageUrl = "Content/web/event/script-2.png"}
            };

            Connection = new ClientConnection();
        }
    }
}
