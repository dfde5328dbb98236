// Stand-in for the name Microsoft.Practices.Unity that the module uses: a thin shim over the Unity container
// package (namespaces Unity, Unity.Injection). IUnityContainer is the package's container interface under the old
// name; RegisterType and InjectionProperty hand their work to the package.
namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer : global::Unity.IUnityContainer
    {
    }

    /// <summary>A container of the Unity package that answers to the old name.</summary>
    internal sealed class UnityContainer : global::Unity.UnityContainer, IUnityContainer
    {
    }

    public abstract class InjectionMember
    {
        internal abstract global::Unity.Injection.InjectionMember Member { get; }
    }

    /// <summary>Sets a property of every object that the container builds for the registration.</summary>
    public class InjectionProperty : InjectionMember
    {
        private readonly global::Unity.Injection.InjectionProperty m_member;

        public InjectionProperty(string a_propertyName, object a_value)
        {
            m_member = new global::Unity.Injection.InjectionProperty(a_propertyName, a_value);
        }

        internal override global::Unity.Injection.InjectionMember Member => m_member;
    }

    public static class UnityContainerExtensions
    {
        /// <summary>Maps TFrom to TTo: resolving TFrom builds a new TTo with the injection members applied.</summary>
        public static IUnityContainer RegisterType<TFrom, TTo>(this IUnityContainer a_container, params InjectionMember[] a_injectionMembers)
            where TTo : TFrom
        {
            global::Unity.Injection.InjectionMember[] members = new global::Unity.Injection.InjectionMember[a_injectionMembers.Length];
            for (int i = 0; i < members.Length; i++)
                members[i] = a_injectionMembers[i].Member;
            a_container.RegisterType(typeof(TFrom), typeof(TTo), null, null, members);
            return a_container;
        }
    }
}
