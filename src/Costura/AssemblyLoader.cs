/*
 * Resolves assemblies the runtime cannot find by loading them from Deflate-compressed manifest
 * resources of the executing assembly. Attach subscribes ResolveAssembly to the current
 * AppDomain's AssemblyResolve event, at most once. Each request is checked against the negative
 * cache first, then against already loaded assemblies by name and culture, then against the name
 * tables filled by the static constructor. An embedded assembly is inflated into memory, read as
 * bytes and loaded, with its symbols when a symbol resource is listed. Names that cannot be served
 * are cached, so later requests for them return null at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards every access to nullCache, since resolve requests can come from several threads.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Requested full names that could not be served; only the keys are consulted, and each
        /// value is true.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// A null culture becomes "", so a request without a culture matches the invariant culture,
        /// whose Name is also empty.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly with the same simple name (case-insensitive) and the
        /// same culture. Version and public key are ignored, so a request for version 2.0 is
        /// answered by a loaded 1.0 of the same name.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                // Compare assembly names ignoring versions, but ensure that if a specific culture is requested it must match
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];

            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A name ending in ".compressed" is inflated fully into a MemoryStream. The resource and
        /// Deflate streams are disposed here, but the returned stream stays open and belongs to the
        /// caller. Any other name returns the raw resource stream, which is null if no such
        /// resource exists.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var a = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = a.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    // Rewound so the caller reads the inflated bytes from the start rather than
                    // from the end.
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return a.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key has no entry, meaning the item is not embedded.
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from Length, so the stream must report its length; the buffer is filled
        /// with a single Read call.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Lookup keys are the lowercase simple name, prefixed with the culture name for
        /// culture-specific requests: "HidSharp" becomes "hidsharp", and in culture de-DE it
        /// becomes "de-DE.hidsharp".
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyShortName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyShortName = requestedAssemblyName.CultureInfo.Name + "." + assemblyShortName;
            }

            // Load the .NET assembly
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyShortName))
            {
                // With no assembly resource, symbols are not looked up either.
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // Attempt to load the .NET symbols
            using (var stream = LoadStream(symbolNames, assemblyShortName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);

                    // Symbols are optional; without a symbol entry the bytes are loaded alone
                    // below.
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // Only this check is locked and the lookup below runs unlocked, so two threads may
                // both miss for the same name at once.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Uses the indexer rather than Add, so a second thread recording the same miss
                    // overwrites the entry instead of throwing.
                    nullCache[e.Name] = true;
                }

                // For a Retargetable request the miss is still cached, and then Assembly.Load is
                // tried with the requested name.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Fills the lookup tables. Static field initializers run before this body, so both
        /// dictionaries exist even though they are declared below. Keys follow the lowercase form
        /// built in ReadFromEmbeddedResources, and only hidlibrary and hidsharp list symbols.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("hidlibrary", "costura.hidlibrary.dll.compressed");
            symbolNames.Add("hidlibrary", "costura.hidlibrary.pdb.compressed");
            assemblyNames.Add("hidsharp", "costura.hidsharp.dll.compressed");
            symbolNames.Add("hidsharp", "costura.hidsharp.pdb.compressed");
            assemblyNames.Add("librehardwaremonitorlib", "costura.librehardwaremonitorlib.dll.compressed");
            assemblyNames.Add("nancy", "costura.nancy.dll.compressed");
            assemblyNames.Add("nancy.hosting.self", "costura.nancy.hosting.self.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("openhardwaremonitorlib", "costura.openhardwaremonitorlib.dll.compressed");
            assemblyNames.Add("topshelf", "costura.topshelf.dll.compressed");
            assemblyNames.Add("topshelf.linux", "costura.topshelf.linux.dll.compressed");
        }
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Holds 0 before the first Attach and 1 after it.
        /// </summary>
        static int isAttached;

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and subscribes;
            // repeated or concurrent calls return without adding a second handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
