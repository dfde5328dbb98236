// Stand-in for System.Runtime.Remoting.RemotingException of the .NET Framework, which net10.0 lacks: the error of
// a call to a remote object that could not be made.
namespace System.Runtime.Remoting
{
    public class RemotingException : SystemException
    {
        public RemotingException() { }
    }
}
