using System;
using System.Collections.Specialized;

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>
    /// Contract for the presence data service. Identifier uses the ":Type:PID" form, and GetCaps
    /// reports failure by throwing rather than by returning an empty collection.
    /// </summary>
    public interface IAUPDataServices
    {
        /// <summary>Gets the identifier of the current object.</summary>
        /// <returns>Type and PID of the object in the format: ":Type:PID".</returns>
        string Identifier { get; }

        /// <summary>Save snapshot.
        /// Note: The snapshot stays on the 
        /// server until the user presence object terminates.</summary>
        /// <returns>The appointment data of the snapshot.</returns>
        AUPAppointmentData Snapshot(ATGuid a_ownerGuid);

        /// <summary>
        /// Returs the capabilities of a user without the need to establish a full user presence.
        /// </summary>
        /// <param name="a_ownerGuid">The user for which to get the capabilities.</param>
        /// <param name="a_creatorGuid">The user by which the capabities are requested.</param>
        /// <param name="a_timeout">Optional: The request timeout</param>
        /// <returns>The list of capabilities. If the call fails, an exception is thrown (caller should catch it).</returns>
        StringCollection GetCaps(ATGuid a_ownerGuid, ATGuid a_creatorGuid, TimeSpan? a_timeout = null);

        /// <summary>
        /// Verifies that the given user may (in contrast to 'can') subscribe the user presence.
        /// </summary>
        /// <param name="a_ownerGuid">The user for which to verify the ability to subscribe.</param>
        /// <param name="a_creatorGuid">The user to subscribe the user presence.</param>
        /// <returns>True if a_creatorGuid may subscribe to the user presence a_ownerGuid.</returns>
        bool MayActivate(ATGuid a_ownerGuid, ATGuid a_creatorGuid);

        /// <summary>
        /// Both methods take the owner and an appointment data object. Each returns a bool, so
        /// callers can tell success from failure without catching an exception.
        /// </summary>
        bool InitData(ATGuid a_ownerGuid, AUPAppointmentData a_data);

        /// <summary>
        /// Has the same parameters as InitData. MayActivate checks permission separately, so a true
        /// from MayActivate does not imply this call succeeds.
        /// </summary>
        bool Activate(ATGuid a_ownerGuid, AUPAppointmentData a_data);
    }
}
