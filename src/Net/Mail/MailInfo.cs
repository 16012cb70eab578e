/*
 * Holds the parts of one mail as plain get/set properties, with no checks and no defaults other
 * than null; the mail test fills one in, passes it to Mail.Send with an SmtpClient, then clears
 * Attachments and sends it again.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace Talravan.Net.Mail
{
    /// <summary>
    /// 邮件信息
    /// </summary>
    public class MailInfo
    {
        private string _From;
        private string _To;
        private string _Subject;
        private string _Body;
        /// <summary>
        /// Starts as null and may be set back to null; the second send in the mail test goes out
        /// with no attachment list at all.
        /// </summary>
        private IList<Attachment> _Attachments = null;

        /// <summary>
        /// 发件人
        /// </summary>
        public string From
        {
            get { return _From; }
            set { _From = value; }
        }

        /// <summary>
        /// 收件人
        /// </summary>
        public string To
        {
            get { return _To; }
            set { _To = value; }
        }

        /// <summary>
        /// 主题
        /// </summary>
        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }

        /// <summary>
        /// 正文
        /// </summary>
        public string Body
        {
            get { return _Body; }
            set { _Body = value; }
        }

        /// <summary>
        /// 附件，可为null
        /// </summary>
        public IList<Attachment> Attachments
        {
            get { return _Attachments; }
            set { _Attachments = value; }
        }
    }
}
