/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the console program. It boots the game
 * with the plug-ins (--plugin paths and the dlls in <root>/BepInEx/plugins), reads typed actions
 * from stdin on a background thread, runs each on the main thread, and runs frames until quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace TwoPixels.StandIn
{
    public static partial class GameHost
    {
        public static int Main(string[] args)
        {
            string root = "./game";
            bool exitOnEof = false;
            var paths = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root" when i + 1 < args.Length: root = args[++i]; break;
                    case "--plugin" when i + 1 < args.Length: paths.Add(args[++i]); break;
                    case "--exit-on-eof": exitOnEof = true; break;
                    // Arguments the game does not know stay on the command line for the plug-ins
                    // (e.g. -velrabex-port N -velrabex-token T).
                    default: break;
                }
            }

            var folder = Path.Combine(root, "BepInEx", "plugins");
            if (Directory.Exists(folder)) paths.AddRange(Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories));
            var plugins = new List<Assembly>();
            foreach (var path in paths)
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(path).Name;
                    if (plugins.Any(a => a.GetName().Name == name)) continue;
                    var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                    // A plug-in folder also holds the plug-ins' libraries; only assemblies built on BepInEx are plug-ins.
                    if (asm.GetReferencedAssemblies().Any(r => r.Name == typeof(BepInEx.Paths).Assembly.GetName().Name)) plugins.Add(asm);
                }
                catch (Exception e) { Console.Error.WriteLine($"cannot load {path}: {e.Message}"); }
            }

            Boot(root, plugins);
            Console.WriteLine("The game is in its main menu. Type help.");

            var input = new Thread(() =>
            {
                // A plain reader on the input stream: Console.ReadLine would hold a console lock that
                // stalls the main thread's output while it waits for a line.
                using var stdin = new StreamReader(Console.OpenStandardInput());
                string line;
                while ((line = stdin.ReadLine()) != null)
                {
                    var typed = line;
                    PlayerLoop.Post(() => Console.WriteLine(Do(typed)));
                }
                if (exitOnEof) PlayerLoop.Post(Application.Quit);
            }) { IsBackground = true, Name = "stdin" };
            input.Start();

            PlayerLoop.Run();
            return 0;
        }
    }
}
