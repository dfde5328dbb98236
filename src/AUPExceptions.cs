using System;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>A presence operation failed.</summary>
	public class AUPException : Exception
	{
		public AUPException() { }
	}

	/// <summary>The caller may not do this with the user's presence.</summary>
	public class AUPAccessDeniedException : Exception
	{
		/// <param name="a_user">the user whose presence was accessed</param>
		public AUPAccessDeniedException(string a_user) : base(ResX.Ids_AUPAccessDeniedException(a_user)) { }

		public AUPAccessDeniedException(ATResourceString a_message) : base(a_message.ToString()) { }
	}

	/// <summary>The user has no licence for presence.</summary>
	public class AUPAccessDeniedNoLicenseException : Exception
	{
		/// <param name="a_user">the user without a licence</param>
		public AUPAccessDeniedNoLicenseException(string a_user) : base($"{ResX.Ids_AUPAccessDeniedNoLicenseException} ({a_user})") { }
	}

	/// <summary>No presence object exists for the GUID.</summary>
	public class AUPNoObjectForThisGuidException : Exception
	{
		public AUPNoObjectForThisGuidException(string a_guid) : base(a_guid) { }

		public AUPNoObjectForThisGuidException(string a_guid, Exception a_inner) : base(a_guid, a_inner) { }
	}
}
