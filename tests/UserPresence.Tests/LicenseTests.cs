using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>J35: the licence server stand-in refuses every licence; only the host's system calls pass the module's check.</summary>
    public class LicenseTests
    {
        [Fact]
        public void AUserIsRefusedAndTheSystemPasses()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1));

            Assert.Throws<AUPAccessDeniedNoLicenseException>(() => StartedModule.AsUser(user, () => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None)));
            Assert.False(StartedModule.AsUser(user, () => ((AUPUserPresence)presence).LicenseCheck(false)));
            Assert.NotEqual(ATGuid.Empty, StartedModule.AsSystem(() => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None)));
        }
    }
}
