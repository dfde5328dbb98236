// Stand-in for the host platform's CALBEREL.Atlas.ATCSServices: small helpers of the host's common services.
using System;

namespace CALBEREL.Atlas
{
    public static class ATCSServices
    {
        /// <summary>Disposes an object if there is one; an exception thrown while disposing is dropped.</summary>
        public static void SafeDispose(this IDisposable a_object)
        {
            try
            {
                a_object?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
