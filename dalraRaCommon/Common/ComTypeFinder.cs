using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace dalraRa.Common
{
    /// <summary>
    /// Finds the program's own classes by their [ProgId] (else their full name, COM's default ProgID) or [Guid]
    /// among the loaded assemblies, where COM registration (Type.GetTypeFromProgID/GetTypeFromCLSID) is not available.
    /// Gives null when no loaded class fits, as an unregistered ProgID does.
    /// </summary>
    public static partial class ComTypeFinder
    {
        public static Type FromProgID(string progID)
        {
            return Find(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Cast<ProgIdAttribute>().Select(a => a.Value).DefaultIfEmpty(t.FullName).Any(v => string.Equals(v, progID, StringComparison.OrdinalIgnoreCase)));
        }

        public static Type FromCLSID(Guid clsid)
        {
            return Find(t => t.GetCustomAttributes(typeof(GuidAttribute), false)
                .Cast<GuidAttribute>().Any(a => Guid.TryParse(a.Value, out Guid g) && g == clsid));
        }

        private static Type Find(Func<Type, bool> fits)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var type = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && fits(t));
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
