/*
 * Checks that, once attached, the loader supplies the listed dependencies from resources embedded
 * in the assembly rather than from files on disk, each with the expected version, and returns null
 * for a name it has no resource for.
 */
using System;
using System.Reflection;
using Costura;
using Xunit;

namespace RedistInstaller.Tests
{
    public class AssemblyLoaderTests
    {
        [Fact]
        public void ResolvesDependenciesFromEmbeddedResources()
        {
            AssemblyLoader.Attach();

            var loaded = Assembly.Load("ICSharpCode.SharpZipLib, Version=1.3.2.10, Culture=neutral, PublicKeyToken=1b03e6acf1164f73");
            // An empty Location means the assembly was loaded from bytes in memory, not from a
            // file.
            Assert.Equal("", loaded.Location);

            Assert.Equal(new Version(5, 7, 0, 0), Resolve("Costura").GetName().Version);
            Assert.Equal(new Version(1, 3, 2, 10), Resolve("ICSharpCode.SharpZipLib").GetName().Version);
            Assert.Equal(new Version(4, 0, 1, 0), Resolve("System.Diagnostics.DiagnosticSource").GetName().Version);
            Assert.Equal(new Version(4, 1, 2, 0), Resolve("System.IO.Compression").GetName().Version);
            Assert.Equal(new Version(4, 1, 1, 3), Resolve("System.Net.Http").GetName().Version);
            Assert.Null(Resolve("Not.Embedded"));
        }

        private static Assembly Resolve(string name)
        {
            // Calls the resolve handler directly with a null sender and only a simple name, so the
            // version checked comes from the embedded resource alone.
            return AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs(name));
        }
    }
}
