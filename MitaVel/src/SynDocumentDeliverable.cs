/*
 * Deliverable that holds document mapping definitions for a server id. It counts as aggregate when
 * any of its definitions does.
 */
using System.Collections.Generic;
using MitaVel.Synergy;
using Newtonsoft.Json;

namespace MitaVel
{
    public class SynDocumentDeliverable : DeliverableBase, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.SynDocument;
        public int DeliverableOrder { get; set; } = -1;

        private List<SynDocumentDefinition> _mappingInfosList;
        /// <summary>
        /// Starts the list empty so that IsAggregate can iterate it.
        /// </summary>
        public SynDocumentDeliverable()
        {
            MappingInfoList = new List<SynDocumentDefinition>();
        }

        public int SynergyServerId
        {
            get;
            set;
        }

        public List<SynDocumentDefinition> MappingInfoList
        {
            get { return _mappingInfosList; }
            set { _mappingInfosList = value; }
        }

        /// <summary>
        /// Scans the whole list without stopping. It returns true if at least one definition is
        /// aggregate and false for an empty list; the list must be non-null.
        /// </summary>
        public bool IsAggregate
        {
            get
            {
                bool synAggregate = false;
                foreach (SynDocumentDefinition def in _mappingInfosList)
                {
                    if (def.IsAggregate)
                    {
                        synAggregate = def.IsAggregate;
                    }
                }
                return synAggregate;
            }
        }
    }
}
