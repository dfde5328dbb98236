// Stand-in for the host platform's registry sets (CALBEREL.Atlas.Registry): a class marked with ATRegistrySet
// names a set of settings in the host's registry (name and path) and derives from ATRegistrySetRoot. The module
// only declares such a class; nothing here reads the registry.
using System;

namespace CALBEREL.Atlas.Registry
{
    public abstract class ATRegistrySetRoot
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ATRegistrySetAttribute : Attribute
    {
        public ATRegistrySetAttribute(string a_name, string a_path)
        {
        }
    }
}
