/*
 * Exercises the calendar side of the presence module end to end against a started module and its
 * test database. Helpers build source items and final lists, create a user that the server syncs
 * and whose unprofiled entries fall to the default profile, and count stored definitions by SQL.
 * Tests push lists through the client contract and watch an observer that is registered at each
 * sync start. They also run the loader and synchronizer directly in the system context, call the
 * calendar database and the meeting finder, and invoke the private housekeeping method by
 * reflection. Each test disposes its own StartedModule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>Calendar lists, the calendar database and the meetings found in it.</summary>
    public class CalendarTests
    {
        /// <summary>
        /// Read once when the class is first used. Items are placed hours after it, inside the 30
        /// sync days that List sets, and it is the baseline LastModificationTime that a test can
        /// move forward.
        /// </summary>
        private static readonly DateTime s_now = DateTime.UtcNow;

        /// <summary>
        /// Subject equals the entry id and the end is start plus a_minutes, so Item("a", t, 30)
        /// runs from t to t+30min with Duration 30. ResponseState is 0 when a_meeting is empty and
        /// 1 when a meeting guid is given.
        /// </summary>
        private static CalendarSourceAppointment Item(string a_entryId, DateTime a_start, int a_minutes, ATGuid a_meeting = default) =>
            new CalendarSourceAppointment
            {
                EntryId = a_entryId, Subject = a_entryId, StartTime = a_start, EndTime = a_start.AddMinutes(a_minutes), Duration = a_minutes,
                TimeZoneId = "UTC", LastModificationTime = s_now, ConferenceGuid = a_meeting, ResponseState = a_meeting.IsEmptyGuid ? 0 : 1, BusyState = 2,
            };

        /// <summary>
        /// Wraps the items in one final Exchange list for a_user covering 30 days.
        /// </summary>
        private static CalendarAppointmentListData List(ATGuid a_user, params CalendarSourceAppointment[] a_items)
        {
            var list = new CalendarAppointmentListData { UserGuid = a_user, SyncSource = CalendarSyncSource.Exchange, SyncMethod = CalendarSyncMethod.Final, SyncDays = 30 };
            list.Appointments.AddRange(a_items);
            // Both Appointments and ComplexAppointments hold the same item objects, in two
            // separate lists.
            list.ComplexAppointments = a_items.ToList();
            return list;
        }

        /// <summary>A user synced by the server whose own calendar entries without a profile get the default profile.</summary>
        private static ATGuid CalendarUser(StartedModule a_module) =>
            a_module.AddUser("Anna", a_module.AddGroupWithTemplate(out _, a_template =>
            {
                // Reads the template config together with its mask and writes both back after the
                // change. The |= keeps the other groupware flags and adds withoutProfile.
                a_template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
                config.GroupWareSyncMethodeByServer = true;
                config.GroupWareFlags |= AUPGroupWareFlags.withoutProfile;
                a_template.SetUserConfig(config, mask);
            }));

        /// <summary>
        /// Counts the rows straight from the table, across all sources, so a test can wait for the
        /// database to reach a state without going through the module's API.
        /// </summary>
        private static int Definitions(ATGuid a_user) =>
            (int)TestDatabase.Scalar("SELECT COUNT(*) FROM CalendarAppointmentDefinition WHERE UserGuid = @p0", a_user.Guid);

        /// <summary>
        /// Records each callback as a short string in call order, so a test can compare the exact
        /// sequence. Item results carry the entry id and result, for example "synced a Inserted".
        /// </summary>
        private sealed class Observer : ICalendarSyncObserver
        {
            public readonly List<string> Calls = new List<string>();
            public void OnSyncStarted(CalendarSyncSource a_source, CalendarSyncMethod a_method, ATGuid a_calendarOwner, CalendarAppointmentListData a_data, object a_state) => Calls.Add("started");
            public void OnItemSynced(string a_key, CalendarSourceAppointment a_item, CalendarItemSyncResult_t a_result, object a_state) => Calls.Add($"synced {a_item.EntryId} {a_result}");
            public void OnItemDeleted(string a_key, string a_entryId, object a_state) => Calls.Add("deleted");
            public void OnSyncFinished(CalendarSyncResult_t a_result, object a_state) => Calls.Add("finished");
        }

        [Fact]
        public void AClientPushedListIsStoredObservedAndReplacedAndItsPresencePartIsMatchedAndRefusedItsSave()
        {
            using var module = new StartedModule();
            ATGuid user = CalendarUser(module);
            // The handler registers the same observer on every sync start, so Calls accumulates
            // across pushed lists until a test clears it.
            var observer = new Observer();
            ((IObservableCalendarDb)module.Module.GetObject("AUPObservableCalendarDb")).CalendarSyncStart += (s, e) => e.RegisterObserver(observer);
            ATSecurityAccessToken token = ATSecurityAccessToken.CreateUserToken(user);
            using var client = ATConnectionHost.Connect<IAUPClientContract>(token);
            client.Interface.Attach(null, false, false);
            client.Interface.UpdateAppointments2(List(user, Item("a", s_now.AddHours(1), 30), Item("b", s_now.AddHours(2), 30)));
            // The list is processed asynchronously, so the test waits until both rows exist and
            // the observer has seen the finish before it checks the order.
            Assert.True(StartedModule.WaitUntil(() => Definitions(user) == 2 && observer.Calls.Contains("finished")));
            Assert.Equal(new[] { "started", "synced a Inserted", "synced b Inserted", "finished" }, observer.Calls);

            // the presence part is matched in the system context (both items on the user's default profile), then
            // its save runs as the user, whom the licence server refuses
            string refusal = "UserPresenceService.UpdateAppointments: " + typeof(AUPAccessDeniedNoLicenseException).FullName;
            Assert.True(StartedModule.WaitUntil(() => module.Log.Contains(refusal)));
            // Takes only the log text between this user's merge entry and the refusal, so the
            // pattern sees nothing but what this pass matched.
            string matched = module.Log.Split("Merged appoinments for user: " + user)[1].Split(refusal)[0];
            // Both items must land on the Meeting pattern in order, each with an origin id made of
            // its entry id followed by @.
            Assert.Matches("(?s)Added or Updated Appointments:.*'Meeting'.*OriginItemID: a@.*'Meeting'.*OriginItemID: b@", matched);

            observer.Calls.Clear();
            // A final list holding only a drops b. Its definition is deleted and the observer
            // reports a deletion.
            client.Interface.UpdateAppointments2(List(user, Item("a", s_now.AddHours(1), 30)));
            Assert.True(StartedModule.WaitUntil(() => Definitions(user) == 1 && observer.Calls.Contains("finished")));
            Assert.Contains("deleted", observer.Calls);

            // a list of another source leaves this source's definitions in the same range
            observer.Calls.Clear();
            // Item c is stored under Outlook. The count becomes 2 because the Exchange definition
            // a stays beside it.
            CalendarAppointmentListData outlook = List(user, Item("c", s_now.AddHours(3), 30));
            outlook.SyncSource = CalendarSyncSource.Outlook;
            client.Interface.UpdateAppointments2(outlook);
            Assert.True(StartedModule.WaitUntil(() => observer.Calls.Contains("finished")));
            Assert.Equal(2, Definitions(user));
        }

        [Fact]
        public void APrivateEntryGetsItsPatternsTeamStatusTextAndNotItsSubjectWhenAddedAndWhenUpdated()
        {
            using var module = new StartedModule();
            ATGuid user = CalendarUser(module);
            IAUPUserPresence presence = module.Presence(user);
            // Enables a team status text on the Meeting pattern, in the system context, so an item
            // placed on that pattern can inherit it.
            StartedModule.AsSystem(() =>
            {
                AUPAppointmentPattern meeting = presence.AppointmentPatterns.GetPatternByName("Meeting");
                meeting.SetData(new AUPTeamStatusText { Enabled = true, Value = "In a meeting" });
                presence.UpdateAppointmentPattern(meeting);
            });
            CalendarSourceAppointment item = Item("a", s_now.AddHours(1), 30);
            item.Private = true;
            // the worker's steps for a list with the item, in the system context
            AUPAppointment Sync(AUPAppointmentCollection a_existing) => StartedModule.AsSystem(() =>
                new CalendarAppointmentsSynchronizer(presence).Synchronize(new CalendarSourceAppointmentsLoader(presence).Load(new List<CalendarSourceAppointment> { item }),
                    a_existing, AppointmentFlags.GetOriginName(CalendarSyncSource.Exchange), out _).AddOrUpdatedAppointments.Single());

            // With no existing appointments, the first pass yields one added appointment that
            // carries the pattern's text.
            AUPAppointment added = Sync(new AUPAppointmentCollection());
            Assert.Equal("In a meeting", added.TeamStatusText.Value);

            // A later modification time makes the second pass report the item again among the
            // added or updated appointments.
            item.LastModificationTime = s_now.AddMinutes(5);
            var existing = new AUPAppointmentCollection();
            existing.Add(added);
            // The existing instance itself comes back, and it still shows the pattern's text
            // instead of the private item's subject.
            Assert.Same(added, Sync(existing));
            Assert.Equal("In a meeting", added.TeamStatusText.Value);
        }

        [Fact]
        public void AConnectedClientWorksOnlyOnItsOwnCalendar()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            using var client = ATConnectionHost.Connect<IAUPCalendarDbClientContract>(ATSecurityAccessToken.CreateUserToken(user));

            // Stores a definition on the caller's own calendar and keeps the returned key for
            // deleting it below.
            string key = client.Interface.AddOrUpdateAppointmentDefinition(user, CalendarSyncSource.Outlook, Item("own", s_now.AddHours(1), 60));

            Assert.Equal("own", client.Interface.GetAppointmentDefinitionsForUser(user, s_now, s_now.AddDays(1), false).Single().EntryId);
            // The same token reading a freshly added other user's calendar is refused.
            Assert.Throws<AUPAccessDeniedException>(() => client.Interface.GetAppointmentsForUser(module.AddUser(), s_now, s_now.AddDays(1), true, false, 10));
            // Deleting by key reports true and leaves no rows for the user.
            Assert.True(client.Interface.DeleteAppointmentDefinitionByKey(user, CalendarSyncSource.Outlook, key));
            Assert.Equal(0, Definitions(user));
        }

        [Fact]
        public void TheCalendarDatabaseApiStoresDefinitionsAndSplitsThemIntoOccurrences()
        {
            using var module = new StartedModule();
            // Uses the database object directly, with a user guid the module has never registered.
            var db = (IAUPCalendarDb)module.Module.GetObject("AUPCalendarDb");
            ATGuid user = ATGuid.NewGuid();
            DateTime monday = new DateTime(2030, 3, 4, 9, 0, 0, DateTimeKind.Utc);
            CalendarSourceAppointment daily = Item("daily", monday, 30);
            // Recurs daily with interval 1 and ends after three occurrences: monday at 9:00 and
            // the next two days at 9:00.
            daily.RecurrencePattern = new RecurrencePatternBlob_t { RecurrenceType = RecurrenceType_t.Daily, Interval = 1, RecurrenceEndKind = RecurrenceEndKind_t.AfterCount, OccurrenceCount = 3 };

            (CalendarSyncResult_t result, string key) = db.AddOrUpdateAppointmentDefinition(user, CalendarSyncSource.Office365, daily);

            Assert.Equal("daily", db.GetAppointmentDefinitionByKey(user, CalendarSyncSource.Office365, key).EntryId);
            // Expanding the window from a day before to a week after yields exactly those three
            // starts.
            Assert.Equal(new[] { monday, monday.AddDays(1), monday.AddDays(2) },
                db.GetAppointmentsForUser(user, monday.AddDays(-1), monday.AddDays(7), true, false, 10).Select(a => a.StartTime));
            db.DeleteAppointmentDefinitionByKey(user, CalendarSyncSource.Office365, key);
            // After the deletion, no definition overlaps the same window.
            Assert.Empty(db.GetAppointmentDefinitionsForUser(user, monday.AddDays(-1), monday.AddDays(7), false));
        }

        [Fact]
        public void TheMeetingFinderFindsTheNextAndTheCurrentMeetingsIncludingAChangedOccurrence()
        {
            using var module = new StartedModule();
            var db = (IAUPCalendarDb)module.Module.GetObject("AUPCalendarDb");
            var finder = (IAUPScheduledMeetingFinder)module.Module.GetObject("AUPScheduledMeetingFinder");
            ATGuid organizer = ATGuid.NewGuid();
            ATGuid next = ATGuid.NewGuid(), moved = ATGuid.NewGuid();
            DateTime now = new DateTime(2031, 5, 6, 10, 0, 0, DateTimeKind.Utc);
            // A standalone meeting two hours after now, which should be the next meeting start.
            db.AddOrUpdateAppointmentDefinition(organizer, CalendarSyncSource.Exchange, Item("next", now.AddHours(2), 30, next));
            // a daily series without a meeting, whose occurrence of today became a meeting and was moved to now
            CalendarSourceAppointment series = Item("series", now.AddDays(-1).AddHours(5), 60);
            // A never-ending daily series that starts yesterday at now plus five hours, 60 minutes
            // long, with no meeting of its own.
            series.RecurrencePattern = new RecurrencePatternBlob_t { RecurrenceType = RecurrenceType_t.Daily, Interval = 1, RecurrenceEndKind = RecurrenceEndKind_t.Never };
            // Today's occurrence is moved to 9:30 in the UTC zone and gets the meeting moved. If
            // its hour is kept, it runs 9:30 to 10:30, so at 10:00 it is under way.
            series.RecurrenceExceptions = new List<RecurrenceException>
            {
                new RecurrenceException { OriginalDate = now.Date, ChangedStartTime_TZ = TimeSpan.FromHours(9.5), ChangedXPhoneMeeting = moved, ResponseState = 1 },
            };
            db.AddOrUpdateAppointmentDefinition(organizer, CalendarSyncSource.Exchange, series);

            // The next start is the standalone meeting at now+2h. The moved occurrence has already
            // begun, and the other occurrences carry no meeting.
            FindNextMeetingStartsResult nextStarts = finder.FindNextMeetingStartsAsync(now).Result;
            Assert.Equal((now.AddHours(2), next), (nextStarts.StartTime_utc, nextStarts.MeetingGuids.Single()));

            // Exactly one meeting is current: the changed occurrence, reported with the
            // definition's owner as organizer.
            ScheduledMeetingAppointment current = finder.FindCurrentMeetingAppointmentsAsync(now).Result.Single();
            Assert.Equal((moved, organizer), (current.CalendarAppointmentInstance.ConferenceGuid, current.OrganizerGuid));
        }

        [Fact]
        public void HousekeepingPurgesRemovedUsersAndOrphanedMemberLists()
        {
            using var module = new StartedModule();
            var db = (IAUPCalendarDb)module.Module.GetObject("AUPCalendarDb");
            // removed is never added to the module but user is, which is how housekeeping can tell
            // them apart.
            ATGuid removed = ATGuid.NewGuid(), user = module.AddUser();
            CalendarSourceAppointment Meeting(string a_entryId, DateTime a_start)
            {
                CalendarSourceAppointment item = Item(a_entryId, a_start, 30);
                // Each meeting gets a response state of 1 and one recipient named after its entry
                // id, so its member list entry can be read back by name.
                item.ResponseState = 1;
                item.MessageRecipients = new List<CalendarMessageRecipient> { new CalendarMessageRecipient { DisplayName = a_entryId, SmtpAddress = a_entryId + "@example.test" } };
                return item;
            }
            db.AddOrUpdateAppointmentDefinition(removed, CalendarSyncSource.Exchange, Meeting("gone", s_now.AddHours(1)));
            db.AddOrUpdateAppointmentDefinition(user, CalendarSyncSource.Exchange, Meeting("kept", s_now.AddHours(1)));

            // The housekeeping method is private, so it is invoked by reflection on the manager's
            // singleton and runs synchronously.
            typeof(CalendarDbManager).GetMethod("CleanUpDatabase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(CalendarDbManager.Instance, null);

            // Only the definitions of the registered user survive, and the member list entry read
            // back is the kept item's recipient.
            Assert.Equal(0, Definitions(removed));
            Assert.Equal("kept", TestDatabase.Scalar("SELECT DataSourceEntryId FROM CalendarAppointmentDefinition WHERE UserGuid = @p0", user.Guid));
            Assert.Equal("kept", TestDatabase.Scalar("SELECT e.Name FROM CalendarAppointmentMemberList l JOIN CalendarAppointmentMemberListEntry e ON e.MemberListId = l.Id"));
        }
    }
}
