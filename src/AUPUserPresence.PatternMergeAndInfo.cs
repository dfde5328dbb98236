using System;
using System.Collections.Generic;

using CALBEREL.Atlas.Resource;




namespace CALBEREL.Atlas.UserPresence
{
  #region [doc]
  /// <summary>
  ///   This class represents the incoming and actual presence status of a user.
  ///   It stores all appointments of a user and take care that the own incoming and actual appointments
  ///   is always coherently.
  ///   Furthermore it checks accesses to his functional interface.
  /// </summary>
  #endregion [doc]
  public partial class AUPUserPresence : IAUPUserPresence
  {
    #region Methods

    #region [doc]
    /// <summary>
    ///   This method adds the defined admin patterns of an API client to the internal pattern collection.
    ///   Note: This action can updated in case there is no unique identifier of a pattern.
    /// </summary>
    /// <param name="a_adminPatterns">The admin patterns from the client.</param>
    /// <param name="a_resetFlags">Some flags to set how the template should be merged.</param>
    #endregion [doc]
    private bool MergeAdminPatterns(AUPAppointmentPatternCollection a_adminPatterns, AUPTemplateResetFlags a_resetFlags)
    {
      bool isModified = false;
      try
      {
        lock (m_patternsLock)
        {
          // find out which patterns should be deleted.
          ATGuidCollection deletePatternGuids = new ATGuidCollection();
          // Collect the guids first and remove them afterwards, so m_patterns is not changed while
          // its Values are being enumerated.
          foreach (IntAppointmentPattern intPattern in m_patterns.Values)
          {
            // Only admin-linked patterns whose admin guid no longer appears in the client list are
            // dropped. User-defined patterns are left alone here.
            if (intPattern.IsAdmin == true && a_adminPatterns.ContainGuid(intPattern.AdminPatternGuid) == false)
            {
              deletePatternGuids.Add(intPattern.AppointmentPatternGuid);
            }
          }
          foreach (ATGuid deleteGuid in deletePatternGuids)
          {
            m_patterns.Remove(deleteGuid);
            isModified = true;
          }

          // now check and add missing admin patterns
          ATGuidCollection guidList = new ATGuidCollection();
          foreach (AUPAppointmentPattern adminPattern in a_adminPatterns)
          {
            bool isFound = false;
            foreach (IntAppointmentPattern intPattern in m_patterns.Values)
            {
              // This pattern is already linked to this admin pattern, so its content is refreshed
              // and it keeps its own guid.
              if (intPattern.IsAdmin == true && intPattern.AdminPatternGuid == adminPattern.AppointmentPatternGuid)
              {
                isModified |= AUPAppointmentPattern.MergeContent(adminPattern, intPattern, a_resetFlags);
                guidList.Add(intPattern.AppointmentPatternGuid);
                isFound = true;
              }
              else if (intPattern.Name == adminPattern.Name)
              {
                // A user pattern with the same name and same status is turned into the admin copy
                // in place. With a different status, the user pattern is renamed so that both can
                // exist side by side.
                if (intPattern.StatusGuid == adminPattern.StatusGuid)
                {
                  intPattern.IsAdmin = true;
                  intPattern.AdminPatternGuid = adminPattern.AppointmentPatternGuid;
                  AUPAppointmentPattern.MergeContent(adminPattern, intPattern, a_resetFlags);
                  guidList.Add(intPattern.AppointmentPatternGuid);
                }
                else
                {
                  // modify the name of the existing pattern and add a new one
                  intPattern.Name = GetNewPatternName(adminPattern.Name);
                  IntAppointmentPattern newPattern = IntAppointmentPattern.CreateFromAdminPattern(adminPattern, m_userGuid);
                  m_patterns.Add(newPattern.AppointmentPatternGuid, newPattern);
                  guidList.Add(newPattern.AppointmentPatternGuid);
                }
                isModified = true;
                isFound = true;
              }

              if (isFound == true)
              {
                break;
              }
            }

            // A new admin copy is only created when no pattern matched by admin guid or by name.
            if (isFound == false)
            {
              IntAppointmentPattern newPattern = IntAppointmentPattern.CreateFromAdminPattern(adminPattern, m_userGuid);
              m_patterns.Add(newPattern.AppointmentPatternGuid, newPattern);
              guidList.Add(newPattern.AppointmentPatternGuid);
              isModified = true;
            }
          }

          // ResetSequence drops every user-defined pattern and keeps only the admin patterns, in
          // the client's order.
          if ((a_resetFlags & AUPTemplateResetFlags.ResetSequence) != 0)
          {
            // first clear all non admin patterns
            deletePatternGuids.Clear();
            foreach (IntAppointmentPattern intPattern in m_patterns.Values)
            {
              if (intPattern.IsAdmin == false)
              {
                deletePatternGuids.Add(intPattern.AppointmentPatternGuid);
              }
            }
            foreach (ATGuid deleteGuid in deletePatternGuids)
            {
              m_patterns.Remove(deleteGuid);
              isModified = true;
            }

            for (int i = 0; i < guidList.Count; ++i)
            {
              // Move each merged admin pattern to position i, so the admin patterns come first and
              // follow the order of a_adminPatterns. With admin list A, B, guidList holds [gA,
              // gB]: gA is reinserted at 0 and gB at 1.
              if (m_patterns[guidList[i]] is IntAppointmentPattern intPattern)
              {
                m_patterns.Remove(intPattern.AppointmentPatternGuid);
                m_patterns.Insert(i, intPattern.AppointmentPatternGuid, intPattern);
                isModified = true;
              }
            }
          }
          // now save this list to the data base
          DBServices.OverwritePatternsInDB(m_userGuid, m_patterns.Values);
        }
      }
      catch (Exception ex)
      {
        // Errors are logged and not rethrown. The patterns may then be partly merged and not saved
        // to the database.
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.MergeAdminPatterns",
          new ATFormatString("{0}\r\n{1}", new object[] { ResX.Ids_UserNameText(m_userName), ex.ToString() }));
      }

