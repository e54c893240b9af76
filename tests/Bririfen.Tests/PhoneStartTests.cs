using System;
using System.Linq;
using Bririfen.SharedLib.Infrastructure;
using Phone;
using Xunit;

namespace Bririfen.Tests
{
    [Collection("App")]
    public class PhoneStartTests
    {
        [Fact]
        public void SplashActivityOpensTheDrawerWithNewsDeviceConfigurationAndAbout()
        {
            PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));

            string[] lines = PhoneHost.Screen.Split('\n').Select(l => l.TrimEnd()).ToArray();
            Assert.Null(PhoneHost.Crash);
            Assert.StartsWith("== WFDrawerActivity", lines[0]);
            string[] drawer = lines.SkipWhile(l => l != "   drawer:").Skip(1).TakeWhile(l => l.StartsWith("     ", StringComparison.Ordinal)).ToArray();
            Assert.StartsWith("* " + LocalizedString.GetString("NavNews"), drawer[1].Trim());
            Assert.Equal(LocalizedString.GetString("NavDeviceConfig"), drawer[2].Trim());
            Assert.Equal(LocalizedString.GetString("NavAboutTheApp"), drawer[3].Trim());
            Assert.Equal(4, drawer.Length);
        }
    }
}
