// The host's part of the native stand-in (rmalicense_c.c beside this file): the DllImports of
// src/Native/ name a Windows path ending in rmalicense_c.dll, which is resolved here to the
// librmalicense_c.so that rmalicense_c.targets builds beside the program. The tests and the
// example link this file; it registers itself when their module loads.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TelteRa.License.Native;

namespace TelteRa.License.StandIn
{
  static class NativeStandIn
  {
    [ModuleInitializer]
    internal static void Register()
    {
      NativeLibrary.SetDllImportResolver(typeof(NativeKey).Assembly, (name, assembly, searchPath) =>
        name.EndsWith("rmalicense_c.dll", StringComparison.OrdinalIgnoreCase)
          ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "librmalicense_c.so"))
          : IntPtr.Zero);
    }
  }
}
