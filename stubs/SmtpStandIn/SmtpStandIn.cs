// Stand-in for the real SMTP server, not a mail server: port 587, STARTTLS with a self-signed
// certificate for localhost, any login over TLS; each message goes to an .eml file in the folder.
using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Exocortex.RemoteErrorReporter.Stubs
{
    class SmtpStandIn : MessageStore
    {
        private readonly string folder;

        public SmtpStandIn(string folder)
        {
            this.folder = folder;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Writes the raw message bytes under a new GUID name and answers Ok without relaying
            // or delivering anything. A real server would pass the message on.
            await File.WriteAllBytesAsync(Path.Combine(folder, Guid.NewGuid() + ".eml"), buffer.ToArray(), cancellationToken);
            return SmtpResponse.Ok;
        }

        public static async Task Main(string[] args)
        {
            string folder = Directory.CreateDirectory(args[0]).FullName;

            CertificateRequest request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName("localhost");
            request.CertificateExtensions.Add(alternativeNames.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(Path.Combine(folder, "localhost.pem"), certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Port(587, false).Certificate(certificate).AllowUnsecureAuthentication(false).AuthenticationRequired(true))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new SmtpStandIn(folder));
            services.Add(new DelegatingUserAuthenticator((user, password) => true));

            Task running = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
            Console.WriteLine("SMTP stand-in listening on port 587, writing messages to " + folder);
            await running;
        }
    }
}
