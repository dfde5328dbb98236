// Stand-in for the host platform's user language manager (CALBEREL.Atlas.User.Language): the server's default
// language is a host setting, and a user's language is kept in a template of category "Language" owned by the user
// in the template manager.
using System.Collections.Specialized;
using System.Linq;
using CALBEREL.Atlas.Template;

namespace CALBEREL.Atlas.User.Language
{
    public class ATUserLanguageTemplate
    {
        public ATUserLanguageTemplate(string a_language)
        {
            Language = a_language;
        }

        public string Language { get; }
    }

    public interface IATUserLanguageManager
    {
        string GetDefaultLanguage();
        ATUserLanguageTemplate GetLanguageTemplate(ATGuid a_templateGuid);
    }

    public class ATUserLanguageManager : IATUserLanguageManager
    {
        private const string LanguageCategory = "Language";
        private const string UnitLanguage = "Language";

        private readonly IATTemplateManager m_templateManager;
        private string m_defaultLanguage = string.Empty;

        public ATUserLanguageManager(IATTemplateManager a_templateManager)
        {
            m_templateManager = a_templateManager;
        }

        /// <summary>Host setting: the server's default language (e.g. "de"); empty while it is not loaded yet.</summary>
        public string DefaultLanguage
        {
            get => m_defaultLanguage;
            set => m_defaultLanguage = value ?? string.Empty;
        }

        public string GetDefaultLanguage() => m_defaultLanguage;

        /// <summary>The language kept in a "Language" template; null for another or an unknown template.</summary>
        public ATUserLanguageTemplate GetLanguageTemplate(ATGuid a_templateGuid)
        {
            ATTemplate template = m_templateManager.Query(ATTemplateQueryParam.Guid, a_templateGuid.ToString()).Cast<ATTemplate>().FirstOrDefault();
            if (template == null || template.Category != LanguageCategory || !template.Units.Contains(UnitLanguage))
                return null;
            StringCollection values = template.Units[UnitLanguage].Values;
            return new ATUserLanguageTemplate(values.Count > 0 ? values[0] : string.Empty);
        }
    }
}
