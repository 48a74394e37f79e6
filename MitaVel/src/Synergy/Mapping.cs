/*
 * MappingInfo names a list of Field entries; each Field has a name, FName, description, label,
 * currency and text plus a Mandatory flag, and SynWorkflowDefinition carries one MappingInfo.
 */
using System.Collections.Generic;

namespace MitaVel.Synergy
{
    public class MappingInfo
    {
        public string Name { get; set; }
        public List<Field> Fields { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        public string FName { get; set; }
        public string Description { get; set; }
        public bool Mandatory { get; set; }
        public string Label { get; set; }
        public string Currency { get; set; }
        public string Text { get; set; }
    }
}
