using System;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>J28-J29: what a current appointment sets on the user's line, and what is restored after it.</summary>
    public class TelephonyTests
    {
        private static bool Forwarded(ATGuid a_user, string a_number) =>
            ATTServer.GetLine(a_user).Forwarding.Cast<ATTForwardData>().Any(f =>
                f.Type == enumFeatures.CALLFORWARD && f.State == enumFeatureStates.STATE_FORWARD_BUSY && f.ForwardNumber.GetCallNumber(enumCallNumberFormat.NUMBER) == a_number);

        [Fact]
        public void CallForwardingIsSetWhileTheAppointmentIsCurrentAndRestoredAfterIt()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            ATTServer.AddLine(user, "301", enumFeatures.CALLFORWARD | enumFeatures.CALLRINGBACK, enumFeatureForwardFlags.FORWARD_EXTERNAL | enumFeatureForwardFlags.FORWARD_INTERNAL, false);
            IAUPUserPresence presence = module.Presence(user);
            AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(5));
            meeting.SetData(new AUPCallForwarding { Enabled = true, ForwardingType = "fwd_all", ForwardingNumber = "0302000" });

            StartedModule.AsSystem(() => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None));

            Assert.True(StartedModule.WaitUntil(() => Forwarded(user, "0302000")));
            Assert.True(StartedModule.WaitUntil(() => !Forwarded(user, "0302000"), 15000));
        }

        [Fact]
        public void TheAgentIsLoggedInDuringALoginAppointmentAndLoggedOffAfterIt()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            ATTServer.AddLine(user, "302", enumFeatures.CALLFORWARD, enumFeatureForwardFlags.FORWARD_INTERNAL, true);
            IAUPUserPresence presence = module.Presence(user);
            AUPAppointment shift = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(5));
            shift.SetData(new AUPAgentState { Enabled = true, AgentStateAction = AUPAgentStateAction.Login, AgentID = "4711", AgentPIN = "1234" });

            StartedModule.AsSystem(() => presence.AddAppointment(shift, AUPAddAppointmentFlags.None));

            Assert.True(StartedModule.WaitUntil(() => ATTServer.GetLine(user).AgentLoggedOn && ATTServer.GetLine(user).AgentId == "4711"));
            Assert.True(StartedModule.WaitUntil(() => !ATTServer.GetLine(user).AgentLoggedOn, 15000));
        }
    }
}
