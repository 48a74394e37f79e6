/*
 * Newtonsoft.Json converter that writes any value as the string from its ToString() and supports
 * writing only.
 */
using Newtonsoft.Json;
using System;

public class ToStringJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        // Chấp nhận convert tất cả các loại dữ liệu.
        return true;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString());
    }

    /// <summary>
    /// Returning false makes Json.NET skip this converter when deserializing, so normal reads do
    /// not reach ReadJson.
    /// </summary>
    public override bool CanRead
    {
        get { return false; }
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
