// Stand-in for the host platform's templates (CALBEREL.Atlas.Template): a template is a category, a name and named
// units of string values; the template manager keeps them.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CALBEREL.Atlas.Template
{
    public class ATTemplate
    {
        public ATTemplate(ATGuid a_guid, ATTemplateUnitCollection a_units)
        {
            Guid = a_guid;
            Units = a_units ?? new ATTemplateUnitCollection();
        }

        public ATGuid Guid { get; internal set; }

        /// <summary>The container (config group, user) the template was created or last saved in; empty for none.</summary>
        public ATGuid OwnerGuid { get; internal set; }

        public string Category { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ATTemplateUnitCollection Units { get; }

        internal ATTemplate Copy()
        {
            return new ATTemplate(Guid, Units.Copy())
            {
                OwnerGuid = OwnerGuid,
                Category = Category,
                Name = Name,
                Description = Description,
            };
        }
    }

    /// <summary>One named setting of a template with its values.</summary>
    public class ATTemplateUnit
    {
        /// <summary>The stand-in keeps the name and the values only.</summary>
        public ATTemplateUnit(string a_name, StringCollection a_values, bool a_flag, int a_number)
        {
            Name = a_name;
            Values = a_values ?? new StringCollection();
        }

        public string Name { get; }
        public StringCollection Values { get; }

        internal ATTemplateUnit Copy()
        {
            var values = new StringCollection();
            foreach (string value in Values)
                values.Add(value);
            return new ATTemplateUnit(Name, values, false, 0);
        }
    }

    /// <summary>Units by name; adding a unit replaces one of the same name.</summary>
    public class ATTemplateUnitCollection
    {
        private readonly List<ATTemplateUnit> m_units = new List<ATTemplateUnit>();

        public bool Contains(string a_name) => m_units.Any(u => u.Name == a_name);

        public ATTemplateUnit this[string a_name] => m_units.FirstOrDefault(u => u.Name == a_name);

        public void Add(ATTemplateUnit a_unit)
        {
            int index = m_units.FindIndex(u => u.Name == a_unit.Name);
            if (index >= 0)
                m_units[index] = a_unit;
            else
                m_units.Add(a_unit);
        }

        internal ATTemplateUnitCollection Copy()
        {
            var copy = new ATTemplateUnitCollection();
            foreach (ATTemplateUnit unit in m_units)
                copy.m_units.Add(unit.Copy());
            return copy;
        }
    }

    public enum ATTemplateQueryParam
    {
        Guid,
        OwnGuid,
        Name,
        Category,
    }
}
