using System;

namespace CALBEREL.Atlas.UserPresence
{
	internal static class AUPSrvDefines
	{
		/// <summary>Where a stored data state row belongs in a user's data processor.</summary>
		public enum DataOriginType : byte
		{
			Current,
			Queue,
			Stack,
		}
	}

	/// <summary>
	/// How data is rolled back when an appointment ends. Bits 0x1 and 0x2 (read as numbers by the
	/// presence object) make a sign-off roll back call forwarding and agent state without action.
	/// </summary>
	[Flags]
	public enum AUPDataRollbackFlags
	{
		/// <summary>Data whose live state is unknown is reset.</summary>
		ResetUnknownData = 0x4,
	}
}
