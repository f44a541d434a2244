/*
 * Composes an email through the messaging plugin. The given text is written to a file in external
 * storage and attached, along with the subject, an HTML heading built from body, and the address
 * in Settings.DefaultEmail.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Messaging;
using Plugin.Settings;
using Android.Content.PM;
using Android.OS;
using PCLStorage;

namespace NorvoLor
{
	/*
	 * eMail Service Offering
	 * */
    public class eMailService
    {

        public static async Task<string> sendEmail(string regarding, string body, string emailContents, string emailFilename)
        {
            // When email is unavailable, only an error dialog is shown, and the method still
            // returns "success".
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                string dumpPath = await DataDump(emailContents, emailFilename);
				
				var emailMessenger = CrossMessaging.Current.EmailMessenger;
                EmailMessageBuilder emailBuilder = new EmailMessageBuilder();
				emailBuilder.BodyAsHtml("<h1>" + body + "</h1>");
				emailBuilder.Subject(regarding);
				emailBuilder.To(Settings.DefaultEmail);
				// The second argument is the attachment's content type, while emailFilename sets
				// the name on disk.
				emailBuilder.WithAttachment(dumpPath, "text/csv");
				emailMessenger.SendEmail(emailBuilder.Build());
            }
            else
            {
                DialogService.ShowError("Sending email not supported on this device");
            }
            return "success";
        }

        private static async Task<string> DataDump(string emailContents, string emailFilename)
        {
			IFolder droidExternal;
			droidExternal = await FileSystem.Current.GetFolderFromPathAsync(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
			// ReplaceExisting overwrites any earlier file of the same name, so each send with the
			// same filename replaces the previous dump.
			IFile dumpFile = await droidExternal.CreateFileAsync(emailFilename, CreationCollisionOption.ReplaceExisting);
			await dumpFile.WriteAllTextAsync(emailContents);
			return dumpFile.Path;
        }
    }
}
