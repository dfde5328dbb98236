// Stand-in for the host platform's configuration file reader (CALBEREL.Atlas.Configuration): reads values by
// XPath from an XML configuration file (e.g. the loader's, ATLoaderServices.ConfigFilePath).
using System.IO;
using System.Xml;

namespace CALBEREL.Atlas.Configuration
{
    public class ATConfigurationFileReader
    {
        private readonly XmlDocument m_document;

        /// <summary>Loads the file; a missing file (or null path) reads as empty.</summary>
        public ATConfigurationFileReader(string a_filePath)
        {
            if (!string.IsNullOrEmpty(a_filePath) && File.Exists(a_filePath))
            {
                m_document = new XmlDocument();
                m_document.Load(a_filePath);
            }
        }

        /// <summary>The node's value as a bool ("true"/"false", "1"/"0"); the default where the node is missing or not a bool.</summary>
        public bool ReadDataBool(string a_xpath, bool a_default)
        {
            string text = m_document?.SelectSingleNode(a_xpath)?.InnerText.Trim();
            if (bool.TryParse(text, out bool value))
                return value;
            return text == "1" ? true : text == "0" ? false : a_default;
        }
    }
}
