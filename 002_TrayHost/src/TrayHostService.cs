using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Windows.Forms;

namespace TrayHost
{
    /// <summary>
    /// The local web service: POST /announcement shows the popup on the UI thread and answers true
    /// when "Don't show again" was clicked.
    /// </summary>
    [ServiceContract]
    public class TrayHostService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "announcement", BodyStyle = WebMessageBodyStyle.Bare,
                   RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public bool ShowAnnouncement(Announcement announcement)
        {
            bool stopRequested = false;
            Program.notification.Invoke((MethodInvoker)delegate
            {
                using (var form = new AnnouncementForm(announcement.title, announcement.message, announcement.allowDontShowAgain))
                {
                    form.ShowDialog();
                    stopRequested = form.StopRequested;
                }
            });
            return stopRequested;
        }
    }

    [DataContract]
    public class Announcement
    {
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string message { get; set; }
        [DataMember]
        public bool allowDontShowAgain { get; set; }
    }
}
