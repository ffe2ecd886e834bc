using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MimeKit;
using Xunit;

namespace RecibeEmail_Exchange.Tests
{
    // One class, so that the tests that change environment settings never run side by side.
    // They run under stubs/run.sh, which starts the sign-in stand-in and sets the EXCHANGE_* settings.
    public class cRecibeEmail_ExchangeTests
    {
        private const string User = "buzon@empresa.com";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh temporary
        /// directory; nothing here deletes it.
        /// </summary>
        private readonly string tsRoot = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The stub turns this URI back into a path through Url.LocalPath and joins the user id to
        /// it, so Inbox below is the folder FindItems reads; the exact string is also checked in
        /// sError.
        /// </summary>
        private string Url => new Uri(tsRoot + "/").ToString();

        private string Inbox => Path.Combine(tsRoot, User, "Inbox");

        private void Buzon(params MimeMessage[] messages)
        {
            Directory.CreateDirectory(Inbox);
            Directory.CreateDirectory(Path.Combine(tsRoot, User, "DeletedItems"));
            // Files are named 0.eml, 1.eml and so on in argument order; the stub lists them in
            // ordinal order, so with eleven messages 10.eml would come before 2.eml.
            for (int i = 0; i < messages.Length; i++)
                messages[i].WriteTo(Path.Combine(Inbox, i + ".eml"));
        }

        /// <summary>
        /// The attachment name is passed through as given, which lets a test use a name such as
        /// ../fuera.pdf.
        /// </summary>
        private static MimeMessage Mensaje(string tsFrom, params (string sName, byte[] data)[] adjuntos)
        {
            var builder = new BodyBuilder { TextBody = "Hola" };
            foreach (var adjunto in adjuntos)
                builder.Attachments.Add(adjunto.sName, adjunto.data);
            var message = new MimeMessage { Subject = "Asunto", Body = builder.ToMessageBody() };
            message.From.Add(new MailboxAddress("Remitente", tsFrom));
            message.To.Add(new MailboxAddress("Buzon", User));
            return message;
        }

        private async Task<cRecibeEmail_Exchange> Conectado()
        {
            var correo = new cRecibeEmail_Exchange();
            await correo.Connect(User, "", Url);
            return correo;
        }

        [Fact]
        public async Task Connect_TakesTokenFromSignInAndSetsUpSession()
        {
            Buzon();
            var correo = await Conectado();

            Assert.True(correo.bConected, correo.sError);
            Assert.Equal(0, correo.iRS);
            Assert.Contains("URL: " + Url, correo.sError);
            Assert.Contains("user: " + User, correo.sError);

            // A second Connect on the same object must also succeed with iRS 0.
            await correo.Connect(User, "", Url);
            Assert.True(correo.bConected, correo.sError);
            Assert.Equal(0, correo.iRS);
        }

        [Fact]
        public async Task Connect_WithoutClientSecret_Fails()
        {
            string tsSecret = Environment.GetEnvironmentVariable("EXCHANGE_CLIENT_SECRET");
            // With the secret cleared Connect fails; the finally block restores it so later tests
            // can still sign in.
            Environment.SetEnvironmentVariable("EXCHANGE_CLIENT_SECRET", null);
            try
            {
                var correo = await Conectado();

                Assert.False(correo.bConected);
                Assert.Equal(-1, correo.iRS);
                Assert.Contains("clientSecret", correo.sError);
                // Without a session CountEmails gives 0 rather than throwing.
                Assert.Equal(0, correo.CountEmails());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EXCHANGE_CLIENT_SECRET", tsSecret);
            }
        }

        [Fact]
        public async Task CountEmails_CountsInbox_AndDesconectarClearsSession()
        {
            Buzon(Mensaje("a@empresa.com"), Mensaje("b@empresa.com"), Mensaje("c@empresa.com"));
            var correo = await Conectado();

            Assert.Equal(3, correo.CountEmails());

            correo.Desconectar();
            Assert.False(correo.bConected);
            // Desconectar also empties the sError log.
            Assert.Equal("", correo.sError);
            Assert.Equal(0, correo.CountEmails());
        }

        [Fact]
        public async Task DescargaEmails_SavesAllowedAttachments_AndMovesEveryMessage()
        {
            byte[] factura = { 1, 2, 3, 4 };
            var adjunto = new MimeMessage { Subject = "Reenviado" };
            adjunto.From.Add(new MailboxAddress("Otro", "otro@empresa.com"));
            var stream = new MemoryStream();
            adjunto.WriteTo(stream);
            var borrador = Mensaje("", ("borrador.pdf", factura));
            // The message is built with a sender and then cleared, so the stub's Bind gives it a
            // null From.
            borrador.From.Clear();
            Buzon(
                Mensaje("spam@publicidad.com", ("ignorado.pdf", factura)),
                Mensaje("proveedor@empresa.com", ("factura.pdf", factura), ("programa.exe", factura), ("reenviado.eml", stream.ToArray())),
                Mensaje("cliente@empresa.com"),
                Mensaje("otro@empresa.com", ("../fuera.pdf", factura)),
                borrador);
            string tsBasePath = Path.Combine(tsRoot, "adjuntos") + "/";
            var correo = await Conectado();

            // The allowed extension is given as PDF in upper case while the files end in .pdf.
            Assert.True(correo.DescargaEmails(tsBasePath, "PDF", "spam@publicidad.com"));

            string[] saved = Directory.GetFiles(tsBasePath, "*", SearchOption.AllDirectories);
            Assert.Equal(factura, File.ReadAllBytes(saved.Single(f => f.EndsWith("factura.pdf"))));
            // The search covers all subfolders, so ../fuera.pdf must end up exactly once somewhere
            // under tsBasePath.
            Assert.Single(saved, f => f.EndsWith("fuera.pdf"));
            Assert.Single(saved, f => f.EndsWith("borrador.pdf"));
            Assert.DoesNotContain(saved, f => f.EndsWith(".exe") || f.EndsWith("ignorado.pdf"));
            Assert.Empty(Directory.GetFiles(Inbox));
            // All five messages are moved, including the ignored sender's and the one with no
            // attachments.
            Assert.Equal(5, Directory.GetFiles(Path.Combine(tsRoot, User, "DeletedItems")).Length);
        }

        [Fact]
        public void DescargaEmails_NotConnected_LeavesInbox()
        {
            Buzon(Mensaje("proveedor@empresa.com", ("factura.pdf", new byte[] { 1 })));

            // Without Connect, DescargaEmails returns false and the message stays in the Inbox.
            Assert.False(new cRecibeEmail_Exchange().DescargaEmails(tsRoot + "/", "PDF", ""));
            Assert.Single(Directory.GetFiles(Inbox));
        }
    }
}
