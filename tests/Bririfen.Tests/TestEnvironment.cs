using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Bririfen.Tests
{
    // The app keeps its database and update files under the user's documents folder: give the test run its own.
    internal static class TestEnvironment
    {
        /// <summary>
        /// Runs before any test in the assembly, so HOME is set before the app first reads it.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // The process id keeps concurrent test runs apart.
            string home = Path.Combine(Path.GetTempPath(), "bririfen-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
