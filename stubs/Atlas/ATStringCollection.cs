// Stand-in for the host platform's CALBEREL.Atlas.ATStringCollection: a list of strings.
using System.Collections.Generic;

namespace CALBEREL.Atlas
{
    [System.Serializable]
    public class ATStringCollection : List<string>
    {
        public static ATStringCollection CreateInstance(string a_value) => new ATStringCollection { a_value };
    }
}
