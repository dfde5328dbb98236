// Stand-in for the host platform's template manager (CALBEREL.Atlas.Template): templates kept in memory, and which
// template a function (e.g. "Presence") uses, assigned per config group (inherited by the groups below it) or per
// user. Changes are announced through the user manager's OnTemplateChanged / OnUserTemplateChanged: at once for the
// host's assignments, on the thread pool for TemplateSave and TemplateDelete (their callers may hold locks that the
// event handlers take).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Template
{
    public interface IATTemplateManager
    {
        /// <summary>The template of the category that applies to a user (own assignment, then config groups upwards) or config group; null for none.</summary>
        ATTemplate GetTemplateOfCategory(ATGuid a_ownerGuid, string a_category);

        /// <summary>ArrayList of ATTemplate (copies).</summary>
        ArrayList Query(ATTemplateQueryParam a_param, string a_value);

        /// <summary>Stores a copy under a new GUID and returns it.</summary>
        ATGuid TemplateCreate(ATTemplate a_template);
        ATGuid TemplateCreate(ATTemplate a_template, ATGuid a_containerGuid);

        /// <summary>Replaces the stored template of a_template.Guid.</summary>
        ATGuid TemplateSave(ATTemplate a_template);
        ATGuid TemplateSave(ATTemplate a_template, ATGuid a_containerGuid);

        void TemplateDelete(ATGuid a_templateGuid);
    }

    public class ATTemplateManager : IATTemplateManager
    {
        private readonly ATUserManager m_userManager;
        private readonly object m_lock = new object();
        private readonly Dictionary<ATGuid, ATTemplate> m_templates = new Dictionary<ATGuid, ATTemplate>();
        // config group or user -> function -> template
        private readonly Dictionary<ATGuid, Dictionary<string, ATGuid>> m_assignments = new Dictionary<ATGuid, Dictionary<string, ATGuid>>();

        public ATTemplateManager(ATUserManager a_userManager)
        {
            m_userManager = a_userManager;
        }

        /// <summary>
        /// Host setup: the template a function uses for a config group or a user (empty GUID: remove the assignment).
        /// A change raises OnTemplateChanged for the config group and the groups below it that inherit it, or
        /// OnUserTemplateChanged (TemplateAssigned) for a user.
        /// </summary>
        public void TemplateAssign(ATGuid a_targetGuid, string a_function, ATGuid a_templateGuid)
        {
            EventArgs change;
            lock (m_lock)
            {
                if (!a_templateGuid.IsEmptyGuid && !m_templates.ContainsKey(a_templateGuid))
                    throw new ArgumentException($"Template {a_templateGuid} not found.", nameof(a_templateGuid));
                bool isConfigGroup = m_userManager.IsConfigGroup(a_targetGuid);
                if (!isConfigGroup && !m_userManager.UserExists(a_targetGuid))
                    throw new ArgumentException($"No config group or user {a_targetGuid}.", nameof(a_targetGuid));

                if (!m_assignments.TryGetValue(a_targetGuid, out Dictionary<string, ATGuid> functions))
                    m_assignments[a_targetGuid] = functions = new Dictionary<string, ATGuid>();
                if (GetAssigned(a_targetGuid, a_function) == a_templateGuid)
                    return;
                if (a_templateGuid.IsEmptyGuid)
                    functions.Remove(a_function);
                else
                    functions[a_function] = a_templateGuid;

                change = CreateChange(a_targetGuid, a_function, isConfigGroup);
            }
            Raise(new[] { change });
        }

        public ATTemplate GetTemplateOfCategory(ATGuid a_ownerGuid, string a_category)
        {
            lock (m_lock)
            {
                ATGuid level = a_ownerGuid;
                ATGuid? configGroup = m_userManager.UserGetConfigGroup(a_ownerGuid);
                if (configGroup.HasValue)
                {
                    ATTemplate own = FindAssigned(a_ownerGuid, a_category);
                    if (own != null)
                        return own.Copy();
                    level = configGroup.Value;
                }
                for (; !level.IsEmptyGuid; level = m_userManager.ConfigGroupGetParent(level))
                {
                    ATTemplate assigned = FindAssigned(level, a_category);
                    if (assigned != null)
                        return assigned.Copy();
                }
                return null;
            }
        }

        public ArrayList Query(ATTemplateQueryParam a_param, string a_value)
        {
            bool isGuid = Guid.TryParse(a_value, out Guid guid);
            Func<ATTemplate, bool> match = a_param switch
            {
                ATTemplateQueryParam.Guid => t => isGuid && t.Guid == new ATGuid(guid),
                ATTemplateQueryParam.OwnGuid => t => isGuid && t.OwnerGuid == new ATGuid(guid),
                ATTemplateQueryParam.Name => t => t.Name == a_value,
                ATTemplateQueryParam.Category => t => t.Category == a_value,
                _ => throw new ArgumentOutOfRangeException(nameof(a_param)),
            };
            lock (m_lock)
            {
                return new ArrayList(m_templates.Values.Where(match).Select(t => t.Copy()).ToList());
            }
        }

        public ATGuid TemplateCreate(ATTemplate a_template) => TemplateCreate(a_template, ATGuid.Empty);

        public ATGuid TemplateCreate(ATTemplate a_template, ATGuid a_containerGuid)
        {
            ATTemplate stored = a_template.Copy();
            stored.Guid = ATGuid.NewGuid();
            stored.OwnerGuid = a_containerGuid;
            lock (m_lock)
            {
                m_templates.Add(stored.Guid, stored);
            }
            return stored.Guid;
        }

        public ATGuid TemplateSave(ATTemplate a_template) => Save(a_template, null);

        public ATGuid TemplateSave(ATTemplate a_template, ATGuid a_containerGuid) => Save(a_template, a_containerGuid);

        /// <summary>The function assignments of the template are removed with it.</summary>
        public void TemplateDelete(ATGuid a_templateGuid)
        {
            var changes = new List<EventArgs>();
            lock (m_lock)
            {
                if (!m_templates.Remove(a_templateGuid))
                    throw new ArgumentException($"Template {a_templateGuid} not found.", nameof(a_templateGuid));
                List<(ATGuid Target, string Function)> assigned = GetAssignments(a_templateGuid);
                foreach ((ATGuid target, string function) in assigned)
                    m_assignments[target].Remove(function);
                foreach ((ATGuid target, string function) in assigned)
                    changes.Add(CreateChange(target, function, m_userManager.IsConfigGroup(target)));
            }
            if (changes.Count > 0)
                Task.Run(() => Raise(changes));
        }

        private ATGuid Save(ATTemplate a_template, ATGuid? a_containerGuid)
        {
            var changes = new List<EventArgs>();
            lock (m_lock)
            {
                if (!m_templates.TryGetValue(a_template.Guid, out ATTemplate current))
                    throw new ArgumentException($"Template {a_template.Guid} not found.", nameof(a_template));
                ATTemplate stored = a_template.Copy();
                stored.OwnerGuid = a_containerGuid ?? current.OwnerGuid;
                m_templates[stored.Guid] = stored;
                // The groups that use the template learn of its new content.
                foreach ((ATGuid target, string function) in GetAssignments(stored.Guid))
                {
                    if (m_userManager.IsConfigGroup(target))
                        changes.Add(CreateChange(target, function, true));
                }
            }
            if (changes.Count > 0)
                Task.Run(() => Raise(changes));
            return a_template.Guid;
        }

        private ATTemplate FindAssigned(ATGuid a_targetGuid, string a_category)
        {
            if (!m_assignments.TryGetValue(a_targetGuid, out Dictionary<string, ATGuid> functions))
                return null;
            foreach (ATGuid templateGuid in functions.Values)
            {
                if (m_templates.TryGetValue(templateGuid, out ATTemplate template) && template.Category == a_category)
                    return template;
            }
            return null;
        }

        private List<(ATGuid Target, string Function)> GetAssignments(ATGuid a_templateGuid)
        {
            return m_assignments.SelectMany(a => a.Value.Where(f => f.Value == a_templateGuid).Select(f => (a.Key, f.Key))).ToList();
        }

        private ATGuid GetAssigned(ATGuid a_targetGuid, string a_function)
        {
            return m_assignments.TryGetValue(a_targetGuid, out Dictionary<string, ATGuid> functions) && functions.TryGetValue(a_function, out ATGuid templateGuid)
                ? templateGuid
                : ATGuid.Empty;
        }

        /// <summary>
        /// For a config group: the template the function now uses there (own or inherited, empty for none) and the
        /// groups that take it: the group and those below it without an assignment of their own.
        /// </summary>
        private EventArgs CreateChange(ATGuid a_targetGuid, string a_function, bool a_isConfigGroup)
        {
            if (!a_isConfigGroup)
                return new ATOnUserTemplateChangedEventArgs(a_targetGuid, ATOnUserTemplateChangedEventArgs.EnAction.TemplateAssigned);

            ATGuid templateGuid = ATGuid.Empty;
            for (ATGuid level = a_targetGuid; !level.IsEmptyGuid && templateGuid.IsEmptyGuid; level = m_userManager.ConfigGroupGetParent(level))
                templateGuid = GetAssigned(level, a_function);

            var configGroups = new ATGuidCollection();
            var pending = new Stack<ATGuid>();
            pending.Push(a_targetGuid);
            while (pending.Count > 0)
            {
                ATGuid group = pending.Pop();
                configGroups.Add(group);
                foreach (ATGuid child in m_userManager.ConfigGroupGetChildren(group))
                {
                    if (GetAssigned(child, a_function).IsEmptyGuid)
                        pending.Push(child);
                }
            }
            return new ATOnTemplateChangedEventArgs(a_function, configGroups, templateGuid);
        }

        private void Raise(IEnumerable<EventArgs> a_changes)
        {
            foreach (EventArgs change in a_changes)
            {
                if (change is ATOnTemplateChangedEventArgs templateChanged)
                    m_userManager.RaiseTemplateChanged(templateChanged);
                else
                    m_userManager.RaiseUserTemplateChanged((ATOnUserTemplateChangedEventArgs)change);
            }
        }
    }
}
