using System;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsHoldAfterARestart()
        {
            var settings = KKMAgent.Properties.Settings.Default;
            settings.AgentId = "saved-" + Guid.NewGuid().ToString("N");
            settings.PaymentDeviceType = 2;

            SettingsForm.SaveParameters();
            // A new instance reads the saved user settings again, as the next start does.
            var reloaded = new KKMAgent.Properties.Settings();

            Assert.Equal(settings.AgentId, reloaded.AgentId);
            Assert.Equal(2, reloaded.PaymentDeviceType);
            Assert.Equal("По умолчанию", reloaded.ComPortCashDrawer);
            Assert.Equal("localhost:5555", reloaded.KkmIpPort);
        }
    }
}
