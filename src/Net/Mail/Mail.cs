/*
 * Builds a MailMessage from a MailInfo's sender, recipient, subject, body and attachments, sets
 * the given credentials on the supplied SmtpClient and sends it synchronously; the shorter
 * overload sends the body as HTML.
 */
using System;
using System.Net.Mail;

namespace Talravan.Net.Mail
{
    public class Mail
    {

        public bool Send(MailInfo minfo, SmtpClient SmtpClient, string username, string password)
        {
           return Send(minfo, SmtpClient, username, password,true);
        }

        public bool Send(MailInfo minfo, SmtpClient SmtpClient, string username, string password,bool IsHtml)
        {
            MailMessage message = new MailMessage(minfo.From, minfo.To);
            message.Body = minfo.Body;

            message.IsBodyHtml = IsHtml;
            message.Subject = minfo.Subject;

            if (minfo.Attachments != null)
                foreach (Attachment file in minfo.Attachments)
                {
                    message.Attachments.Add(file);
                }

            // The credentials are assigned to the caller's SmtpClient object, so they stay set on
            // it for any later sends through that client.
            SmtpClient.Credentials = new System.Net.NetworkCredential(username, password);
            try
            {
                SmtpClient.Send(message);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Reached only when Send did not throw; a failed send surfaces as an exception, never
            // as false.
            return true;
        }

    }
}
