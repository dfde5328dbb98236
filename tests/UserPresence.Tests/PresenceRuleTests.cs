/*
 * Pins down the rules the presence logic applies: the priority between overlapping appointments,
 * how a copied appointment fills in number placeholders, when a keep-alive lapses, how an
 * unlimited period is kept, and which data a data info accepts. Presence calls run in the system
 * context. The keep-alive test invokes the private timer handler by reflection instead of waiting
 * for the timer.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The rules the presence jobs rest on: which appointment is current, what a copy resolves, when a keep-alive expires.</summary>
    public class PresenceRuleTests
    {
        /// <summary>
        /// Read on every use, so each offset is relative to the moment of that call.
        /// </summary>
        private static DateTime Now => DateTime.UtcNow;

        [Fact]
        public void HolidayWinsOverAMeetingAndAMeetingOverSignedOn()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            IAUPUserPresenceServices services = module.Services;

            // Signed on with no end from five minutes ago, then booked from a minute ago for an
            // hour. The booking is current.
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdSignedOnStatusGuid, Now.AddMinutes(-5), DateTime.MaxValue), AUPAddAppointmentFlags.None));
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdBookedStatusGuid, Now.AddMinutes(-1), Now.AddHours(1)), AUPAddAppointmentFlags.None));
            Assert.Equal(services.StdBookedStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);

            // A holiday covering the same moment then takes precedence over the booking.
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, services.StdHolidayStatusGuid, Now.AddMinutes(-1), Now.AddDays(1)), AUPAddAppointmentFlags.None));
            Assert.Equal(services.StdHolidayStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);
        }

        [Fact]
        public void ACopyResolvesTheOwnersNumbersAndTheSourceKeepsItsPlaceholder()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            AUPAppointment source = module.Appointment(user, module.Services.StdBookedStatusGuid, Now, Now.AddHours(1));
            // Sets a forwarding with the given placeholder on the source, copies it through
            // IntAppointment and returns the number the copy resolved. The copy's template is
            // cleared to None.
            string Resolved(AUPNumberTemplate a_template)
            {
                source.SetData(new AUPCallForwarding { Enabled = true, ForwardingType = "fwd_all", ForwardingNumberTemplate = a_template });
                var forwarding = (AUPCallForwarding)new IntAppointment(source).GetData("CallForwarding");
                Assert.Equal(AUPNumberTemplate.None, forwarding.ForwardingNumberTemplate);
                // the source keeps its placeholder
                Assert.Equal(a_template, ((AUPCallForwarding)source.GetData("CallForwarding")).ForwardingNumberTemplate);
                return forwarding.ForwardingNumber;
            }

            // The mobile placeholder yields the owner's mobile number.
            Assert.Equal("0170222", Resolved(AUPNumberTemplate.MobileNumber));
            // the voice mail from unified messaging, unless the user's client template overrides it
            module.Host.UMS.SetVoiceMailNumber(user, "0309999");
            Assert.Equal("0309999", Resolved(AUPNumberTemplate.VoiceMail));
            // With the override enabled, the client setting's number replaces the number from
            // unified messaging.
            module.Host.ClientConfig.SetSetting("Telephony.OverrideVoiceMailNumber", "true", user);
            module.Host.ClientConfig.SetSetting("Telephony.VoiceMailNumber", "0301111", user);
            Assert.Equal("0301111", Resolved(AUPNumberTemplate.VoiceMail));
        }

        [Fact]
        public void AKeepAliveExpiresAfterItsLifeTimeAndSignsTheUserOffUnlessAClientHoldsIt()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            var presence = (AUPUserPresence)module.Presence(user);
            using var client = ATConnectionHost.Connect<IAUPClientContract>(StartedModule.AsSystem(() => ATAuthenticationServices.SecurityAccessToken), "PC1");
            client.Interface.Attach(user, false, false);
            // A meeting an hour ahead, added through the attached client. It must still be stored
            // after the keep-alive pass.
            ATGuid meeting = client.Interface.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddHours(1), Now.AddHours(2)), AUPAddAppointmentFlags.None, true);
            // signed on, kept alive for the shortest life time (a minute) by a caller that never touches it again
            TimeSpan life = TimeSpan.FromMinutes(1);
            // life is passed by ref, so the sleep below uses whatever value the call leaves in it.
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdSignedOnStatusGuid, Now.AddMinutes(-1), DateTime.MaxValue),
                "PC2", out ATGuid _, ref life, AUPAddAppointmentFlags.None));
            Assert.Equal(module.Services.StdSignedOnStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);

            // Sleeps one second past the life time, so the keep-alive from PC2 has expired when
            // the pass runs.
            Thread.Sleep(life + TimeSpan.FromSeconds(1));
            // the module's keep-alive pass, as its timer runs it
            typeof(IntUserPresenceServices).GetMethod("m_keepAliveTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(IntUserPresenceServices.Instance, new object[] { null, null });

            // The PC2 caller never renewed, so the pass signs the user off.
            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid == module.Services.StdSignedOffStatusGuid));
            // The meeting held by the connected client is still stored.
            Assert.Equal(1, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM Appointments WHERE appointmentGuid = @p0", meeting));
        }

        [Fact]
        public void AnUnlimitedAppointmentKeepsNoEndWhereItsStatusOffersThatByDefault()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid onSite = ATGuid.NewGuid();
            // Stores a new status whose default duration is unlimited.
            module.Services.SaveAppointmentStatus(new AUPAppointmentStatus(onSite, true, true, 9, AUPStatusFlags.None,
                new Hashtable { ["default"] = "On site" }, AUPStatusDurations.Unlimited, 20, false));
            AUPAppointment appointment = module.Appointment(user, module.Services.StdBookedStatusGuid, Now, Now.AddHours(1));
            // Built as booked, then switched to the new status with an unlimited period.
            appointment.StatusGuid = onSite;
            appointment.ValidityPeriod = AUPPeriod.NewPeriodUnlimited;

            ATGuid guid = StartedModule.AsSystem(() => presence.AddAppointment(appointment, AUPAddAppointmentFlags.None));

            // The stored appointment keeps the unlimited period and is given no end.
            Assert.Equal(AUPPeriod.NewPeriodUnlimited, StartedModule.AsSystem(() => presence.GetAppointment(guid)).ValidityPeriod);
        }

        [Fact]
        public void DataOfAnotherIdentifierIsRefused()
        {
            var info = new AUPDataInfo("CallForwarding", true);

            // Data created for another identifier is refused with ArgumentOutOfRangeException.
            // Data for the bound identifier is accepted without throwing.
            Assert.Throws<ArgumentOutOfRangeException>(() => info.SetData(AUPAppointmentData.CreateData("AgentState")));
            info.SetData(AUPAppointmentData.CreateData("CallForwarding"));
        }
    }
}
