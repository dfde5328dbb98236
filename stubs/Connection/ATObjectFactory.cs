// Stand-in for the host platform's object factory (CALBEREL.Atlas.ATObjectFactory): two containers of the Unity
// package, one for the objects that the server builds (contracts that clients connect to, server-side contracts)
// and one for the objects that the client side builds. ServerObjects is what server code resolves contracts from.
using CALBEREL.Atlas.Connection;
using Microsoft.Practices.Unity;

namespace CALBEREL.Atlas
{
    public class ATObjectFactory
    {
        public static ATObjectFactory Instance { get; } = new ATObjectFactory();

        private ATObjectFactory() { }

        public IUnityContainer ServerObjectConfiguration { get; } = new UnityContainer();
        public IUnityContainer ClientObjectConfiguration { get; } = new UnityContainer();

        /// <summary>The server's objects: the container that server-side contracts are resolved from.</summary>
        public IUnityContainer ServerObjects => ServerObjectConfiguration;

        /// <summary>Resolves a contract in-process (no client connection) from the server's (a_server) or the client
        /// side's container; a contract that is not registered throws.</summary>
        public ATContractWrapper<T> Resolve<T>(bool a_server)
        {
            return ATContractWrapper<T>.Create(a_server ? ServerObjectConfiguration : ClientObjectConfiguration);
        }
    }
}
