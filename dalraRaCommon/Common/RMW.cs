using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace dalraRa.Common
{
    /// <summary>
    /// The product's string resources: an id is looked up in the "Strings" resource of the owner's
    /// assembly; where there is no entry the id itself is the text.
    /// </summary>
    public static partial class RMW
    {
        private static readonly Dictionary<Assembly, ResourceManager> s_managers = new Dictionary<Assembly, ResourceManager>();

        public static string GetStr(string id, object owner)
        {
            var type = owner as Type ?? (owner == null ? typeof(RMW) : owner.GetType());
            var manager = ManagerOf(type.Assembly);
            string text = null;
            if (manager != null)
            {
                try { text = manager.GetString(id); }
                catch (MissingManifestResourceException) { }
            }
            return text ?? id;
        }

        private static ResourceManager ManagerOf(Assembly assembly)
        {
            lock (s_managers)
            {
                ResourceManager manager;
                if (!s_managers.TryGetValue(assembly, out manager))
                {
                    var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Strings.resources", StringComparison.Ordinal));
                    manager = name == null ? null : new ResourceManager(name.Substring(0, name.Length - ".resources".Length), assembly);
                    s_managers[assembly] = manager;
                }
                return manager;
            }
        }
    }
}
