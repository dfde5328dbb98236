//----------------------------------------------------------------------------------------------------------------------
/// Description: Implementation of some internal classes with special setters
//----------------------------------------------------------------------------------------------------------------------

using System;
using System.Collections;

using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.UMS;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Implementation of IAUPAppointment with the possibility to modify the object with internal setters</summary>
	internal class IntAppointment : AUPAppointment, ICloneable
	{
		///<summary>Predefined constructor</summary>
		public IntAppointment()
		{}

		///<summary>Predefined constructor</summary>
		///<param name="a_pattern">Figure on which the appointment is based on</param>
		///<param name="a_validityPeriod">Validity time for the appointment</param>
		public IntAppointment(AUPAppointmentPattern a_pattern, AUPPeriod a_validityPeriod) : base(a_pattern, a_validityPeriod)
		{
			UpdateCallForwardingNumber();
		}

		///<summary>Copy constructor</summary>
		///<param name="a_appointment">Appointment to be copied</param>
		public IntAppointment(AUPAppointment a_appointment)
		{
			// Copies every field of the source one by one; the validity period is rebuilt as a new
			// AUPPeriod from its start and end times, so the copy does not hold the source's
			// period object.
			AppointmentGuid          = a_appointment.AppointmentGuid;
			ValidityPeriod           = new AUPPeriod(a_appointment.ValidityPeriod.StartTime, a_appointment.ValidityPeriod.EndTime);
			Priority                 = a_appointment.Priority;
			Confidentiality          = a_appointment.Confidentiality;
			Active                   = a_appointment.Active;
			StatusGuid               = a_appointment.StatusGuid;
			PatternName              = a_appointment.PatternName;
			// Copied through base.CreationUser, so an unset creation user stays unset on the copy
			// instead of being filled in by the getter declared below.
			base.CreationUser        = a_appointment.CreationUser;
			OwnerGuid                = a_appointment.OwnerGuid;
			CreationDateUTC          = a_appointment.CreationDateUTC;
			ModificationDateUTC      = a_appointment.ModificationDateUTC;
			OriginName               = a_appointment.OriginName;
			OriginItemID             = a_appointment.OriginItemID;
			OriginModificationTimeUTC= a_appointment.OriginModificationTimeUTC;
            HasKeepAlive             = a_appointment.HasKeepAlive;
			FirstTimeActive    		 = a_appointment.FirstTimeActive;
			Organizer                = a_appointment.Organizer;
			Location                 = a_appointment.Location;

			// Each data entry is cloned, so the copy owns its own entries; enumerated items that
			// are not AUPAppointmentData are skipped.
			IEnumerator dataEnum = a_appointment.GetDataEnumerator();
			dataEnum.Reset();
			while(dataEnum.MoveNext())
			{
				AUPAppointmentData appData = dataEnum.Current as AUPAppointmentData;
				if (appData != null)
				{
					SetData(appData.Clone());
				}
			}
			// The forwarding number is resolved only after the data entries are in place, because
			// it reads the copied "CallForwarding" entry. IsDirty is copied last, after every
			// other step, so the copy ends with the source's flag.
			UpdateCallForwardingNumber();
			IsDirty = a_appointment.IsDirty;
		}

		///<summary>Converting constructor</summary>
		///<param name="a_appointment">Appointment to be converted</param>
		///<returns>This type</returns>
		public static IntAppointment Convert(AUPAppointment a_appointment)
		{
			// A null argument gives null. An object that already is an IntAppointment is returned
			// as the same instance, not copied, so changes made through the result also change the
			// argument. Anything else is copied.
			if(a_appointment == null) return null;
			if(a_appointment is IntAppointment) return a_appointment as IntAppointment;
			return new IntAppointment(a_appointment);
		}
		public void SetAppointmentGuid(ATGuid   a_appointmentGuid) { AppointmentGuid = a_appointmentGuid; }
		public void SetPatternName(string       a_patternName)     { PatternName     = a_patternName;     }

		/// <summary>
		/// Hides the base property. Reading it while no creation user is set stores the current
		/// client identity's user guid, so the first read changes the object.
		/// </summary>
		public new ATGuid CreationUser
		{
			get { if(!base.CreationUser.HasValue) base.CreationUser = ATAuthenticationServices.ClientIdentity.UserGuid; return base.CreationUser.Value; }
			set { base.CreationUser = value; }
		}
		public void SetOwnerGuid(ATGuid   a_ownerGuid)
		{
			// An unchanged owner returns at once, which skips the user lookup. A new owner
			// re-resolves the forwarding number, but only while the entry still holds a template.
			if(a_ownerGuid == OwnerGuid) return;
			OwnerGuid = a_ownerGuid;
			UpdateCallForwardingNumber();
		}
		public void SetCreationDateUTC(     DateTime  a_creationDate)     { CreationDateUTC     = a_creationDate;     }
		public void SetModificationDateUTC( DateTime  a_modificationDate) { ModificationDateUTC = a_modificationDate; }
		public void SetKeepAliveFlag(       bool      a_hasKeepAlive)     { HasKeepAlive        = a_hasKeepAlive;     }
		public void SetDirtyFlag(bool a_isDirty)                          { IsDirty             = a_isDirty;          }
		public void SetFirstTimeActive(     bool      a_active)           { FirstTimeActive     = a_active;           }

		/// <summary>Read out the real forwarding number of the CallForwarding template and overwrites the ForwardingNumber</summary>
		private void UpdateCallForwardingNumber()
		{
			// Returns without changes when there is no active "CallForwarding" entry with a
			// template, or when the owner guid is empty. A resolved entry has its template set to
			// None, so later calls leave it alone.
			AUPCallForwarding callForwarding = GetData("CallForwarding") as AUPCallForwarding;
			if(callForwarding == null || !callForwarding.Active || callForwarding.ForwardingNumberTemplate == AUPNumberTemplate.None) return;
			if(OwnerGuid.IsEmptyGuid) return;
			// A system token is pushed for the lookups; the finally block pops it whether the
			// switch completes or throws.
			ATAuthenticationServices.PushSystemToken();
			try
			{
				switch(callForwarding.ForwardingNumberTemplate)
				{
					case AUPNumberTemplate.HomeNumber:
					case AUPNumberTemplate.MobileNumber:
						// Home and mobile templates share one user lookup. For example, a
						// MobileNumber template gets ForwardingNumber set to the user's
						// MobileTelephoneNumber and its template set to None, even if that number
						// is empty.
						ATUserSerial userSerial  = Services.UserManager.UserGet(OwnerGuid, ATUserIncludeFlag.Functions, false);
						callForwarding.ForwardingNumber         = (callForwarding.ForwardingNumberTemplate == AUPNumberTemplate.HomeNumber) ? userSerial.HomePhoneNumber : userSerial.MobileTelephoneNumber;
						callForwarding.ForwardingNumberTemplate = AUPNumberTemplate.None; // overtake real number
						break;

					case AUPNumberTemplate.VoiceMail:
					case AUPNumberTemplate.UMSVoiceMail:
					{
						// VoiceMail and UMSVoiceMail are handled the same way: the UMS query runs
						// first, and the configured number is the fallback.
						string            voiceMailNumber = null;
						var               clientTemplate  = Services.ClientConfigSrvManager.GetClientTemplateForUser(OwnerGuid);
						// The UMS query is skipped when the owner's client template sets
						// "Telephony.OverrideVoiceMailNumber" to true; the default is false.
						if (!CCHelper.GetBool(clientTemplate.Item2, "Telephony.OverrideVoiceMailNumber", false))
						{
							IUMSManagerConfig managerConfig = Services.UMSManager;
							if (managerConfig != null)
							{
								IUMSUserManager managerUMSUser = managerConfig.ManagerUMSUser;
								if (managerUMSUser != null)
								{
									// The template is cleared as soon as the UMS query returns,
									// even if the number in Item2 is null or blank; the fallback
									// below can still replace that number.
									voiceMailNumber = managerUMSUser.QueryVoiceMailNumber(OwnerGuid).Item2;
									callForwarding.ForwardingNumber = voiceMailNumber;
									callForwarding.ForwardingNumberTemplate = AUPNumberTemplate.None; // overtake real number
								}
							}
						}
						// For example, with the override set, voiceMailNumber is still null here,
						// so "Telephony.VoiceMailNumber" is used. If neither source yields a
						// number, an entry the UMS path did not touch keeps its template, and a
						// later call tries again.
						if(string.IsNullOrWhiteSpace(voiceMailNumber))
						{
							voiceMailNumber = CCHelper.GetString(clientTemplate.Item2, "Telephony.VoiceMailNumber", null);
							if(voiceMailNumber != null)
							{
								callForwarding.ForwardingNumber         = voiceMailNumber;
								callForwarding.ForwardingNumberTemplate = AUPNumberTemplate.None; // overtake real number
							}
						}
						break;
                    }
				}
			}
			catch(Exception e)
			{
				// Exceptions are logged with the owner's user name text and not rethrown, so the
				// constructors and SetOwnerGuid never fail because of the lookup. The entry keeps
				// whatever was assigned before the failure.
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntAppointment.SetCallForwardingNumber", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(OwnerGuid), e.ToString()));
			}
			finally { ATAuthenticationServices.PopAuthenticationToken(); }
		}

		/// returns A clone of this Appointment
		public new IntAppointment Clone() { return new IntAppointment(this); }

		// ICloneable
		object ICloneable.Clone() { return Clone(); }
	}

	/// <summary>Implementation of AUPAppointmentPattern with the possibility to modify the object with internal setters</summary>
	internal class IntAppointmentPattern : AUPAppointmentPattern, ICloneable
	{
		///<summary>Predefined construktor</summary>
		public IntAppointmentPattern()
		{}

		///<summary>Copy construktor</summary>
		///<param name="a_pattern">pattern to be copied</param>
		public IntAppointmentPattern(AUPAppointmentPattern a_pattern)
		{
			// Mirrors the appointment copy constructor. The creation user is copied raw through
			// the base property, and ReadonlyMask and AdminPatternGuid carry the link to an admin
			// pattern.
			AppointmentPatternGuid = a_pattern.AppointmentPatternGuid;
			Name                   = a_pattern.Name;
			base.CreationUser      = a_pattern.CreationUser;
			OwnerGuid              = a_pattern.OwnerGuid;  
			StatusGuid             = a_pattern.StatusGuid;
			Confidentiality        = a_pattern.Confidentiality;
			Active                 = a_pattern.Active;
			CreationDateUTC        = a_pattern.CreationDateUTC;
			ModificationDateUTC    = a_pattern.ModificationDateUTC;
			Default                = a_pattern.Default;
			IsAdmin                = a_pattern.IsAdmin;
			ReadonlyMask           = a_pattern.ReadonlyMask;
			AdminPatternGuid       = a_pattern.AdminPatternGuid;

			// Data entries are cloned one by one so the copy does not share them with the source.
			IEnumerator dataEnum = a_pattern.GetDataEnumerator();
			dataEnum.Reset();
			while(dataEnum.MoveNext())
			{
				AUPAppointmentData patternData = dataEnum.Current as AUPAppointmentData;
				if (patternData != null)
				{
					SetData(patternData.Clone());
				}
			}
			// IsDirty is copied after all other assignments, so the copy reports the source's
			// flag.
			IsDirty = a_pattern.IsDirty;
		}

		///<summary>Converting construktor</summary>
		///<param name="a_pattern">pattern to be converted</param>
		///<returns>This type</returns>
		public static IntAppointmentPattern Convert(AUPAppointmentPattern a_pattern)
		{
			// Same rules as IntAppointment.Convert: null gives null, an IntAppointmentPattern
			// comes back as the same instance, and anything else is copied.
			if(a_pattern == null) return null;
			if(a_pattern is IntAppointmentPattern) return a_pattern as IntAppointmentPattern;
			return new IntAppointmentPattern(a_pattern);
		}

		///<summary>Create a new pattern based on an admin pattern</summary>
		///<param name="a_adminPattern">Organisational Admin group pattern</param>
		///<param name="a_ownerGuid">New home container</param>
		///<returns>copy for new container as base</returns>
		public static IntAppointmentPattern CreateFromAdminPattern(AUPAppointmentPattern a_adminPattern, ATGuid a_ownerGuid)
		{
			// The copy keeps the admin pattern's name, data and flags, then gets a fresh identity.
			// If an admin pattern P owned by group G is handed to container C, the result has a
			// new guid, creation user G, owner C, AdminPatternGuid set to P's guid, and creation
			// and modification times both equal to now.
			IntAppointmentPattern newPattern   = new IntAppointmentPattern(a_adminPattern);
			newPattern.AppointmentPatternGuid  = ATGuid.NewGuid();
			newPattern.CreationUser            = a_adminPattern.OwnerGuid;
			newPattern.OwnerGuid               = a_ownerGuid;
			newPattern.CreationDateUTC         = DateTime.UtcNow;
			newPattern.ModificationDateUTC     = newPattern.CreationDateUTC;
			newPattern.IsAdmin                 = true;
			newPattern.AdminPatternGuid        = a_adminPattern.AppointmentPatternGuid;
			// Cleared last so that the freshly built pattern does not report itself as modified.
			newPattern.IsDirty                 = false;
			return newPattern;
		}
		/// <summary>
		/// These properties hide the base members and forward both get and set to them, which gives
		/// holders of an IntAppointmentPattern write access to each of them.
		/// </summary>
		public new ATGuid  AppointmentPatternGuid { get { return base.AppointmentPatternGuid;     } set { base.AppointmentPatternGuid = value;     } }
		/// <summary>
		/// Like the appointment's CreationUser, the first read with no creation user set stores the
		/// current client's user guid through this property's own setter.
		/// </summary>
		public new ATGuid  CreationUser           { get { if(!base.CreationUser.HasValue) CreationUser = ATAuthenticationServices.ClientIdentity.UserGuid; return base.CreationUser.Value; } set { base.CreationUser = value; } }
		public new ATGuid  OwnerGuid              { get { return base.OwnerGuid;                    } set { base.OwnerGuid              = value; } }
		public new DateTime CreationDateUTC       { get { return base.CreationDateUTC;       } set { base.CreationDateUTC       = value; } }
		public new DateTime ModificationDateUTC   { get { return base.ModificationDateUTC;   } set { base.ModificationDateUTC   = value; } }
		public new bool    IsDirty                { get { return base.IsDirty;               } set { base.IsDirty               = value; } }
		public new bool IsAdmin                   { get { return base.IsAdmin;                     } set { base.IsAdmin      = value; } }
		public new AUPAppointmentPatternData ReadonlyMask { get { return base.ReadonlyMask;        } set { base.ReadonlyMask = value; } }
		public new ATGuid AdminPatternGuid        { get { return base.AdminPatternGuid;            } set { base.AdminPatternGuid      = value; } }

		/// returns A clone of this Pattern
		public new IntAppointmentPattern Clone() { return new IntAppointmentPattern(this); }

		// ICloneable
		object ICloneable.Clone() { return Clone(); }
	}
}
