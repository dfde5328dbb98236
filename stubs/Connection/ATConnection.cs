// Stand-in for the host platform's connection framework (CALBEREL.Atlas.Connection): a client connects to a
// contract registered in ATObjectFactory.ServerObjectConfiguration. The server object is built with the client's
// control (who the client is, from which computer) and a wrapper around the client's callback object, is asked
// OnInit whether it takes the client, runs every call of the client with the client's token on top of the calling
// thread's token stack, and is told OnDispose with the reason when the client goes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using CALBEREL.Atlas.Security;
using Unity;
using Unity.Resolution;

namespace CALBEREL.Atlas.Connection
{
    public enum ATClientDisconnectReason
    {
        /// <summary>The client closed its connection.</summary>
        ClientClosed,
    }

    /// <summary>What the server knows of a connected client.</summary>
    public interface IATConnectionClientControl
    {
        string ComputerName { get; }
        ATClientIdentity User { get; }
    }

    /// <summary>Implemented by server objects that want to hear when a client connects and goes.</summary>
    public interface IATConnectionServerControlEvents
    {
        /// <summary>False refuses the client.</summary>
        bool OnInit(IATConnectionClientControl a_client);
        void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason);
    }

    /// <summary>The server's way to call back the connected client.</summary>
    public class ATCallbackContractWrapper<T>
    {
        public ATCallbackContractWrapper(T a_callback)
        {
            Interface = a_callback;
        }

        public T Interface { get; }
    }

    /// <summary>A contract in hand: in-process, or a client's connection, which Dispose closes.</summary>
    public sealed class ATContractWrapper<T> : IDisposable
    {
        private Action<ATClientDisconnectReason> m_onDisconnect;

        internal ATContractWrapper(T a_interface, Action<ATClientDisconnectReason> a_onDisconnect)
        {
            Interface = a_interface;
            m_onDisconnect = a_onDisconnect;
        }

        /// <summary>Resolves the contract in-process from the server objects (ATObjectFactory.ServerObjects), with no client.</summary>
        public static ATContractWrapper<T> Create(global::Unity.IUnityContainer a_serverObjects)
        {
            return new ATContractWrapper<T>(ATConnectionHost.Build<T>(a_serverObjects, null, null), null);
        }

        public T Interface { get; }

        /// <summary>Ends a client's connection (once); the server object is told OnDispose with the reason.</summary>
        public void Disconnect(ATClientDisconnectReason a_reason)
        {
            System.Threading.Interlocked.Exchange(ref m_onDisconnect, null)?.Invoke(a_reason);
        }

        public void Dispose() => Disconnect(ATClientDisconnectReason.ClientClosed);
    }

    /// <summary>The host side of client connections.</summary>
    public static class ATConnectionHost
    {
        private sealed class ClientControl : IATConnectionClientControl
        {
            public ClientControl(string a_computerName, ATClientIdentity a_user)
            {
                ComputerName = a_computerName;
                User = a_user;
            }

            public string ComputerName { get; }
            public ATClientIdentity User { get; }
        }

        /// <summary>Host setup: connects a client that has no callback object. a_token null connects a client that did not
        /// sign in. Returns null where the server object refuses the client (OnInit false).</summary>
        public static ATContractWrapper<TContract> Connect<TContract>(ATSecurityAccessToken a_token, string a_computerName = null)
        {
            return ConnectClient<TContract>(a_token, a_computerName, null);
        }

        /// <summary>Host setup: connects a client whose callback object (may be null) the server calls back through
        /// ATCallbackContractWrapper&lt;TCallback&gt;. Returns null where the server object refuses the client.</summary>
        public static ATContractWrapper<TContract> Connect<TContract, TCallback>(ATSecurityAccessToken a_token, TCallback a_callback, string a_computerName = null)
        {
            return ConnectClient<TContract>(a_token, a_computerName, a_callback == null ? null : new ATCallbackContractWrapper<TCallback>(a_callback));
        }

        /// <summary>Builds the server object of a contract with the client's control and callback wrapper; a callback
        /// wrapper that its constructor takes and that was not given is null.</summary>
        internal static T Build<T>(global::Unity.IUnityContainer a_container, IATConnectionClientControl a_client, object a_callback)
        {
            List<ResolverOverride> overrides = new List<ResolverOverride> { new DependencyOverride<IATConnectionClientControl>(a_client) };
            foreach (IContainerRegistration registration in a_container.Registrations)
            {
                if (registration.RegisteredType != typeof(T) || registration.Name != null)
                    continue;
                foreach (ConstructorInfo constructor in registration.MappedToType.GetConstructors())
                {
                    foreach (ParameterInfo parameter in constructor.GetParameters())
                    {
                        Type type = parameter.ParameterType;
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ATCallbackContractWrapper<>))
                            overrides.Add(new DependencyOverride(type, type.IsInstanceOfType(a_callback) ? a_callback : null));
                    }
                }
            }
            return a_container.Resolve<T>(overrides.ToArray());
        }

        private static ATContractWrapper<TContract> ConnectClient<TContract>(ATSecurityAccessToken a_token, string a_computerName, object a_callback)
        {
            ClientControl client = new ClientControl(a_computerName ?? Environment.MachineName, a_token?.Identity ?? ATClientIdentity.Anonymous);
            TContract server = Build<TContract>(ATObjectFactory.Instance.ServerObjectConfiguration, client, a_callback);
            IATConnectionServerControlEvents events = server as IATConnectionServerControlEvents;
            if (events != null && !RunAs(a_token, () => events.OnInit(client)))
                return null;

            TContract proxy = DispatchProxy.Create<TContract, ClientCallDispatcher<TContract>>();
            ((ClientCallDispatcher<TContract>)(object)proxy).Init(server, a_token);
            return new ATContractWrapper<TContract>(proxy, a_reason => RunAs(a_token, () => { events?.OnDispose(client, a_reason); return true; }));
        }

        internal static T RunAs<T>(ATSecurityAccessToken a_token, Func<T> a_call)
        {
            if (a_token != null)
                ATAuthenticationServices.PushAuthenticationToken(a_token);
            try
            {
                return a_call();
            }
            finally
            {
                if (a_token != null)
                    ATAuthenticationServices.PopAuthenticationToken();
            }
        }
    }

    /// <summary>Runs each call of a connected client on the server object under the client's token.</summary>
    internal class ClientCallDispatcher<TContract> : DispatchProxy
    {
        private TContract m_server;
        private ATSecurityAccessToken m_token;

        internal void Init(TContract a_server, ATSecurityAccessToken a_token)
        {
            m_server = a_server;
            m_token = a_token;
        }

        protected override object Invoke(MethodInfo a_method, object[] a_args)
        {
            return ATConnectionHost.RunAs(m_token, () =>
            {
                try
                {
                    return a_method.Invoke(m_server, a_args);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            });
        }
    }
}
