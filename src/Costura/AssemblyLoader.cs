/*
 * Loads assemblies the runtime cannot find by itself from resources embedded in the executing
 * assembly. Attach subscribes ResolveAssembly to the current AppDomain's AssemblyResolve event
 * once. Each request is then checked in order: against a cache of earlier misses, against
 * assemblies already loaded, and finally against a deflate-compressed resource, loaded with its
 * symbol resource when one is listed. The static constructor fills both name maps, and after that
 * they are only read.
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
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache only, since resolve events can arrive on several threads at once.
        /// </summary>
        static readonly object nullCacheLock = new object();

        /// <summary>
        /// Full display names that could not be resolved; a hit makes ResolveAssembly return null
        /// without searching again. Only the key's presence is checked, never the bool.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// 0 until Attach first runs, then 1; it is swapped atomically so the handler is added at
        /// most once.
        /// </summary>
        static int isAttached;

        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches only simple name and culture, case-insensitively, and returns the first such
        /// assembly in the domain. Version and key are ignored, so a request for Foo 2.0 is
        /// answered by an already loaded Foo 1.0 rather than a second copy loaded from bytes.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var loadedAssembly in loadedAssemblies)
            {
                var assemblyName = loadedAssembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return loadedAssembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A name ending in .compressed is inflated in full into a MemoryStream rewound to 0, so
        /// the copy outlives the resource and deflate streams disposed at the end of the using
        /// block. Any other name returns the resource stream itself. The caller disposes the
        /// result.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out string resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from Length, so the stream must be seekable, and fills it with one Read
        /// call.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Builds the key the same way the constructor's keys are written: the simple name in
        /// lowercase, prefixed with the culture name as given when that name is not empty. For
        /// example, MyLib.resources with culture de-DE gives de-DE.mylib.resources. Returns null
        /// when there is no image resource; the symbols are optional.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolsData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolsData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// The order of the checks matters. Known misses return at once, an already loaded match is
        /// reused, and only then is the embedded copy tried. A miss is cached under the exact
        /// request string.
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
                    nullCache[e.Name] = true;
                }

                // A retargetable reference gets one more try through the normal loader. Because
                // the miss is already cached, a resolve event raised again for the same name
                // returns null at the top instead of looping.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
        /// <summary>
        /// Registers eight assembly resources and one symbol resource. The keys must be lowercase
        /// to match lookups, and a repeated key would make Add throw and fail the type's
        /// initialization.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("inifileparser", "costura.inifileparser.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
            assemblyNames.Add("system.memory", "costura.system.memory.dll.compressed");
            assemblyNames.Add("system.numerics.vectors", "costura.system.numerics.vectors.dll.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
        }

        /// <summary>
        /// Only the first call, even among concurrent callers, subscribes the handler. Later calls
        /// return without doing anything.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
