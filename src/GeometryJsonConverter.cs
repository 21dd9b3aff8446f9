/*
 * Converts Geometry objects to and from JSON objects for System.Text.Json. Write emits the class
 * and type names, the coordinates that are not zero, the spots that differ from their defaults
 * and, for Path geometries, the path text from Geometry.Stringify. Read walks the property tokens
 * and sets the matching members on a new Path geometry; a "Path" property makes it parse the text
 * into a new geometry instead. Both methods get the Spot converter from the options, so one must
 * be registered there for the cast to work.
 */
namespace Northwoods.Go
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    internal class GeometryJsonConverter : JsonConverter<Geometry>
    {
        /// <summary>
        /// The reader must enter positioned on the object's StartObject token; the loop then reads
        /// property name and value pairs until the matching EndObject.
        /// </summary>
        public override Geometry? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
                Trace.Error("Invalid Geometry JSON");
            var spotconvert = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
            // Members whose properties are absent keep the values this constructor gives them,
            // which matters because Write leaves out zero coordinates and default spots.
            var geo = new Geometry(GeometryType.Path);
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    return geo;
                if (reader.TokenType != JsonTokenType.PropertyName)
                    Trace.Error("Invalid Geometry JSON");
                var propname = reader.GetString();
                // Moves from the property name to its value token, so each case below reads the
                // value in place.
                reader.Read();
                // "Class" has no case, so its string value is passed over; so is any other unknown
                // property with a simple value.
                switch (propname)
                {
                    case "Type":
                        // The names match GeometryType.ToString output, which is what Write puts
                        // in "Type".
                        switch (reader.GetString())
                        {
                            case "Line": geo.Type = GeometryType.Line; break;
                            case "Rectangle": geo.Type = GeometryType.Rectangle; break;
                            case "Ellipse": geo.Type = GeometryType.Ellipse; break;
                            case "Path": geo.Type = GeometryType.Path; break;
                            default: Trace.Error("Invalid Geometry JSON"); break;
                        }
                        break;
                    case "StartX": geo.StartX = reader.GetDouble(); break;
                    case "StartY": geo.StartY = reader.GetDouble(); break;
                    case "EndX": geo.EndX = reader.GetDouble(); break;
                    case "EndY": geo.EndY = reader.GetDouble(); break;
                    // The Spot converter reads the spot starting at the current value token.
                    case "Spot1": geo.Spot1 = spotconvert.Read(ref reader, typeof(Spot), options); break;
                    case "Spot2": geo.Spot2 = spotconvert.Read(ref reader, typeof(Spot), options); break;
                    // A "Path" value replaces the geometry; the spots, which Write puts before it, are kept.
                    case "Path":
                        // Coordinates and the Type read before this point are not copied to the
                        // parsed geometry, only the two spots.
                        var path = Geometry.Parse(reader.GetString()!, false)!;
                        path.Spot1 = geo.Spot1;
                        path.Spot2 = geo.Spot2;
                        geo = path;
                        break;
                }
            }
            // Reached only when the tokens run out before the object's EndObject.
            Trace.Error("Invalid Geometry JSON");
            return geo;
        }

        public override void Write(Utf8JsonWriter writer, Geometry value, JsonSerializerOptions options)
        {
            var spotconvert = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
            writer.WriteStartObject();
            // Read has no case for "Class", so it only labels the output.
            writer.WriteString("Class", value.GetType().Name);
            writer.WriteString("Type", value.Type.ToString());
            if (value.StartX != 0) writer.WriteNumber("StartX", value.StartX);
            if (value.StartY != 0) writer.WriteNumber("StartY", value.StartY);
            if (value.EndX != 0) writer.WriteNumber("EndX", value.EndX);
            if (value.EndY != 0) writer.WriteNumber("EndY", value.EndY);
            // TopLeft and BottomRight are the spots Write treats as defaults and leaves out.
            if (value.Spot1 != Spot.TopLeft)
            {
                writer.WritePropertyName("Spot1");
                spotconvert.Write(writer, value.Spot1, options);
            }
            if (value.Spot2 != Spot.BottomRight)
            {
                writer.WritePropertyName("Spot2");
                spotconvert.Write(writer, value.Spot2, options);
            }
            // Only Path geometries carry path text; the other types are described by the
            // coordinates and spots alone.
            if (value.Type == GeometryType.Path)
                writer.WriteString("Path", Geometry.Stringify(value));
            writer.WriteEndObject();
        }
    }
}
