using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FenbeVel
{
    /// <summary>
    /// Resolve assemblies from the add-in folder and keep them in _cache
    /// </summary>
    public class AssemblyLoader : IDisposable
    {
        private static readonly ConcurrentDictionary<string, Assembly> _cache = new(StringComparer.OrdinalIgnoreCase);
	    public AssemblyLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		}

        /// <summary>
        /// Lookup is by simple name only, case-insensitive; the version and culture after the comma
        /// are ignored.
        /// </summary>
        private static Assembly? ResolveAssembly(object? sender, ResolveEventArgs args)
        {
            string? executingPath = ExecutingPath;
            if (string.IsNullOrEmpty(executingPath))
                return null;

            // Xác định DLL mà máy CHÍNH muốn chạy
            string targetDllName = GetAssemblyName(args.Name);

            // Nếu DLL đó đã được nạp trước đó, lôi ra dùng luôn
            if (_cache.TryGetValue(targetDllName, out Assembly? loadedAssembly))
                return loadedAssembly;

			DirectoryInfo? directory = new FileInfo(executingPath).Directory;
			if (directory == null) return null;

            // Quét thư mục để tìm đúng file vật lý
            foreach (var file in directory.EnumerateFiles("*.dll"))
            {
                try
                {
                    var asm = Assembly.LoadFrom(file.FullName);
                    string asmName = GetAssemblyName(asm.FullName!);
                    _cache.TryAdd(asmName, asm);
                    if (string.Equals(asmName, targetDllName, StringComparison.OrdinalIgnoreCase)) return asm;
				}
                catch (Exception) { }
            }
            return null;
        }

        private static string GetAssemblyName(string fullName)
        {
            int comma = fullName.IndexOf(',');
            return comma < 0 ? fullName : fullName.Substring(0, comma);
        }

        /// <summary>
        /// Removes the handler; assemblies already loaded stay in the static cache.
        /// </summary>
        void IDisposable.Dispose()
        {
			AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
		}
        static string ExecutingPath => Assembly.GetExecutingAssembly().Location;
    }
}
