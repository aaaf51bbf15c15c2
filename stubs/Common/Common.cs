// Stand-in for the maker's shared helpers (Common, Devices.Common.Utility): CRC-32, struct
// marshalling, and the MEF container the programs are composed with.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Common.Interfaces;

namespace Common
{
    public static class CRCStream
    {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// CRC-32 as zlib computes it.
        /// </summary>
        public static uint CRC32(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }

    /// <summary>
    /// Marks a property that the container fills.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IOCPropertyAttribute : ImportAttribute
    {
    }

    /// <summary>
    /// The MEF container over the assemblies of a folder, exported as IDI.
    /// </summary>
    public class MefDI : IDI
    {
        /// <summary>
        /// File masks of the folder's assemblies that are left out.
        /// </summary>
        public static List<string> ExcludeMasks { get; set; } = new List<string>();
        public static bool IncludeEntryAssembly { get; set; }

        public CompositionContainer Container { get; private set; }
        public IEnumerable<Assembly> Assemblies { get; private set; }
        /// <summary>
        /// Assemblies carried as resources of the entry assembly, by resource name.
        /// </summary>
        public Dictionary<string, Assembly> EmbeddedAssemblies { get; private set; }

        public static IDI AssemblyAndEmbeddedCatalogContainer(string folder)
        {
            var excluded = ExcludeMasks.SelectMany(mask => Directory.GetFiles(folder, mask)).Select(Path.GetFullPath);
            var files = Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")).Select(Path.GetFullPath).Except(excluded);
            var catalogs = files.Select(Load).Where(c => c != null).ToList();
            var entry = Assembly.GetEntryAssembly();
            if (IncludeEntryAssembly && entry != null && catalogs.All(c => c.Assembly != entry))
                catalogs.Add(new AssemblyCatalog(entry));

            var embedded = new Dictionary<string, Assembly>();
            foreach (var name in entry?.GetManifestResourceNames().Where(n => n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ?? new string[0])
            {
                using (var resource = new MemoryStream())
                {
                    entry.GetManifestResourceStream(name).CopyTo(resource);
                    embedded[name] = Assembly.Load(resource.ToArray());
                }
            }

            var di = new MefDI { Assemblies = catalogs.Select(c => c.Assembly).ToList(), EmbeddedAssemblies = embedded };
            di.Container = new CompositionContainer(new AggregateCatalog(catalogs.Concat(embedded.Values.Select(a => new AssemblyCatalog(a)))));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IDI>(di);
            di.Container.Compose(batch);
            return di;
        }

        /// <summary>
        /// The catalog of a file's assembly; null for a file that is not a .NET assembly or whose
        /// parts cannot all be read.
        /// </summary>
        private static AssemblyCatalog Load(string file)
        {
            try
            {
                var catalog = new AssemblyCatalog(Assembly.LoadFrom(file));
                catalog.Parts.ToList();
                return catalog;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public T New<T>()
        {
            return this.Container.GetExportedValue<T>();
        }
    }
}

namespace Devices.Common.Utility
{
    public static class MarshallingHelper
    {
        /// <summary>
        /// Reads a T laid out in data from offset on.
        /// </summary>
        public static T Inflate<T>(byte[] data, int offset)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + offset, typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
