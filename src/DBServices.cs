/*
 * Stores and loads the user-presence data in the SQL database behind the "Main" connection: status
 * definitions, each user's chosen statuses, appointments, appointment patterns with their display
 * order, and the saved current, queue and stack data state. Most methods follow one shape: get the
 * connection, return early if it is not SQL, open a StartDataAccess(true) scope, load the matching
 * rows into a DataSet through a SqlDataAdapter, add or change rows, and write them back with
 * adapter.Update. The insert, update and delete commands name the DataRow columns that feed their
 * parameters. Optional texts are stored as a version character, a '0' or '1' enabled flag, and
 * then the value. Errors are mostly logged through Log.Module, but write methods whose outer try
 * has only a finally let failures before the final Update reach the caller. Each connection-owning
 * method closes the connection in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Cryptography;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Resource;

//--------------------------------------------------------------------------

namespace CALBEREL.Atlas.UserPresence
{
  /// <summary>
  /// Handles read and write queries with a userpresence database
  /// </summary>

  public class DBServices
  {

    /// <summary>
    /// Written as the first character of every encoded data column: status texts, call forwarding,
    /// agent state, conference and data-state values. The readers never compare it; they take the
    /// enabled flag from index 1 and the value from index 2 on. Changing this character therefore
    /// does not affect reading rows that are already stored.
    /// </summary>
    private static char m_chDataVersion = 'B';

    //------------------------------------------------------------------------

    internal static Hashtable ReadStatusListFromDB(bool a_readonly)
    {
      // Loads every row of AppointmentStatusList into a synchronized Hashtable keyed by status
      // GUID and passes a_readonly unchanged to each AUPAppointmentStatus. On a non-SQL connection
      // or any failure the table comes back empty or partly filled, never null.
      Hashtable statusList = Hashtable.Synchronized(new Hashtable());

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        DataSet dataSet;
        // Each method resolves the "Main" connection anew and, when it is not backed by SQL
        // Server, returns its default result without touching the database. The finally block
        // still runs, but connection is still null at that point, so nothing is closed.
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return statusList;

        connection = db.SqlConnection;
        // Only the query runs inside the StartDataAccess scope; the rows are parsed after the
        // scope ends, from the DataSet already filled in memory.
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentStatusList", connection);
          adapter = new SqlDataAdapter(command);

          dataSet = new DataSet();
          // Fill creates the DataSet's first table from the query's columns, so Tables[0] exists
          // below even when the table has no rows.
          adapter.Fill(dataSet);
        }

        foreach (DataRow row in dataSet.Tables[0].Rows)
        {
          // The per-row try means one bad row is logged and skipped while the remaining rows still
          // load. A bad row can be unparsable GUID text, a DBNull in a converted column, or a GUID
          // that Add rejects as a duplicate.
          try
          {
            // Convert.ToInt32, ToByte and ToBoolean throw on DBNull, so each of these columns must
            // hold a value for the row to load.
            ATGuid statusGuid = new ATGuid(row["statusGuid"].ToString());
            AUPStatusFlags flags = (AUPStatusFlags)Convert.ToInt32(row["statusFlags"]);
            byte iconID = Convert.ToByte(row["statusIconID"]);
            bool active = Convert.ToBoolean(row["isActive"]);
            bool deletable = Convert.ToBoolean(row["isDeletable"]);
            string strNames = row["statusNames"].ToString();
            // durations goes through Convert.ToUInt64, so the stored BigInt must not be negative;
            // a negative value throws an OverflowException and the row is skipped.
            AUPStatusDurations durations = (AUPStatusDurations)Convert.ToUInt64(row["durations"]);
            int index = Convert.ToInt32(row["orderIndex"]);
            Hashtable htNames = new Hashtable();

            // statusNames holds one 'language=name' entry per line. For 'default=Busy\nen=Away\n'
            // the split yields 'default=Busy', 'en=Away' and a trailing empty string, which has no
            // '=' and is ignored. Only the first '=' splits, so 'en=a=b' gives key 'en' and name
            // 'a=b'. A repeated language overwrites the earlier name.
            string[] names = strNames.Split('\n');
            foreach (string strName in names)
            {
              // e.g.: en=Hänger\n default=Hängt im System
              if ((strName != null) && (strName.IndexOf('=') > -1))
              {
                // Keys are stored exactly as written, so an entry that SaveAppointmentStatusToDB
                // wrote for the empty-language key comes back under the key 'default', not under
                // the empty string.
                string lang = strName.Substring(0, strName.IndexOf('='));
                string name = strName.Substring(strName.IndexOf('=') + 1);
                htNames[lang] = name;
              }
            }

            AUPAppointmentStatus status = new AUPAppointmentStatus(statusGuid, deletable, active, iconID, flags, htNames, durations, index, a_readonly);
            // Hashtable.Add throws for a GUID already present; the per-row catch handles that, so
            // the first row read with a given GUID is the one kept.
            statusList.Add(status.StatusGuid, status);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadStatusListFromDB", ex);
          }
        }
      }
      catch (Exception exc)
      {
        // Reached when the connection, the query or the Tables[0] access fails; rows added before
        // the failure stay in the returned table.
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadStatusListFromDB", exc);
      }
      finally
      {
        // Close runs on every exit after the connection was obtained, so each method leaves the
        // SqlConnection from ATDataServices closed when it returns, whether it succeeded or not.
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }

      return statusList;
    }

    //------------------------------------------------------------------------

    internal static ATGuidCollection ReadActiveStatusGuidsFromDB()
    {
      // Returns the GUIDs of statuses whose isActive bit is 1, in whatever order SQL Server
      // returns them, since the query has no ORDER BY. A failure leaves the collection empty or
      // partial.
      ATGuidCollection guids = new ATGuidCollection();

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        DataSet dataSet;
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return guids;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          // Filtering on isActive in SQL avoids loading names, flags and durations when only the
          // active GUIDs are needed.
          command = new SqlCommand("SELECT statusGuid FROM AppointmentStatusList WHERE isActive=1", connection);
          adapter = new SqlDataAdapter(command);

          dataSet = new DataSet();
          adapter.Fill(dataSet);
        }

        foreach (DataRow row in dataSet.Tables[0].Rows)
        {
          try
          {
            // A row whose statusGuid text cannot become an ATGuid is logged and skipped; the other
            // GUIDs are still collected.
            ATGuid statusGuid = new ATGuid(row["statusGuid"].ToString());
            guids.Add(statusGuid);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadActiveStatusGuidsFromDB", ex);
          }
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadActiveStatusGuidsFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }

      return guids;
    }

    //------------------------------------------------------------------------

    internal static void SaveAppointmentStatusToDB(AUPAppointmentStatus a_status)
    {
      // Inserts or updates one status row keyed by its GUID. The outer try has no catch, so an
      // exception from the connection, from Fill or from building the row reaches the caller after
      // the finally block; only the final Update is guarded.
      if (a_status == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          // This SELECT drives the adapter. Fill uses it to load any existing row, and its columns
          // are what the insert and update parameters map onto through their source column names.
          command = new SqlCommand("SELECT * FROM AppointmentStatusList WHERE statusGuid = '" + a_status.StatusGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          // The command variable is reused for each statement. The adapter keeps its own reference
          // to each one, so reassigning the variable does not detach the SELECT, INSERT or UPDATE
          // already handed to it.
          command = new SqlCommand("INSERT INTO AppointmentStatusList (statusGuid, statusFlags, statusIconID, isActive, isDeletable, statusNames, durations, orderIndex) " +
              "VALUES (@p_Guid, @p_Flags, @p_IconID, @p_Active, @p_Deletable, @p_Names, @p_Durations, @p_Index)", connection);

          // The last constructor argument names the DataRow column that fills the parameter when
          // adapter.Update runs, so each name must match a column returned by the SELECT. The size
          // only matters for the character types; SqlClient ignores it for fixed-size types such
          // as Int and BigInt.
          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_Flags", SqlDbType.Int, 4, "statusFlags"));
          command.Parameters.Add(new SqlParameter("@p_IconID", SqlDbType.TinyInt, 1, "statusIconID"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_Deletable", SqlDbType.Bit, 1, "isDeletable"));
          command.Parameters.Add(new SqlParameter("@p_Names", SqlDbType.NVarChar, 255, "statusNames"));
          command.Parameters.Add(new SqlParameter("@p_Durations", SqlDbType.BigInt, 64, "durations"));
          command.Parameters.Add(new SqlParameter("@p_Index", SqlDbType.Int, 4, "orderIndex"));
          adapter.InsertCommand = command;

          // The UPDATE needs its own SqlParameter objects, because a parameter already in one
          // command's collection cannot be added to another's.
          command = new SqlCommand("UPDATE AppointmentStatusList " +
              "SET statusFlags = @p_Flags, statusIconID = @p_IconID, isActive = @p_Active, isDeletable = @p_Deletable, statusNames = @p_Names, durations = @p_Durations, orderIndex = @p_Index " +
              " WHERE statusGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_Flags", SqlDbType.Int, 4, "statusFlags"));
          command.Parameters.Add(new SqlParameter("@p_IconID", SqlDbType.TinyInt, 1, "statusIconID"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_Deletable", SqlDbType.Bit, 1, "isDeletable"));
          command.Parameters.Add(new SqlParameter("@p_Names", SqlDbType.NVarChar, 255, "statusNames"));
          command.Parameters.Add(new SqlParameter("@p_Durations", SqlDbType.BigInt, 64, "durations"));
          command.Parameters.Add(new SqlParameter("@p_Index", SqlDbType.Int, 4, "orderIndex"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          // Fill uses only the SELECT; the insert and update commands attached above come into
          // play only when Update runs.
          adapter.Fill(dataSet);
          // Rebuilds the statusNames text from the status's Names keys as 'language=name' lines,
          // each ending in '\n'. The empty-language key is written as 'default', so keys "" and
          // "en" give 'default=…\nen=…\n'. This is the form ReadStatusListFromDB splits again.
          string strNames = string.Empty;
          foreach (string lang in a_status.Names.Keys)
          {
            // default=Hängt im System
            // en=Calling
            if (lang == string.Empty)
              strNames += "default=" + a_status.GetName(lang) + "\n";
            else
              strNames += lang + "=" + a_status.GetName(lang) + "\n";
          }

          // Zero rows means the GUID is new: a fresh row is added and Update sends it through
          // InsertCommand. One row is edited in place and goes through UpdateCommand. With more
          // than one matching row nothing is changed and Update writes nothing.
          if (dataSet.Tables[0].Rows.Count == 0)
          {
            DataRow row = dataSet.Tables[0].NewRow();
            row["statusGuid"] = a_status.StatusGuid;
            row["statusFlags"] = a_status.Flags;
            row["statusIconID"] = a_status.IconId;
            row["isActive"] = a_status.Active;
            row["isDeletable"] = a_status.Deletable;
            row["statusNames"] = strNames;
            row["durations"] = a_status.Durations;
            row["orderIndex"] = a_status.Index;

            // Rows.Add puts the row in the Added state, which is what routes it to InsertCommand.
            dataSet.Tables[0].Rows.Add(row);
          }
          else if (dataSet.Tables[0].Rows.Count == 1)
          {
            // Setting the columns puts the row in the Modified state. statusGuid is left alone
            // because the UPDATE's WHERE clause takes @p_Guid from it.
            DataRow row = dataSet.Tables[0].Rows[0];
            row["statusFlags"] = a_status.Flags;
            row["statusIconID"] = a_status.IconId;
            row["isActive"] = a_status.Active;
            row["isDeletable"] = a_status.Deletable;
            row["statusNames"] = strNames;
            row["durations"] = a_status.Durations;
            row["orderIndex"] = a_status.Index;
          }

          // A failed write is only logged, so the caller cannot tell from this method whether the
          // status reached the database.
          try
          {
            adapter.Update(dataSet);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.SaveAppointmentStatusToDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteAppointmentStatusFromDB(ATGuid a_statusGuid)
    {
      // Deletes one status row by GUID through the adapter: the row is loaded, marked deleted, and
      // Update turns that into the parameterized DELETE. @p_Guid is taken from the statusGuid
      // value the row had when it was loaded.
      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentStatusList WHERE statusGuid = '" + a_statusGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("DELETE FROM AppointmentStatusList " +
              "WHERE statusGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "statusGuid"));
          adapter.DeleteCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          try
          {
            // With no matching row Update is skipped, so deleting an unknown GUID does nothing and
            // logs nothing.
            if (dataSet.Tables[0].Rows.Count > 0)
            {
              // Only the first loaded row is marked. The DELETE filters on the GUID value, so it
              // removes every row carrying that GUID.
              dataSet.Tables[0].Rows[0].Delete();
              adapter.Update(dataSet);
            }
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteAppointmentStatusFromDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static ATGuidCollection ReadUserStatusListFromDB(ATGuid a_ownerGuid)
    {
      // Reads the comma-separated status GUID list stored for one owner in AUPUserStatusList. If
      // the owner has no row, or only rows with an empty list, the collection stays empty.
      ATGuidCollection statusGuids = new ATGuidCollection();

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return statusGuids;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AUPUserStatusList WHERE ownerGuid = '" + a_ownerGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);
          // Each non-empty row replaces the collection built so far, so when one owner has several
          // rows the last non-empty one returned wins. The text 'g1,g2' becomes a two-entry
          // collection.
          foreach (DataRow row in dataSet.Tables[0].Rows)
          {
            string strGuids = row["statusGuid"].ToString();
            if (strGuids != string.Empty)
              statusGuids = new ATGuidCollection(strGuids.Split(','));
          }
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadUserStatusList", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }

      return statusGuids;
    }

    //------------------------------------------------------------------------

    internal static void SaveUserStatusListToDB(ATGuid a_userGuid, ATGuidCollection a_statusGuids )
    {
      // Nothing is saved for an empty user GUID or a null list. An empty list is saved as an empty
      // string, which ReadUserStatusListFromDB reads back as an empty collection.
      if (a_userGuid.IsEmptyGuid || (a_statusGuids == null))
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AUPUserStatusList WHERE ownerGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("INSERT INTO AUPUserStatusList (ownerGuid, statusGuid) " +
              "VALUES (@p_Owner, @p_Guids)", connection);

          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_Guids", SqlDbType.NVarChar, 500, "statusGuid"));
          adapter.InsertCommand = command;

          command = new SqlCommand("UPDATE AUPUserStatusList " +
              "SET statusGuid = @p_Guids " +
              " WHERE ownerGuid = @p_Owner", connection);

          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_Guids", SqlDbType.NVarChar, 500, "statusGuid"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          // Joins the GUIDs with commas and then drops the trailing comma: g1 and g2 give 'g1,g2,'
          // and then 'g1,g2'. The column is sized for 500 characters; with 36-character GUIDs, 13
          // fit (13*37-1 = 480) and 14 would need 517.
          string strGuids = string.Empty;
          foreach (ATGuid guid in a_statusGuids)
            strGuids += guid.ToString() + ",";

          if (strGuids != string.Empty)
            strGuids = strGuids.Substring(0, strGuids.Length - 1);

          // Same rule as for status rows: no row leads to an insert, exactly one row is updated in
          // place, and several rows leave the DataSet unchanged.
          if (dataSet.Tables[0].Rows.Count == 0)
          {
            DataRow row = dataSet.Tables[0].NewRow();
            // ownerGuid is written in the same string form that the SELECT above uses to find the
            // row.
            row["ownerGuid"] = a_userGuid.ToString();
            row["statusGuid"] = strGuids;

            dataSet.Tables[0].Rows.Add(row);
          }
          else if (dataSet.Tables[0].Rows.Count == 1)
          {
            DataRow row = dataSet.Tables[0].Rows[0];
            row["statusGuid"] = strGuids;
          }

          try
          {
            adapter.Update(dataSet);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.SaveUserStatusListToDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteUserStatusListFromDB(ATGuid a_ownerGuid)
    {
      // Removes every status-list row of the owner with one direct DELETE and no adapter.
      // ExecuteNonQuery needs an open connection, and this method does not open it itself.
      SqlConnection connection = null;
      SqlCommand command = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("DELETE FROM AUPUserStatusList WHERE ownerGuid = '" + a_ownerGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteUserStatusListFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------
    // Appointments
    //------------------------------------------------------------------------

    internal static void AddAppointmentToDB(IntAppointment a_appointment)
    {
      // Inserts the appointment only when no row with its GUID exists. If one exists, nothing is
      // added, Update has no changes to send, and the dirty flag is still cleared. There is no
      // UpdateCommand here, so this method never overwrites an existing row.
      if (a_appointment == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          // The SELECT * both detects an existing row and supplies the columns that NewRow below
          // needs.
          command = new SqlCommand("SELECT * FROM Appointments WHERE appointmentGuid = '" + a_appointment.AppointmentGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          // Each column listed here needs a parameter below with the same source column, and each
          // parameter name must appear in VALUES. The names only need to agree within this one
          // command; the UPDATE in UpdateAppointmentInDB calls the agent state parameter
          // @p_AgentStatus.
          command = new SqlCommand("INSERT INTO Appointments (appointmentGuid, appointmentStartTime, appointmentEndTime, appointmentPriority, appointmentConfidentiality, isActive, statusGuid, patternName, " +
                                      "creationUserGuid, ownerGuid, creationDateUTC, modificationDateUTC, originName, originItemID, originModificationTimeUTC, infoTextAll, infoTextTeam, callFarwardingInfo, agentState, " +
                                      "hasKeepAlive, firstTimeActive, setupConference, organizer, location) " +
                                      "VALUES (@p_Guid, @p_StartTime, @p_EndTime, @p_Priority, @p_Confident, @p_Active, @p_StatusGuid, @p_PatternName, @p_Creator, @p_Owner, @p_CreationDate, @p_ModifDate, @p_OriginName, @p_OriginItemID, @p_OriginModifTime, @p_InfoAlle, @p_InfoTeam, @p_InfoForwarding, @p_AgentState, @p_HasKeepAlive, @p_FirstTimeActive, @p_SetupConference, @p_Organizer, @p_Location)", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "appointmentGuid"));
          command.Parameters.Add(new SqlParameter("@p_StartTime", SqlDbType.DateTime, 8, "appointmentStartTime"));
          command.Parameters.Add(new SqlParameter("@p_EndTime", SqlDbType.DateTime, 8, "appointmentEndTime"));
          command.Parameters.Add(new SqlParameter("@p_Priority", SqlDbType.Int, 4, "appointmentPriority"));
          command.Parameters.Add(new SqlParameter("@p_Confident", SqlDbType.TinyInt, 1, "appointmentConfidentiality"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_StatusGuid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_PatternName", SqlDbType.NVarChar, 100, "patternName"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_CreationDate", SqlDbType.DateTime, 8, "creationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_ModifDate", SqlDbType.DateTime, 8, "modificationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_OriginName", SqlDbType.NVarChar, 50, "originName"));
          // originItemID and setupConference allow up to 4000 characters, the largest NVarChar
          // size short of MAX.
          command.Parameters.Add(new SqlParameter("@p_OriginItemID", SqlDbType.NVarChar, 4000, "originItemID"));
          command.Parameters.Add(new SqlParameter("@p_OriginModifTime", SqlDbType.DateTime, 8, "originModificationTimeUTC"));
          command.Parameters.Add(new SqlParameter("@p_InfoAlle", SqlDbType.NVarChar, 255, "infoTextAll"));
          command.Parameters.Add(new SqlParameter("@p_InfoTeam", SqlDbType.NVarChar, 255, "infoTextTeam"));
          command.Parameters.Add(new SqlParameter("@p_InfoForwarding", SqlDbType.NVarChar, 100, "callFarwardingInfo"));
          command.Parameters.Add(new SqlParameter("@p_AgentState", SqlDbType.NVarChar, 100, "agentState"));
          command.Parameters.Add(new SqlParameter("@p_HasKeepAlive", SqlDbType.Bit, 1, "hasKeepAlive"));
          command.Parameters.Add(new SqlParameter("@p_FirstTimeActive", SqlDbType.Bit, 1, "firstTimeActive"));
          command.Parameters.Add(new SqlParameter("@p_SetupConference", SqlDbType.NVarChar, 4000, "setupConference"));
          command.Parameters.Add(new SqlParameter("@p_Organizer", SqlDbType.NVarChar, 255, "organizer"));
          command.Parameters.Add(new SqlParameter("@p_Location", SqlDbType.NVarChar, 255, "location"));
          adapter.InsertCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          // When a row with this GUID already exists, the whole block is skipped and the DataSet
          // stays unchanged.
          if (dataSet.Tables[0].Rows.Count == 0)
          {
            DataRow row = dataSet.Tables[0].NewRow();

            row["appointmentGuid"] = a_appointment.AppointmentGuid;
            row["appointmentPriority"] = a_appointment.Priority;
            row["appointmentConfidentiality"] = a_appointment.Confidentiality;
            row["isActive"] = a_appointment.Active;
            row["statusGuid"] = a_appointment.StatusGuid;
            row["patternName"] = a_appointment.PatternName;
            row["creationUserGuid"] = a_appointment.CreationUser;
            row["ownerGuid"] = a_appointment.OwnerGuid;
            row["originName"] = a_appointment.OriginName;
            row["originItemID"] = a_appointment.OriginItemID;
            row["hasKeepAlive"] = a_appointment.HasKeepAlive;
            row["firstTimeActive"] = a_appointment.FirstTimeActive;
            row["organizer"] = a_appointment.Organizer;
            // Location is stored encrypted with SimpleEncrypt2String, and ReadAppointmentsFromDB
            // reads it back with SimpleDecrypt2String. The false argument is the same on both
            // sides.
            row["location"] = ATCryptographyBaseServices.SimpleEncrypt2String(a_appointment.Location, false);

            // A SQL Server datetime cannot hold dates before 1753-01-01, the value of
            // SqlDateTime.MinValue, so earlier dates such as DateTime.MinValue are raised to that
            // floor. End times at or past SqlDateTime.MaxValue (9999-12-31 23:59:59.997) are
            // capped. On reading, the floor maps back to DateTime.MinValue for start and
            // origin-modification times and the cap to DateTime.MaxValue for the end time.
            // Creation and modification dates come back as the floor itself.
            if (a_appointment.ModificationDateUTC <= SqlDateTime.MinValue.Value)
              row["modificationDateUTC"] = SqlDateTime.MinValue.Value;
            else
              row["modificationDateUTC"] = a_appointment.ModificationDateUTC;

            if (a_appointment.CreationDateUTC <= SqlDateTime.MinValue.Value)
              row["creationDateUTC"] = SqlDateTime.MinValue.Value;
            else
              row["creationDateUTC"] = a_appointment.CreationDateUTC;

            if (a_appointment.ValidityPeriod.EndTime >= SqlDateTime.MaxValue.Value)
              row["appointmentEndTime"] = SqlDateTime.MaxValue.Value;
            else
              row["appointmentEndTime"] = a_appointment.ValidityPeriod.EndTime;

            if (a_appointment.OriginModificationTimeUTC <= SqlDateTime.MinValue.Value)
              row["originModificationTimeUTC"] = SqlDateTime.MinValue.Value;
            else
              row["originModificationTimeUTC"] = a_appointment.OriginModificationTimeUTC;

            if (a_appointment.ValidityPeriod.StartTime <= SqlDateTime.MinValue.Value)
              row["appointmentStartTime"] = SqlDateTime.MinValue.Value;
            else
              row["appointmentStartTime"] = a_appointment.ValidityPeriod.StartTime;

            // Each optional data item is written as version character, enabled flag and value.
            // Convert.ToByte(bool) gives 1 or 0, so an enabled item with value 'Lunch' becomes
            // 'B1Lunch' and a disabled one 'B0Lunch'. A null item leaves its column untouched.
            IAUPAppointmentData data;

            data = a_appointment.GetData("CompanyStatusText");
            if (data != null)
              row["infoTextAll"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("TeamStatusText");
            if (data != null)
            {
              // Only the team status text is encrypted, and only its value part. The version and
              // flag characters stay readable, so the reader can take the flag from index 1 before
              // decrypting the rest.
              row["infoTextTeam"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + ATCryptographyBaseServices.SimpleEncrypt2String(data.Value, false);
            }

            data = a_appointment.GetData("CallForwarding");
            if (data != null)
              row["callFarwardingInfo"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("AgentState");
            if (data != null)
              row["agentState"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("SetupConference");
            if (data != null)
              row["setupConference"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            dataSet.Tables[0].Rows.Add(row);
          }

          // The dirty flag is cleared after Update inside the same try, so a failed write leaves
          // the appointment marked dirty.
          try
          {
            adapter.Update(dataSet);
            a_appointment.SetDirtyFlag(false);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.AddAppointmentToDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static Hashtable ReadAppointmentsFromDB(ATGuid a_userGuid)
    {
      // Loads every appointment of the owner into a synchronized Hashtable keyed by appointment
      // GUID, each rebuilt as an IntAppointment with its dirty flag cleared. There is no per-row
      // try, so the first row that fails to convert ends the loop. The outer catch logs it, and
      // the appointments read before it are still returned.
      Hashtable htAppointments = Hashtable.Synchronized(new Hashtable());

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return htAppointments;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM Appointments WHERE ownerGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          foreach (DataRow row in dataSet.Tables[0].Rows)
          {
            ATGuid appointmentGuid = new ATGuid(row["appointmentGuid"].ToString());
            // Dates travel as text: the column value is formatted with ToString and parsed back
            // with DateTime.Parse under the current culture. SpecifyKind then tags the result as
            // UTC, which changes the kind without shifting the clock time.
            DateTime startTime = DateTime.SpecifyKind(DateTime.Parse(row["appointmentStartTime"].ToString()), DateTimeKind.Utc);
            DateTime endTime = DateTime.SpecifyKind(DateTime.Parse(row["appointmentEndTime"].ToString()), DateTimeKind.Utc);
            AUPAppointmentPriority priority = (AUPAppointmentPriority)Convert.ToInt32(row["appointmentPriority"]);
            AUPAppointmentConfidentiality confidentiality = (AUPAppointmentConfidentiality)Convert.ToByte(row["appointmentConfidentiality"]);
            bool active = Convert.ToBoolean(row["isActive"]);
            ATGuid statusGuid = new ATGuid(row["statusGuid"].ToString());
            string patternName = row["patternName"].ToString();
            ATGuid creationUserGuid = new ATGuid(row["creationUserGuid"].ToString());
            ATGuid ownerGuid = new ATGuid(row["ownerGuid"].ToString());
            bool hasKeepAlive = Convert.ToBoolean(row["hasKeepAlive"]);
            // firstTimeActive may be DBNull, in which case it defaults to false. hasKeepAlive and
            // the other required columns are converted without such a check.
            bool firstTimeActive = false;
            if (row["firstTimeActive"] != DBNull.Value)
              firstTimeActive = Convert.ToBoolean(row["firstTimeActive"]);
            DateTime creationDateUTC = DateTime.SpecifyKind(DateTime.Parse(row["creationDateUTC"].ToString()), DateTimeKind.Utc);
            DateTime modificationDateUTC = DateTime.SpecifyKind(DateTime.Parse(row["modificationDateUTC"].ToString()), DateTimeKind.Utc);

            // Maps the stored floor and cap back to the full DateTime range, so an open-ended
            // appointment saved with DateTime.MaxValue reads back as DateTime.MaxValue rather than
            // 9999-12-31 23:59:59.997.
            if (startTime.CompareTo(SqlDateTime.MinValue.Value) <= 0)
              startTime = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            if (endTime.CompareTo(SqlDateTime.MaxValue.Value) >= 0)
              endTime = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

            AUPPeriod validity = new AUPPeriod(startTime, endTime);

            IntAppointment intApp = new IntAppointment();
            intApp.SetAppointmentGuid(appointmentGuid);
            intApp.ValidityPeriod = validity;
            intApp.Priority = priority;
            intApp.Confidentiality = confidentiality;
            intApp.Active = active;
            intApp.StatusGuid = statusGuid;
            intApp.SetPatternName(patternName);
            intApp.CreationUser = creationUserGuid;
            intApp.SetOwnerGuid(ownerGuid);
            intApp.SetCreationDateUTC(creationDateUTC);
            intApp.SetModificationDateUTC(modificationDateUTC);
            intApp.SetKeepAliveFlag(hasKeepAlive);
            intApp.SetFirstTimeActive(firstTimeActive);

            // Columns that may be DBNull are copied only when they hold a value; otherwise the
            // IntAppointment keeps whatever it had after construction.
            if (row["organizer"] != DBNull.Value)
              intApp.Organizer = row["organizer"].ToString();

            if (row["location"] != DBNull.Value)
              intApp.Location = ATCryptographyBaseServices.SimpleDecrypt2String(row["location"].ToString(), false);

            if (row["originName"] != DBNull.Value)
              intApp.OriginName = row["originName"].ToString();

            if (row["originItemID"] != DBNull.Value)
              intApp.OriginItemID = row["originItemID"].ToString();

            if (row["originModificationTimeUTC"] != DBNull.Value)
              intApp.OriginModificationTimeUTC = DateTime.SpecifyKind(DateTime.Parse(row["originModificationTimeUTC"].ToString()), DateTimeKind.Utc);
            // This check runs whether or not the column was set, so the property is normalized to
            // DateTime.MinValue (UTC) whenever it is at or below the SQL floor.
            if (intApp.OriginModificationTimeUTC.CompareTo(SqlDateTime.MinValue.Value) <= 0)
              intApp.OriginModificationTimeUTC = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

            if (row["infoTextAll"] != DBNull.Value)
            {
              AUPAppointmentData data;
              // Decodes the 'B1Lunch' form: index 1 gives the enabled flag, and everything from
              // index 2 on is the value, here 'Lunch'. The version character at index 0 is not
              // checked. A value shorter than two characters sets no data item.
              string value = row["infoTextAll"].ToString();
              if (value.Length >= 2)
              {
                data = new AUPCompanyStatusText();
                data.Enabled = (value[1] == '1');
                data.Value = value.Substring(2, value.Length - 2);
                intApp.SetData(data);
              }
            }

            if (row["infoTextTeam"] != DBNull.Value)
            {
              AUPAppointmentData data;

              // 1st byte: data version
              // 2nd byte: enabled
              // remaining bytes: status text
              string value = row["infoTextTeam"].ToString();
              if (value.Length >= 2)
              {
                data = new AUPTeamStatusText();
                data.Enabled = (value[1] == '1');
                // The value part is decrypted only after the version and flag characters are
                // stripped, matching how AddAppointmentToDB and UpdateAppointmentInDB encrypt it.
                data.Value = ATCryptographyBaseServices.SimpleDecrypt2String(value.Substring(2, value.Length - 2), false);
                intApp.SetData(data);
              }
            }

            if (row["callFarwardingInfo"] != DBNull.Value)
            {
              AUPAppointmentData data;
              string value = row["callFarwardingInfo"].ToString();
              if (value.Length >= 2)
              {
                data = new AUPCallForwarding();
                data.Enabled = (value[1] == '1');
                data.Value = value.Substring(2, value.Length - 2);
                intApp.SetData(data);
              }
            }

            if (row["agentState"] != DBNull.Value)
            {
              AUPAppointmentData data;

              // 1st byte: data version
              // 2nd byte: enabled
              // remaining bytes: agent state
              string value = row["agentState"].ToString();
              if (value.Length >= 2)
              {
                data = new AUPAgentState();
                data.Enabled = (value[1] == '1');
                data.Value = value.Substring(2, value.Length - 2);
                intApp.SetData(data);
              }
            }

            if (row["setupConference"] != DBNull.Value)
            {
              AUPAppointmentData data;
              string value = row["setupConference"].ToString();
              if (value.Length >= 2)
              {
                data = new AUPConference();
                data.Enabled = (value[1] == '1');
                data.Value = value.Substring(2, value.Length - 2);
                intApp.SetData(data);
              }
            }

            // Cleared after every setter, so that nothing set while loading leaves the appointment
            // marked as changed.
            intApp.SetDirtyFlag(false);
            // Add throws on a duplicate appointment GUID, which ends the loop through the outer
            // catch.
            htAppointments.Add(intApp.AppointmentGuid, intApp);
          }
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadAppointmentsFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }

      return htAppointments;
    }

    //------------------------------------------------------------------------

    internal static void UpdateAppointmentInDB(IntAppointment a_appointment)
    {
      // Overwrites every column except the GUID of an existing appointment row. When no row
      // matches, or more than one does, nothing is changed, Update sends nothing, and the dirty
      // flag is still cleared.
      if (a_appointment == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM Appointments WHERE appointmentGuid = '" + a_appointment.AppointmentGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          // The parameter names here differ slightly from the INSERT's (@p_AgentStatus); they only
          // have to match between this SQL text and this command's own parameter list.
          command = new SqlCommand("UPDATE Appointments SET appointmentStartTime = @p_StartTime, appointmentEndTime = @p_EndTime, appointmentPriority = @p_Priority, appointmentConfidentiality = @p_Confident, isActive = @p_Active, statusGuid = @p_StatusGuid, patternName = @p_PatternName, " +
                                      "creationUserGuid = @p_Creator, ownerGuid = @p_Owner, creationDateUTC = @p_CreationDate, modificationDateUTC = @p_ModifDate, originName = @p_OriginName, originItemID = @p_OriginItemID, originModificationTimeUTC = @p_OriginModifTime, infoTextAll = @p_InfoAlle, infoTextTeam = @p_InfoTeam, callFarwardingInfo = @p_InfoForwarding, agentState = @p_AgentStatus, hasKeepAlive = @p_HasKeepAlive, firstTimeActive = @p_FirstTimeActive, setupConference = @p_SetupConference, organizer = @p_Organizer, location = @p_Location " +
                                      "WHERE appointmentGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "appointmentGuid"));
          command.Parameters.Add(new SqlParameter("@p_StartTime", SqlDbType.DateTime, 8, "appointmentStartTime"));
          command.Parameters.Add(new SqlParameter("@p_EndTime", SqlDbType.DateTime, 8, "appointmentEndTime"));
          command.Parameters.Add(new SqlParameter("@p_Priority", SqlDbType.Int, 4, "appointmentPriority"));
          command.Parameters.Add(new SqlParameter("@p_Confident", SqlDbType.TinyInt, 1, "appointmentConfidentiality"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_StatusGuid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_PatternName", SqlDbType.NVarChar, 100, "patternName"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_CreationDate", SqlDbType.DateTime, 8, "creationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_ModifDate", SqlDbType.DateTime, 8, "modificationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_OriginName", SqlDbType.NVarChar, 50, "originName"));
          command.Parameters.Add(new SqlParameter("@p_OriginItemID", SqlDbType.NVarChar, 4000, "originItemID"));
          command.Parameters.Add(new SqlParameter("@p_OriginModifTime", SqlDbType.DateTime, 8, "originModificationTimeUTC"));
          command.Parameters.Add(new SqlParameter("@p_InfoAlle", SqlDbType.NVarChar, 255, "infoTextAll"));
          command.Parameters.Add(new SqlParameter("@p_InfoTeam", SqlDbType.NVarChar, 255, "infoTextTeam"));
          command.Parameters.Add(new SqlParameter("@p_InfoForwarding", SqlDbType.NVarChar, 100, "callFarwardingInfo"));
          command.Parameters.Add(new SqlParameter("@p_AgentStatus", SqlDbType.NVarChar, 100, "agentState"));
          command.Parameters.Add(new SqlParameter("@p_HasKeepAlive", SqlDbType.Bit, 1, "hasKeepAlive"));
          command.Parameters.Add(new SqlParameter("@p_FirstTimeActive", SqlDbType.Bit, 1, "firstTimeActive"));
          command.Parameters.Add(new SqlParameter("@p_SetupConference", SqlDbType.NVarChar, 4000, "setupConference"));
          command.Parameters.Add(new SqlParameter("@p_Organizer", SqlDbType.NVarChar, 255, "organizer"));
          command.Parameters.Add(new SqlParameter("@p_Location", SqlDbType.NVarChar, 255, "location"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          // Only an exact single match is updated; the GUID column itself is left as loaded.
          if (dataSet.Tables[0].Rows.Count == 1)
          {
            DataRow row = dataSet.Tables[0].Rows[0];

            row["appointmentPriority"] = a_appointment.Priority;
            row["appointmentConfidentiality"] = a_appointment.Confidentiality;
            row["isActive"] = a_appointment.Active;
            row["statusGuid"] = a_appointment.StatusGuid;
            row["patternName"] = a_appointment.PatternName;
            row["creationUserGuid"] = a_appointment.CreationUser;
            row["ownerGuid"] = a_appointment.OwnerGuid;
            row["originName"] = a_appointment.OriginName;
            row["originItemID"] = a_appointment.OriginItemID;
            row["hasKeepAlive"] = a_appointment.HasKeepAlive;
            row["firstTimeActive"] = a_appointment.FirstTimeActive;
            row["organizer"] = a_appointment.Organizer;
            row["location"] = ATCryptographyBaseServices.SimpleEncrypt2String(a_appointment.Location, false);

            if (a_appointment.ModificationDateUTC <= SqlDateTime.MinValue.Value)
              row["modificationDateUTC"] = SqlDateTime.MinValue.Value;
            else
              row["modificationDateUTC"] = a_appointment.ModificationDateUTC;

            if (a_appointment.CreationDateUTC <= SqlDateTime.MinValue.Value)
              row["creationDateUTC"] = SqlDateTime.MinValue.Value;
            else
              row["creationDateUTC"] = a_appointment.CreationDateUTC;

            if (a_appointment.ValidityPeriod.EndTime >= SqlDateTime.MaxValue.Value)
              row["appointmentEndTime"] = SqlDateTime.MaxValue.Value;
            else
              row["appointmentEndTime"] = a_appointment.ValidityPeriod.EndTime;

            if (a_appointment.OriginModificationTimeUTC <= SqlDateTime.MinValue.Value)
              row["originModificationTimeUTC"] = SqlDateTime.MinValue.Value;
            else
              row["originModificationTimeUTC"] = a_appointment.OriginModificationTimeUTC;

            if (a_appointment.ValidityPeriod.StartTime <= SqlDateTime.MinValue.Value)
              row["appointmentStartTime"] = SqlDateTime.MinValue.Value;
            else
              row["appointmentStartTime"] = a_appointment.ValidityPeriod.StartTime;

            // Same encoding as in AddAppointmentToDB. A data item that is now null leaves the
            // stored column as it was, so removing an item from the appointment does not clear it
            // in the database.
            IAUPAppointmentData data;

            data = a_appointment.GetData("CompanyStatusText");
            if (data != null)
              row["infoTextAll"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("TeamStatusText");
            if (data != null)
            {
              row["infoTextTeam"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + ATCryptographyBaseServices.SimpleEncrypt2String(data.Value, false);
            }

            data = a_appointment.GetData("CallForwarding");
            if (data != null)
              row["callFarwardingInfo"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("AgentState");
            if (data != null)
              row["agentState"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;

            data = a_appointment.GetData("SetupConference");
            if (data != null)
              row["setupConference"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
          }

          try
          {
            adapter.Update(dataSet);
            a_appointment.SetDirtyFlag(false);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.UpdateAppointmentInDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteAppointmentFromDB(ATGuid a_appointmentGuid)
    {
      // Uses the same load, mark-deleted and Update sequence as DeleteAppointmentStatusFromDB,
      // against Appointments; an unknown GUID does nothing.
      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM Appointments WHERE appointmentGuid = '" + a_appointmentGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("DELETE FROM Appointments " +
                                      "WHERE appointmentGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "appointmentGuid"));
          adapter.DeleteCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          try
          {
            if (dataSet.Tables[0].Rows.Count > 0)
            {
              dataSet.Tables[0].Rows[0].Delete();
              adapter.Update(dataSet);
            }
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteAppointmentFromDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteAllAppointmentsFromDB(ATGuid a_ownerGuid)
    {
      // Deletes every appointment of the owner in one direct statement; an owner without
      // appointments simply affects no rows.
      SqlConnection connection = null;
      SqlCommand command = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("DELETE FROM Appointments WHERE ownerGuid = '" + a_ownerGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteAllAppointmentsFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void UpdateKeepAliveFlagInDB(IntAppointment a_appointment)
    {
      // Writes only the hasKeepAlive column. The SELECT still loads the whole row, but the
      // UpdateCommand binds just the GUID and the flag, so other fields changed in memory are not
      // saved, even though the dirty flag is cleared afterwards.
      if (a_appointment == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;
      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM Appointments WHERE appointmentGuid = '" + a_appointment.AppointmentGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("UPDATE Appointments SET hasKeepAlive = @p_HasKeepAlive WHERE appointmentGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "appointmentGuid"));
          command.Parameters.Add(new SqlParameter("@p_HasKeepAlive", SqlDbType.Bit, 1, "hasKeepAlive"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          if (dataSet.Tables[0].Rows.Count == 1)
          {
            DataRow row = dataSet.Tables[0].Rows[0];
            row["hasKeepAlive"] = a_appointment.HasKeepAlive;
          }

          try
          {
            adapter.Update(dataSet);
            a_appointment.SetDirtyFlag(false);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.UpdateKeepAliveFlagInDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void UpdateFirstTimeActiveFlagInDB(IntAppointment a_appointment)
    {
      // Writes only firstTimeActive, the same way UpdateKeepAliveFlagInDB writes hasKeepAlive. The
      // dirty flag is cleared after a successful Update even when no row matched.
      if (a_appointment == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM Appointments WHERE appointmentGuid = '" + a_appointment.AppointmentGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("UPDATE Appointments SET firstTimeActive = @p_FirstTimeActive WHERE appointmentGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "appointmentGuid"));
          command.Parameters.Add(new SqlParameter("@p_FirstTimeActive", SqlDbType.Bit, 1, "firstTimeActive"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          if (dataSet.Tables[0].Rows.Count == 1)
          {
            DataRow row = dataSet.Tables[0].Rows[0];
            row["firstTimeActive"] = a_appointment.FirstTimeActive;
          }

          try
          {
            adapter.Update(dataSet);
            a_appointment.SetDirtyFlag(false);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.UpdateFirstTimeActiveFlagInDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------
    // Patterns
    //------------------------------------------------------------------------

    internal static void AddPatternToDB(IntAppointmentPattern a_pattern)
    {
      // Inserts the pattern if its GUID is not yet in AppointmentPatterns and leaves an existing
      // row unchanged. Here the catch covers the whole body, so every failure is logged, nothing
      // is rethrown, and IsDirty stays set when the write fails.
      if (a_pattern == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentPatterns WHERE patternGuid = '" + a_pattern.AppointmentPatternGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("INSERT INTO AppointmentPatterns (patternGuid, patternName, creationUserGuid, ownerGuid, statusGuid, appointmentConfidentiality, isActive, creationDateUTC, modificationDateUTC, isDefault, infoTextAll, infoTextTeam, callFarwardingInfo, agentState, isAdmin, readonlyMask, adminPatternGuid) " +
              "VALUES (@p_Guid, @p_Name, @p_Creator, @p_Owner, @p_StatusGuid, @p_Confident, @p_Active, @p_CreationDate, @p_ModifDate, @p_DefaultPattern, @p_InfoAlle, @p_InfoTeam, @p_InfoForwarding, @p_AgentState, @p_IsAdmin, @p_ReadonlyMask, @p_AdminPatternGuid)", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "patternGuid"));
          command.Parameters.Add(new SqlParameter("@p_Name", SqlDbType.NVarChar, 100, "patternName"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_StatusGuid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_Confident", SqlDbType.TinyInt, 1, "appointmentConfidentiality"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_CreationDate", SqlDbType.DateTime, 8, "creationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_ModifDate", SqlDbType.DateTime, 8, "modificationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_DefaultPattern", SqlDbType.Bit, 1, "isDefault"));
          command.Parameters.Add(new SqlParameter("@p_InfoAlle", SqlDbType.NVarChar, 255, "infoTextAll"));
          command.Parameters.Add(new SqlParameter("@p_InfoTeam", SqlDbType.NVarChar, 255, "infoTextTeam"));
          command.Parameters.Add(new SqlParameter("@p_InfoForwarding", SqlDbType.NVarChar, 100, "callFarwardingInfo"));
          command.Parameters.Add(new SqlParameter("@p_AgentState", SqlDbType.NVarChar, 100, "agentState"));
          command.Parameters.Add(new SqlParameter("@p_IsAdmin", SqlDbType.Bit, 1, "isAdmin"));
          command.Parameters.Add(new SqlParameter("@p_ReadonlyMask", SqlDbType.Int, 4, "readonlyMask"));
          command.Parameters.Add(new SqlParameter("@p_AdminPatternGuid", SqlDbType.NChar, 36, "adminPatternGuid"));
          adapter.InsertCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          if (dataSet.Tables[0].Rows.Count == 0)
          {
            DataRow row = dataSet.Tables[0].NewRow();

            row["patternGuid"] = a_pattern.AppointmentPatternGuid;
            row["patternName"] = a_pattern.Name;
            row["creationUserGuid"] = a_pattern.CreationUser;
            row["ownerGuid"] = a_pattern.OwnerGuid;
            row["statusGuid"] = a_pattern.StatusGuid;
            row["appointmentConfidentiality"] = a_pattern.Confidentiality;
            row["isActive"] = a_pattern.Active;
            // Pattern dates are written as they are, without the SqlDateTime floor that the
            // appointment methods apply.
            row["creationDateUTC"] = a_pattern.CreationDateUTC;
            row["modificationDateUTC"] = a_pattern.ModificationDateUTC;
            row["isDefault"] = a_pattern.Default;
            row["isAdmin"] = a_pattern.IsAdmin;
            row["readonlyMask"] = a_pattern.ReadonlyMask;
            row["adminPatternGuid"] = a_pattern.AdminPatternGuid;

            // Patterns use the same version, flag and value layout, but the team status text is
            // stored without encryption, unlike in Appointments.
            IAUPAppointmentData data;
            data = a_pattern.GetData("CompanyStatusText");
            if (data != null)
            {
              row["infoTextAll"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("TeamStatusText");
            if (data != null)
            {
              row["infoTextTeam"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("CallForwarding");
            if (data != null)
            {
              row["callFarwardingInfo"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("AgentState");
            if (data != null)
            {
              row["agentState"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            dataSet.Tables[0].Rows.Add(row);
          }

          // There is no inner try: a failed insert goes to the outer catch, so IsDirty is cleared
          // on the next line only after a successful write.
          adapter.Update(dataSet);
          a_pattern.IsDirty = false;
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.AddPatternToDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void OverwritePatternsInDB(ATGuid a_userGuid, ICollection a_patterns)
    {
      // Replaces the user's whole pattern set and its order. All of the owner's
      // AppointmentPatterns rows and its AUPPatternsOrder row are deleted, the given patterns are
      // inserted, and a fresh order row records their GUIDs in enumeration order. A null or empty
      // collection returns before anything is deleted.
      if ((a_patterns == null) || a_patterns.Count == 0)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;
      DataRow dataRow = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          // Both deletes run before the insert adapter is built: patterns are matched by ownerGuid
          // and the order row by creationUserGuid, both against the same user GUID.
          command = new SqlCommand("DELETE FROM AppointmentPatterns WHERE ownerGuid = '" + a_userGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
          command = new SqlCommand("DELETE FROM AUPPatternsOrder WHERE creationUserGuid = '" + a_userGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();

          // WHERE 1=0 returns no rows but still gives Fill the table's columns, so NewRow below
          // builds rows of the right shape without loading existing data.
          command = new SqlCommand("SELECT * FROM AppointmentPatterns WHERE 1=0", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("INSERT INTO AppointmentPatterns (patternGuid, patternName, creationUserGuid, ownerGuid, statusGuid, appointmentConfidentiality, isActive, creationDateUTC, modificationDateUTC, isDefault, infoTextAll, infoTextTeam, callFarwardingInfo, agentState, isAdmin, readonlyMask, adminPatternGuid) " +
              "VALUES (@p_Guid, @p_Name, @p_Creator, @p_Owner, @p_StatusGuid, @p_Confident, @p_Active, @p_CreationDate, @p_ModifDate, @p_DefaultPattern, @p_InfoAlle, @p_InfoTeam, @p_InfoForwarding, @p_AgentState, @p_IsAdmin, @p_ReadonlyMask, @p_AdminPatternGuid)", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "patternGuid"));
          command.Parameters.Add(new SqlParameter("@p_Name", SqlDbType.NVarChar, 100, "patternName"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_StatusGuid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_Confident", SqlDbType.TinyInt, 1, "appointmentConfidentiality"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_CreationDate", SqlDbType.DateTime, 8, "creationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_ModifDate", SqlDbType.DateTime, 8, "modificationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_DefaultPattern", SqlDbType.Bit, 1, "isDefault"));
          command.Parameters.Add(new SqlParameter("@p_InfoAlle", SqlDbType.NVarChar, 255, "infoTextAll"));
          command.Parameters.Add(new SqlParameter("@p_InfoTeam", SqlDbType.NVarChar, 255, "infoTextTeam"));
          command.Parameters.Add(new SqlParameter("@p_InfoForwarding", SqlDbType.NVarChar, 100, "callFarwardingInfo"));
          command.Parameters.Add(new SqlParameter("@p_AgentState", SqlDbType.NVarChar, 100, "agentState"));
          command.Parameters.Add(new SqlParameter("@p_IsAdmin", SqlDbType.Bit, 1, "isAdmin"));
          command.Parameters.Add(new SqlParameter("@p_ReadonlyMask", SqlDbType.Int, 4, "readonlyMask"));
          command.Parameters.Add(new SqlParameter("@p_AdminPatternGuid", SqlDbType.NChar, 36, "adminPatternGuid"));
          adapter.InsertCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          string strGuidsOrder = string.Empty;

          // Items that are not AUPAppointmentPattern are skipped entirely and appear neither in
          // the table nor in the order string.
          foreach (object item in a_patterns)
          {
            AUPAppointmentPattern pattern = item as AUPAppointmentPattern;
            if (pattern != null)
            {
              strGuidsOrder += pattern.AppointmentPatternGuid.ToString() + ",";
              dataRow = dataSet.Tables[0].NewRow();

              dataRow["patternGuid"] = pattern.AppointmentPatternGuid;
              dataRow["patternName"] = pattern.Name;
              // creationUserGuid falls back in turn: the pattern's CreationUser if it has a value,
              // else the CreationUser of an IntAppointmentPattern, else
              // ATServices.UserXSSystemGuid.
              if (pattern.CreationUser.HasValue)
                dataRow["creationUserGuid"] = pattern.CreationUser;
              else if (item is IntAppointmentPattern)
                dataRow["creationUserGuid"] = ((IntAppointmentPattern)item).CreationUser;
              else
                dataRow["creationUserGuid"] = ATServices.UserXSSystemGuid;
              dataRow["ownerGuid"] = pattern.OwnerGuid;
              dataRow["statusGuid"] = pattern.StatusGuid;
              dataRow["appointmentConfidentiality"] = pattern.Confidentiality;
              dataRow["isActive"] = pattern.Active;
              dataRow["creationDateUTC"] = pattern.CreationDateUTC;
              dataRow["modificationDateUTC"] = pattern.ModificationDateUTC;
              dataRow["isDefault"] = pattern.Default;
              dataRow["isAdmin"] = pattern.IsAdmin;
              dataRow["readonlyMask"] = pattern.ReadonlyMask;
              dataRow["adminPatternGuid"] = pattern.AdminPatternGuid;

              IAUPAppointmentData data = pattern.GetData("CompanyStatusText");
              if (data != null)
              {
                dataRow["infoTextAll"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
                data = null;
              }

              data = pattern.GetData("TeamStatusText");
              if (data != null)
              {
                dataRow["infoTextTeam"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
                data = null;
              }

              data = pattern.GetData("CallForwarding");
              if (data != null)
              {
                dataRow["callFarwardingInfo"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
                data = null;
              }

              data = pattern.GetData("AgentState");
              if (data != null)
              {
                dataRow["agentState"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
                data = null;
              }

              dataSet.Tables[0].Rows.Add(dataRow);
            }
          }
          // This Update inserts all pattern rows and accepts them, so they are no longer in the
          // Added state when the same DataSet is reused for the order row.
          adapter.Update(dataSet);

          // 'g1,g2,' becomes 'g1,g2'. The GUIDs column is sized for 1800 characters; with
          // 36-character GUIDs that holds 48 entries (48*37-1 = 1775), and a 49th would need 1812.
          if (strGuidsOrder != string.Empty)
            strGuidsOrder = strGuidsOrder.Substring(0, strGuidsOrder.Length - 1);

          command = new SqlCommand("SELECT * FROM AUPPatternsOrder WHERE creationUserGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("INSERT INTO AUPPatternsOrder (creationUserGuid, GUIDs) VALUES (@p_Creator, @p_Guids)", connection);
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Guids", SqlDbType.NVarChar, 1800, "GUIDs"));
          adapter.InsertCommand = command;

          // Fill loads into the DataSet's default table, the same Tables[0] used for the patterns,
          // and adds the order table's columns to it. The order row was deleted above, so no rows
          // arrive, and only the new row below is in the Added state when Update runs the insert.
          adapter.Fill(dataSet);

          // The order row is written even when no item was a pattern; its GUIDs value is then the
          // empty string.
          dataRow = dataSet.Tables[0].NewRow();

          dataRow["creationUserGuid"] = a_userGuid.ToString();
          dataRow["GUIDs"] = strGuidsOrder;
          dataSet.Tables[0].Rows.Add(dataRow);

          adapter.Update(dataSet);
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.OverwritePatternsInDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static OrderedDictionary ReadPatternsFromDB(ATGuid a_userGuid)
    {
      // Loads the owner's patterns, then orders them by the comma-separated GUID list in
      // AUPPatternsOrder. The result holds only patterns named in that list, in list order. A
      // pattern missing from the list is not returned, and with no order row the result is empty.
      // The unordered dictionary is returned only on the non-SQL early exit, while it is still
      // empty.
      OrderedDictionary patterns = new OrderedDictionary();
      OrderedDictionary orderedPatterns = new OrderedDictionary();
      ATGuidCollection orderedGuids = new ATGuidCollection();

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return patterns;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentPatterns WHERE ownerGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);
          foreach(DataRow dataRow in dataSet.Tables[0].Rows)
          {
            // A pattern row that fails to convert is logged with its exception text and skipped;
            // the other rows still load.
            try
            {
              IntAppointmentPattern pattern = new IntAppointmentPattern();
              pattern.AppointmentPatternGuid = new ATGuid(dataRow["patternGuid"].ToString());
              pattern.Name = dataRow["patternName"].ToString();
              pattern.CreationUser = new ATGuid(dataRow["creationUserGuid"].ToString());
              pattern.OwnerGuid = new ATGuid(dataRow["ownerGuid"].ToString());
              pattern.StatusGuid = new ATGuid(dataRow["statusGuid"].ToString());
              pattern.Default = Convert.ToBoolean(dataRow["isDefault"]);
              pattern.Active = Convert.ToBoolean(dataRow["isActive"]);
              pattern.Confidentiality = (AUPAppointmentConfidentiality)Convert.ToByte(dataRow["appointmentConfidentiality"]);
              pattern.CreationDateUTC = DateTime.SpecifyKind(DateTime.Parse(dataRow["creationDateUTC"].ToString()), DateTimeKind.Utc);
              pattern.ModificationDateUTC = DateTime.SpecifyKind(DateTime.Parse(dataRow["modificationDateUTC"].ToString()), DateTimeKind.Utc);

              // isAdmin, readonlyMask and adminPatternGuid may be DBNull and then stay at the
              // pattern's defaults.
              if (dataRow["isAdmin"] != DBNull.Value)
                  pattern.IsAdmin = Convert.ToBoolean(dataRow["isAdmin"]);

              if (dataRow["readonlyMask"] != DBNull.Value)
                  pattern.ReadonlyMask = (AUPAppointmentPatternData)Convert.ToInt32(dataRow["readonlyMask"]);

              if (dataRow["adminPatternGuid"] != DBNull.Value)
                  pattern.AdminPatternGuid = new ATGuid(dataRow["adminPatternGuid"].ToString());

              if (dataRow["infoTextAll"] != DBNull.Value)
              {
                string strData = dataRow["infoTextAll"].ToString();
                if (strData.Length >= 2)
                {
                  AUPCompanyStatusText data = new AUPCompanyStatusText();
                  data.Enabled = (strData[1] == '1');
                  data.Value = strData.Substring(2, strData.Length - 2);
                  pattern.SetData(data);
                }
              }

              // The team status text is read as plain text here, matching the unencrypted write in
              // AddPatternToDB, UpdatePatternInDB and OverwritePatternsInDB.
              if (dataRow["infoTextTeam"] != DBNull.Value)
              {
                string strData = dataRow["infoTextTeam"].ToString();
                if (strData.Length >= 2)
                {
                  AUPTeamStatusText data = new AUPTeamStatusText();
                  data.Enabled = (strData[1] == '1');
                  data.Value = strData.Substring(2, strData.Length - 2);
                  pattern.SetData(data);
                }
              }

              if (dataRow["callFarwardingInfo"] != DBNull.Value)
              {
                string strData = dataRow["callFarwardingInfo"].ToString();
                if (strData.Length >= 2)
                {
                  AUPCallForwarding data = new AUPCallForwarding();
                  data.Enabled = (strData[1] == '1');
                  data.Value = strData.Substring(2, strData.Length - 2);
                  pattern.SetData(data);
                }
              }

              if (dataRow["agentState"] != DBNull.Value)
              {
                string strData = dataRow["agentState"].ToString();
                if (strData.Length >= 2)
                {
                  AUPAgentState data = new AUPAgentState();
                  data.Enabled = (strData[1] == '1');
                  data.Value = strData.Substring(2, strData.Length - 2);
                  pattern.SetData(data);
                }
              }

              pattern.IsDirty = false;
              patterns.Add(pattern.AppointmentPatternGuid, pattern);
            }
            catch (Exception ex)
            {
              Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadPatternsFromDB", new ATFormatString("Error reading pattern from DB: {0}", ex.ToString()));
            }
          }

          // The order row is matched by creationUserGuid, the same user GUID that served as
          // ownerGuid for the patterns.
          command = new SqlCommand("SELECT * FROM AUPPatternsOrder WHERE creationUserGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          // This Fill appends to the same Tables[0] that holds the pattern rows. Those rows have
          // no GUIDs value, and ToString turns that into an empty string, so the loop below
          // effectively uses only order rows; the last non-empty one wins.
          adapter.Fill(dataSet);
          foreach (DataRow dataRow in dataSet.Tables[0].Rows)
          {
            string strGuids = dataRow["GUIDs"].ToString();
            if (strGuids != string.Empty)
              orderedGuids = new ATGuidCollection(strGuids.Split(','));
          }

          // Walks the stored order: for the list 'p2,p1' and loaded patterns p1, p2 and p3 the
          // result is p2 then p1, and p3 is dropped. A listed GUID with no loaded pattern is
          // logged as a warning and skipped. A GUID listed twice makes OrderedDictionary.Add
          // throw, which the outer catch logs.
          foreach(ATGuid guid in orderedGuids)
          {
            if (patterns.Contains(guid))
            {
              IntAppointmentPattern pattern = patterns[guid] as IntAppointmentPattern;
              if (pattern != null)
                orderedPatterns.Add(guid, pattern);
              else
                Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.ReadPatternsFromDB", new ATFormatString("Pattern for GUID '{0}' is null", guid.ToString()));
            }
            else
              Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.ReadPatternsFromDB", new ATFormatString("No pattern was found for GUID '{0}'", guid.ToString()));
          }
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadPatternsFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }

      // Returns orderedPatterns, not patterns, so after a failure this holds only the ordered
      // entries added so far, often none.
      return orderedPatterns;
    }

    //------------------------------------------------------------------------

    internal static void UpdatePatternInDB(IntAppointmentPattern a_pattern)
    {
      // Overwrites every column except the GUID of an existing pattern row. With no matching row
      // nothing is written, but IsDirty is still cleared. Exceptions before the final Update reach
      // the caller, because the outer try has only a finally.
      if (a_pattern == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentPatterns WHERE patternGuid = '" + a_pattern.AppointmentPatternGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("UPDATE AppointmentPatterns SET patternName = @p_Name, creationUserGuid = @p_Creator, ownerGuid = @p_Owner, statusGuid = @p_StatusGuid, appointmentConfidentiality = @p_Confident, isActive = @p_Active, creationDateUTC = @p_CreationDate, modificationDateUTC = @p_ModifDate, isDefault = @p_DefaultPattern, infoTextAll = @p_InfoAlle, infoTextTeam = @p_InfoTeam, callFarwardingInfo = @p_InfoForwarding, agentState = @p_AgentState, isAdmin = @p_IsAdmin, readonlyMask = @p_ReadonlyMask, adminPatternGuid = @p_AdminPatternGuid " +
              "WHERE patternGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "patternGuid"));
          command.Parameters.Add(new SqlParameter("@p_Name", SqlDbType.NVarChar, 100, "patternName"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_StatusGuid", SqlDbType.NChar, 36, "statusGuid"));
          command.Parameters.Add(new SqlParameter("@p_Confident", SqlDbType.TinyInt, 1, "appointmentConfidentiality"));
          command.Parameters.Add(new SqlParameter("@p_Active", SqlDbType.Bit, 1, "isActive"));
          command.Parameters.Add(new SqlParameter("@p_CreationDate", SqlDbType.DateTime, 8, "creationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_ModifDate", SqlDbType.DateTime, 8, "modificationDateUTC"));
          command.Parameters.Add(new SqlParameter("@p_DefaultPattern", SqlDbType.Bit, 1, "isDefault"));
          command.Parameters.Add(new SqlParameter("@p_InfoAlle", SqlDbType.NVarChar, 255, "infoTextAll"));
          command.Parameters.Add(new SqlParameter("@p_InfoTeam", SqlDbType.NVarChar, 255, "infoTextTeam"));
          command.Parameters.Add(new SqlParameter("@p_InfoForwarding", SqlDbType.NVarChar, 100, "callFarwardingInfo"));
          command.Parameters.Add(new SqlParameter("@p_AgentState", SqlDbType.NVarChar, 100, "agentState"));
          command.Parameters.Add(new SqlParameter("@p_IsAdmin", SqlDbType.Bit, 1, "isAdmin"));
          command.Parameters.Add(new SqlParameter("@p_ReadonlyMask", SqlDbType.Int, 4, "readonlyMask"));
          command.Parameters.Add(new SqlParameter("@p_AdminPatternGuid", SqlDbType.NChar, 36, "adminPatternGuid"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          if (dataSet.Tables[0].Rows.Count == 1)
          {
            DataRow row = dataSet.Tables[0].Rows[0];
            row["patternName"] = a_pattern.Name;
            row["creationUserGuid"] = a_pattern.CreationUser;
            row["ownerGuid"] = a_pattern.OwnerGuid;
            row["statusGuid"] = a_pattern.StatusGuid;
            row["appointmentConfidentiality"] = a_pattern.Confidentiality;
            row["isActive"] = a_pattern.Active;
            row["creationDateUTC"] = a_pattern.CreationDateUTC;
            row["isDefault"] = a_pattern.Default;
            row["modificationDateUTC"] = a_pattern.ModificationDateUTC;
            row["isAdmin"] = a_pattern.IsAdmin;
            row["readonlyMask"] = a_pattern.ReadonlyMask;
            row["adminPatternGuid"] = a_pattern.AdminPatternGuid;

            // A data item that is null leaves its stored column unchanged, as in
            // UpdateAppointmentInDB.
            IAUPAppointmentData data;

            data = a_pattern.GetData("CompanyStatusText");
            if (data != null)
            {
              row["infoTextAll"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("TeamStatusText");
            if (data != null)
            {
              row["infoTextTeam"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("CallForwarding");
            if (data != null)
            {
              row["callFarwardingInfo"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }

            data = a_pattern.GetData("AgentState");
            if (data != null)
            {
              row["agentState"] = m_chDataVersion.ToString() + Convert.ToByte(data.Enabled).ToString() + data.Value;
              data = null;
            }
          }

          try
          {
            adapter.Update(dataSet);
            a_pattern.IsDirty = false;
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.UpdatePatternInDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeletePatternFromDB(ATGuid a_patternGuid)
    {
      // Deletes one pattern row through the adapter. The pattern's GUID stays in the
      // AUPPatternsOrder list, where ReadPatternsFromDB logs it as missing and skips it.
      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AppointmentPatterns WHERE patternGuid = '" + a_patternGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);

          command = new SqlCommand("DELETE FROM AppointmentPatterns " +
              "WHERE patternGuid = @p_Guid", connection);

          command.Parameters.Add(new SqlParameter("@p_Guid", SqlDbType.NChar, 36, "patternGuid"));
          adapter.DeleteCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          try
          {
            if (dataSet.Tables[0].Rows.Count > 0)
            {
              dataSet.Tables[0].Rows[0].Delete();
              adapter.Update(dataSet);
            }
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeletePatternFromDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteAllAppointmentPatternsFromDB(ATGuid a_ownerGuid)
    {
      // Removes the owner's patterns and the order row keyed by the same GUID as creationUserGuid,
      // with two direct statements run one after the other.
      SqlConnection connection = null;
      SqlCommand command = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("DELETE FROM AppointmentPatterns WHERE ownerGuid = '" + a_ownerGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
          command = new SqlCommand("DELETE FROM AUPPatternsOrder WHERE creationUserGuid = '" + a_ownerGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteAllAppointmentPatternsFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void SavePatternsOrderToDB(ATGuid a_userGuid, ICollection a_patternGuids)
    {
      // Stores the given GUIDs as the user's pattern order, inserting the row if it is missing and
      // replacing the list otherwise. The foreach casts each item to ATGuid, so an item of another
      // type throws InvalidCastException, which is not caught here.
      if (a_userGuid.IsEmptyGuid || a_patternGuids == null)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AUPPatternsOrder WHERE creationUserGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("INSERT INTO AUPPatternsOrder (creationUserGuid, GUIDs) VALUES (@p_Creator, @p_Guids)", connection);

          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Guids", SqlDbType.NVarChar, 1800, "GUIDs"));
          adapter.InsertCommand = command;

          command = new SqlCommand("UPDATE AUPPatternsOrder " +
              "SET GUIDs = @p_Guids " +
              " WHERE creationUserGuid = @p_Creator", connection);

          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_Guids", SqlDbType.NVarChar, 1800, "GUIDs"));
          adapter.UpdateCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          DataRow row;
          string strGuidsOrder = string.Empty;
          foreach(ATGuid guid in a_patternGuids)
            strGuidsOrder += guid.ToString() + ",";

          if (strGuidsOrder != string.Empty)
            strGuidsOrder = strGuidsOrder.Substring(0, strGuidsOrder.Length - 1);

          // One order row per user is expected; with more than one matching row nothing is changed
          // and Update writes nothing.
          if (dataSet.Tables[0].Rows.Count == 0)
          {
            row = dataSet.Tables[0].NewRow();
            row["creationUserGuid"] = a_userGuid.ToString();
            row["GUIDs"] = strGuidsOrder;

            dataSet.Tables[0].Rows.Add(row);
          }
          else if (dataSet.Tables[0].Rows.Count == 1)
          {
            row = dataSet.Tables[0].Rows[0];
            row["GUIDs"] = strGuidsOrder;
          }

          try
          {
            adapter.Update(dataSet);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.SavePatternsOrderToDB", ex);
          }
        }
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //// Presence Data History
    //------------------------------------------------------------------------

    internal static void WriteDataStateToDB(ATGuid a_userGuid, string a_identifer, AUPDataInfo a_current, ArrayList a_stack, ArrayList a_queue)
    {
      // Replaces the saved data state for one user and identifier. The old rows are deleted, then
      // one row is written for the current item (origin Current, index 0) and one for each queue
      // and stack entry, each tagged with its origin and position. ReadDataStateFromDB rebuilds
      // the three collections from these rows.
      if (a_userGuid.IsEmptyGuid)
        return;

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection dbConnection = ATDataServices.GetDBConnection("Main");
        if (! dbConnection.IsSqlConnection)
          return;

        connection = dbConnection.SqlConnection;
        using (dbConnection.StartDataAccess(true))
        {
          // The delete is limited to the given identifier, so states saved under other identifiers
          // for the same user survive. A null identifier is matched as the empty string. A failed
          // delete is logged, and the method goes on to insert.
          command = new SqlCommand("DELETE FROM AUPDataState WHERE ownerGuid = '" + a_userGuid.ToString() + "' AND dataIdentifier = @p_Identifier", connection);
          command.Parameters.Add(new SqlParameter("@p_Identifier", SqlDbType.NVarChar, 50)).Value = a_identifer ?? string.Empty;
          try
          {
            command.ExecuteNonQuery();
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", ex);
          }

          // This SELECT loads all of the user's rows for every identifier. They stay unchanged in
          // the DataSet, so Update sends only the rows added below.
          command = new SqlCommand("SELECT * FROM AUPDataState WHERE ownerGuid = '" + a_userGuid.ToString() + "'", connection);
          adapter = new SqlDataAdapter(command);
          command = new SqlCommand("INSERT INTO AUPDataState (ownerGuid, originType, collectionIndex, dataIdentifier, action, appointmentGuid, creationUserGuid, dataValue) " +
              "VALUES (@p_Owner, @p_OriginType, @p_Index, @p_Identifier, @p_Action, @p_AppGuid, @p_Creator, @p_DataValue)", connection);

          command.Parameters.Add(new SqlParameter("@p_Owner", SqlDbType.NChar, 36, "ownerGuid"));
          command.Parameters.Add(new SqlParameter("@p_OriginType", SqlDbType.TinyInt, 1, "originType"));
          command.Parameters.Add(new SqlParameter("@p_Index", SqlDbType.Int, 4, "collectionIndex"));
          command.Parameters.Add(new SqlParameter("@p_Identifier", SqlDbType.NVarChar, 50, "dataIdentifier"));
          command.Parameters.Add(new SqlParameter("@p_Action", SqlDbType.TinyInt, 1, "action"));
          command.Parameters.Add(new SqlParameter("@p_AppGuid", SqlDbType.NChar, 36, "appointmentGuid"));
          command.Parameters.Add(new SqlParameter("@p_Creator", SqlDbType.NChar, 36, "creationUserGuid"));
          command.Parameters.Add(new SqlParameter("@p_DataValue", SqlDbType.NVarChar, 100, "dataValue"));
          adapter.InsertCommand = command;

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          if (a_current != null)
          {
            if (a_current.Data != null)
            {
              DataRow row = dataSet.Tables[0].NewRow();

              row["ownerGuid"] = a_userGuid;
              row["originType"] = AUPSrvDefines.DataOriginType.Current;
              row["collectionIndex"] = 0;
              row["dataIdentifier"] = a_identifer;
              row["action"] = a_current.GetAction;
              row["appointmentGuid"] = a_current.AppointmentGuid;
              row["creationUserGuid"] = a_current.CreatorGuid;
              // Same layout as the appointment data columns: version character, '1' or '0' for
              // Enabled, then the value, within the 100-character parameter.
              row["dataValue"] = m_chDataVersion.ToString() + Convert.ToByte(a_current.Data.Enabled).ToString() + a_current.Data.Value;

              dataSet.Tables[0].Rows.Add(row);
            }
            else
              Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", new ATFormatString("a_current.Data is null\r\n a_current: {0}\r\n a_queue.Count: {1}\r\n a_stack.Count: {2}\r\n OwnerGuid: {3}", a_current.ToString(), a_queue != null ? a_queue.Count.ToString() : "null", a_stack != null ? a_stack.Count.ToString() : "null", a_userGuid)); 
          }

          if (a_queue != null && a_queue.Count > 0)
          {
            // collectionIndex is the position in the list, counting skipped entries, so a null
            // entry or one without Data leaves a gap in the stored indices. For the queue [a,
            // null, c] the rows get indices 0 and 2; ReadDataStateFromDB closes such gaps.
            for (int i = 0; i < a_queue.Count; i++)
            {
              AUPDataInfo dataInfo = a_queue[i] as AUPDataInfo;

              // Entries that are not AUPDataInfo are skipped without a log; entries whose Data is
              // null are skipped with a warning.
              if (dataInfo != null)
              {
                if (dataInfo.Data != null)
                {
                  DataRow row = dataSet.Tables[0].NewRow();

                  row["ownerGuid"] = a_userGuid;
                  row["originType"] = AUPSrvDefines.DataOriginType.Queue;
                  row["collectionIndex"] = i;
                  row["dataIdentifier"] = a_identifer;
                  row["action"] = dataInfo.GetAction;
                  row["appointmentGuid"] = dataInfo.AppointmentGuid;
                  row["creationUserGuid"] = dataInfo.CreatorGuid;
                  row["dataValue"] = m_chDataVersion.ToString() + Convert.ToByte(dataInfo.Data.Enabled).ToString() + dataInfo.Data.Value;

                  dataSet.Tables[0].Rows.Add(row);
                }
                else
                  Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", new ATFormatString("dataInfo.Data in queue is null\r\n a_current: {0}\r\n a_queue.Count: {1}\r\n a_stack.Count: {2}\r\n OwnerGuid: {3}", a_current != null ? a_current.ToString() : "null", a_queue.Count, a_stack != null ? a_stack.Count.ToString() : "null", a_userGuid));
              }
            }
          }

          // Stack rows are indexed the same way as queue rows, so reading sorts them back into
          // place by collectionIndex.
          if (a_stack != null && a_stack.Count > 0)
          {
            for (int i = 0; i < a_stack.Count; i++)
            {
              AUPDataInfo dataInfo = a_stack[i] as AUPDataInfo;

              if (dataInfo != null)
              {
                if (dataInfo.Data != null)
                {
                  DataRow row = dataSet.Tables[0].NewRow();

                  row["ownerGuid"] = a_userGuid;
                  row["originType"] = AUPSrvDefines.DataOriginType.Stack;
                  row["collectionIndex"] = i;
                  row["dataIdentifier"] = a_identifer;
                  row["action"] = dataInfo.GetAction;
                  row["appointmentGuid"] = dataInfo.AppointmentGuid;
                  row["creationUserGuid"] = dataInfo.CreatorGuid;
                  row["dataValue"] = m_chDataVersion.ToString() + Convert.ToByte(dataInfo.Data.Enabled).ToString() + dataInfo.Data.Value;

                  dataSet.Tables[0].Rows.Add(row);
                }
                else
                  Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", new ATFormatString("dataInfo.Data in stack is null\r\n a_current: {0}\r\n a_queue.Count: {1}\r\n a_stack.Count: {2}\r\n OwnerGuid: {3}", a_current != null ? a_current.ToString() : "null", a_queue != null ? a_queue.Count.ToString() : "null", a_stack.Count, a_userGuid));
              }
            }
          }

          try
          {
            // Only the rows added above are inserted. If the current item, the queue and the stack
            // hold no usable entries, the earlier delete still leaves the user with no state for
            // this identifier.
            adapter.Update(dataSet);
          }
          catch (Exception ex)
          {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", ex);
          }
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.WriteDataStateToDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static bool ReadDataStateFromDB(ATGuid a_userGuid, string a_identifer, out AUPDataInfo a_current, out ArrayList a_stack, out ArrayList a_queue)
    {
      // The out values are set first, so every return path, including false, gives the caller a
      // default current item and empty lists. The method returns true only when at least one row
      // exists for the user and identifier and the read finishes without an outer exception.
      a_current = new AUPDataInfo(a_identifer, true);
      a_queue = new ArrayList();
      a_stack = new ArrayList();

      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return false;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("SELECT * FROM AUPDataState WHERE ownerGuid = '" + a_userGuid.ToString() + "' AND dataIdentifier = @p_Identifier", connection);
          command.Parameters.Add(new SqlParameter("@p_Identifier", SqlDbType.NVarChar, 50)).Value = a_identifer ?? string.Empty;
          adapter = new SqlDataAdapter(command);

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);

          // No rows for this user and identifier returns false with the defaults set above; the
          // finally block still closes the connection.
          if (dataSet.Tables[0].Rows.Count == 0)
            return false;

          foreach (DataRow row in dataSet.Tables[0].Rows)
          {
            try
            {
              // originType and action are stored as TinyInt and cast back through byte to their
              // enums. A DBNull in originType, collectionIndex or action makes the conversion
              // throw, and the row is logged and skipped.
              AUPSrvDefines.DataOriginType origin = (AUPSrvDefines.DataOriginType)Convert.ToByte(row["originType"]);
              int index = Convert.ToInt32(row["collectionIndex"]);
              AUPDataInfo.Action action = (AUPDataInfo.Action)Convert.ToByte(row["action"]);
              ATGuid appointmentGuid = new ATGuid(row["appointmentGuid"].ToString());
              ATGuid creatorGuid = new ATGuid(row["creationUserGuid"].ToString());

              // The data item's type comes from the identifier, not from the row, so every row of
              // one read yields the same kind of data.
              AUPAppointmentData appData = AUPAppointmentData.CreateData(a_identifer);

              if (row["dataValue"] != DBNull.Value)
              {
                string strData = row["dataValue"].ToString();
                // A value shorter than two characters leaves the data item exactly as CreateData
                // returned it.
                if (strData.Length >= 2)
                {
                  appData.Enabled = (strData[1] == '1');
                  appData.Value = strData.Substring(2, strData.Length - 2);
                }
              }

              AUPDataInfo dataInfo = new AUPDataInfo(action, appointmentGuid, creatorGuid, appData);

              // An origin value outside the three cases is ignored. Several Current rows overwrite
              // one another, so the last one read wins.
              switch (origin)
              {
                case AUPSrvDefines.DataOriginType.Current:
                  a_current = dataInfo;
                  break;

                case AUPSrvDefines.DataOriginType.Queue:
                  // Pads with nulls up to the stored index so that rows may arrive in any order.
                  // With an empty queue and index 2, three nulls are added (i = 0, 1, 2), and slot
                  // 2 is then replaced.
                  if (index >= a_queue.Count)
                  {
                    for (int i = a_queue.Count; i <= index; i++)
                      a_queue.Add(null);
                  }

                  a_queue[index] = dataInfo;
                  break;

                case AUPSrvDefines.DataOriginType.Stack:
                  if (index >= a_stack.Count)
                  {
                    for (int i = a_stack.Count; i <= index; i++)
                      a_stack.Add(null);
                  }

                  a_stack[index] = dataInfo;
                  break;
              }
            }
            catch (Exception ex)
            {
              Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadDataStateFromDB", ex);
            }
          }

          // A current item whose Data is still null after all rows is only reported as a warning;
          // the method still returns true.
          if (a_current.Data == null)
            Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.DBServices.ReadDataStateFromDB", new ATFormatString("a_current.Data is null\r\n a_current: {0}\r\n a_queue.Count: {1}\r\n a_stack.Count: {2}\r\n OwnerGuid: {3}", a_current.ToString(), a_queue.Count, a_stack.Count, a_userGuid));
          
          // Removes the padding and any gaps left by the writer while keeping the relative order.
          // i-- makes the loop recheck the slot that the removal shifted down, so [null, a, null,
          // b] becomes [a, b].
          for (int i = 0; i < a_queue.Count; i++)
          {
            AUPDataInfo dataInfo = a_queue[i] as AUPDataInfo;
            if (dataInfo == null)
            {
              a_queue.RemoveAt(i);
              i--;
            }
          }

          for (int i = 0; i < a_stack.Count; i++)
          {
            AUPDataInfo dataInfo = a_stack[i] as AUPDataInfo;
            if (dataInfo == null)
            {
              a_stack.RemoveAt(i);
              i--;
            }
          }

          return true;
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.ReadDataStateFromDB", exc);
        return false;
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteDataStateFromDB(ATGuid a_ownerGuid)
    {
      // Deletes the owner's saved data state for every identifier, unlike WriteDataStateToDB,
      // which clears one identifier at a time.
      SqlConnection connection = null;
      SqlCommand command = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (! db.IsSqlConnection)
          return;
        
        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          command = new SqlCommand("DELETE FROM AUPDataState WHERE ownerGuid = '" + a_ownerGuid.ToString() + "'", connection);
          command.ExecuteNonQuery();
        }
      }
      catch (Exception exc)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteDataStateFromDB", exc);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (connection != null)
          connection.Close();
      }
    }

    //------------------------------------------------------------------------

    internal static void DeleteTable(SqlConnection a_connection, string a_tableName)
    {
      // Drops the named table on a connection supplied by the caller, who stays responsible for
      // opening and closing it; this method neither opens, closes nor disposes anything. The table
      // name goes into the statement text as given. Any error, including a missing table, is
      // logged and not rethrown.
      if (a_connection == null)
        return;

      try
      {
        new SqlCommand("Drop Table " + a_tableName, a_connection).ExecuteNonQuery();
      }
      catch (Exception ex)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.DeleteTable", ex);
      }
    }

    //------------------------------------------------------------------------

    internal static ATGuidCollection GetKnownTeamUsers()
    {
      // Returns each distinct owner GUID that has at least one row in Appointments; users with
      // only patterns, status lists or data state are not included. A failure returns whatever was
      // collected before it.
      ATGuidCollection users = new ATGuidCollection();
      SqlConnection connection = null;
      SqlCommand command = null;
      SqlDataAdapter adapter = null;

      try
      {
        ATDataConnection db = ATDataServices.GetDBConnection("Main");
        if (!db.IsSqlConnection)
          return users;

        connection = db.SqlConnection;
        using (db.StartDataAccess(true))
        {
          // DISTINCT collapses an owner's many appointments into one row, so each owner appears
          // once in the result.
          command = new SqlCommand("SELECT DISTINCT (ownerGuid) FROM Appointments", connection);
          adapter = new SqlDataAdapter(command);

          DataSet dataSet = new DataSet();
          adapter.Fill(dataSet);
          foreach (DataRow dataRow in dataSet.Tables[0].Rows)
          {
            users.Add(new ATGuid(dataRow["ownerGuid"].ToString()));
          }
        }
      }
      catch (Exception ex)
      {
        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.DBServices.GetKnownTeamUsers", ex);
      }
      finally
      {
        if (command != null)
          command.Dispose();
        command = null;

        if (adapter != null)
          adapter.Dispose();
        adapter = null;

        if (connection != null)
          connection.Close();
      }
      return users;
    }
  }
}
