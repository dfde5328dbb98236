// Stand-in for the host platform's CALBEREL.Atlas.ATCreatePublicMutex: a named mutex shared by the processes of
// this machine.
using System.Threading;

namespace CALBEREL.Atlas
{
    public static class ATCreatePublicMutex
    {
        public static Mutex Create(bool a_initiallyOwned, string a_name) => new Mutex(a_initiallyOwned, a_name);
    }
}
