/*
 * STAND-IN for the Unity engine: JsonUtility. Serialises the public instance fields of an object, in
 * declaration order (base class first), descending into [Serializable] classes and structs, Unity structs
 * (Vector3 as {"x":..,"y":..,"z":..}), List<T> and arrays; enums as integers. Compact output is "key":value
 * with no spaces; pretty output is indented by four spaces. FromJson starts from a new object, so field
 * initialisers stay for keys the text lacks; FromJsonOverwrite fills an existing object. Parsing uses
 * System.Text.Json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // Any type is created here, including subclasses of UnityEngine.Object, which Unity's
            // FromJson rejects with an exception.
            object o = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, o);
            return (T)o;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json ?? ""); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, objectToOverwrite);
            }
        }

        // ── which fields ────────────────────────────────────────────────────────

        private static List<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType) chain.Insert(0, k);
            var list = new List<FieldInfo>();
            // Only public fields are taken in this stub, unlike Unity, which also serialises
            // private fields marked with SerializeField.
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType)) list.Add(f);
            return list;
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            var e = ElementType(t);
            // Lists and arrays whose elements are themselves lists or arrays count as serialisable
            // in this stub, while Unity skips such nested collections.
            if (e != null) return Serializable(e);
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static Type ElementType(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        // ── writing ─────────────────────────────────────────────────────────────

        private static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 4);
        }

        /// <summary>
        /// Nested objects are followed to any depth in this stub, whereas Unity stops at a
        /// serialisation depth limit of ten levels.
        /// </summary>
        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, inv).ToString(inv)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", inv)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", inv)); return; }
            if (t == typeof(char)) { sb.Append(((int)(char)v).ToString(inv)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, inv)); return; }
            var e = ElementType(t);
            if (e != null)
            {
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, item, e, pretty, depth + 1);
                    }
                if (!first) NewLine(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            // a missing nested object is written as a fresh one, as Unity never writes null
            WriteObject(sb, v ?? Activator.CreateInstance(t, true), pretty, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ── reading ─────────────────────────────────────────────────────────────

        private static void ReadInto(JsonElement obj, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (obj.TryGetProperty(f.Name, out var el))
                    f.SetValue(target, ReadValue(el, f.FieldType, f.GetValue(target)));
        }

        /// <summary>The value of el as type t; the current value where the JSON kind does not fit.</summary>
        private static object ReadValue(JsonElement el, Type t, object current)
        {
            var k = el.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? el.GetString() : current;
            if (t == typeof(bool)) return k == JsonValueKind.True ? true : k == JsonValueKind.False ? false : current;
            if (t.IsEnum) return k == JsonValueKind.Number ? Enum.ToObject(t, (long)el.GetDouble()) : current;
            if (t.IsPrimitive)
            {
                if (k != JsonValueKind.Number) return current;
                if (t == typeof(long)) return el.TryGetInt64(out var l) ? l : (long)el.GetDouble();
                if (t == typeof(ulong)) return el.TryGetUInt64(out var u) ? u : (ulong)el.GetDouble();
                if (t == typeof(char)) return (char)el.GetDouble();
                double d = el.GetDouble();
                if (t == typeof(double)) return d;
                if (t == typeof(float)) return (float)d;
                return Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
            }
            var e = ElementType(t);
            if (e != null)
            {
                if (k != JsonValueKind.Array) return current;
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var item in el.EnumerateArray())
                    list.Add(ReadValue(item, e, e.IsValueType ? Activator.CreateInstance(e) : null));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(e, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            if (k != JsonValueKind.Object) return current;
            object o = current ?? Activator.CreateInstance(t, true);
            ReadInto(el, o);
            return o;
        }
    }
}
