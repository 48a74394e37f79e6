using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MitaVel;
using MitaVel.Synergy;

namespace WelraBex
{
    /// <summary>
    /// Reads the mapping XML a Synergy deliverable stores (SynParam.SynXML): the root names the
    /// mapping and each child element is one field, for example
    /// &lt;Request&gt;&lt;rSynType description="Leave" mandatory="true"&gt;12&lt;/rSynType&gt;&lt;/Request&gt;.
    /// A field's name is its "name" attribute or else its element name; its text is the element's
    /// text; fname, description, label, currency and mandatory are read from attributes of those
    /// names (any letter case).
    /// </summary>
    public static class SynergyHelper
    {
        public static MappingInfo GetMappingInfo(string xml)
        {
            var mapping = new MappingInfo { Fields = new List<Field>() };
            if (string.IsNullOrWhiteSpace(xml))
                return mapping;

            var root = XElement.Parse(xml);
            mapping.Name = Attribute(root, "name") ?? root.Name.LocalName;
            foreach (var element in root.Elements())
            {
                mapping.Fields.Add(new Field
                {
                    Name = Attribute(element, "name") ?? element.Name.LocalName,
                    FName = Attribute(element, "fname"),
                    Description = Attribute(element, "description"),
                    Label = Attribute(element, "label"),
                    Currency = Attribute(element, "currency"),
                    Mandatory = IsTrue(Attribute(element, "mandatory")),
                    Text = element.Value
                });
            }
            return mapping;
        }

        /// <summary>Fills each workflow definition's MappingInfo from its stored XML.</summary>
        public static void BuildDeliverableToObject(SynWorkFlowDeliverable deliverable)
        {
            if (deliverable == null || deliverable.MappingInfoList == null)
                return;
            foreach (var definition in deliverable.MappingInfoList)
            {
                if (definition.SynParam != null)
                    definition.MappingInfo = GetMappingInfo(definition.SynParam.SynXML);
            }
        }

        /// <summary>Fills each document definition's MappingInfo from its stored XML.</summary>
        public static void BuildDeliverableDocToObject(SynDocumentDeliverable deliverable)
        {
            if (deliverable == null || deliverable.MappingInfoList == null)
                return;
            foreach (var definition in deliverable.MappingInfoList)
            {
                if (definition.SynParam != null)
                    definition.MappingInfo = GetMappingInfo(definition.SynParam.SynXML);
            }
        }

        private static string Attribute(XElement element, string name)
        {
            var attribute = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return attribute == null ? null : attribute.Value;
        }

        private static bool IsTrue(string value)
        {
            return value != null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
        }
    }
}
