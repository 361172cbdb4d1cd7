// Stand-in for System.Runtime.Loader.AssemblyLoadContext, which has no net48 implementation:
// the default context only, loading through Assembly.LoadFrom.
using System.Reflection;

namespace System.Runtime.Loader;

internal sealed class AssemblyLoadContext
{
    public static AssemblyLoadContext Default { get; } = new();

    public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);
}
