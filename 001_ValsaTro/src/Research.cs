/*
 * Answers JSON inspection commands by reflection over every loaded assembly. Handle picks a helper
 * by op name. Types are found by name with FindType; Instance and Resolve then pick a live Unity
 * object, or the Type for its statics, and walk a dotted path from it. Get and Describe turn the
 * result into nested dictionaries, lists and scalars, limited by a depth. Set and Invoke reuse the
 * same lookup and use Convert to turn JSON values into property or parameter types, while Xref and
 * UsedBy run the Il2CppInterop xref scanner over methods of a given name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Common.XrefScans;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.XrefScans;
using UnityEngine;

namespace ValsaTro;

/// <summary>
/// In-process type exploration for il2cpp games: dev_types and dev_members list types and
/// members, dev_count counts live objects, dev_get pulls a value tree out, dev_set and
/// dev_invoke change properties and call methods, dev_xref and dev_usedby run xref scans.
/// </summary>
public static class Research
{
    /// <summary>
    /// Read again on each access, so assemblies loaded after startup are still searched.
    /// </summary>
    private static Assembly[] Asms => AppDomain.CurrentDomain.GetAssemblies();

    /// <summary>
    /// Works in two passes. The first is an exact full-name lookup in each assembly; the second
    /// scans all types for a match on short Name or FullName. An ambiguous short name such as two
    /// classes called "Player" therefore resolves to whichever assembly comes first.
    /// </summary>
    public static Type? FindType(string name)
    {
        foreach (var a in Asms)
        {
            Type? t = null;
            // An assembly whose lookup throws is skipped so it cannot stop the search.
            try { t = a.GetType(name, false); } catch { }
            if (t != null) return t;
        }
        foreach (var a in Asms)
        {
            Type[] ts;
            // GetTypes can throw when some of an assembly's types fail to load; that whole
            // assembly is then left out of the second pass.
            try { ts = a.GetTypes(); } catch { continue; }
            var hit = ts.FirstOrDefault(x => x.Name == name || x.FullName == name);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Absent fields default as follows: strings to "" through Str, index to 0 and depth to 1.
    /// dev_count passes true so inactive objects are counted too, and an unknown op throws.
    /// </summary>
    public static object? Handle(string op, JsonElement m) => op switch
    {
        "dev_types" => TypesMatching(Str(m, "q")),
        "dev_members" => MembersOf(Str(m, "type")),
        "dev_get" => Get(
            Resolve(Str(m, "type"), Str(m, "path"), m.TryGetProperty("index", out var ix) ? ix.GetInt32() : 0),
            m.TryGetProperty("depth", out var d) ? d.GetInt32() : 1),
        "dev_count" => UnityEngine.Object.FindObjectsOfType(Il2CppType.From(FindType(Str(m, "type")) ?? throw new Exception("no type")), true).Length,
        "dev_set" => Set(m),
        "dev_invoke" => Invoke(m),
        "dev_xref" => Xref(m),
        "dev_usedby" => UsedBy(m),
        _ => throw new Exception("unknown dev op"),
    };

    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string, so {"type": 5} reads
    /// as "".
    /// </summary>
    private static string Str(JsonElement m, string k) =>
        m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static List<string> TypesMatching(string q)
    {
        // The match is a case-insensitive substring test against FullName.
        q = q.ToLowerInvariant();
        var out_ = new List<string>();
        foreach (var a in Asms)
        {
            try
            {
                foreach (var t in a.GetTypes())
                    if (t.FullName != null && t.FullName.ToLowerInvariant().Contains(q))
                        out_.Add(t.FullName);
            }
            catch { }
        }
        // Every match is collected first, then only the first 300 in assembly and type enumeration
        // order are returned.
        return out_.Take(300).ToList();
    }

    private static List<string> MembersOf(string typeName)
    {
        var t = FindType(typeName) ?? throw new Exception("no type");
        var out_ = new List<string>();
        // DeclaredOnly leaves out inherited members, and non-public members are not listed. Each
        // entry reads as the member kind followed by its signature, for example "Property Int32
        // Count".
        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        foreach (var m in t.GetMembers(flags))
            out_.Add(m.MemberType + " " + m);
        return out_;
    }

    /// A type on its own is shown as its public static properties; anything else is described.
    private static object? Get(object? o, int depth)
    {
        // Static properties start at level 1, so with depth 1 a static list shows only as "<List
        // count=N>" and other objects show only as their ToString.
        if (o is not Type t) return Describe(o, depth, 0);
        var dict = new Dictionary<string, object?>();
        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            // Reflection wraps a throwing getter in another exception, so the inner exception's
            // type name is recorded, prefixed with "!".
            try { dict[p.Name] = Describe(p.GetValue(null), depth, 1); }
            catch (Exception ex) { dict[p.Name] = "!" + (ex.InnerException ?? ex).GetType().Name; }
        }
        return dict;
    }

    /// What the named methods reference: calls they make and string literals they load.
    /// Results are "call Type.Method" or "str \"literal\"".
    private static List<string> Xref(JsonElement m)
    {
        var t = FindType(Str(m, "type")) ?? throw new Exception("no type");
        var name = Str(m, "method");
        var out_ = new List<string>();
        // Every overload with that name is scanned, public or not, and each is introduced by a "==
        // signature" line.
        foreach (var x in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(x => x.Name == name))
        {
            out_.Add("== " + x);
            try
            {
                foreach (var r in XrefScanner.XrefScan(x))
                {
                    // Any hit that is not a method call is treated as a possible string literal;
                    // if reading it fails, the hit is dropped without a line.
                    if (r.Type == XrefType.Method)
                    {
                        // A call target that cannot be resolved is listed as "?".
                        var mm = r.TryResolve();
                        out_.Add("call " + (mm == null ? "?" : mm.DeclaringType?.Name + "." + mm.Name));
                    }
                    else
                    {
                        string? s = null;
                        try { s = r.ReadAsObject()?.ToString(); } catch { }
                        if (s != null) out_.Add("str \"" + s + "\"");
                    }
                }
            }
            catch (Exception e) { out_.Add("scan failed: " + e.Message); }
        }
        return out_;
    }

    /// Which methods are calling the named ones (usedby).
    private static List<string> UsedBy(JsonElement m)
    {
        var t = FindType(Str(m, "type")) ?? throw new Exception("no type");
        var name = Str(m, "method");
        var out_ = new List<string>();
        foreach (var x in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(x => x.Name == name))
        {
            out_.Add("== " + x);
            try
            {
                // Callers are listed with the declaring type's full name, unlike Xref, which uses
                // the short name.
                foreach (var r in XrefScanner.UsedBy(x))
                {
                    var mm = r.TryResolve();
                    out_.Add("by " + (mm == null ? "?" : mm.DeclaringType?.FullName + "." + mm.Name));
                }
            }
            catch (Exception e) { out_.Add("scan failed: " + e.Message); }
        }
        return out_;
    }

    /// Object to inspect: for Unity objects the instance at Object.FindObjectsOfType(type)[index];
    /// otherwise (or if there is no such instance) the Type itself, for its statics.
    private static object? Instance(string typeName, int index)
    {
        var t = FindType(typeName) ?? throw new Exception("no type " + typeName);
        // FindObjectsOfType is called with inactive objects included. An index past the end
        // quietly falls back to the Type, so a later path is then read as statics.
        if (typeof(UnityEngine.Object).IsAssignableFrom(t))
        {
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(t), true);
            if (arr.Length <= index) return t;
            // Builds a new managed wrapper of type t around the native object through its IntPtr
            // constructor.
            return Activator.CreateInstance(t, arr[index].Pointer);
        }
        return t;
    }

    /// An optional "a.b[i].c" path walks fields/properties (and collections via [i]).
    private static object? Resolve(string typeName, string path, int index)
    {
        object? o = Instance(typeName, index);
        if (string.IsNullOrEmpty(path)) return o;

        // Each segment is "name", "name[i]" or just "[i]". For "items[2].count", the segment
        // "items[2]" gives subIx 2 and name "items", and "count" is then read from that element. A
        // bare "[3]" indexes the current object itself.
        foreach (var seg in path.Split('.'))
        {
            var name = seg;
            int? subIx = null;
            var br = name.IndexOf('[');
            if (br >= 0) { subIx = int.Parse(name[(br + 1)..^1]); name = name[..br]; }
            if (name.Length > 0)
            {
                var t = o as Type ?? o!.GetType();
                // On a Type only static members are visible; on an instance both instance and
                // static public members are.
                var flags = BindingFlags.Public | (o is Type ? BindingFlags.Static : BindingFlags.Instance | BindingFlags.Static);
                // A property is preferred over a field of the same name.
                var p = t.GetProperty(name, flags);
                if (p != null) o = p.GetValue(o is Type ? null : o);
                else
                {
                    var f = t.GetField(name, flags) ?? throw new Exception("no member " + name + " on " + t.Name);
                    o = f.GetValue(o is Type ? null : o);
                }
            }
            if (subIx.HasValue)
                o = Items(o!).ElementAt(subIx.Value);
            // A null at any step ends the walk with null instead of failing on the next segment.
            if (o == null) return null;
        }
        return o;
    }

    /// List<T>, arrays, Il2Cpp lists, dictionaries (as pairs)
    private static IEnumerable<object?> Items(object o)
    {
        // Strings are IEnumerable but are not treated as collections here.
        if (o is IEnumerable e and not string) foreach (var x in e) yield return x;
        else
        {
            // Il2Cpp collections that are not managed IEnumerable are enumerated by calling
            // GetEnumerator, MoveNext and Current through reflection. A type with no parameterless
            // GetEnumerator yields nothing.
            var getEnumerator = o.GetType().GetMethod("GetEnumerator", Type.EmptyTypes);
            if (getEnumerator == null) yield break;
            var enumerator = getEnumerator.Invoke(o, null)!;
            var mn = enumerator.GetType().GetMethod("MoveNext")!;
            var cur = enumerator.GetType().GetProperty("Current")!;
            // Stops after 5000 items, which also bounds counts and indexing that go through this
            // path.
            for (var n = 0; n < 5000 && (bool)mn.Invoke(enumerator, null)!; n++) yield return cur.GetValue(enumerator);
        }
    }

    // ---- describing -----------------------------------------------------

    /// depth levels of structure from the root; scalars, strings, enums and Vector3 are
    /// always rendered, lists up to 400 items (or a count at the depth limit); past the
    /// depth limit other objects become their name or ToString().
    public static object? Describe(object? o, int depth, int lvl)
    {
        if (o is null) return null;
        if (o is string s) return s;
        // These primitives are returned as they are so the serializer writes them as JSON values.
        if (o is bool or int or long or float or double or byte or short or uint or ulong) return o;
        if (o is Enum e) return e.ToString();
        // The explicit cast turns the Il2Cpp string into a managed string.
        if (o is Il2CppSystem.String il) return (string)il;
        if (o is Type ty) return "type " + ty.FullName;
        var t = o.GetType();
        // Matched by name so both managed and Il2Cpp pairs are caught. Key and value are rendered
        // at the same level, so a pair does not use up depth.
        if (t.Name.StartsWith("KeyValuePair"))
        {
            var key = t.GetProperty("Key")?.GetValue(o);
            var val = t.GetProperty("Value")?.GetValue(o);
            return new Dictionary<string, object?> { ["key"] = Describe(key, depth, lvl), ["value"] = Describe(val, depth, lvl) };
        }
        if (o is Vector3 v) return $"({v.x:0.##},{v.y:0.##},{v.z:0.##})";
        // Transform is excluded even though it has a GetEnumerator, since that enumerator walks
        // its child transforms.
        if ((o is IEnumerable && o is not Il2CppObjectBase) || (t.GetMethod("GetEnumerator", Type.EmptyTypes) != null && t.Name != "Transform"))
        {
            // Only type names containing List, Dictionary, Array, HashSet or Queue, or real
            // arrays, are expanded; other enumerables fall through to the object handling below.
            if (t.Name.Contains("List") || t.Name.Contains("Dictionary") || t.Name.Contains("Array") || t.Name.Contains("HashSet") || t.Name.Contains("Queue") || t.IsArray)
            {
                // At the depth limit only a count is given, which still enumerates the whole
                // collection.
                if (lvl >= depth) return $"<{t.Name} count={Items(o).Count()}>";
                return Items(o).Take(400).Select(x => Describe(x, depth, lvl + 1)).ToList();
            }
        }
        if (o is UnityEngine.Object uo && lvl >= depth) return $"<{t.Name} '{uo.name}'>";
        if (lvl >= depth)
        {
            try { return o.ToString(); } catch { return "<" + t.Name + ">"; }
        }

        // Below the depth limit an object becomes a dictionary of its type name and its public
        // instance properties, each one level deeper.
        var dict = new Dictionary<string, object?> { ["_type"] = t.FullName };
        var flags = BindingFlags.Public | BindingFlags.Instance;
        foreach (var p in t.GetProperties(flags))
        {
            // Indexers are skipped because they cannot be read without arguments.
            if (p.GetIndexParameters().Length != 0) continue;
            // Interop bookkeeping such as Pointer and WasCollected is skipped.
            if (p.DeclaringType == typeof(Il2CppObjectBase) || p.Name == "Pointer" || p.Name == "WasCollected" || p.Name == "ObjectClass") continue;
            // Properties declared on the Unity base classes are dropped except name, so mostly the
            // game type's own properties remain.
            if ((p.DeclaringType == typeof(UnityEngine.Object) || p.DeclaringType == typeof(UnityEngine.Component) ||
                 p.DeclaringType == typeof(UnityEngine.Behaviour) || p.DeclaringType == typeof(UnityEngine.MonoBehaviour)) && p.Name != "name") continue;
            try { dict[p.Name] = Describe(p.GetValue(o), depth, lvl + 1); }
            catch (Exception ex) { dict[p.Name] = "!" + (ex.InnerException ?? ex).GetType().Name; }
        }
        return dict;
    }

    // ---- acting ---------------------------------------------------------

    private static object? Set(JsonElement m)
    {
        var path = Str(m, "path");
        // The path is split at the last dot, so "a.b.hp" resolves "a.b" and sets "hp". A path with
        // no dot sets the property on the instance at index 0; Set always uses index 0.
        var idx = path.LastIndexOf('.');
        var obj = idx < 0 ? Instance(Str(m, "type"), 0) : Resolve(Str(m, "type"), path[..idx], 0);
        var name = idx < 0 ? path : path[(idx + 1)..];
        var t = obj as Type ?? obj!.GetType();
        // Only properties can be set; fields reachable through Resolve cannot.
        var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static) ?? throw new Exception("no property " + name);
        p.SetValue(obj is Type ? null : obj, Convert(m.GetProperty("value"), p.PropertyType));
        return "ok";
    }

    private static object? Invoke(JsonElement m)
    {
        var path = Str(m, "path");
        // Here the whole path resolves to the object whose method is called, not to its parent.
        var obj = string.IsNullOrEmpty(path) ? Instance(Str(m, "type"), 0) : Resolve(Str(m, "type"), path, 0);
        var t = obj as Type ?? obj!.GetType();
        var args = m.TryGetProperty("args", out var a) ? a.EnumerateArray().ToList() : new List<JsonElement>();
        // The first public method with that name and argument count is taken, so overloads with
        // the same count cannot be chosen.
        var mt = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                  .FirstOrDefault(x => x.Name == Str(m, "method") && x.GetParameters().Length == args.Count)
                  ?? throw new Exception("no method");
        var ps = mt.GetParameters();
        var call = new object?[args.Count];
        for (var i = 0; i < args.Count; i++) call[i] = Convert(args[i], ps[i].ParameterType);
        // The return value is rendered with depth 1.
        return Describe(mt.Invoke(mt.IsStatic ? null : obj, call), 1, 0);
    }

    private static object? Convert(JsonElement v, Type t)
    {
        // Accepted targets are int, long, float (read as double), double, bool, string and enums;
        // an enum accepts a number or a name, such as 2 or "Hard". JSON null is returned as null
        // for any other type, and everything else throws.
        if (t == typeof(int)) return v.GetInt32();
        if (t == typeof(long)) return v.GetInt64();
        if (t == typeof(float)) return (float)v.GetDouble();
        if (t == typeof(double)) return v.GetDouble();
        if (t == typeof(bool)) return v.GetBoolean();
        if (t == typeof(string)) return v.GetString();
        if (t.IsEnum) return v.ValueKind == JsonValueKind.Number ? System.Enum.ToObject(t, v.GetInt32()) : System.Enum.Parse(t, v.GetString()!);
        if (v.ValueKind == JsonValueKind.Null) return null;
        throw new Exception("cannot convert to " + t.Name);
    }
}
