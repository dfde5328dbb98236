/*
 * Maps calendar appointments, held in a dictionary keyed by string, onto UserPresence appointments
 * for one user and collects the results in an UpdateAppointmentsData. The constructor reads the
 * user's appointment patterns once. It keeps the names of patterns whose status is neither hidden
 * nor do-not-disturb, and every later pattern check uses only that list. Subclasses implement
 * Synchronize with the helpers here. canUpdateAppointment and StartTimesAreEqual pair entries.
 * updateAppointment copies data into a paired appointment and sets the source's Matched flag.
 * addNewAppointments creates appointments for every source still unmatched. The remaining members
 * are logging helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;

using CALBEREL.Atlas.Log;
using System.Runtime.CompilerServices;

//----------------------------------------------------------------------------
/// <summary>
/// Interface to synchronize ol calendar appointments with UserPresence appointments
/// - has aup + ol access - processes raw lists of appointments
/// - knows service objects (no service object managing)
/// Value Identification <strong>ICalendarAppointmentsSynchronizer</strong>
/// </summary>
//----------------------------------------------------------------------------
namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
  /// <summary>
  /// Abstract base class, so it exists only through subclasses. The base constructor runs before a
  /// subclass constructor body, so m_patterns is already loaded when subclass code first runs.
  /// </summary>
  public abstract class ICalendarAppointmentsSynchronizer
  {
    #region members

    /// <summary>
    /// My private logging instance.
    /// </summary>
    private readonly IATLoggingEx m_logger;

    /// <summary>
    /// The user UserPresence object.
    /// </summary>
    protected readonly IAUPUserPresence m_userPresence;

    /// <summary>
    /// List of all existing pattern names.
    /// </summary>
    protected readonly List<string> m_patterns;

    #endregion members

    #region public methods

    /// <summary>
    /// Subclasses supply the merge of the two inputs. addNewAppointments offers an out flag of the
    /// same shape, reporting unmatched calendar entries that have neither a usable pattern nor a
    /// conference guid.
    /// </summary>
    public abstract UpdateAppointmentsData Synchronize(Dictionary<string, CalendarXPhoneAppointment> a_xphoneAppointments,
  AUPAppointmentCollection a_aupAppointments,
  string a_originName,
  out bool a_isInvalidPatternError);


    

    #endregion  public methods


    #region protected methods
    /// <summary>
    /// Order matters. m_logger and m_userPresence must be assigned before LoadPatterns runs,
    /// because LoadPatterns reads m_userPresence and logs through getLogger, which would otherwise
    /// fall back to the shared logger.
    /// </summary>
    public ICalendarAppointmentsSynchronizer(IATLoggingEx a_logger, IAUPUserPresence a_userPresence)
    {
      m_logger = a_logger;
      m_userPresence = a_userPresence;
      m_patterns = LoadPatterns();
    }
    /// <summary>
    /// Loads the existing patterns.
    /// </summary>
    protected List<string> LoadPatterns()
    {
      try
      {
        // Collects the kept names. The StringBuilder beside it gathers one debug message listing
        // the Use or Ignore decision for every pattern, written once after the loop.
        List<string> patternsFromUP = new List<string>();

        AUPAppointmentPatternCollection patterns = m_userPresence.AppointmentPatterns;
        StringBuilder patternList = new StringBuilder();
        patternList.AppendLine("Patterns for User: " + CalendarSyncUserLookup.Instance.GetUserInfo(m_userPresence.UserGuid));

        foreach (AUPAppointmentPattern appointmentPattern in patterns)
        {
          string valueGuid = appointmentPattern.AppointmentPatternGuid.ToString();
          // The status is looked up per pattern by its StatusGuid. If this lookup throws for any
          // pattern, the catch below logs a warning and the method returns null, discarding names
          // already collected.
          AUPAppointmentStatus status = m_userPresence.AppointmentStatusList[appointmentPattern.StatusGuid];
          bool bIsHidden = (status.Flags & AUPStatusFlags.AUP_APPOINTMENTSTATUS_HIDDEN) == AUPStatusFlags.AUP_APPOINTMENTSTATUS_HIDDEN;
          bool bIsDoNotDisturb = (status.Flags & AUPStatusFlags.AUP_APPOINTMENTSTATUS_DONOTDISTURB) == AUPStatusFlags.AUP_APPOINTMENTSTATUS_DONOTDISTURB;
          bool bIsBackHome = (status.Flags & AUPStatusFlags.AUP_APPOINTMENTSTATUS_BACKHOME) == AUPStatusFlags.AUP_APPOINTMENTSTATUS_BACKHOME;

          // A pattern is kept only when neither HIDDEN nor DONOTDISTURB is set in its status
          // flags. For example, a status with only BACKHOME is kept, while one with HIDDEN alone,
          // or with both flags, is ignored.
          if ((status.Flags & (AUPStatusFlags.AUP_APPOINTMENTSTATUS_HIDDEN | AUPStatusFlags.AUP_APPOINTMENTSTATUS_DONOTDISTURB)) == 0)
          {
            patternList.AppendLine("Use:  " + appointmentPattern.Name + " " + appointmentPattern.AppointmentPatternGuid.ToString());
            // Only the name is stored, so every later validity check compares pattern names, not
            // pattern guids.
            patternsFromUP.Add(appointmentPattern.Name);
          }
          else
          {
            patternList.AppendLine("Ignore:  " + appointmentPattern.Name);
          }

        }
        getLogger().LOG_DEBUG("LoadPatterns", patternList.ToString());
        return patternsFromUP;
      }
      catch (Exception e)
      {
        getLogger().LOG_WARNING("LoadPatterns", e);
      }
      // Reached only after an exception, so callers of LoadPatterns must allow a null list.
      return null;
    }



    //****************************************************************************
    /**
     * Update UserPresence Appointment with outlook appointment data.
     * @param result update data object with resut set.
     * @param a_aupApp the UserPresence Appointment object to update.
     * @param a_outlApp the outlook calendar appointment to update a_aupApp with.
     * @return true - no error.
     * */
    protected bool updateAppointment(string a_originName,
          UpdateAppointmentsData result,
          AUPAppointment a_aupApp,
          CalendarXPhoneAppointment a_outlApp)
    {
      CalendarXPhoneAppointment olAppointment = a_outlApp;

      AUPAppointment aupAppointment = a_aupApp;
      // These three groupware flags decide further down whether the calendar subject or the
      // pattern's own text becomes the team status text.
      AUPGroupWareFlags groupwareFlags = m_userPresence.UserConfig.GroupWareFlags;
      bool bUserPresenceDisplayPrivateAppointmentReadAccess = (groupwareFlags & AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_READ_ACCESS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_READ_ACCESS;
      bool bUserPresenceDisplayNotPrivateAppointmentsForAllUsers = ((groupwareFlags) & AUPGroupWareFlags.USERPRESENCE_DISPLAY_NOT_PRIVATE_APPOINTMENTS_FOR_ALL_USERS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_NOT_PRIVATE_APPOINTMENTS_FOR_ALL_USERS;
      bool bUserPresenceDisplayPrivateAppointmentsWriteAccess = (groupwareFlags & AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_WRITE_ACCESS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_WRITE_ACCESS;

      AUPAppointmentData patternData = null;
      IAUPAppointmentData patternDataStatus = null;

      Log.CalendarSync.TRACE(() => { return string.Format("UPDATE: Subject={0} From={1} To={2}", olAppointment.Subject, olAppointment.StartTime, olAppointment.EndTime); });

      try
      {

        AUPAppointmentPatternCollection patterns = m_userPresence.AppointmentPatterns;

        // Setting Matched is what makes addNewAppointments skip this source, so it never creates a
        // second appointment for it. The flag is set before any other step, so it stays set even
        // if a later step throws and this method returns false.
        olAppointment.Matched = true;
        aupAppointment.CreationUser = m_userPresence.UserGuid;
        aupAppointment.OriginName = a_originName;
        aupAppointment.OriginItemID = olAppointment.EntryId;
        aupAppointment.OriginModificationTimeUTC = olAppointment.LastModificationTime;
        // The validity period is replaced by the source's start and end times, so any earlier
        // period on the UserPresence appointment is lost.
        aupAppointment.ValidityPeriod = new AUPPeriod(olAppointment.StartTime, olAppointment.EndTime);

          aupAppointment.Confidentiality = (olAppointment.IsPrivate) ? AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PRIVATE : AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PUBLIC;

        aupAppointment.Priority = AUPAppointmentPriority.Default;  // set default priority
        aupAppointment.Location = olAppointment.Location;

        // The organizer prefers the display name and falls back to the e-mail address when the
        // name is null or empty.
        string organizerName = olAppointment.OrganizerName;
        if (string.IsNullOrEmpty(organizerName))
        {
            aupAppointment.Organizer = olAppointment.OrganizerEmail;
        }
        else
        {
            aupAppointment.Organizer = organizerName;
        }

        bool bSubjectAsTeamStatus = false;
          // && binds tighter than ||, so this reads as (private and read access) or not private.
          // Inside it, the subject is used for own appointments when the write-access flag is off,
          // and for others' appointments when the all-users flag is off. A private appointment
          // with the read flag off always takes the pattern text.
          if (olAppointment.IsPrivate && bUserPresenceDisplayPrivateAppointmentReadAccess || !olAppointment.IsPrivate)
          {
            if (olAppointment.Own)
            {
              if (!bUserPresenceDisplayPrivateAppointmentsWriteAccess)
              {
                  bSubjectAsTeamStatus = true;
              }
            }
            else
            {
              if (!bUserPresenceDisplayNotPrivateAppointmentsForAllUsers)
              {
                  bSubjectAsTeamStatus = true;
              }
            }
          }

        bool bTeamstatusTextenabled = false;
        string teamStatusText = "";
        if (bSubjectAsTeamStatus)
        {
          // A blank or whitespace-only subject leaves the text disabled and empty. The pattern
          // text is not tried as a fallback in this branch.
          string subject = getSubject(olAppointment);
          if (subject != "")
          {
            bTeamstatusTextenabled = true;
            teamStatusText = subject;
          }
        }
        else
        {
          try
          {
            patternDataStatus = null;
            // The text comes from the pattern already named on the UserPresence appointment, not
            // from the calendar entry's profile. Any exception from the name lookup or GetData is
            // only traced and leaves the text disabled.
            string sName = aupAppointment.PatternName;
            if (!string.IsNullOrEmpty(sName))
            {
              patternDataStatus = patterns.GetPatternByName(sName).GetData("TeamStatusText");
            }
            if (patternDataStatus != null && (patternDataStatus.Enabled))
            {
              bTeamstatusTextenabled = true;
              teamStatusText = patternDataStatus.Value;
            }
          }
          catch (Exception e)
          {
            Log.CalendarSync.TRACE(e);
          }
        }
        // TeamStatusText data is always written, so an earlier value on the appointment is
        // overwritten even when the new one is disabled and empty.
        patternData = AUPAppointmentData.CreateData("TeamStatusText");
        patternData.Enabled = bTeamstatusTextenabled;
        patternData.Value = teamStatusText;
        aupAppointment.SetData(patternData);

        // Adds conference data only when the source carries both a conference guid and an owner
        // guid; see addConferenceData.
        this.addConferenceData(olAppointment, aupAppointment);

          // The appointment enters the result only when every step succeeded. After an exception
          // it is not listed, although fields set before the failure stay changed on the object.
          result.AddOrUpdatedAppointments.Add(aupAppointment);

        return
            true;
      }
      catch (Exception e)
      {
        getLogger().LOG_ERROR("updateAppointment", e);
      }

      return
        false;
    }
    //****************************************************************************
    /**
      * Add new appointments for all not yet matched outlook appointments.
      * @param result update data object with resut set.
      * @param a_invalidPatternError shall be true if a new calendar entry with invalid pattern found.
      * @param a_xphoneAppointments list of outlook appointments to use.
      * @return true - no error.
      * */
    protected bool addNewAppointments(string a_originName,
        UpdateAppointmentsData result,
          Dictionary<string, CalendarXPhoneAppointment> a_xphoneAppointments,
            out bool a_invalidPatternError)
    {
      // The out flag is set before the null check, so callers always receive a defined value, even
      // on the early return.
      a_invalidPatternError = false;

      Dictionary<string, CalendarXPhoneAppointment> outlookAppoinments = a_xphoneAppointments;
      // A null dictionary returns false. An empty dictionary falls through to return true with
      // nothing added.
      if (null == outlookAppoinments)
      {
        return false;
      }

      // Reads the same three flags as updateAppointment, once for the whole loop, so every entry
      // in one call sees the same configuration.
      AUPGroupWareFlags groupwareFlags = m_userPresence.UserConfig.GroupWareFlags;
      bool bUserPresenceDisplayPrivateAppointmentReadAccess = (groupwareFlags & AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_READ_ACCESS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_READ_ACCESS;
      bool bUserPresenceDisplayNotPrivateAppointmentsForAllUsers = ((groupwareFlags) & AUPGroupWareFlags.USERPRESENCE_DISPLAY_NOT_PRIVATE_APPOINTMENTS_FOR_ALL_USERS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_NOT_PRIVATE_APPOINTMENTS_FOR_ALL_USERS;
      bool bUserPresenceDisplayPrivateAppointmentsWriteAccess = (groupwareFlags & AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_WRITE_ACCESS) == AUPGroupWareFlags.USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_WRITE_ACCESS;

      AUPAppointmentData patternData = null;
      IAUPAppointmentData patternDataStatus = null;
      AUPAppointmentPatternCollection patterns = m_userPresence.AppointmentPatterns;

      try
      {
        foreach (KeyValuePair<string, CalendarXPhoneAppointment> kvp in outlookAppoinments)
        {
          CalendarXPhoneAppointment olAppointment = kvp.Value;

          // Only entries not yet paired are handled. Entries already passed to updateAppointment
          // were marked Matched there and are skipped.
          if (olAppointment.Matched == false)
          {
             // Classification order: a known pattern name wins over a conference guid. Entries
             // with neither go to the else branch below.
             SynchronizerAppointmentType appType = this.hasPatternOrConferenceGuid(olAppointment);

            if(SynchronizerAppointmentType.None != appType)
            {
              Log.CalendarSync.TRACE("NEW: Subject={0} From={1} To={2}", olAppointment.Subject, olAppointment.StartTime, olAppointment.EndTime);

              AUPPeriod aupPeriod = new AUPPeriod(olAppointment.StartTime, olAppointment.EndTime);
              AUPAppointment aupAppointment;
              AUPAppointmentPattern pattern;
              if(SynchronizerAppointmentType.HasPattern == appType)
              {
                // The pattern is fetched by ProfileGuid, although classification used ProfileName.
                // getPatternSave returns null when the guid is missing, cannot be parsed or is not
                // found.
                pattern = getPatternSave(patterns, olAppointment.ProfileGuid);
                aupAppointment = new AUPAppointment(pattern, aupPeriod);
                aupAppointment.OriginName = a_originName;
                aupAppointment.OriginItemID = olAppointment.EntryId;
              }
              else  // conference appointment
              {
                pattern = null;
                // Conference-only entries get no pattern. The validity period is therefore set
                // explicitly here instead of being passed to the constructor as in the pattern
                // branch.
                aupAppointment = new AUPAppointment();
                aupAppointment.OriginName = a_originName;
                aupAppointment.OriginItemID = olAppointment.EntryId;

                aupAppointment.ValidityPeriod = aupPeriod;
              }

              aupAppointment.CreationUser = m_userPresence.UserGuid;
              aupAppointment.OriginModificationTimeUTC = olAppointment.LastModificationTime;

 
                aupAppointment.Confidentiality = (olAppointment.IsPrivate) ? AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PRIVATE : AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PUBLIC;

              aupAppointment.Priority = AUPAppointmentPriority.Default;  // set default priority
              aupAppointment.Location = olAppointment.Location;

              string organizerName = olAppointment.OrganizerName;
              if (string.IsNullOrEmpty(organizerName))
              {
                aupAppointment.Organizer = olAppointment.OrganizerEmail;
              }
              else
              {
                aupAppointment.Organizer = organizerName;
              }

              bool bSubjectAsTeamStatus = false;
                // Same subject-versus-pattern rule as in updateAppointment, so new and updated
                // appointments follow one policy.
                if (olAppointment.IsPrivate && bUserPresenceDisplayPrivateAppointmentReadAccess || !olAppointment.IsPrivate)
                {
                  if (olAppointment.Own)
                  {
                    if (!bUserPresenceDisplayPrivateAppointmentsWriteAccess)
                    {
                      bSubjectAsTeamStatus = true;
                    }
                  }
                  else
                  {
                    if (!bUserPresenceDisplayNotPrivateAppointmentsForAllUsers)
                    {
                      bSubjectAsTeamStatus = true;
                    }
                  }
                }

              bool bTeamstatusTextenabled = false;
              string teamStatusText = "";
              if (bSubjectAsTeamStatus)
                {
                  string subject = getSubject(olAppointment);
                  if (subject != "")
                  {
                    bTeamstatusTextenabled = true;
                    teamStatusText = subject;
                  }
                }
                else
                {
                    try
                    {
                        patternDataStatus = null;

                        // The text comes from the pattern found by guid. With no pattern, as for
                        // conference entries, the text stays disabled unless the subject rule
                        // applied.
                        if (null != pattern)
                        {
                            patternDataStatus = pattern.GetData("TeamStatusText");
                        }

                        if (patternDataStatus != null && (patternDataStatus.Enabled))
                        {
                            bTeamstatusTextenabled = true;
                            teamStatusText = patternDataStatus.Value;
                        }
                    }
                    catch (Exception exc)
                    {
                        getLogger().LOG_DEBUG(
                            "Merge",
                            ("Merge: add" + exc));
                    }
                }
                // A pattern's TeamStatusText value may be null. It is normalized to a disabled
                // empty string, so the data written below never carries null.
                if (null == teamStatusText)
                {
                    bTeamstatusTextenabled = false;
                    teamStatusText = "";
                }

                patternData = AUPAppointmentData.CreateData("TeamStatusText");
              patternData.Enabled = bTeamstatusTextenabled;
              patternData.Value = teamStatusText;
              aupAppointment.SetData(patternData);

              this.addConferenceData(olAppointment, aupAppointment);

                // Each new appointment is appended to the same result list that updateAppointment
                // fills, so the caller receives additions and updates together.
                result.AddOrUpdatedAppointments.Add(aupAppointment);
            }
            else
            {
              // The message is built lazily in a lambda and tolerates a null entry. The loop then
              // continues, so one invalid entry does not stop the others; the out flag only
              // records that at least one occurred.
              Log.CalendarSync.TRACE(() => 
                {
                  CalendarXPhoneAppointment appointment = olAppointment;
                  if (null == appointment) { return String.Empty; }
                  string sfrom = appointment.StartTime.ToString();
                  return String.Format("addNewAppointments() INVALID PATTERN: Subject={0}, Pattern={1}, Guid={2}, From({3})", new object[] { appointment.Subject, appointment.ProfileName, appointment.ProfileGuid, sfrom });
                }
                );

              a_invalidPatternError = true;
            }
          }
        }

        return
          true;
      }
      catch (Exception e)
      {
        // Any exception aborts the remaining entries and returns false. Appointments already
        // appended stay in result.AddOrUpdatedAppointments.
        logError(getLogger(), e);
      }

      return
        false;
    }
    //****************************************************************************
    /**
     * Check if these appointments can get updated
     * - pattern names are the same or
     * - conference guids are the same
     * @param a_aupApp the UserPresence Appointment object to update.
     * @param a_outlApp the outlook calendar appointment to update a_aupApp with.
     * @return true - no error.
     * */
    protected static bool canUpdateAppointment(
          AUPAppointment a_aupApp,
          CalendarXPhoneAppointment a_outlApp)
    {
      // A null on either side can never be paired.
      if (null == a_aupApp)
      {
        return false;
      }
      if (null == a_outlApp)
      {
        return false;
      }

      // String == is an ordinal, case-sensitive comparison. Two null names also count as equal,
      // which pairs entries that both lack a pattern name.
      if (a_aupApp.PatternName == a_outlApp.ProfileName)
      {
        // same pattern name.
        return true;
      }

      // conference guid.
      ATGuid outlGuid = a_outlApp.ConferenceGuid;
      // Without a conference guid on the calendar side there is no second way to pair the entries.
      if (outlGuid.IsEmptyGuid)
      {
        return
          false;
      }

      IAUPAppointmentDataConference aupConference;
      try
      {
        // Reading Conference may throw; that is treated the same as having no conference data.
        aupConference = a_aupApp.Conference;
      }
      catch
      {
        aupConference = null;
      }
      if (null == aupConference)
      {
        return
          false;
      }

      // Pairs the entries when both sides carry the same conference guid, even though their
      // pattern names differ.
      if (outlGuid.Equals(aupConference.Guid))
      {
        return true;
      }

      return false;
    }

    /**
     * Get appointment subject.
     * @param a_appointment outlook appointment in question.
     * @return appointment subject string: "" if none.
     * */
    protected static string getSubject(CalendarXPhoneAppointment a_appointment)
    {
      if (null == a_appointment)
      {
        return "";
      }
      string subject = a_appointment.Subject;
      // Null and empty subjects both become "". Trim also turns a whitespace-only subject into "",
      // so callers can test against "" alone.
      if (string.IsNullOrEmpty(subject))
      {
        return
          "";
      }
      return subject.Trim();
    }
    //****************************************************************************
    /**
     * Check if appointment is a recurring appointment instance.
     * @param a_outlApp outlook appointment in question.
     * @return appointment is recurring appointment instance flag.
     */
    protected static bool isRecurrentAppointment(CalendarXPhoneAppointment a_outlApp)
    {
      CalendarXPhoneAppointment outlApp = a_outlApp;
      if (null == outlApp)
      {
        return false;
      }

      string entryID = outlApp.EntryId;
      if (String.IsNullOrEmpty(entryID))
      {
        return false;
      }

      int idLength = entryID.Length;
      // Needs at least two characters. A one-character id returns false before the scan.
      if (idLength < 2)  // at least two chars to work on.
      {
        return
          false;
      }

      try
      {
        // The scan runs backwards from the last character over at most four positions and never
        // reaches index 0 because of i > 0. For example, "ABCDEF@1" (length 8) checks indices 7,
        // 6, 5 and 4 and finds '@' at 6, giving true. "AB@XYZ12" checks '2', '1', 'Z', 'Y' and
        // gives false.
        int maxIndex = (idLength > 4 ? 4 : idLength);
        for (int ct = 0, i = idLength - 1; i > 0 && ct < maxIndex; --i, ++ct)
        {
          char c = entryID[i];
          if ('@' == c)
          {
            return true;
          }
        }
      }
      catch (Exception e)
      {
        Log.CalendarSync.LOG_WARNING("isRecurrentAppointment", e);
      }
      return
        false;
    }

    //****************************************************************************
    /**
     * Get pattern save.
     * @param a_patterns the pattern collection.
     * @param a_profileGuid the profile guid string.
     * @return pattern if exists - null otherwise.
     * */
    protected static AUPAppointmentPattern getPatternSave(
          AUPAppointmentPatternCollection a_patterns,
          string a_profileGuid)
    {
      if (null == a_patterns)
      {
        return null;
      }
      if (null == a_profileGuid)
      {
        return null;
      }
      AUPAppointmentPattern pattern;
      try
      {
        // The guid constructor may throw on a malformed string, and the indexer may throw when no
        // pattern matches. Both cases yield null plus a debug log, so callers only need a null
        // check.
        pattern = a_patterns[new ATGuid(a_profileGuid)];
      }
      catch (Exception e)
      {
        pattern = null;
        Log.CalendarSync.LOG_DEBUG("getPatternSave", "Merge: " + e);
      }
      return pattern;
    }
    /**
     * Add conference data.
     * @param a_sourceAppointment CalendarXPhoneAppointment.
     * @param a_xphoneAppointment AUPAppointment.
     * */
    protected void addConferenceData(
          CalendarXPhoneAppointment a_sourceAppointment,
          AUPAppointment a_xphoneAppointment)
    {
      // Both guids must be non-empty. A conference guid without an owner adds nothing, and
      // existing conference data on the target is never removed here.
      if (false == a_sourceAppointment.ConferenceGuid.IsEmptyGuid)
      {
        // we have a conference appointment object.
        if (false == a_sourceAppointment.ConferenceOwnerGuid.IsEmptyGuid)
        {
          a_xphoneAppointment.SetData(
                new AUPConference()
                {
                  Guid = a_sourceAppointment.ConferenceGuid,
                  OwnerGuid = a_sourceAppointment.ConferenceOwnerGuid
                }
              );
        }
      }
    }

    protected static bool TimesAreEqual(DateTime d1, DateTime d2)
    {
        bool bool_Retval = false;
        // Compares date and time fields and allows the seconds to differ by one. Milliseconds and
        // DateTimeKind are ignored. For example, 10:15:30 and 10:15:31 are equal, but 10:15:59 and
        // 10:16:00 are not, because the minute fields differ.
        if (d1.Year == d2.Year &&
            d1.Month == d2.Month &&
            d1.Day == d2.Day &&
            d1.Hour == d2.Hour &&
            d1.Minute == d2.Minute &&
            Math.Abs(d1.Second - d2.Second) <= 1
            )
        {
            bool_Retval = true;
        }
        return bool_Retval;
    }

    protected static bool StartTimesAreEqual(AUPAppointment a_aupApp, CalendarXPhoneAppointment a_outlApp)
    {
        if (a_aupApp == null)
        {
            return false;
        }
        IAUPPeriod period = a_aupApp.ValidityPeriod;
        if(period == null)
        {
            return false;
        }

        if (a_outlApp == null)
        {
            return false;
        }

        // Only start times are compared. A null appointment, null period or null calendar entry
        // gives false rather than an exception.
        return TimesAreEqual(period.StartTime, a_outlApp.StartTime);
    }

    protected bool IsValidPattern(string a_sPattern)
    {
      bool contains;
      try
      {
        // An exact, case-sensitive lookup in the cached name list. A null m_patterns throws here
        // and is reported as an invalid pattern.
        contains = m_patterns.Contains(a_sPattern);
      }
      catch (Exception)
      {
          contains = false;
      }
      if (false == contains)
      {
        getLogger().LOG_DEBUG("CalendarXPhoneAppointmentsSynchronizer.IsValidPattern()", "Invalid pattern: " + a_sPattern + CalendarSyncUserLookup.Instance.GetUserInfo(m_userPresence.UserGuid));
      }
      return contains;
    }

    protected SynchronizerAppointmentType hasPatternOrConferenceGuid(CalendarXPhoneAppointment a_app)
    {
      if (null == a_app)
      {
        return SynchronizerAppointmentType.None;
      }
      ATGuid conferenceGuid = a_app.ConferenceGuid;
      bool containsPattern;
      string profileName = a_app.ProfileName;
      // The substitute text is used only in the log message. The lookup below still uses the
      // original name, which may be null.
      string sProfileName = profileName;
      if (null == sProfileName)
      {
        sProfileName = "pattern(null)";
      }
      try
      {
          containsPattern = m_patterns.Contains(profileName);
      }
      catch (Exception)
      {
          containsPattern = false;
      }
      // A pattern match is checked before the conference guid, so an entry with both is classified
      // as HasPattern and gets its pattern in addNewAppointments.
      if (true == containsPattern)
      {
        return SynchronizerAppointmentType.HasPattern;
      }
      if (false == conferenceGuid.IsEmptyGuid)
      {
        return SynchronizerAppointmentType.IsConference;
      }
      if (false == containsPattern)
      {
        // Uses an empty-guid placeholder when there is no user presence, so the log line can still
        // be formatted.
        ATGuid atguid = new ATGuid(null);
        if (null != m_userPresence)
        {
          atguid = m_userPresence.UserGuid;
        }
        string text = string.Format("user({0}) invalid pattern: {1}, conference: empty", CalendarSyncUserLookup.Instance.GetUserInfo(atguid), sProfileName);
        Log.CalendarSync.LOG_DEBUG("CalendarXPhoneAppointmentsSynchronizer.hasPatternOrConferenceGuid()", text);
      }
      return SynchronizerAppointmentType.None;
    }

    protected bool isPatternValid(CalendarXPhoneAppointment a_app)
    {
      if (null == a_app)
      {
        return false;
      }
      bool contains;
      string profileName = a_app.ProfileName;
      string sProfileName = profileName;
      if (null == sProfileName)
      {
        sProfileName = "pattern(null)";
      }
      try
      {
          // Same lookup as hasPatternOrConferenceGuid but without the conference fallback: an
          // entry with only a conference guid counts as invalid here.
          contains = m_patterns.Contains(profileName);
      }
      catch (Exception)
      {
          contains = false;
      }
      if (false == contains)
      {
          ATGuid atguid = new ATGuid(null);
          if (null != m_userPresence)
          {
              atguid = m_userPresence.UserGuid;
          }
        string text = string.Format("user({0}) invalid pattern: {1}", CalendarSyncUserLookup.Instance.GetUserInfo(atguid), sProfileName);
        Log.CalendarSync.LOG_DEBUG("CalendarXPhoneAppointmentsSynchronizer.isPatternValid()", text);
      }
      return contains;
    }

    public static DateTime NormalizeToMinutes(DateTime dtSource)
    {
      // Drops seconds and milliseconds; for example, 10:15:42.500 becomes 10:15:00.000. This
      // constructor always produces DateTimeKind.Unspecified, whatever the input's kind.
      return new DateTime(
        dtSource.Year,
        dtSource.Month,
        dtSource.Day,
        dtSource.Hour,
        dtSource.Minute,
        0);  // All seconds to zero.
    }

    public static DateTime NormalizeToSeconds(DateTime dtSource)
    {
      // Drops only the milliseconds; for example, 10:15:42.500 becomes 10:15:42.000. The result is
      // also DateTimeKind.Unspecified.
      return new DateTime(
        dtSource.Year,
        dtSource.Month,
        dtSource.Day,
        dtSource.Hour,
        dtSource.Minute,
        dtSource.Second);
    }

    public void LogAppointments(string a_user, UpdateAppointmentsData a_updateData)
    {
      try
      {
        // The debug string is built inside a lambda handed to TRACE. Anything the trace call
        // throws is caught below and logged as a warning carrying this method's location.
        Log.CalendarSync.TRACE(() =>
        {
          return String.Format("Merged appoinments for user: {0} Appointments: {1}: ", a_user, a_updateData.CreateDebugString());
        }
        );
      }
      catch (Exception e)
      {
        logWarning(getLogger(), e);
      }
    }

    /// <summary>
    /// Logs the updated appointments.
    /// </summary>
    /// <param name="a_aupAppointments">The list of appointments.</param>
    /// <param name="a_maxEntries">Limit for entries to list. Greater than 0 to limit the entries to list.</param>
    protected void logAUPAppointments(AUPAppointmentCollection a_aupAppointments, int a_maxEntries)
    {
      try
      {
        // Nothing is built or written unless debug logging is on, so the string work costs nothing
        // otherwise.
        if (Log.CalendarSync.IsLogEnabled(ATLogLevel.Debug))
        {
          if (null == a_aupAppointments)
          {
            Log.CalendarSync.LOG_DEBUG("logAUPAppointments", "null==a_aupAppointments");
            return;
          }
          int colCount = a_aupAppointments.Count;
          if (colCount < 1)
          {
            Log.CalendarSync.LOG_DEBUG("logAUPAppointments", "empty==a_aupAppointments");
            return;
          }

          int ct = 0;

          string sMsg;
          StringBuilder entryLog = new StringBuilder();
          StringBuilder totalLog = new StringBuilder();

          sMsg = string.Format("received ({0}) elements. logging elements...", colCount);
          Log.CalendarSync.LOG_DEBUG("logAUPAppointments", sMsg);

          foreach (object aupAppObj in a_aupAppointments)
          {
            // The counter is incremented before the null check, so null entries still use a number
            // and the numbering matches collection positions.
            ct++;
            AUPAppointment aupApp = aupAppObj as AUPAppointment;
            if (null == aupApp)
            {
              sMsg = "value(null) entry found.";
              Log.CalendarSync.LOG_DEBUG("logAUPAppointments", sMsg);
              continue;
            }
            entryLog.Clear();

            entryLog.AppendLine();
            sMsg = string.Format("{0}. AUPAppointment", ct);
            entryLog.AppendLine(sMsg);
            entryLog.AppendLine();

            try
            {
              // A failing ToString is replaced with an empty line, so one bad appointment does not
              // end the whole listing.
              sMsg = aupApp.ToString();
            }
            catch
            {
              sMsg = "";
            }
            entryLog.AppendLine(sMsg);
            totalLog.AppendLine();
            totalLog.AppendLine(entryLog.ToString());

            // Logging to much at once crashes XPhone Outlook integration
            if (ct % 5 == 0)
            {
              // Writes the buffer after every fifth counted entry, then clears it, so no single
              // log call carries more than five entries.
              Log.CalendarSync.LOG_DEBUG("logAUPAppointments", totalLog.ToString());

              totalLog.Clear();
            }

            // A limit of zero or less means no limit. With a limit of 3, entries 1 to 3 pass, and
            // the fourth is appended before this check flushes the buffer and returns, so four
            // entries appear.
            if (a_maxEntries > 0 && ct > a_maxEntries)
            {
              if (totalLog.Length > 0)
              {
                Log.CalendarSync.LOG_DEBUG("CalendarXPhoneAppointmentsSync", totalLog.ToString());

                totalLog.Clear();
              }

              return; // Cancel logging
            }
          } // foreach
        } // if IsLogEnabled()
      }
      catch (Exception e)
      {
        Log.CalendarSync.LOG_WARNING(ATLogEventType.Warning, "logAUPAppointments", e.Message + e.StackTrace);
      }
    }

    /// <summary>
    /// Logs the outlook appointments.
    /// </summary>
    /// <param name="a_outlookAppointments">The dictionary of outlook appointments.</param>
    /// <param name="a_maxEntries">Limit for entries to list. Greater than 0 to limit the entries to list.</param>
    protected void logOutlookAppointments(Dictionary<string, CalendarXPhoneAppointment> a_outlookAppointments, int a_maxEntries)
    {
      try
      {
        if (Log.CalendarSync.IsLogEnabled(ATLogLevel.Debug))
        {
          if (null == a_outlookAppointments)
          {
            Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", "null==a_outlookAppointments");
            return;
          }
          int dictCount = a_outlookAppointments.Count;
          if (dictCount < 1)
          {
            Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", "empty==a_outlookAppointments");
            return;
          }

          string sMsg;
          int ct = 0;
          StringBuilder entryLog = new StringBuilder();
          StringBuilder totalLog = new StringBuilder();

          sMsg = string.Format("received ({0}) elements. logging elements...", dictCount);
          Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", sMsg);

          foreach (KeyValuePair<string, CalendarXPhoneAppointment> kvp in a_outlookAppointments)
          {
            ct++;
            string key = kvp.Key;
            // Entries with a null or empty key are skipped but still counted, like null values.
            if (string.IsNullOrEmpty(key))
            {
              Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", "key(null) entry found.");
              continue;
            }
            CalendarXPhoneAppointment appointment = kvp.Value;
            if (null == appointment)
            {
              sMsg = string.Format("key({0}) value(null) entry found.", key);
              Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", sMsg);
              continue;
            }
            entryLog.Clear();
            entryLog.AppendLine();
            sMsg = string.Format("{0}. {1}", ct, key);
            entryLog.AppendLine(sMsg);
            entryLog.AppendLine();
            // Uses the calendar entry's display string as the body of each listed entry.
            entryLog.AppendLine(appointment.ToDisplayString());
            totalLog.AppendLine();
            totalLog.AppendLine(entryLog.ToString());

            // Logging to much at once crashes XPhone Outlook integration
            if (ct % 5 == 0)
            {
              Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", totalLog.ToString());

              totalLog.Clear();
            }

            // Same limit rule as logAUPAppointments: a limit of 3 lets four entries through before
            // the final flush and return.
            if (a_maxEntries > 0 && ct > a_maxEntries)
            {
              if (totalLog.Length > 1)
              {
                Log.CalendarSync.LOG_DEBUG("logOutlookAppointments", totalLog.ToString());

                totalLog.Clear();
              }
              return;  // stop logging here.
            }
          }  // all kvp.
        }
      }
      catch (Exception e)
      {
        logWarning(e.Message + e.StackTrace);
      }
    }
    //-----------------------------------------------------------------------

    /// <summary>
    /// Gets the log source.
    /// </summary>
    /// <param name="a_fileName">Name of the file.</param>
    /// <param name="a_function">The function.</param>
    /// <param name="a_lineNumber">The line number.</param>
    /// <returns></returns>
    protected static string getLogSource(string a_fileName = "",
                                         string a_function = "",
                                         int a_lineNumber = 0)
    {
      try
      {
        // Builds "file.function.line"; with all defaults this gives "..0".
        return string.Format("{0}.{1}.{2}", a_fileName, a_function, a_lineNumber);
      }
      catch
      {
      }
      // Returned only if formatting throws.
      return "n.a.";
    }
    protected static IATLoggingEx getLogger(IATLoggingEx a_logger)
    {
      // Lets the static helpers fall back to the shared Log.CalendarSync logger when no logger is
      // passed.
      return a_logger ?? Log.CalendarSync;
    }

    protected IATLoggingEx getLogger()
    {
      // Instance variant; prefers the constructor's logger over the shared one.
      return (m_logger ?? Log.CalendarSync);
    }

    /// <summary>
    /// Helper method for making msg's using <see cref="CallerLineNumberAttribute"/> "a_lineNumber",
    /// <see cref="CallerMemberNameAttribute"/> "a_function", 
    /// <see cref="CallerFilePathAttribute"/> "a_fileName" providing structured location info.
    /// </summary>
    /// <param name="a_msg"></param>
    /// <param name="a_lineNumber"></param>
    /// <param name="a_function"></param>
    /// <param name="a_fileName"></param>
    protected void logWarning(string a_msg,
                                         [CallerLineNumber] int a_lineNumber = 0,
                                         [CallerMemberName] string a_function = "",
                                         [CallerFilePath] string a_fileName = "")
    {
      // A null message drops the warning silently.
      if(a_msg == null)
      {
        return;
      }
      IATLoggingEx logger = getLogger();
      // The file, member and line come from the caller-info attributes at the call site. They are
      // joined before logging as "<source>.<message>".
      string sfunc = getLogSource(a_fileName, a_function, a_lineNumber);
      logger.WARNING(() => string.Format("{0}.{1}", sfunc, a_msg));
    }

    /// <summary>
    /// Helper method for making msg's using <see cref="CallerLineNumberAttribute"/> "a_lineNumber",
    /// <see cref="CallerMemberNameAttribute"/> "a_function", 
    /// <see cref="CallerFilePathAttribute"/> "a_fileName" providing structured location info.
    /// </summary>
    /// <param name="a_msgFunc"></param>
    /// <param name="a_lineNumber"></param>
    /// <param name="a_function"></param>
    /// <param name="a_fileName"></param>
    protected void logWarning(Func<string> a_msgFunc,
                                         [CallerLineNumber] int a_lineNumber = 0,
                                         [CallerMemberName] string a_function = "",
                                         [CallerFilePath] string a_fileName = "")
    {
      if (a_msgFunc == null)
      {
        return;
      }
      IATLoggingEx logger = getLogger();
      string sfunc = getLogSource(a_fileName, a_function, a_lineNumber);
      logger.WARNING(() =>
        {
          string msg;
          try
          {
            // A null result or an exception from the message function becomes an empty message, so
            // a failing message builder cannot break the WARNING call.
            msg = a_msgFunc() ?? "";
          }
          catch
          {
            msg = "";
          }
          return string.Format("{0}.{1}", sfunc, msg);
        }
      );
    }
    //-----------------------------------------------------------------------

    /// <summary>
    /// Helper method for making msg's using <see cref="CallerLineNumberAttribute"/> "a_lineNumber",
    /// <see cref="CallerMemberNameAttribute"/> "a_function", 
    /// <see cref="CallerFilePathAttribute"/> "a_fileName" providing structured location info.
    /// </summary>
    /// <param name="a_msg"></param>
    /// <param name="a_lineNumber"></param>
    /// <param name="a_function"></param>
    /// <param name="a_fileName"></param>
    protected static void logWarning(  IATLoggingEx a_logger, 
                                         string a_msg,
                                         [CallerLineNumber] int a_lineNumber = 0,
                                         [CallerMemberName] string a_function = "",
                                         [CallerFilePath] string a_fileName = "")
    {
      if (a_msg == null)
      {
        return;
      }
      // Same as the instance overload, but uses the given logger, or the shared one when it is
      // null.
      IATLoggingEx logger = getLogger(a_logger);
      string sfunc = getLogSource(a_fileName, a_function, a_lineNumber);
      logger.WARNING(() => string.Format("{0}.{1}", sfunc, a_msg));
    }

    /// <summary>
    /// Helper method for making msg's using <see cref="CallerLineNumberAttribute"/> "a_lineNumber",
    /// <see cref="CallerMemberNameAttribute"/> "a_function", 
    /// <see cref="CallerFilePathAttribute"/> "a_fileName" providing structured location info.
    /// </summary>
    /// <param name="a_msgFunc"></param>
    /// <param name="a_lineNumber"></param>
    /// <param name="a_function"></param>
    /// <param name="a_fileName"></param>
    protected static void logWarning(IATLoggingEx a_logger,
                                         Func<string> a_msgFunc,
                                         [CallerLineNumber] int a_lineNumber = 0,
                                         [CallerMemberName] string a_function = "",
                                         [CallerFilePath] string a_fileName = "")
    {
      if (a_msgFunc == null)
      {
        return;
      }
      IATLoggingEx logger = getLogger(a_logger);
      string sfunc = getLogSource(a_fileName, a_function, a_lineNumber);
      logger.WARNING(() =>
      {
        string msg;
        try
        {
          // Same guard as the instance overload: null or a throwing message function yields an
          // empty message.
          msg = a_msgFunc() ?? "";
        }
        catch
        {
          msg = "";
        }
        return string.Format("{0}.{1}", sfunc, msg);
      }
      );
    }

    protected static void logWarning(
                                   IATLoggingEx a_logger,
                                   Exception ex,
                                   [CallerLineNumber] int a_lineNumber = 0,
                                   [CallerMemberName] string a_function = "",
                                   [CallerFilePath] string a_fileName = "")
    {
      if (null == ex)
      {
        return;
      }
      IATLoggingEx logger = getLogger(a_logger);
      string funcInfo = getLogSource(a_fileName, a_function, a_lineNumber);

      // Passes the exception object itself with the Warning event type, so the logger receives it
      // rather than a preformatted string.
      logger.LOG_WARNING(ATLogEventType.Warning, funcInfo, ex);
    }
    protected static void logError(
                               IATLoggingEx a_logger,
                               Exception ex,
                               [CallerLineNumber] int a_lineNumber = 0,
                               [CallerMemberName] string a_function = "",
                               [CallerFilePath] string a_fileName = "")
    {
      if (null == ex)
      {
        return;
      }
      IATLoggingEx logger = getLogger(a_logger);
      string funcInfo = getLogSource(a_fileName, a_function, a_lineNumber);

      // Logs at error level with the Event event type. addNewAppointments reports its failures
      // through this path.
      logger.LOG_ERROR(ATLogEventType.Event, funcInfo, ex);
    }
    //-------------------------------------------------------------------------
    #endregion  // protectedmethods
  }  // class
}  // namespace

//****************************************************************************
// end of file
//****************************************************************************
