/*
 * Follows what a current appointment's data sets on the telephony side, seen through three
 * sources: the module log, the AUPDataState table and the call-centre server's agent state.
 * Forwarding and CTI logins end in a logged refusal from the telephony server, and the refused
 * activation stays queued in AUPDataState until its appointment is deleted. Users known to the
 * call centre are set available while their login appointment lasts, and they return to
 * maintenance once it ends. All of this happens asynchronously, so the tests poll with WaitUntil,
 * and they search only the part of the log written after a marked length.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>
    /// What a current appointment sets on the user's telephony: the telephony server refuses the module (the licence
    /// server refuses its telephony licence), the call centre sets the agent's state.
    /// </summary>
    public class TelephonyTests
    {
        /// <summary>
        /// This is the refusal text expected at the end of each logged telephony error.
        /// </summary>
        private const string Refusal = "the licence server refused the licence TelLicense";

        [Fact]
        public void TheCurrentAppointmentsForwardingReachesTheTelephonyServerAndIsRefusedThere()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            // The appointment started a minute ago, so it is current at once and its activation
            // begins right after the add.
            AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1));
            meeting.SetData(new AUPCallForwarding { Enabled = true, ForwardingType = "fwd_all", ForwardingNumber = "0302000" });

            StartedModule.AsSystem(() => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None));

            // the module reads the line's forwarding first, to restore it later; the refusal ends the activation there
            Assert.True(StartedModule.WaitUntil(() => module.Log.Contains("Telephony.SnapshotCallForwarding: error") && module.Log.Contains(Refusal)));
            // The log shows that the activation stopped because it had no current data to work
            // with.
            Assert.Contains("ActionActivate: curData is null", module.Log);
            // Despite the refusal, the forwarding number stays on the current appointment's data.
            Assert.Equal("0302000", ((AUPCallForwarding)StartedModule.AsSystem(() => presence.GetCurrentAppointmentData("CallForwarding"))).ForwardingNumber);
        }

        [Fact]
        public void DeletingAnAppointmentCancelsItsRefusedForwardingWaitingInTheQueue()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);

            // a current appointment with forwarding: its refused activation waits in the user's saved data state
            ATGuid AddForwarding(string a_number)
            {
                AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1));
                meeting.SetData(new AUPCallForwarding { Enabled = true, ForwardingType = "fwd_all", ForwardingNumber = a_number });
                ATGuid guid = StartedModule.AsSystem(() => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None));
                // Exactly one queued row marks the refused activation that is waiting to be
                // retried.
                Assert.True(StartedModule.WaitUntil(() => Queued(guid) == 1));
                return guid;
            }

            // the next appointment's activation is tried first, not the deleted one's
            ATGuid AssertCancelled(ATGuid a_deleted, int a_logMark, string a_nextNumber)
            {
                // The queued row must be gone right after the deletion, before the next
                // appointment is added.
                Assert.Equal(0, Queued(a_deleted));
                ATGuid next = AddForwarding(a_nextNumber);
                // Only the log written after a_logMark is searched, so entries for the deleted
                // appointment made before its deletion do not count.
                Assert.DoesNotContain("ActionActivate: AppointmentGuid: " + a_deleted, module.Log.Substring(a_logMark));
                return next;
            }

            ATGuid first = AddForwarding("0302000");
            int mark = module.Log.Length;
            StartedModule.AsSystem(() => presence.DeleteAppointment(first));
            ATGuid second = AssertCancelled(first, mark, "0302001");

            mark = module.Log.Length;
            // Deleting all appointments must cancel the queued activation in the same way as a
            // single deletion.
            StartedModule.AsSystem(() => presence.DeleteAllAppointments());
            AssertCancelled(second, mark, "0302002");
        }

        /// <summary>
        /// Counts the AUPDataState rows waiting for the given appointment.
        /// </summary>
        private static int Queued(ATGuid a_appointment) =>
            (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AUPDataState WHERE appointmentGuid = @p0", a_appointment);

        [Fact]
        public void AnAgentIsAvailableInTheCallCentreDuringALoginAppointmentAndTheCtiLoginIsRefused()
        {
            using var module = new StartedModule();
            ATGuid agent = module.AddUser("Anna"), other = module.AddUser("Bert");
            // Only the first user is known to the call centre, and it starts in maintenance.
            ATCallCenterServer.AddAgent(agent, ATCallCenterAgentSimpleState.Maintenance);
            foreach (ATGuid user in new[] { agent, other })
            {
                // The shift ends five seconds from now, so the return to maintenance can be
                // observed at the end of the test.
                AUPAppointment shift = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(5));
                shift.SetData(new AUPAgentState { Enabled = true, AgentStateAction = AUPAgentStateAction.Login, AgentID = "4711", AgentPIN = "1234" });
                StartedModule.AsSystem(() => module.Presence(user).AddAppointment(shift, AUPAddAppointmentFlags.None));
            }

            Assert.True(StartedModule.WaitUntil(() => ATCallCenterServer.GetAgentState(agent) == ATCallCenterAgentSimpleState.Available));
            // a user who is no call-centre agent is logged in through the telephony server, which refuses the module
            string refused = $"Telephony.SnapshotAgentState: error\r\nOwnerGuid: {other}\r\n\r\n{typeof(ATTCallException).FullName}: The telephony server does not serve UserPresence: " + Refusal;
            Assert.True(StartedModule.WaitUntil(() => module.Log.Contains(refused)));
            // The call-centre agent's login never goes through the telephony server, so no such
            // error is logged for it.
            Assert.DoesNotContain($"SnapshotAgentState: error\r\nOwnerGuid: {agent}", module.Log);
            // The larger 15000 timeout covers the shift's remaining seconds plus the time taken to
            // process its end.
            Assert.True(StartedModule.WaitUntil(() => ATCallCenterServer.GetAgentState(agent) == ATCallCenterAgentSimpleState.Maintenance, 15000));
        }

        [Fact]
        public void AnAgentWhoJoinsAFirstQueueDuringALoginAppointmentIsMadeAvailable()
        {
            using var module = new StartedModule();
            ATGuid agent = module.AddUser();
            ATCallCenterServer.AddAgent(agent, ATCallCenterAgentSimpleState.Maintenance);
            AUPAppointment shift = module.Appointment(agent, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1));
            // This login carries no agent id or PIN.
            shift.SetData(new AUPAgentState { Enabled = true, AgentStateAction = AUPAgentStateAction.Login });
            StartedModule.AsSystem(() => module.Presence(agent).AddAppointment(shift, AUPAddAppointmentFlags.None));
            Assert.True(StartedModule.WaitUntil(() => ATCallCenterServer.GetAgentState(agent) == ATCallCenterAgentSimpleState.Available));

            // the call centre takes the agent anew, in maintenance and in no queue
            ATCallCenterServer.AddAgent(agent, ATCallCenterAgentSimpleState.Maintenance);
            ATCallCenterServer.AddAgentToQueue(agent, "Sales");

            // Joining a first queue makes the presence apply the running login again, and the
            // agent becomes available once more.
            Assert.True(StartedModule.WaitUntil(() => ATCallCenterServer.GetAgentState(agent) == ATCallCenterAgentSimpleState.Available));
        }
    }
}
