using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

namespace Exocortex.RemoteErrorReporter.Tests
{
    // One class, so that xunit runs these one at a time: each starts the stand-in on port 587.
    public class RemoteErrorReporterTests
    {
        /// <summary>
        /// Working directory is the folder, so relative names such as "body.txt" resolve there.
        /// ArgumentList passes each argument separately, so "Crash in Zürich" stays one argument.
        /// </summary>
        private static Process Start(string dll, string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = folder };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["RER_SMTP_HOST"] = "localhost";
            info.Environment["SSL_CERT_FILE"] = Path.Combine(folder, "localhost.pem");
            return Process.Start(info);
        }

        // Runs the program in the folder with the stand-in writing into it; returns its exit code,
        // its output and the message received, if any.
        private static (int, string, MimeMessage) Send(string folder, params string[] args)
        {
            using Process standIn = Start("SmtpStandIn.dll", folder, folder);
            try
            {
                standIn.StandardOutput.ReadLine();
                Process reporter = Start("RemoteErrorReporter.dll", folder, args);
                // Output is read to the end before WaitForExit, so a full stdout pipe cannot stall
                // the child.
                string output = reporter.StandardOutput.ReadToEnd();
                reporter.WaitForExit();
                // Only *.eml files count, so localhost.pem is ignored. No file gives null, and
                // more than one throws.
                string eml = Directory.GetFiles(folder, "*.eml").SingleOrDefault();
                return (reporter.ExitCode, output, eml == null ? null : MimeMessage.Load(eml));
            }
            finally
            {
                standIn.Kill();
                standIn.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NoArgumentsPrintsBannerAndSendsNothing()
        {
            (int exitCode, string output, MimeMessage message) = Send(Directory.CreateTempSubdirectory().FullName);
            Assert.Equal(255, exitCode);
            // The expected banner uses "\n" line endings exactly.
            Assert.Equal("rer - Exocortex Technologies' Remote Error Reporting Tool.\nVersion 1.0\n", output);
            Assert.Null(message);
        }

        [Fact]
        public void SendsSubjectBodyAndAttachments()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "body.txt"), "NullReferenceException at Main");
            File.WriteAllText(Path.Combine(folder, "app.log"), "last log line");
            (int exitCode, _, MimeMessage message) = Send(folder, "Crash in Zürich", "body.txt", "app.log", "missing.log");
            Assert.Equal(0, exitCode);
            Assert.Equal("Crash in Zürich", message.Subject);
            // The recipient is fixed, not taken from the arguments.
            Assert.Equal("error-reports@company.example", message.To.Mailboxes.Single().Address);
            Assert.Contains("NullReferenceException at Main", message.TextBody);
            Assert.Contains("Attachment filename: 'app.log'.", message.TextBody);
            // A missing attachment does not fail the run: it is noted in the body and the exit
            // code stays 0.
            Assert.Contains("RER Error: No file found at location specified for attachmentFileName: 'missing.log'", message.TextBody);
            // Single holds because missing.log produced no attachment.
            MimePart attachment = (MimePart)message.Attachments.Single();
            Assert.Equal("app.log", attachment.FileName);
            Assert.Equal("last log line", new StreamReader(attachment.Content.Open()).ReadToEnd());
        }

        [Fact]
        public void MissingBodyFileIsReportedInTheBody()
        {
            (int exitCode, _, MimeMessage message) = Send(Directory.CreateTempSubdirectory().FullName, "Crash", "missing.txt");
            Assert.Equal(0, exitCode);
            // A missing body file still sends the message, with the error text as its body.
            Assert.Contains("RER Error: No file found at location specified for bodyTextFileName: 'missing.txt'", message.TextBody);
        }
    }
}
