/*
 * Walks through the About screen on the phone host, with the privacy popup marked as shown in the
 * settings before the app starts. It opens About from the menu and checks the version from the
 * Android manifest and five texts. It then opens the privacy policy, compares the byte count the
 * PDF viewer reports with a download of the same URL, and checks that the mail and website buttons
 * hand off to other apps.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.ViewModels;
using Phone;
using Xunit;

namespace Bririfen.Tests
{
    [Collection("App")]
    public class AboutJobTests
    {
        [Fact]
        public async Task About_ShowsTheVersionAndTexts_ThePrivacyPolicy_MailAndWebsite()
        {
            AppRepository repository = new AppRepository();
            repository.InitDatabase();
            repository.GetSettings();
            await repository.UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "true");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            // versionName is read from the manifest in the test output folder; the screen shows it
            // after the localized "Version" word, inside quotes.
            string version = (string)XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root.Attribute(android + "versionName");
            PhoneHost.Start(NewsJobsTests.Home);

            string screen = PhoneHost.Run("menu " + LocalizedString.GetString("NavAboutTheApp"));
            Assert.Contains("\"" + LocalizedString.GetString("Version") + " " + version + "\"", screen);
            foreach (string key in new[] { "AboutDescription", "AboutInfoText", "AboutPrivacyText", "AboutGetInContact", "Copyright" })
            {
                Assert.Contains("\"" + LocalizedString.GetString(key) + "\"", screen);
            }

            int policyLength;
            using (HttpClient client = new HttpClient())
            {
                // Downloaded here from the URL the view model holds, so the expected byte count
                // follows whatever file the server serves.
                policyLength = (await client.GetByteArrayAsync(new WFAboutTheAppViewModel().Bririfen_Privacy_URL)).Length;
            }
            Assert.True(NewsJobsTests.RunUntil("tap " + LocalizedString.GetString("AboutPrivacyButton"), "[pdfViewer] pdf document: 1 page(s), " + policyLength + " bytes"));
            // Once the PDF is shown, no "-- HUD" block may be left on the screen.
            Assert.DoesNotContain("-- HUD", PhoneHost.Run("screen"));
            PhoneHost.Run("back");

            Assert.StartsWith("== other app: mail to sales@company.example, subject \"Bririfen App\"", PhoneHost.Run("tap " + LocalizedString.GetString("AboutButtonMail")));
            PhoneHost.Run("back");
            Assert.StartsWith("== other app: browser https://www.company.example ", PhoneHost.Run("tap " + LocalizedString.GetString("AboutButtonInternet")));
            // Back from the browser goes straight to the drawer activity that holds the About
            // page.
            Assert.StartsWith("== WFDrawerActivity", PhoneHost.Run("back"));
            Assert.Null(PhoneHost.Crash);
        }
    }
}
