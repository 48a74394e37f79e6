/*
 * Holds one file's settings. Only ASCII, Section_ID and FileName carry explicit JSON names; the
 * other properties use the serializer's default naming.
 */
namespace MitaVel
{
	public class FileDefinition : KSEntity
	{

		public int ID { get; set; }

		[Newtonsoft.Json.JsonPropertyAttribute("ascii")]
		public bool ASCII { get; set; }

		public bool OVERWRITE { get; set; }

		public int Section { get; set; }

		[Newtonsoft.Json.JsonPropertyAttribute("sectionId")]
		public int Section_ID { get; set; }

		public string Description { get; set; }

		[Newtonsoft.Json.JsonPropertyAttribute("fileName")]
		public string FileName { get; set; }
	}
}
