using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    internal static class CalendarSyncHelperFunctions
    {
        /// <summary>
        /// Writes the object with its public properties and list items into a_sb, one per line, indented by depth.
        /// a_name labels the object (null: none); a_visited holds the objects already written (null: none), so
        /// an object reached twice is written once. Below a_maxDepth levels (0: no limit) nothing more is written.
        /// </summary>
        public static void printObject(StringBuilder a_sb, object a_object, string a_name, ISet<object> a_visited, int a_depth, int a_maxDepth = 0)
        {
            a_visited = a_visited ?? new HashSet<object>(ReferenceEqualityComparer.Instance);
            string prefix = new string(' ', 2 * a_depth) + (a_name == null ? "" : a_name + ": ");

            if (a_object == null || a_object is string || a_object is ValueType)
            {
                a_sb.AppendLine(prefix + (a_object ?? "null"));
                return;
            }
            if (!a_visited.Add(a_object) || (a_maxDepth > 0 && a_depth >= a_maxDepth))
            {
                a_sb.AppendLine(prefix + "(" + a_object.GetType().Name + ")");
                return;
            }

            a_sb.AppendLine(prefix + a_object.GetType().Name);
            if (a_object is IEnumerable items)
            {
                int index = 0;
                foreach (object item in items)
                    printObject(a_sb, item, "[" + index++ + "]", a_visited, a_depth + 1, a_maxDepth);
                return;
            }
            foreach (PropertyInfo property in a_object.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0)
                    printObject(a_sb, property.GetValue(a_object), property.Name, a_visited, a_depth + 1, a_maxDepth);
            }
        }
    }
}
