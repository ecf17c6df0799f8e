/*
 * Looks up process arguments on demand, reading them once into a shared cache; keys match
 * regardless of letter case.
 */
using System;
using UnityEngine;

namespace BRARIRIO {
    public static class CommandLine {
        static string[] _args;
        public static string Get(string key) {
            if (_args == null) _args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so that a following value always exists, which
            // means a key given as the last argument returns null.
            for (int i = 0; i < _args.Length - 1; i++) if (string.Equals(_args[i], key, StringComparison.OrdinalIgnoreCase)) return _args[i + 1];
            return null;
        }
        public static bool Has(string key) {
            if (_args == null) _args = Environment.GetCommandLineArgs();
            foreach (var a in _args) if (string.Equals(a, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
