// A stand-in for the Unity engine: JsonUtility, handed on to System.Text.Json. Like the engine's,
// it reads and writes the public fields of [Serializable] classes by name (no properties), and
// writes a null string as "". An AudioClip is written as its name, the way an asset's JSON (the
// audio library) names its clips, and read back through Resources.Load.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
            Converters = { new AudioClipByName() }
        };

        private static readonly JsonSerializerOptions PrettyOptions = new JsonSerializerOptions(Options) { WriteIndented = true };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            return obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? PrettyOptions : Options);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                // Unity throws an ArgumentException when the JSON or the target type is not an
                // object; this also reads top-level arrays and primitives.
                return JsonSerializer.Deserialize(json, type, Options);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        /// <summary>Sets the fields the JSON names on an existing object; the others keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        FieldInfo field = objectToOverwrite.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
                        if (field != null)
                        {
                            field.SetValue(objectToOverwrite, property.Value.Deserialize(field.FieldType, Options));
                        }
                    }
                }
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        private sealed class AudioClipByName : JsonConverter<AudioClip>
        {
            public override AudioClip Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                string name = reader.GetString();
                return string.IsNullOrWhiteSpace(name) ? null : Resources.Load<AudioClip>(name);
            }

            public override void Write(Utf8JsonWriter writer, AudioClip value, JsonSerializerOptions options)
            {
                // Unity's JsonUtility writes an object reference as an instanceID object, not as a
                // name.
                writer.WriteStringValue(value == null ? string.Empty : value.name);
            }
        }

        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                JsonPropertyInfo property = info.Properties[i];
                // Every public field is kept. Unity's serializer also writes private fields marked
                // [SerializeField], and it skips fields marked [NonSerialized] and fields whose
                // class is not [Serializable].
                if (!(property.AttributeProvider is FieldInfo))
                {
                    info.Properties.RemoveAt(i);
                    continue;
                }
                if (property.PropertyType == typeof(string) && property.Get != null)
                {
                    Func<object, object> get = property.Get;
                    property.Get = owner => get(owner) ?? string.Empty;
                }
            }
        }
    }
}
