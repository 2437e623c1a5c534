/*
 * Serves assemblies the runtime cannot find from the executing assembly's manifest resources.
 * Attach subscribes ResolveAssembly to the current AppDomain's AssemblyResolve event once. Each
 * request is checked against a cache of earlier misses, then against assemblies already loaded
 * with the same simple name and culture, and then looked up by its lowercased, culture-prefixed
 * name in the maps the static constructor fills. Resources ending in ".compressed" are inflated in
 * memory before their bytes go to Assembly.Load, together with a symbol resource when one is
 * mapped. Names that resolve to nothing are recorded under a lock, so later requests for them
 * return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    static internal class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads; both the
        /// lookup and the write in ResolveAssembly take this lock.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name from ResolveEventArgs.Name; only the keys matter, and
        /// every value written is true.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lowercased simple name, prefixed with the culture name for satellite assemblies,
        /// to the manifest resource that holds the assembly image.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same keys as assemblyNames; a key absent here means the assembly loads without
        /// symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys must be lowercase, because ReadFromEmbeddedResources lowercases the requested name
        /// before the lookup.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.compressed");
            symbolNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.pdb.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
            assemblyNames.Add("system.io.compression", "costura.system.io.compression.dll.compressed");
            assemblyNames.Add("system.net.http", "costura.system.net.http.dll.compressed");
        }

        /// <summary>
        /// Maps a null culture to the empty string, so it compares equal to the invariant culture,
        /// whose Name is also empty.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture match
        /// case-insensitively; version and public key token are not compared, so any loaded version
        /// is returned.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        public static void Attach()
        {
            // Exchange stores 1 and returns the previous value, so only the first caller gets past
            // this check and the handler is subscribed once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0 at end of stream.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A ".compressed" resource holds raw deflate data; it is fully inflated into a
        /// MemoryStream rewound to 0, which stays usable after the resource and deflate streams are
        /// disposed and has a known Length. Other names return the resource stream itself.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = currentAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key is not mapped, which ReadFromEmbeddedResources treats as not
        /// embedded.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must support Length, as the
        /// MemoryStream from LoadStream does.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returning null hands the request back to the runtime as unresolved; an already-loaded
        /// match is returned before any embedded bytes are loaded.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var assemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(assemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Written before the retargetable fallback, so the name is cached as a miss
                    // even when that Assembly.Load succeeds.
                    nullCache[e.Name] = true;
                }

                // This is needed to load design time assemblies.
                if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(assemblyName);
                }
            }

            return assembly;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "System.Net.Http, Culture=neutral" becomes the key "system.net.http"; a
            // request with culture "fr" for "MyLib.resources" becomes "fr.mylib.resources".
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            byte[] assemblyBytes;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(stream);
            }

            // Symbols are looked up only after the assembly bytes were found; when present, the
            // overload taking both byte arrays is used.
            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolBytes = ReadStream(stream);
                    return Assembly.Load(assemblyBytes, symbolBytes);
                }
            }

            return Assembly.Load(assemblyBytes);
        }

        private static int isAttached;
    }
}
