/*
 * Provides System.Text.Json support for model types built on the six-argument GraphLinksModel. It
 * does this as a converter factory: CanConvert decides which types it accepts, and CreateConverter
 * reads the six generic arguments from the type, or from its base type. CreateConverter then
 * builds a closed GLModelConverterInner through reflection. That inner converter extends the base
 * model converter with the link-related settings and link data. Reading dispatches on each
 * property name. Writing emits the base properties first, then any settings that differ from their
 * defaults, and then the link data array after the base data.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go.Models;

internal class GLModelJsonConverter : ModelJsonConverter
{
    /// <summary>
    /// A generic type passes the first check only if it is itself a construction of
    /// GraphLinksModel. After that, the type's direct base type must be a closed GraphLinksModel. A
    /// non-generic subclass passes when it derives directly from GraphLinksModel; a deeper subclass
    /// fails because its base type is not generic.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() != typeof(GraphLinksModel<,,,,,>))
            return false;
        var baseType = typeToConvert.BaseType;
        if (baseType == null || !baseType.IsGenericType)
            return false;
        if (baseType.GetGenericTypeDefinition() != typeof(GraphLinksModel<,,,,,>))
            return false;
        return true;
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // The null-forgiving operator is safe only because CanConvert already required a non-null
        // base type. If this method were called without that check, the else branch below would
        // not be reached first.
        var baseType = typeToConvert.BaseType!;
        Type nodeDataType, nodeKeyType, modelDataType, linkDataType, linkKeyType, portIdType;
        // The first branch takes the arguments from the type itself and the second takes them from
        // its base type. For example, MyModel : GraphLinksModel<NodeData, string, object,
        // LinkData, int, string> takes the second branch and yields GLModelConverterInner<MyModel,
        // NodeData, string, object, LinkData, int, string>.
        if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(GraphLinksModel<,,,,,>)) {
            nodeDataType = typeToConvert.GetGenericArguments()[0];
            nodeKeyType = typeToConvert.GetGenericArguments()[1];
            modelDataType = typeToConvert.GetGenericArguments()[2];
            linkDataType = typeToConvert.GetGenericArguments()[3];
            linkKeyType = typeToConvert.GetGenericArguments()[4];
            portIdType = typeToConvert.GetGenericArguments()[5];
        } else if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(GraphLinksModel<,,,,,>)) {
            nodeDataType = baseType.GetGenericArguments()[0];
            nodeKeyType = baseType.GetGenericArguments()[1];
            modelDataType = baseType.GetGenericArguments()[2];
            linkDataType = baseType.GetGenericArguments()[3];
            linkKeyType = baseType.GetGenericArguments()[4];
            portIdType = baseType.GetGenericArguments()[5];
        } else {
            throw Trace.Error(new JsonException());
        }
        // Reflection is needed because the type arguments are only known at run time. The binding
        // flags restrict the search to public instance constructors, and the single argument array
        // selects the constructor that takes JsonSerializerOptions.
        var converter = Activator.CreateInstance(
            typeof(GLModelConverterInner<,,,,,,>).MakeGenericType(typeToConvert, nodeDataType, nodeKeyType, modelDataType, linkDataType, linkKeyType, portIdType),
            BindingFlags.Instance | BindingFlags.Public,
            null, // binder,
            new object[] { options },
            null); // culture
        return (JsonConverter?)converter;
    }

    /// <summary>
    /// Closes the base model converter over the concrete model type and adds handling for the link
    /// type parameters. The new() constraints on TModel, TNData and TLData let instances be created
    /// during reading.
    /// </summary>
    protected class GLModelConverterInner<TModel, TNData, TNKey, TMData, TLData, TLKey, TPortId> : ModelJsonConverter.ModelConverterInner<TModel, TNData, TNKey, TMData>
        where TModel : GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>, new()
        where TNData : class, new()
        where TNKey : IEquatable<TNKey>
        where TLData : class, new()
        where TLKey : IEquatable<TLKey>
        where TPortId : IEquatable<TPortId> {
        /// <summary>
        /// This is the element converter that ReadJsonArray and WriteJsonArray use for each entry
        /// in LinkDataSource.
        /// </summary>
        private readonly JsonConverter<TLData> _LdConverter;

        public GLModelConverterInner(JsonSerializerOptions options) : base(options) {
        }

        /// <summary>
        /// This is called once per property name found in the model object. The reader is
        /// positioned on the name token, so each string case first calls Read to move onto the
        /// value. GetString throws if that token is not a string. A JSON null yields null despite
        /// the null-forgiving operator.
        /// </summary>
        protected override void ReadJsonProp(ref Utf8JsonReader reader, JsonSerializerOptions options, TModel m, string propertyName) {
            switch (propertyName) {
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkCategoryProperty):
                    reader.Read();
                    m.LinkCategoryProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkKeyProperty):
                    reader.Read();
                    m.LinkKeyProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkFromKeyProperty):
                    reader.Read();
                    m.LinkFromKeyProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkToKeyProperty):
                    reader.Read();
                    m.LinkToKeyProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkFromPortIdProperty):
                    reader.Read();
                    m.LinkFromPortIdProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkToPortIdProperty):
                    reader.Read();
                    m.LinkToPortIdProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkLabelKeysProperty):
                    reader.Read();
                    m.LinkLabelKeysProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.NodeIsGroupProperty):
                    reader.Read();
                    m.NodeIsGroupProperty = reader.GetString()!;
                    break;
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.NodeGroupKeyProperty):
                    reader.Read();
                    m.NodeGroupKeyProperty = reader.GetString()!;
                    break;
                // There is no Read call here because ReadJsonArray advances the reader through the
                // whole array itself.
                case nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkDataSource):
                    m.LinkDataSource = ReadJsonArray(ref reader, options, _LdConverter);
                    break;
                default:
                    // Any name not handled here, such as the node-related settings, goes to the
                    // base converter, so those names stay defined in one place.
                    base.ReadJsonProp(ref reader, options, m, propertyName);
                    break;
            }
        }

        /// <summary>
        /// The base properties are written first, then only the link settings whose values differ
        /// from the defaults tested below. For example, LinkFromKeyProperty "Source" writes
        /// "LinkFromKeyProperty":"Source", while "From" writes nothing. Reading then leaves omitted
        /// settings at the model's own values.
        /// </summary>
        protected override void WriteJsonProps(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
            base.WriteJsonProps(writer, m, options);
            // these have non-null default values:
            if (m.LinkCategoryProperty != "Category")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkCategoryProperty), m.LinkCategoryProperty);
            if (m.LinkKeyProperty != "Key")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkKeyProperty), m.LinkKeyProperty);
            if (m.LinkFromKeyProperty != "From")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkFromKeyProperty), m.LinkFromKeyProperty);
            if (m.LinkToKeyProperty != "To")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkToKeyProperty), m.LinkToKeyProperty);
            // these have non-null default values:
            if (m.LinkFromPortIdProperty != "") // default value is empty string
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkFromPortIdProperty), m.LinkFromPortIdProperty);
            if (m.LinkToPortIdProperty != "") // default value is empty string
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkToPortIdProperty), m.LinkToPortIdProperty);
            if (m.LinkLabelKeysProperty != "") // default value is empty string
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkLabelKeysProperty), m.LinkLabelKeysProperty);
            // these have non-null default values:
            if (m.NodeIsGroupProperty != "IsGroup")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.NodeIsGroupProperty), m.NodeIsGroupProperty);
            if (m.NodeGroupKeyProperty != "Group")
                writer.WriteString(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.NodeGroupKeyProperty), m.NodeGroupKeyProperty);
        }

        /// <summary>
        /// The base data is written before LinkDataSource, so link entries come after whatever the
        /// base converter emits. The property name is written here and the array body is written by
        /// WriteJsonArray.
        /// </summary>
        protected override void WriteJsonData(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
            base.WriteJsonData(writer, m, options);
            writer.WritePropertyName(nameof(GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>.LinkDataSource));
            WriteJsonArray(writer, options, m.LinkDataSource, _LdConverter);
        }
    }
}
