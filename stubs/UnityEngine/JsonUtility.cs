// Part of the engine stand-in: JSON of serializable fields, with the engine's field rules
// (public or [SerializeField], not static/const/readonly/[NonSerialized]; [Serializable] classes and structs,
// enums as integers, arrays and List<T>; object references as Resources paths).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                WriteObject(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var instance = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            Populate(instance, Parse(json));
            return instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            Populate(objectToOverwrite, Parse(json));
        }

        private static JsonElement Parse(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return document.RootElement.Clone();
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        // Serialized fields, base class first, in declaration order.
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                {
                    // Auto-property backing fields are always skipped here, even when marked with
                    // [field: SerializeField], which Unity does serialize.
                    if (f.IsInitOnly || (f.Attributes & System.Reflection.FieldAttributes.NotSerialized) != 0 || f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (IsSerializable(f.FieldType)) yield return f;
                }
            }
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType()) && !t.GetElementType().IsArray;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            // Every generic type other than List<T> is refused here, while Unity also serializes
            // fields of closed generic [Serializable] types.
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        // ---- reading ----

        private static void Populate(object target, JsonElement element)
        {
            foreach (var field in Fields(target.GetType()))
            {
                if (!element.TryGetProperty(field.Name, out var value)) continue;
                try
                {
                    field.SetValue(target, Read(field.FieldType, value, field.GetValue(target)));
                }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is OverflowException)
                {
                    // A value of the wrong kind leaves the field as it was.
                }
            }
        }

        private static object Read(Type type, JsonElement value, object existing)
        {
            if (type == typeof(string)) return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Null ? null : value.GetRawText();
            if (type == typeof(bool)) return value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.Number && value.GetDouble() != 0);
            if (type.IsEnum)
            {
                if (value.ValueKind == JsonValueKind.String) return Enum.Parse(type, value.GetString(), true);
                return Enum.ToObject(type, value.GetInt64());
            }
            if (type.IsPrimitive)
            {
                var number = value.ValueKind == JsonValueKind.String ? double.Parse(value.GetString(), CultureInfo.InvariantCulture) : value.GetDouble();
                return type == typeof(float) ? (float)number : Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return value.ValueKind == JsonValueKind.String ? Resources.LoadReference(type, value.GetString()) : null;
            }
            if (type.IsArray)
            {
                if (value.ValueKind != JsonValueKind.Array) return existing;
                var items = value.EnumerateArray().Select(v => Read(type.GetElementType(), v, null)).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (var i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value.ValueKind != JsonValueKind.Array) return existing;
                var list = (IList)Activator.CreateInstance(type);
                foreach (var v in value.EnumerateArray()) list.Add(Read(type.GetGenericArguments()[0], v, null));
                return list;
            }
            if (value.ValueKind != JsonValueKind.Object) return existing;
            var instance = existing ?? Activator.CreateInstance(type, true);
            Populate(instance, value);
            return instance;
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter writer, object obj)
        {
            writer.WriteStartObject();
            foreach (var field in Fields(obj.GetType()))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.FieldType, field.GetValue(obj));
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, Type type, object value)
        {
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { writer.WriteNumberValue((float)value); return; }
            if (type == typeof(double)) { writer.WriteNumberValue((double)value); return; }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type.IsPrimitive) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object o && o != null ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
                return;
            }
            if (value is IList list && (type.IsArray || type.IsGenericType))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                foreach (var item in list) WriteValue(writer, element, item);
                writer.WriteEndArray();
                return;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                writer.WriteStartArray();
                writer.WriteEndArray();
                return;
            }
            // A null class field is written as a fresh default instance, as in Unity, but nothing
            // here limits nesting depth, whereas Unity stops serializing nested classes at depth
            // 10.
            WriteObject(writer, value ?? Activator.CreateInstance(type, true));
        }
    }
}
