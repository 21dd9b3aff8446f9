/*
 * Serializes Model subclasses to and from JSON with System.Text.Json. The factory accepts a type
 * whose direct base type is a constructed Model<,,>, takes the node data, node key and shared data
 * type arguments, and builds a ModelConverterInner closed over those types. Reading walks one JSON
 * object property by property, passing each name to ReadJsonProp, which sets the scalar model
 * settings, the shared data and the node data array. Writing emits only the settings that differ
 * from their defaults, then the shared data and the node array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace Northwoods.Go.Models
{
  internal class ModelJsonConverter : JsonConverterFactory
  {
    /// <summary>
    /// A generic type other than Model&lt;,,&gt; is rejected at once. Any other type is accepted
    /// only when its direct base type is a constructed Model&lt;,,&gt;, so a class two levels below
    /// Model is not matched.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
      if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() != typeof(Model<,,>))
        return false;
      var btype = typeToConvert.BaseType;
      if (btype == null || !btype.IsGenericType)
        return false;
      if (btype.GetGenericTypeDefinition() != typeof(Model<,,>))
        return false;
      return true;
    }

    /// <summary>
    /// Takes the three type arguments from the type itself when it is a constructed
    /// Model&lt;,,&gt;, and otherwise from its base type. It then creates the inner converter by
    /// reflection through the public constructor that takes the options. A type matching neither
    /// case is reported as a JsonException.
    /// </summary>
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
      var btype = typeToConvert.BaseType;
      Type ntype, ktype, sdtype;
      if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Model<,,>))
      {
        ntype = typeToConvert.GetGenericArguments()[0];
        ktype = typeToConvert.GetGenericArguments()[1];
        sdtype = typeToConvert.GetGenericArguments()[2];
      }
      else if (btype!.IsGenericType && btype.GetGenericTypeDefinition() == typeof(Model<,,>))
      {
        ntype = btype.GetGenericArguments()[0];
        ktype = btype.GetGenericArguments()[1];
        sdtype = btype.GetGenericArguments()[2];
      }
      else
      {
        throw Trace.Error(new JsonException());
      }

      return (JsonConverter)Activator.CreateInstance(
        typeof(ModelConverterInner<,,,>).MakeGenericType(new Type[] { typeToConvert, ntype, ktype, sdtype }),
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
        binder: null,
        args: new object[] { options },
        culture: null)!;
    }

    /// <summary>
    /// Does the reading and writing for one model type. TModel needs a parameterless constructor
    /// because Read creates an empty model before filling it in.
    /// </summary>
    protected class ModelConverterInner<TModel, TNData, TNKey, TSData> : JsonConverter<TModel>
      where TModel : Model<TNData, TNKey, TSData>, new()
      where TNData : class, new()
      where TNKey : IEquatable<TNKey>
    {
      /// <summary>
      /// Optional element converters. When one is null, the matching data goes through
      /// JsonSerializer with the caller's options instead.
      /// </summary>
      protected readonly JsonConverter<TNData>? _NdConverter;
      protected readonly JsonConverter<TSData>? _SdConverter;
      protected Type _SdType;  // cached typeof(TSData)

      public ModelConverterInner(JsonSerializerOptions options)
      {
        _SdType = typeof(TSData);
      }

      /// <summary>
      /// Requires the reader to be at the start of an object. For each property name it lets
      /// ReadJsonProp consume the value, and it returns the model at the closing brace. Running out
      /// of tokens before that ends in a JsonException.
      /// </summary>
      public override TModel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
      {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
          throw Trace.Error(new JsonException());
        }

        TModel m = new TModel();
        while (reader.Read())
        {
          if (reader.TokenType == JsonTokenType.EndObject) return m;
          if (reader.TokenType != JsonTokenType.PropertyName)
          {
            Trace.Error(new JsonException());
          }

          var propertyName = reader.GetString()!;
          // ReadJsonProp must leave the reader on the last token of the value it consumed, so the
          // next Read lands on the following property name or the closing brace.
          ReadJsonProp(ref reader, options, m, propertyName);
        }

        throw Trace.Error(new JsonException());
      }

      /// <summary>
      /// Virtual, so a derived converter can handle further property names. Each scalar case moves
      /// one token from the property name onto its value before reading it.
      /// </summary>
      protected virtual void ReadJsonProp(ref Utf8JsonReader reader, JsonSerializerOptions options,
        TModel m, string propertyName)
      {
        switch (propertyName)
        {
          case "Name":
            reader.Read();  // advance to Value
            m.Name = reader.GetString()!;
            break;
          case "DataFormat":
            reader.Read();  // advance to Value
            m.DataFormat = reader.GetString()!;
            break;
          case "IsReadOnly":
            reader.Read();  // advance to Value
            m.IsReadOnly = reader.GetBoolean();
            break;
          case "NodeKeyProperty":
            reader.Read();  // advance to Value
            m.NodeKeyProperty = reader.GetString()!;
            break;
          case "NodeCategoryProperty":
            reader.Read();  // advance to Value
            m.NodeCategoryProperty = reader.GetString()!;
            break;
          // Without a converter, JsonSerializer.Deserialize gets the reader still on the property
          // name; it advances to the value itself and reads the whole value, whether a scalar, an
          // object or an array.
          case "SharedData":
            // this could be a complex json expression, like an object or array
            TSData? sd;
            if (_SdConverter != null)
            {
              reader.Read();  // advance
              sd = _SdConverter.Read(ref reader, _SdType, options);
            }
            else
              sd = JsonSerializer.Deserialize<TSData>(ref reader, options);
            m.SharedData = sd!;
            break;
          case "NodeDataSource":
            // ReadJsonArray advances from the property name itself and leaves the reader on the
            // array's closing bracket.
            m.NodeDataSource = ReadJsonArray<TNData>(ref reader, options, _NdConverter);
            break;
          default:
            // Whether an unknown property stops the read depends on Trace.Error, since its result
            // is not thrown. If reading continues, the property's value is skipped so the next
            // loop pass lands on the following property.
            Trace.Error(new JsonException("Unknown model property in JSON:" + propertyName));
            reader.Skip();
            break;
        }
      }

      /// <summary>
      /// Reads the array that follows the current property name into a new list. If the next token
      /// is not an array start, or the input ends before the closing bracket, it reports a
      /// JsonException and returns null.
      /// </summary>
      protected List<TData> ReadJsonArray<TData>(ref Utf8JsonReader reader, JsonSerializerOptions options, JsonConverter<TData>? converter)
      {
        reader.Read();  // advance to start of array
        if (reader.TokenType != JsonTokenType.StartArray)
        {
          Trace.Error(new JsonException());
          return null!;
        }

        var arr = new List<TData>();
        // Each loop Read moves onto the start of the next element or onto the closing bracket.
        // Deserializing an element leaves the reader on its last token, so the next pass continues
        // from there.
        while (reader.Read())
        {
          if (reader.TokenType == JsonTokenType.EndArray)
            return arr;

          TData? nd;
          if (converter != null)
          {
            reader.Read();  // advance into data object
            nd = converter.Read(ref reader, typeof(TData), options)!;
          }
          else
            nd = JsonSerializer.Deserialize<TData>(ref reader, options);
          arr.Add(nd!);
        }

        Trace.Error(new JsonException());
        return null!;
      }

      /// <summary>
      /// Writes one JSON object: the model settings first, then the data, using the same property
      /// names that ReadJsonProp accepts.
      /// </summary>
      public override void Write(Utf8JsonWriter writer, TModel value, JsonSerializerOptions options)
      {
        writer.WriteStartObject();
        WriteJsonProps(writer, value, options);
        WriteJsonData(writer, value, options);
        writer.WriteEndObject();
      }

      /// <summary>
      /// Write out all public properties except for
      /// 1) any bindable properties (like Nodedatasource, which start with a Capital letter)
      /// 2) write only non-default values
      /// 
      /// Note all needed properties must be non-private!!
      /// 
      /// </summary>
      /// <param name="writer"></param>
      /// <param name="m"></param>
      /// <param name="options"></param>
      protected virtual void WriteJsonProps(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options)
      {
        // The defaults tested here are an empty Name and DataFormat, a false IsReadOnly, and the
        // names "Key" and "Category". When reading, an omitted setting keeps whatever the new
        // model's constructor gave it, so a round trip restores the same settings only while these
        // defaults match that constructor.
        if (m.Name != "")
          writer.WriteString("Name", m!.Name);
        if (m.DataFormat != "")
          writer.WriteString("DataFormat", m!.DataFormat);
        if (m.IsReadOnly)
          writer.WriteBoolean("IsReadOnly", m!.IsReadOnly);
        if (m.NodeKeyProperty != "Key")
          writer.WriteString("NodeKeyProperty", m!.NodeKeyProperty);
        if (m.NodeCategoryProperty != "Category")
          writer.WriteString("NodeCategoryProperty", m!.NodeCategoryProperty);
      }

      /// <summary>
      /// SharedData is left out entirely when it is null. NodeDataSource is always written, as []
      /// when empty, so the array case in ReadJsonProp runs on every round trip.
      /// </summary>
      protected virtual void WriteJsonData(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options)
      {
        if (m.SharedData != null)
        {
          writer.WritePropertyName("SharedData");
          if (_SdConverter != null)
            _SdConverter.Write(writer, m.SharedData, options);
          else
            JsonSerializer.Serialize(writer, m.SharedData, options);
        }
        writer.WritePropertyName("NodeDataSource");
        WriteJsonArray<TNData>(writer, options, m!.NodeDataSource, _NdConverter);
      }

      /// <summary>
      /// This writes out a JsonArray value
      /// </summary>
      /// <typeparam name="TData"></typeparam>
      /// <param name="writer"></param>
      /// <param name="options"></param>
      /// <param name="arr"></param>
      /// <param name="converter"></param>
      protected void WriteJsonArray<TData>(Utf8JsonWriter writer, JsonSerializerOptions options,
        IEnumerable<TData> arr, JsonConverter<TData>? converter)
      {
        // Count() enumerates the sequence here, and the loop below enumerates it again when it has
        // items.
        if (arr.Count() <= 0) // special case for empty arrays, makes for nice output
        {
          writer.WriteStartArray();
          writer.WriteEndArray();
          return;
        }

        writer.WriteStartArray();
        foreach (var data in arr)
        {
          if (converter != null)
            converter.Write(writer, data, options);
          else
            JsonSerializer.Serialize(writer, data, options);
        }
        writer.WriteEndArray();
      }
    }
  }
}
