// Stand-in for the host platform's security manager (CALBEREL.Atlas.Security): knows the secured classes that
// modules register and the rights (ATRightAttribute) that each declares.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Security
{
    public class ATSecurityManager
    {
        private readonly ConcurrentDictionary<Type, Hashtable> m_securedClasses = new ConcurrentDictionary<Type, Hashtable>();

        public static ATSecurityManager Instance { get; } = new ATSecurityManager();

        private ATSecurityManager() { }

        /// <summary>Registers the calling assembly: its resource tables (which hold the rights' display texts) become known.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterAssembly()
        {
            ATResourceServices.AddResourceTables(Assembly.GetCallingAssembly());
        }

        public void RegisterSecuredClass(Type a_type)
        {
            Hashtable rights = new Hashtable();
            foreach (ATRightAttribute right in a_type.GetCustomAttributes(typeof(ATRightAttribute), true))
                rights[right.Name] = right;
            m_securedClasses[a_type] = rights;
        }

        /// <summary>The rights of a registered secured class by right name; empty for a class that was not registered.</summary>
        public Hashtable GetRightAttributes(Type a_type)
        {
            return m_securedClasses.TryGetValue(a_type, out Hashtable rights) ? (Hashtable)rights.Clone() : new Hashtable();
        }
    }

    /// <summary>A right that a secured class declares, with its display texts and the privileges that include it.</summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ATRightAttribute : Attribute
    {
        public ATRightAttribute(string a_name)
        {
            Name = a_name;
        }

        public string Name { get; }
        public string DisplNameIds { get; set; }
        public string DescriptionIds { get; set; }
        public string DisplNameStr { get; set; }
        public string[] Privileges { get; set; }
    }
}