      return isModified;
    }

    #region [doc]
    /// <summary>
    ///   Finds a new unique pattern name.
    /// </summary>
    /// <param name="a_curName">The current name.</param>
    /// <returns>A new unique pattern name</returns>
    #endregion [doc]
    private string GetNewPatternName(string a_curName)
    {
      string newName = string.Empty;
      // The caller may already hold m_patternsLock. C# locks are reentrant on the same thread, so
      // this does not block.
      lock (m_patternsLock)
      {
        for (int i = 0; i < 100; ++i)
        {
          bool foundMatch = false;
          // Example: "Lunch" yields "Lunch(0)", or "Lunch(1)" if "Lunch(0)" is taken. After 100
          // taken names, the loop ends with "Lunch(99)" without checking further.
          newName = a_curName + "(" + i.ToString() + ")";
          foreach (IntAppointmentPattern intPattern in m_patterns.Values)
          {
            if (intPattern.Name == newName)
            {
              foundMatch = true;
              break;
            }
          }

          if (foundMatch == false)
          {
            break;
          }
        }
      }

      return newName;
    }

    #region [doc]
    /// <summary>
    ///   This method gets the default appointment pattern of a presence info.
    /// </summary>
    /// <param name="a_appointmentStatusGuid">The status of the asked pattern.</param>
    /// <returns>The default pattern of the asked presence info.</returns>
    #endregion[doc]
    public AUPAppointmentPattern GetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid)
    {
      AccessCheck("AppointmentPattern.RightRead", true);

      // Away has no patterns of its own and shares the pause patterns.
      if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
      {
        // special case for away
        a_appointmentStatusGuid = IntUserPresenceServices.Instance.StdPauseStatusGuid;
      }

      return FindDefaultPattern(a_appointmentStatusGuid, false);
    }

    #region [doc]
    /// <summary>
    ///   This method sets the default appointment pattern of a presence info.
    /// </summary>
    /// <param name="a_appointmentStatusGuid">The status of the asked pattern.</param>
    /// <param name="a_appointmentPatternGuid">The guid of the new default pattern.</param>
    #endregion[doc]
    public void SetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid, ATGuid a_appointmentPatternGuid)
    {
      AccessCheck("AppointmentPattern.RightModify", true);
      HasValidLicense();

      lock (m_patternsLock)
      {
        if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
        {
          // special case for away
          a_appointmentStatusGuid = IntUserPresenceServices.Instance.StdPauseStatusGuid;
        }

        foreach (IntAppointmentPattern intPattern in m_patterns.Values)
        {
          if (intPattern.StatusGuid == a_appointmentStatusGuid)
          {
            // After this loop, at most one pattern of the status is Default. If the guid matches
            // none of them, every pattern of that status loses Default. The database is written
            // only for patterns that actually changed.
            bool setDefault = (intPattern.AppointmentPatternGuid == a_appointmentPatternGuid);
            if (intPattern.Default != setDefault)
            {
              intPattern.Default = setDefault;
              DBServices.UpdatePatternInDB(intPattern);
            }
          }
        }
      }
    }

    #region [doc]
    /// <summary>
    ///  Gets the current presence info object.
    /// </summary>
    /// <param name="a_language">The language of the returned presence info.</param>
    /// <returns>The current presence info.</returns>
    #endregion [doc]
    public AUPAppointmentInfo GetCurrentAppointmentInfo(string a_language)
    {
      try
      {
        CheckAppointmentConsistence();
        return CreateAppointmentInfo(m_actualAppointment, a_language);
      }
      catch (Exception ex)
      {
        // Failures are logged and give null instead of an exception.
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetCurrentAppointmentInfo",
          new ATFormatString("{0}\r\n{1}", new object[] { ResX.Ids_UserNameText(m_userName), ex.ToString() }));
      }
      return null;
    }

    #region [doc]
    /// <summary>
    ///  Gets the next presence info object.
    /// </summary>
    /// <param name="a_language">The language of the returned presence info.</param>
    /// <returns>The next presence info.</returns>
    #endregion [doc]
    public AUPAppointmentInfo GetNextAppointmentInfo(string a_language)
    {
      try
      {
        // A next status is only reported for non-standard statuses. Sign-on, sign-off, away and
        // pause are never announced as upcoming.
        if (m_actualAppointment == null || m_nextAppointment == null ||
            m_nextAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
            m_nextAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid ||
            m_nextAppointment.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid ||
            m_nextAppointment.StatusGuid == IntUserPresenceServices.Instance.StdPauseStatusGuid)
        {
          return null;
        }

        try
        {
          TimeSpan deltaTime = TimeSpan.Zero;
          // While signed on or off, the gap is measured from now. Otherwise it is measured from
          // the end of the current appointment.
          if (m_actualAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
              m_actualAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
          {
            deltaTime = m_nextAppointment.ValidityPeriod.StartTime.Subtract(DateTime.UtcNow);
          }
          else
          {
            deltaTime = m_nextAppointment.ValidityPeriod.StartTime.Subtract(m_actualAppointment.ValidityPeriod.EndTime);
          }

          // Example: with NumberOfDays = 2, a next appointment starting more than 48 hours after
          // the reference point is not reported.
          if (deltaTime.TotalHours > ((IntUserPresenceServices.Instance.NumberOfDays) * 24))
          {
            return null;
          }
        }
        catch (ArgumentOutOfRangeException)
        {
          // An out-of-range time difference is treated as "no next appointment".
          return null;
        }

        return CreateAppointmentInfo(m_nextAppointment, a_language);
      }
      catch (Exception ex)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNextAppointmentInfo",
          new ATFormatString("{0}\r\n{1}", new object[] { ResX.Ids_UserNameText(m_userName), ex.ToString() }));
      }
      return null;
    }

    #region [doc]
    /// <summary>
    /// 	Gets the presence info on the given time.
    /// </summary>
    /// <param name="a_dateTime">Time of the presence info asked for.</param>
    /// <param name="a_language">Language for greeting and presence info text.</param>
    /// <returns>The presence info.</returns>
    #endregion [doc]
    public AUPAppointmentInfo GetAppointmentInfo(DateTime a_dateTime, string a_language)
    {
      try
      {
        CheckAppointmentConsistence();
        IntAppointment resultAppointment = null;
        lock (m_appointments.SyncRoot)
        {
          foreach (IntAppointment intAppointment in m_appointments.Values)
          {
            // Inactive appointments and appointments not covering a_dateTime never take part in
            // the selection.
            if (intAppointment.Active == false || intAppointment.ValidityPeriod.IsDateIncluded(a_dateTime) == false)
            {
              continue;
            }

            if (resultAppointment == null)
            {
              resultAppointment = intAppointment;
              continue;
            }

            // calculate the appointment with the most significance.
            if (intAppointment.AppointmentGuid != resultAppointment.AppointmentGuid)
            {
              // Precedence: sick beats everything, holiday beats everything except sick. After
              // that, the higher Priority wins, and on equal Priority the more specific period
              // wins. In any other tie, the appointment met first in m_appointments stays.
              if (resultAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid &&
                  intAppointment.StatusGuid != IntUserPresenceServices.Instance.StdSickStatusGuid)
              {
                // sick is more important
              }
              else if (resultAppointment.StatusGuid == IntUserPresenceServices.Instance.StdHolidayStatusGuid)
              {
                if (intAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
                {
                  resultAppointment = intAppointment;
                  continue;
                }
                else if (intAppointment.StatusGuid != IntUserPresenceServices.Instance.StdHolidayStatusGuid)
                {
                  // holiday is more important
                }
              }
              else if (intAppointment.StatusGuid == IntUserPresenceServices.Instance.StdHolidayStatusGuid ||
                       intAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
              {
                resultAppointment = intAppointment;
                continue;
              }
              else if (intAppointment.Priority > resultAppointment.Priority)
              {
                resultAppointment = intAppointment;
              }
              else if (intAppointment.Priority == resultAppointment.Priority &&
                       intAppointment.ValidityPeriod.IsMoreSpecificAs(resultAppointment.ValidityPeriod))
              {
                resultAppointment = intAppointment;
              }
            }
          }
        }
        // If no appointment covers a_dateTime, resultAppointment is still null when passed on.
        return CreateAppointmentInfo(resultAppointment, a_language);
      }
      catch (Exception ex)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetAppointmentInfo",
          new ATFormatString("{0}\r\n{1}", new object[] { ResX.Ids_UserNameText(m_userName), ex.ToString() }));
      }
      return null;
    }

    #region [doc]
    /// <summary>
    ///   This method changes a control element of a user presence.
    ///   If you provide an a_defaultValue parameter and the current value is NOT the same as the a_defaultValue,
    ///   then the new value is NOT set and the current value will be returned.
    /// </summary>
    /// <param name="a_key">The key for an existing control element or a new one</param>
    /// <param name="a_defaultValue">The current value has to be this value that the new value will be set.</param>
    /// <param name="a_newValue">The new value.</param>
    /// <returns>The previous control value.</returns>
    #endregion [doc]
    public string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue)
    {
      return ExchangePresenceInfo(a_key, a_defaultValue, a_newValue, false);
    }

    #region [doc]
    /// <summary>
    ///   This method changes a control element of a user presence.
    ///   If you provide an a_defaultValue parameter and the current value is NOT the same as the a_defaultValue,
    ///   then the new value is NOT set and the current value will be returned.
    /// </summary>
    /// <param name="a_key">The key for an existing control element or a new one</param>
    /// <param name="a_defaultValue">The current value has to be this value that the new value will be set.</param>
    /// <param name="a_newValue">The new value.</param>
    /// <param name="a_forceModify">If this parameter is set, the new value will be set even if the current value is NOT the same as a_defaultValue.</param>
    /// <returns>The previous control value.</returns>
    #endregion [doc]
    public string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue, bool a_forceModify)
    {
      lock (m_presenceInfoMap.SyncRoot)
      {
        // This is a compare-and-exchange: the value is replaced only when it still equals
        // a_defaultValue, unless forced. Example: current "1", default "1", new "2" stores "2" and
        // returns "1". With default "0", it stores nothing and returns "1".
        if (m_presenceInfoMap[a_key] is PresenceInfo pInfo)
        {
          if (pInfo.CurrentValue == a_defaultValue || a_forceModify == true)
          {
            string prevValue = pInfo.CurrentValue;
            pInfo.CurrentValue = a_newValue;
            return prevValue;
          }
          else
          {
            return pInfo.CurrentValue;
          }
        }
        else
        {
          // For an unknown key, the entry is created from both values, and a_defaultValue is
          // returned as the previous value.
          pInfo = new PresenceInfo(a_defaultValue, a_newValue);
          m_presenceInfoMap[a_key] = pInfo;
          return a_defaultValue;
        }
      }
    }

    #region [doc]
    /// <summary>
    ///   This method adds a KeepAlive for this user presence.
    /// </summary>
    /// <returns>A guid of the created cookie.</returns>
    #endregion [doc]
    public ATGuid AddAutoSignedOff()
    {
      TimeSpan liveTime = IntUserPresenceServices.Instance.KeepAliveInfo.LifeTime;
      return AddAutoSignedOff(ref liveTime);
    }

    #region [doc]
    /// <summary>
    ///   This method adds a KeepAlive for this user presence.
    /// </summary>
    /// <param name="a_liveTime">The life time of the KeepAlive.</param>
    /// <returns>A guid of the created cookie.</returns>
    #endregion [doc]
    public ATGuid AddAutoSignedOff(ref TimeSpan a_liveTime)
    {
      if (IntUserPresenceServices.Instance.KeepAliveInfo.Enabled == false)
      {
        // When keep-alive is disabled, nothing is registered and the empty guid is returned.
        return ATGuid.EmptyGuid();
      }

      Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.AddAutoSignedOff",
                                      "AddAutoSignedOff for user " + ResX.Ids_UserNameText(m_userName));

      // Lifetimes outside 1 to 60 minutes are replaced by the configured LifeTime, and the caller
      // sees the replacement through the ref parameter. Example: 90 minutes becomes
      // KeepAliveInfo.LifeTime.
      if (a_liveTime.CompareTo(TimeSpan.FromMinutes(1)) < 0 ||
          a_liveTime.CompareTo(TimeSpan.FromMinutes(60)) > 0)
      {
        a_liveTime = IntUserPresenceServices.Instance.KeepAliveInfo.LifeTime;
      }

      KeepAlive keepAlive = new KeepAlive(a_liveTime);
      m_keepAliveGuids.Add(keepAlive.Guid, keepAlive);
      List<ATGuid> modifyAppGuids = new List<ATGuid>();

      if (m_directoryObject.SignedOffAutoEnabled == true)
      {
        // Only signed-on appointments with an unlimited end time are flagged. Their guids are
        // collected under the lock, and SetKeepAliveFlag runs after the lock is released.
        lock (m_appointments.SyncRoot)
        {
          ATGuid signedOnGuid = IntUserPresenceServices.Instance.StdSignedOnStatusGuid;
          foreach (IntAppointment intAppointment in m_appointments.Values)
          {
            if (intAppointment.StatusGuid == signedOnGuid &&
              intAppointment.ValidityPeriod.EndTime == AUPPeriod.NewPeriodUnlimited.EndTime)
            {
              modifyAppGuids.Add(intAppointment.AppointmentGuid);
            }
          }
        }

        foreach (ATGuid appGuid in modifyAppGuids)
        {
          SetKeepAliveFlag(appGuid, true);
        }
      }

      return keepAlive.Guid;
    }
    #endregion Methods

    #region Properties
    #region [doc]
    /// <summary>
    ///   Gets the guid of this user presence object.
    /// </summary>
    /// <remarks>
    ///   The guid is the same as the directory object guid.
    /// </remarks>
    #endregion [doc]
    public ATGuid UserGuid { get { return m_userGuid; } }
    #endregion Properties
  }
}
