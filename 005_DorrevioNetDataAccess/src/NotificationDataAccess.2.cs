using System.Net.Mail;

using System.Text;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel;





namespace Dorrevio.Net.DataAccess
{
	/// <summary>
	/// This class handles the actual email communications that happen on this website
	/// </summary>
	public class NotificationDataAccess
	{

		/// <summary>
		/// Main method to handle all email communications
		/// </summary>
		/// <param name="notification">Encapsulates all things email</param>
		/// <returns>False if a recipient has no address, otherwise the result of sending the mail</returns>
		public static bool SendNotification( NotificationMessage notification ) 
		{
			// The scope log brackets the whole send, including the early false return when a
			// recipient has no address.
			using( new ScopeLog() ) 
			{
				//add a default sender if null
				if ( notification.Sender == null )
				{
					notification.Sender = new NotificationAddressee( AppSetting.Settings[ ( ( WEBSITE_SETTING ) WEBSITE_SETTING.EMAIL_NOTIFICATION_ADDRESS ).ToString() ].ToString(),
							AppSetting.Settings[ ( ( WEBSITE_SETTING ) WEBSITE_SETTING.EMAIL_NOTIFICATION_NAME ).ToString() ].ToString() );
				}

				MailMessage message = new MailMessage();

				foreach ( NotificationAddressee Addressee in notification.Recipients )
				{
					if ( string.IsNullOrEmpty( Addressee.Address ) )
					{
						// One recipient without an address aborts the whole send, even if other
						// recipients were already added.
						return false;
					}
					
					// A single address field may hold several addresses separated by commas,
					// semicolons or spaces; empty pieces from repeated separators are skipped.
					foreach ( string s in Addressee.Address.Split( new char[] { ',', ';', ' ' } ) )
					{
						if ( !string.IsNullOrWhiteSpace( s ) )
						{
							MailAddress address = new MailAddress( s );
							// Repeated addresses across or within recipients are added only once.
							if ( !message.To.Contains(address) )
								message.To.Add( new MailAddress( s ) );
						}
					}
				}

				if ( notification.ContentType == ContentType.HTML ) 
				{
					message.IsBodyHtml = true;
				}

				if ( !string.IsNullOrEmpty( notification.Subject ) ) 
				{
					// Any "Stopped" in the subject becomes "been Cancelled", e.g. "Order Stopped"
					// reads "Order been Cancelled".
					message.Subject = notification.Subject.Replace( "Stopped", "been Cancelled" );
				}

				message.Body = notification.Body;
				message.BodyEncoding = System.Text.Encoding.UTF8;
				message.From = new MailAddress( notification.Sender.Address, notification.Sender.Name );

				return Mailgun.SendMail( message );
			}
		}
	}
}
