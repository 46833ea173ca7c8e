/*
 * Serializes DataConnectionParametersBase subclasses polymorphically. WriteJson puts the runtime
 * type's assembly-qualified name first, as "$type". ReadJson reads that name back to pick which
 * concrete type to instantiate and fill.
 */
using DevExpress.DataAccess.ConnectionParameters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

public class DataConnectionParametersConverter : JsonConverter {
    public override bool CanConvert(Type objectType) {
        return typeof(DataConnectionParametersBase).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        var jObject = JObject.Load(reader);

        var discriminator = (string)jObject["$type"];
        var type = Type.GetType(discriminator);

        // Fails if the name does not resolve, or if it resolves to a type outside the
        // DataConnectionParametersBase hierarchy. This stops the JSON from creating arbitrary
        // types.
        if (type == null || !typeof(DataConnectionParametersBase).IsAssignableFrom(type)) {
            throw new JsonSerializationException("Invalid type '" + discriminator + "'.");
        }

        // Removing "$type" keeps the discriminator from being applied as an ordinary member during
        // Populate.
        jObject.Remove("$type");
        // Requires a public parameterless constructor on the resolved type.
        var target = Activator.CreateInstance(type);
        serializer.Populate(jObject.CreateReader(), target);

        return target;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        var type = value.GetType().AssemblyQualifiedName;
        var jObject = JObject.FromObject(value);

        jObject.AddFirst(new JProperty("$type", type));
        jObject.WriteTo(writer);
    }
}
