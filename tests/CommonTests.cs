/*
 * Exercises the library's utility classes with xUnit facts: DES and hash output, binary
 * serialization, a stack, mail delivery, generated overlay scripts and an HTTP handler. Each fact
 * builds its own objects and checks them directly, with no shared state beyond the Text constant.
 * The mail fact writes messages into a fresh temp folder instead of a server. The handler fact
 * resolves its type from Web.config and runs it inside a separate AppDomain through the nested
 * WebHost proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Xml;
using Talravan.Net;
using Talravan.Net.Mail;
using Talravan.Security;
using Talravan.Web.JavaScript;
using Xunit;

namespace Talravan.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Mixes CJK, ASCII and accented Latin characters, so any round trip that loses non-ASCII
        /// text fails.
        /// </summary>
        private const string Text = "你好, Talravan! ünïcödé";

        [Fact]
        public void DesRoundTripsWithShortAndLongKeys()
        {
            // One key is shorter than eight characters and one is longer, so both lengths must be
            // accepted.
            foreach (string key in new string[] { "abc", "a key longer than eight" })
            {
                string secret = new DESSecret(key).Encrypt(Text);
                Assert.Matches("^[0-9A-F]+$", secret);
                // A fresh instance made without a key shows that Decrypt works from its key
                // argument and not from state left by encryption.
                DESSecret des = new DESSecret();
                Assert.Equal(Text, des.Decrypt(secret, key));
                Assert.True(des.Succeed);
            }
        }

        [Fact]
        public void DesDecryptWithAnotherKeyFails()
        {
            string secret = new DESSecret().Encrypt(Text, "rightkey");
            DESSecret des = new DESSecret();
            // A wrong key yields null rather than an exception, and the failure shows only through
            // Succeed.
            Assert.Null(des.Decrypt(secret, "wrongkey"));
            Assert.False(des.Succeed);
        }

        [Fact]
        public void HashesKnownValues()
        {
            // Pins the digests as uppercase hex: 32 digits for MD5 and 40 for SHA-1.
            Assert.Equal("90DAD17FCFF9DC007EECF3757E79146E", HashPassWord.GetMd5("abc"));
            Assert.Equal("A98DD75BD4EA27CA8DCDFD604F907E06161E6CFE", HashPassWord.GetSHA1("abc"));
        }

        [Fact]
        public void FormatterRoundTripsAnObject()
        {
            List<string> list = new List<string>(new string[] { "a", Text });
            byte[] bytes = Formatter.BinarySerializeObject(list);
            Assert.Equal(list, (List<string>)Formatter.BinaryDeserializeObject(bytes));
            // Null passes through both directions as null, with no exception.
            Assert.Null(Formatter.BinarySerializeObject(null));
            Assert.Null(Formatter.BinaryDeserializeObject(null));
        }

        [Fact]
        public void StackIsLastInFirstOutAndTakesRepeatedValues()
        {
            Talravan.Structure.Stack stack = new Talravan.Structure.Stack();
            Assert.True(stack.Empty);
            stack.Push("a");
            stack.Push("b");
            stack.Push("a");
            // First reads the top without removing it, because the next Pop still returns the same
            // "a"; the repeated "a" is kept as its own entry.
            Assert.Equal("a", stack.First);
            Assert.Equal("a", stack.Pop());
            Assert.Equal("b", stack.Pop());
            Assert.Equal("a", stack.Pop());
            Assert.True(stack.Empty);
            // Assert.Throws needs exactly System.Exception, not a subclass, when popping an empty
            // stack.
            Assert.Throws<Exception>(() => stack.Pop());
        }

        [Fact]
        public void MailSendsHtmlAndPlainWithAttachment()
        {
            string dir = Path.Combine(Path.GetTempPath(), "talravan-mail-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            SmtpClient smtp = new SmtpClient("localhost");
            // With a pickup directory, each message is written as an .eml file into dir and no
            // connection to localhost is made.
            smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            smtp.PickupDirectoryLocation = dir;
            MailInfo info = new MailInfo();
            info.From = "from@example.com";
            info.To = "to@example.com";
            info.Subject = "Hello";
            info.Body = "<b>body</b>";
            info.Attachments = new List<Attachment>();
            info.Attachments.Add(new Attachment(new MemoryStream(Encoding.ASCII.GetBytes("data")), "note.txt"));

            // The first call uses the overload without the flag and the second passes false;
            // together the two files must hold both text/html and text/plain.
            Assert.True(new Mail().Send(info, smtp, "user", "pass"));
            info.Attachments = null;
            Assert.True(new Mail().Send(info, smtp, "user", "pass", false));

            string[] files = Directory.GetFiles(dir, "*.eml");
            Assert.Equal(2, files.Length);
            // The order of GetFiles results is not fixed, so both files are joined and searched as
            // one text.
            string all = File.ReadAllText(files[0]) + File.ReadAllText(files[1]);
            Assert.Contains("from@example.com", all);
            Assert.Contains("to@example.com", all);
            Assert.Contains("Subject: Hello", all);
            Assert.Contains("text/html", all);
            Assert.Contains("text/plain", all);
            Assert.Contains("note.txt", all);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BackWallScriptsWriteShowAndHideTheOverlay()
        {
            BackWall wall = new BackWall();
            // The script builds its markup inside a JavaScript string, so the quotes around the id
            // arrive backslash-escaped.
            Assert.Contains("document.writeln(\"<div id=\\\"talravan_backwall\\\"", wall.Init());
            Assert.Contains("getElementById(\"talravan_backwall\")", wall.Show());
            Assert.Contains("bw.style.display='block'", wall.Show());
            Assert.Contains("bw.style.display='none'", wall.Hide());

            BackWallTip tip = new BackWallTip();
            Assert.Contains("id=\\\"talravan_backwalltip\\\"", tip.Init());
            Assert.Contains("id=\\\"talravan_backwalltiptext\\\"", tip.Init());
            Assert.Contains("bwtt.innerHTML=\"hello\"", tip.SetText("hello"));
            string show = tip.Show("hello");
            Assert.Contains("getElementById(\"talravan_backwalltip\")", show);
            Assert.Contains("bw.style.display='block'", show);
            Assert.Contains("bwtt.innerHTML=\"hello\"", show);
            // The quoted word and the tag must not appear verbatim in the generated script.
            string quoted = tip.SetText("say \"hi\" <b>");
            Assert.DoesNotContain("\"hi\"", quoted);
            Assert.DoesNotContain("<b>", quoted);
            Assert.Contains("bw.style.display='none'", tip.Hide());
        }

        [Fact]
        public void GlobalHandlerFromWebConfigServesTheScript()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web/Web.config"));
            // Picks the handler entry registered for Global.js; its type attribute names the
            // handler class to load.
            XmlElement add = (XmlElement)config.SelectSingleNode("/configuration/system.web/httpHandlers/add[@path='Global.js']");

            // ASP.NET takes over the configuration of the domain it runs in, as in a host: give it its own
            AppDomain web = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // WebHost derives from MarshalByRefObject, so this returns a proxy and Get runs
                // inside the new domain.
                WebHost host = (WebHost)web.CreateInstanceAndUnwrap(typeof(WebHost).Assembly.FullName, typeof(WebHost).FullName);
                string script = host.Get(add.GetAttribute("type"));
                Assert.Contains("function $(id)", script);
                Assert.Contains("String.prototype.Trim = function()", script);
                Assert.Contains("String.prototype.LTrim", script);
                Assert.Contains("String.prototype.RTrim", script);
            }
            finally
            {
                // Unloading in finally releases the domain even when an assertion fails.
                AppDomain.Unload(web);
            }
        }

        public class WebHost : MarshalByRefObject
        {
            public string Get(string handlerType)
            {
                // Passing true makes an unresolvable type name throw instead of returning null.
                IHttpHandler handler = (IHttpHandler)Activator.CreateInstance(Type.GetType(handlerType, true));
                StringWriter writer = new StringWriter();
                // The request and response are built by hand over a StringWriter, so the handler
                // runs without any web server.
                HttpContext context = new HttpContext(new HttpRequest("Global.js", "http://localhost/Global.js", ""), new HttpResponse(writer));
                handler.ProcessRequest(context);
                // Flush pushes buffered output into the writer before it is read.
                context.Response.Flush();
                return writer.ToString();
            }
        }
    }
}
