/*
 * Registers BSON serialization hooks once per process so that dashboard data read from MongoDB is
 * deserialized leniently. Runtime-generated classes whose names end in a GUID get a serializer
 * that skips members whose values cannot be converted. Values typed as object are mapped to plain
 * CLR values, ExpandoObject instances or lists. Discriminator "_t" fields are ignored, so the
 * nominal type always wins. The registrations are global, so Configure should run before data is
 * read for them to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;

namespace TelleNo.Architecture.Web.Controllers {
    internal static class MongoDbSerializationCompatibility {
        /// <summary>
        /// 0 until the first Configure call and 1 afterwards. Interlocked.Exchange lets exactly one
        /// caller, even among racing threads, perform the registrations; registering a serializer
        /// for object a second time would throw.
        /// </summary>
        private static int configured;

        public static void Configure() {
            if (Interlocked.Exchange(ref configured, 1) != 0) {
                return;
            }

            BsonSerializer.RegisterSerializationProvider(new DashboardDynamicClassSerializationProvider());
            BsonSerializer.RegisterSerializer(typeof(object), new DashboardObjectSerializer());
            BsonSerializer.RegisterDiscriminatorConvention(typeof(object), new IgnoreClrTypeDiscriminatorConvention());
        }

        private sealed class DashboardDynamicClassSerializationProvider : IBsonSerializationProvider {
            /// <summary>
            /// Returning null for non-matching types lets the driver fall through to its default
            /// serializers.
            /// </summary>
            public IBsonSerializer GetSerializer(Type type) {
                if (!IsDevExpressGeneratedMongoType(type)) {
                    return null;
                }

                Type serializerType = typeof(DashboardDynamicClassSerializer<>).MakeGenericType(type);
                return (IBsonSerializer)Activator.CreateInstance(serializerType);
            }

            /// <summary>
            /// A match needs a type from a dynamic assembly whose name ends in 36 characters that
            /// parse as a GUID. 36 is the length of the hyphenated form, e.g. a name like "Row"
            /// followed by such a GUID.
            /// </summary>
            private static bool IsDevExpressGeneratedMongoType(Type type) {
                if (!type.Assembly.IsDynamic || type.Name.Length < 36) {
                    return false;
                }

                string suffix = type.Name.Substring(type.Name.Length - 36);
                return Guid.TryParse(suffix, out _);
            }
        }

        /// <summary>
        /// On reading, a member whose stored value cannot be converted keeps its default instead of
        /// failing the whole document. Writing uses the ordinary class-map serializer unchanged.
        /// </summary>
        private sealed class DashboardDynamicClassSerializer<T> : SerializerBase<T> {
            private readonly BsonClassMap classMap;
            private readonly BsonClassMapSerializer<T> writer;

            public DashboardDynamicClassSerializer() {
                classMap = BsonClassMap.LookupClassMap(typeof(T));
                writer = new BsonClassMapSerializer<T>(classMap);
            }

            /// <summary>
            /// The whole document is read as a BsonDocument first so each element can be converted
            /// independently. Members that are missing, read-only or lack a setter keep whatever
            /// CreateInstance gave them.
            /// </summary>
            public override T Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args) {
                BsonDocument document = BsonDocumentSerializer.Instance.Deserialize(context, new BsonDeserializationArgs {
                    NominalType = typeof(BsonDocument)
                });
                object instance = classMap.CreateInstance();

                foreach (BsonMemberMap memberMap in classMap.AllMemberMaps) {
                    if (memberMap.IsReadOnly || memberMap.Setter is null || !document.TryGetValue(memberMap.ElementName, out BsonValue value)) {
                        continue;
                    }

                    // For example, a string "abc" stored where an int member is expected raises
                    // FormatException. That member stays at its default, and the remaining members
                    // are still set.
                    try {
                        object memberValue = DeserializeMember(memberMap, value);
                        memberMap.Setter(instance, memberValue);
                    } catch (Exception exception) when (IsTolerableValueException(exception)) {
                    }
                }

                return (T)instance;
            }

            public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, T value) {
                writer.Serialize(context, args, value);
            }

            /// <summary>
            /// The value is wrapped as the only element of a document and the reader is positioned
            /// on it. This lets the member's own serializer read it as though it were the current
            /// value.
            /// </summary>
            private static object DeserializeMember(BsonMemberMap memberMap, BsonValue value) {
                using var documentReader = new BsonDocumentReader(new BsonDocument("value", value));
                documentReader.ReadStartDocument();
                documentReader.ReadName();
                var memberContext = BsonDeserializationContext.CreateRoot(documentReader);
                var memberArgs = new BsonDeserializationArgs { NominalType = memberMap.MemberType };
                return memberMap.GetSerializer().Deserialize(memberContext, memberArgs);
            }

            /// <summary>
            /// Conversion errors can arrive wrapped, so the innermost exception decides. Only these
            /// four types are swallowed; anything else propagates out of Deserialize.
            /// </summary>
            private static bool IsTolerableValueException(Exception exception) {
                Exception current = exception;
                while (current.InnerException != null) {
                    current = current.InnerException;
                }

                return current is FormatException
                    || current is InvalidCastException
                    || current is OverflowException
                    || current is NotSupportedException;
            }
        }

        /// <summary>
        /// Handles every value whose declared type is object, turning BSON into simple CLR values
        /// and writing objects through the serializer registered for their runtime type.
        /// </summary>
        private sealed class DashboardObjectSerializer : SerializerBase<object> {
            public override object Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args) {
                BsonValue value = BsonValueSerializer.Instance.Deserialize(context);
                return ConvertValue(value);
            }

            public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value) {
                if (value is null) {
                    context.Writer.WriteNull();
                    return;
                }

                Type type = value.GetType();
                // A bare object is written as an empty document. Looking up the serializer for
                // object would return this same serializer and recurse.
                if (type == typeof(object)) {
                    context.Writer.WriteStartDocument();
                    context.Writer.WriteEndDocument();
                    return;
                }

                IBsonSerializer serializer = BsonSerializer.LookupSerializer(type);
                serializer.Serialize(context, args, value);
            }

            /// <summary>
            /// Worked mappings: an ObjectId becomes its hex string, binary data becomes Base64, a
            /// Timestamp becomes its raw 64-bit value, and MinKey and MaxKey become their names.
            /// Arrays become List&lt;object&gt; and nested documents become ExpandoObject, both
            /// converted recursively.
            /// </summary>
            private static object ConvertValue(BsonValue value) {
                switch (value.BsonType) {
                    case BsonType.Null:
                    case BsonType.Undefined:
                        return null;
                    case BsonType.Boolean:
                        return value.AsBoolean;
                    case BsonType.Int32:
                        return value.AsInt32;
                    case BsonType.Int64:
                        return value.AsInt64;
                    case BsonType.Double:
                        return value.AsDouble;
                    case BsonType.Decimal128:
                        return ConvertDecimal(value.AsDecimal128);
                    case BsonType.String:
                        return value.AsString;
                    case BsonType.Symbol:
                        return value.AsBsonSymbol.Name;
                    case BsonType.DateTime:
                        // Stored date-times come back as UTC DateTime values.
                        return value.AsBsonDateTime.ToUniversalTime();
                    case BsonType.ObjectId:
                        return value.AsObjectId.ToString();
                    case BsonType.Binary:
                        return ConvertBinary(value.AsBsonBinaryData);
                    case BsonType.Document:
                        return ConvertDocument(value.AsBsonDocument);
                    case BsonType.Array:
                        return value.AsBsonArray.Select(ConvertValue).ToList();
                    case BsonType.RegularExpression:
                        return value.AsBsonRegularExpression.ToString();
                    case BsonType.JavaScript:
                        return value.AsBsonJavaScript.Code;
                    case BsonType.JavaScriptWithScope:
                        return value.AsBsonJavaScriptWithScope.Code;
                    case BsonType.Timestamp:
                        return ((BsonTimestamp)value).Value;
                    case BsonType.MinKey:
                        return "MinKey";
                    case BsonType.MaxKey:
                        return "MaxKey";
                    default:
                        return value.ToString();
                }
            }

            /// <summary>
            /// A Decimal128 outside the range of decimal, such as 1E+40, is returned as its string
            /// form instead of throwing.
            /// </summary>
            private static object ConvertDecimal(Decimal128 value) {
                try {
                    return (decimal)value;
                } catch (OverflowException) {
                    return value.ToString();
                }
            }

            private static string ConvertBinary(BsonBinaryData value) {
                return Convert.ToBase64String(value.Bytes);
            }

            /// <summary>
            /// ExpandoObject is filled through its IDictionary&lt;string, object&gt; view so that
            /// field names become dynamic properties. A repeated element name overwrites the
            /// earlier value.
            /// </summary>
            private static System.Dynamic.ExpandoObject ConvertDocument(BsonDocument document) {
                System.Dynamic.ExpandoObject result = new System.Dynamic.ExpandoObject();
                IDictionary<string, object> properties = result;
                foreach (BsonElement element in document.Elements) {
                    properties[element.Name] = ConvertValue(element.Value);
                }
                return result;
            }
        }

        /// <summary>
        /// Reading always uses the nominal type, so a stored "_t" never selects a subclass.
        /// Returning a null discriminator means no "_t" is written.
        /// </summary>
        private sealed class IgnoreClrTypeDiscriminatorConvention : IDiscriminatorConvention {
            public string ElementName => "_t";

            public Type GetActualType(IBsonReader bsonReader, Type nominalType) {
                return nominalType;
            }

            public BsonValue GetDiscriminator(Type nominalType, Type actualType) {
                return null;
            }
        }
    }
}
