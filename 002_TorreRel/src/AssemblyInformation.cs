using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorreRel
{
    /// <summary>
    /// Reads the version and title an assembly declares.
    /// </summary>
    public static class AssemblyInformation
    {
        public static Version GetAssemblyVersion(Assembly assembly)
        {
            return assembly.GetName().Version;
        }

        /// <summary>
        /// The version of the assembly that calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Version GetAssemblyVersion()
        {
            return GetAssemblyVersion(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// The assembly's [AssemblyTitle], or its name when it has none.
        /// </summary>
        public static string GetAssemblyTitle(Assembly assembly)
        {
            AssemblyTitleAttribute title = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            return title != null && title.Title.Length > 0 ? title.Title : assembly.GetName().Name;
        }
    }
}
