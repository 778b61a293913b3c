/*
 * Provides shared helpers for the test assembly: an isolated temporary folder, fresh subfolders,
 * running built programs under mono, reflection access to private members, and pumping the Windows
 * Forms message loop. Tests run one after another because the log, the profiles and the windows
 * are shared by the whole process. A module initializer sets XDG_DATA_HOME before any test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

// Protokoll, profil.json, device.json und die Fenster sind prozessweit: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute here lets the compiler accept ModuleInitializer on target frameworks
    /// that do not ship it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BelneLin.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// A random eight-character suffix keeps separate runs of the suite apart.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "landaren-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        // Unter Mono folgt LocalApplicationData XDG_DATA_HOME: Protokoll und Profile landen im Testordner.
        [ModuleInitializer]
        internal static void Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        }

        public static string NewFolder(string name)
        {
            // A six-character suffix lets tests reuse the same name and still get an empty folder.
            string folder = Path.Combine(Folder, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Exe(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        // Startet ein Programm mit Mono, wie es ein Benutzer hier täte; HOME verlegt Mono's Registry (~/.mono/registry).
        public static int Run(string exe, string arguments, string home = null)
        {
            // The path is quoted so that a base directory containing spaces still works.
            var start = new ProcessStartInfo("mono", "\"" + Exe(exe) + "\" " + arguments) { UseShellExecute = false };
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                // Fails after 60 seconds instead of letting the test hang.
                Assert.True(process.WaitForExit(60000), exe + " " + arguments + " endet nicht");
                return process.ExitCode;
            }
        }

        public static T Field<T>(object target, string name)
        {
            // Looks only at non-public instance fields of the object's runtime type, so private
            // fields declared in a base class are not found.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string name, params object[] arguments)
        {
            // Rethrows the inner exception so tests can assert on the method's own exception type.
            try { return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Pump()
        {
            // Twenty DoEvents passes let queued window messages run before the test checks the
            // result.
            for (int i = 0; i < 20; i++) Application.DoEvents();
        }
    }
}
