// Stand-in for the host platform's resource services (CALBEREL.Atlas.Resource): texts are looked up by table and
// key in the resource tables (.resources) that modules embed; a module's tables become known when it hands its
// assemblies to the host (ATModuleInfo.DistributeAssemblyInfos).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace CALBEREL.Atlas.Resource
{
    public static class ATResourceServices
    {
        private const string ResourcesSuffix = ".resources";
        private static readonly ConcurrentDictionary<string, ResourceManager> s_tables = new ConcurrentDictionary<string, ResourceManager>();

        /// <summary>Makes the resource tables embedded in an assembly known; a table's name is the last part of its resource name.</summary>
        public static void AddResourceTables(Assembly a_assembly)
        {
            foreach (string name in a_assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(ResourcesSuffix, StringComparison.Ordinal))
                    continue;
                string baseName = name.Substring(0, name.Length - ResourcesSuffix.Length);
                string table = baseName.Substring(baseName.LastIndexOf('.') + 1);
                s_tables[table] = new ResourceManager(baseName, a_assembly);
            }
        }

        /// <summary>The text of a key in the current UI culture; a key without text is returned as it is.</summary>
        public static string GetString(string a_table, string a_key) => GetString(a_table, a_key, CultureInfo.CurrentUICulture);

        public static string GetString(string a_table, string a_key, CultureInfo a_culture)
        {
            string text = s_tables.TryGetValue(a_table, out ResourceManager table) ? table.GetString(a_key, a_culture) : null;
            return text ?? a_key;
        }

        public static string Format(string a_table, string a_key, params object[] a_args)
        {
            return string.Format(CultureInfo.CurrentCulture, GetString(a_table, a_key), a_args);
        }
    }

    /// <summary>A resource text that is looked up when it is shown, in the language it is shown in.</summary>
    [Serializable]
    public class ATResourceString
    {
        private readonly string m_table;
        private readonly string m_key;
        private readonly object[] m_args;

        public ATResourceString(string a_table, string a_key, params object[] a_args)
        {
            m_table = a_table;
            m_key = a_key;
            m_args = a_args;
        }

        public string GetLocalValue(string a_language) => GetValue(CultureInfo.GetCultureInfo(a_language));

        private string GetValue(CultureInfo a_culture)
        {
            string text = ATResourceServices.GetString(m_table, m_key, a_culture);
            return m_args.Length == 0 ? text : string.Format(a_culture, text, m_args);
        }

        public override string ToString() => GetValue(CultureInfo.CurrentUICulture);
    }

    /// <summary>A format and its arguments, formatted when the text is used (e.g. when a log entry is written).</summary>
    [Serializable]
    public class ATFormatString
    {
        private readonly string m_format;
        private readonly object[] m_args;

        public ATFormatString(string a_format, params object[] a_args)
        {
            m_format = a_format;
            m_args = a_args;
        }

        public static ATFormatString CreateForLogging(string a_format, params object[] a_args) => new ATFormatString(a_format, a_args);

        public override string ToString() => m_args.Length == 0 ? m_format : string.Format(CultureInfo.InvariantCulture, m_format, m_args);
    }
}
