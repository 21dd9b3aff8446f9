/*
 * Converts a Spot to and from a JSON object. Write emits a Class entry, then either an Enum string
 * or the four numeric fields X, Y, OffsetX and OffsetY. Read walks the properties in order and
 * applies each one to a single Spot value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go;

/// <summary>
/// A class for custom converting of <see cref="Spot"/> type
/// </summary>
internal class SpotJsonConverter : JsonConverter<Spot>
{
  public override Spot Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
  {
    if (reader.TokenType != JsonTokenType.StartObject)
      throw Trace.Error(new JsonException());

    // An Enum property replaces this whole value. Any X, Y or offset read before it is lost, while
    // those read after it overwrite fields of the parsed spot.
    Spot spot = default;

    while (reader.Read())
    {
      if (reader.TokenType == JsonTokenType.EndObject)
        return spot;

      // Get the key.
      if (reader.TokenType != JsonTokenType.PropertyName)
        Trace.Error(new JsonException());

      var key = reader.GetString();

      // Get the value.
      reader.Read();
      switch (key)
      {
        case nameof(Spot.Enum):
          spot = Spot.Parse(reader.GetString()!);
          break;
        case nameof(Spot.X):
          spot.X = reader.GetDouble();
          break;
        case nameof(Spot.Y):
          spot.Y = reader.GetDouble();
          break;
        case nameof(Spot.OffsetX):
          spot.OffsetX = reader.GetDouble();
          break;
        case nameof(Spot.OffsetY):
          spot.OffsetY = reader.GetDouble();
          break;
        // Class is written out but ignored on read.
        case "Class":
          break;
      }
    }

    // Reached only when the input ends before the object's closing brace.
    throw Trace.Error(new JsonException());
  }

  public override void Write(Utf8JsonWriter writer, Spot value, JsonSerializerOptions options)
  {
    writer.WriteStartObject();

    writer.WriteString("Class", value.GetType().Name);

    // Values that are not IsSpot round-trip as text through Spot.Parse.
    if (!value.IsSpot())
      writer.WriteString(nameof(Spot.Enum), value.ToString());
    else
    {
      writer.WriteNumber(nameof(Spot.X), value.X);
      writer.WriteNumber(nameof(Spot.Y), value.Y);
      writer.WriteNumber(nameof(Spot.OffsetX), value.OffsetX);
      writer.WriteNumber(nameof(Spot.OffsetY), value.OffsetY);
    }

    writer.WriteEndObject();
  }
}
