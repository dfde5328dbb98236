using System;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The rules the presence jobs rest on: which appointment is current, what a copy keeps, how data is restored.</summary>
    public class PresenceRuleTests
    {
        private static DateTime Now => DateTime.UtcNow;

        [Fact]
        public void HolidayWinsOverAMeetingAndAMeetingOverSignedOn()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            IAUPUserPresenceServices services = module.Services;

            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdSignedOnStatusGuid, Now.AddMinutes(-5), DateTime.MaxValue), AUPAddAppointmentFlags.None));
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdBookedStatusGuid, Now.AddMinutes(-1), Now.AddHours(1)), AUPAddAppointmentFlags.None));
            Assert.Equal(services.StdBookedStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);

            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdHolidayStatusGuid, Now.AddMinutes(-1), Now.AddDays(1)), AUPAddAppointmentFlags.None));
            Assert.Equal(services.StdHolidayStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);
        }

        [Fact]
        public void ACopyKeepsEveryValueAndResolvesTheOwnersMobileNumber()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            AUPAppointment source = module.Appointment(user, module.Services.StdBookedStatusGuid, Now, Now.AddHours(1));
            source.OriginName = "Outlook";
            source.Location = "Room 12";
            source.SetData(new AUPCallForwarding { Enabled = true, ForwardingType = "fwd_all", ForwardingNumberTemplate = AUPNumberTemplate.MobileNumber });

            IntAppointment copy = new IntAppointment(source);

            Assert.Equal((source.AppointmentGuid, source.StatusGuid, source.ValidityPeriod, "Outlook", "Room 12", source.OwnerGuid),
                (copy.AppointmentGuid, copy.StatusGuid, copy.ValidityPeriod, copy.OriginName, copy.Location, copy.OwnerGuid));
            var forwarding = (AUPCallForwarding)copy.GetData("CallForwarding");
            Assert.Equal(("0170222", AUPNumberTemplate.None), (forwarding.ForwardingNumber, forwarding.ForwardingNumberTemplate));
            // the source keeps its placeholder
            Assert.Equal(AUPNumberTemplate.MobileNumber, ((AUPCallForwarding)source.GetData("CallForwarding")).ForwardingNumberTemplate);
        }

        [Fact]
        public void AKeepAliveExpiresUnlessItIsHeldByAClient()
        {
            var lapsed = new KeepAlive(TimeSpan.FromMilliseconds(10));
            var held = new KeepAlive(TimeSpan.FromMilliseconds(10));
            KeepAlive.StaticAdd(held.Guid);
            Thread.Sleep(50);

            Assert.True(lapsed.IsExpired);
            Assert.False(held.IsExpired);
            lapsed.Touch();
            Assert.False(lapsed.IsExpired);
            KeepAlive.StaticRemove(held.Guid);
        }
    }
}
