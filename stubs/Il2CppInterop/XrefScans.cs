/*
 * STAND-IN for Il2CppInterop's xref scanner. The real one disassembles a method's native code;
 * here every method is managed, so the scanner reads its IL: calls (call, callvirt, newobj, ldftn)
 * become method references and ldstr loads become string references. UsedBy scans the methods of
 * the loaded non-framework assemblies for calls to the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Il2CppInterop.Common.XrefScans
{
    public enum XrefType
    {
        Global,
        Method,
    }

    public readonly struct XrefInstance
    {
        public readonly XrefType Type;
        public readonly IntPtr Pointer;
        internal readonly object Target;   // MethodBase for Method, string for Global

        internal XrefInstance(XrefType type, object target)
        {
            Type = type;
            Target = target;
            // Pointer holds the method's runtime handle, or zero for a string, whereas
            // Il2CppInterop gives the native address of the referenced code or data;
            // Il2CppInterop's FoundAt field is absent here.
            Pointer = target is MethodBase m ? m.MethodHandle.Value : IntPtr.Zero;
        }
    }

    public static class XrefScanner
    {
        private static readonly Dictionary<short, OpCode> Codes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        public static IEnumerable<XrefInstance> XrefScan(MethodBase method) => Scan(method).ToList();

        public static IEnumerable<XrefInstance> UsedBy(MethodBase method)
        {
            var found = new List<XrefInstance>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !IsFramework(a)))
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in Methods(t))
                        if (Scan(m).Any(x => x.Type == XrefType.Method && Same((MethodBase)x.Target, method)))
                            found.Add(new XrefInstance(XrefType.Method, m));
            }
            return found;
        }

        private static bool IsFramework(Assembly a)
        {
            var n = a.GetName().Name ?? "";
            return n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard"
                   || n.StartsWith("xunit") || n.StartsWith("testhost") || n == "0Harmony";
        }

        private static IEnumerable<MethodBase> Methods(Type t)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            try { return t.GetMethods(all).Cast<MethodBase>().Concat(t.GetConstructors(all)).ToList(); }
            catch { return Enumerable.Empty<MethodBase>(); }
        }

        private static bool Same(MethodBase a, MethodBase b) =>
            a.Module == b.Module && a.MetadataToken == b.MetadataToken;

        private static IEnumerable<XrefInstance> Scan(MethodBase method)
        {
            byte[] il;
            try { il = method.GetMethodBody()?.GetILAsByteArray(); } catch { il = null; }
            if (il == null) yield break;
            var module = method.Module;
            Type[] typeArgs = method.DeclaringType?.IsGenericType == true ? method.DeclaringType.GetGenericArguments() : null;
            Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            int pos = 0;
            while (pos < il.Length)
            {
                short value = il[pos++];
                if (value == 0xFE && pos < il.Length) value = (short)(0xFE00 | il[pos++]);
                if (!Codes.TryGetValue(value, out var op)) yield break;
                int token = 0;
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar: pos += 1; break;
                    case OperandType.InlineVar: pos += 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: pos += 8; break;
                    case OperandType.InlineSwitch: pos += 4 + 4 * BitConverter.ToInt32(il, pos); break;
                    case OperandType.InlineMethod:
                    case OperandType.InlineString:
                        token = BitConverter.ToInt32(il, pos); pos += 4; break;
                    default: pos += 4; break;
                }
                if (op.OperandType == OperandType.InlineString)
                {
                    string s = null;
                    try { s = module.ResolveString(token); } catch { }
                    if (s != null) yield return new XrefInstance(XrefType.Global, s);
                }
                else if (op.OperandType == OperandType.InlineMethod)
                {
                    MethodBase target = null;
                    try { target = module.ResolveMethod(token, typeArgs, methodArgs); } catch { }
                    if (target != null) yield return new XrefInstance(XrefType.Method, target);
                }
            }
        }
    }
}

namespace Il2CppInterop.Runtime.XrefScans
{
    using Il2CppInterop.Common.XrefScans;

    public static class XrefInstanceExtensions
    {
        /// <summary>
        /// Returns the scanned method itself, with no pointer lookup, whereas Il2CppInterop
        /// resolves the native pointer and returns null when no managed method matches it.
        /// </summary>
        public static MethodBase TryResolve(this XrefInstance instance) => instance.Target as MethodBase;

        /// <summary>
        /// Only a string reference yields an object, an Il2CppSystem.String built from the literal,
        /// whereas Il2CppInterop wraps whatever object is stored at the global's address.
        /// </summary>
        public static Il2CppSystem.Object ReadAsObject(this XrefInstance instance) =>
            instance.Target is string s ? new Il2CppSystem.String(s) : null;
    }
}
