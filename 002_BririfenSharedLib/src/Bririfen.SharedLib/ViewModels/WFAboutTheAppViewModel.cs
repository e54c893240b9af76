/*
 * Holds four settable strings, a web link, a privacy document link, a mail address and a mail
 * subject, for a bound view to show or use. It raises no change notifications, so values set after
 * binding may not reach the view.
 */
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Services;

namespace Bririfen.SharedLib.ViewModels
{
    public class WFAboutTheAppViewModel : WFViewModelBase
    {
        /// <summary>
        /// Fills all four values up front, so they are never null before a caller sets them.
        /// </summary>
        public WFAboutTheAppViewModel()
        {
            Bririfen_URL = "https://www.company.example";
            Bririfen_Privacy_URL = "https://www.company.example/fileadmin/user_upload/Bririfen/Hidden%20Downloads/WAC_Hidden%20Downloads/Privacy_Policy.pdf";
            Bririfen_MailAddress = "sales@company.example";
            Bririfen_MailSubject = "Bririfen";
        }

        public string Bririfen_URL { get; set; }
        public string Bririfen_Privacy_URL { get; set; }
        public string Bririfen_MailAddress { get; set; }
        public string Bririfen_MailSubject { get; set; }
    }
}
