// Stand-in for the host platform's CALBEREL.Atlas.ATUri: the address of a contact (e.g. a user's GUID) and its kind.
namespace CALBEREL.Atlas
{
    public class ATUri
    {
        public enum UriKind
        {
            Normal,
        }

        public ATUri(string a_uri, UriKind a_kind)
        {
            Uri = a_uri;
        }

        public string Uri { get; }
    }
}
