/*
 * Sends an error report by email from the command line. The first argument is the subject, an
 * optional second argument names a file whose text becomes the body, and any further arguments
 * name files to attach. Main requires at least one argument, then builds the message with
 * CreateMessage and the SMTP client with CreateClient, and sends synchronously. Missing files do
 * not stop the report; each one is written into the body as an error line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;

namespace Exocortex.RemoteErrorReporter
{
    class RemoteErrorReporterApplication
    {
        private static MailMessage CreateMessage(string[] args)
        {
            string subjectText = args[0];

            StringBuilder sb = new StringBuilder("");

            string bodyTextFilename;
            if (args.Length > 1)
            {
                bodyTextFilename = args[1];
                if (File.Exists(bodyTextFilename))
                {
                    sb.AppendLine(File.ReadAllText(bodyTextFilename));
                }
                else
                {
                    // A missing body file still lets the report be sent, with the bad path
                    // recorded in the body.
                    sb.AppendLine("RER Error: No file found at location specified for bodyTextFileName: '" + bodyTextFilename + "'.");
                }
            }

            List<string> attachmentFileNames = new List<string>();
            // Attachments start at index 2, so with args "crash", "log.txt", "a.dmp", "b.dmp" only
            // the last two are considered.
            for (int i = 2; i < args.Length; i++)
            {
                string s = args[i];
                if (File.Exists(s))
                {
                    attachmentFileNames.Add(s);
                    // Lines are appended in argument order, so these attachment names follow the
                    // body file's text.
                    sb.AppendLine("Attachment filename: '" + s + "'.");
                }
                else
                {
                    sb.AppendLine("RER Error: No file found at location specified for attachmentFileName: '" + s + "'.");
                }
            }

            MailMessage mailMessage = new MailMessage();
            mailMessage.To.Add(new MailAddress("error-reports@company.example", "Error Reports"));
            string userName = Environment.UserName;
            string machineName = Environment.MachineName;
            string userDomainName = Environment.UserDomainName;
            // The display name joins domain, machine and user, for example "DOM/PC1/alice", so
            // reports show where they came from.
            mailMessage.Sender = new MailAddress("bugs@company.example", userDomainName + "/" + machineName + "/" + userName);
            mailMessage.From = new MailAddress("bugs@company.example", userDomainName + "/" + machineName + "/" + userName);
            mailMessage.SubjectEncoding = Encoding.UTF8;
            mailMessage.Subject = subjectText;
            mailMessage.BodyEncoding = Encoding.UTF8;
            mailMessage.Body = sb.ToString();

            foreach (string attachmentFileName in attachmentFileNames)
            {
                if (File.Exists(attachmentFileName))
                {
                    mailMessage.Attachments.Add(new Attachment(attachmentFileName));
                }
            }

            return mailMessage;
        }

        private static SmtpClient CreateClient()
        {
            // The host comes from RER_SMTP_HOST when it is set, and otherwise falls back to a
            // fixed default.
            SmtpClient smtpClient = new SmtpClient(Environment.GetEnvironmentVariable("RER_SMTP_HOST") ?? "smtp.gmail.com");
            smtpClient.EnableSsl = true;
            smtpClient.Port = 587;
            smtpClient.Credentials = new NetworkCredential("bugs@company.example", "YOUR_SMTP_PASSWORD");

            return smtpClient;
        }
        

        public static int Main(string[] args)
        {
            Console.WriteLine("rer - Exocortex Technologies' Remote Error Reporting Tool.");
            Console.WriteLine("Version 1.0");

            // With no arguments there is no subject, so the program returns -1 without sending
            // anything.
            if (args.Length == 0)
            {
                return -1;
            }

            MailMessage mailMessage = CreateMessage(args);
            SmtpClient smtpClient = CreateClient();

            Console.Write("Sending error report...");
            // Send blocks until it finishes, and a failure throws out of Main, so "Done." and exit
            // code 0 appear only after a successful send.
            smtpClient.Send(mailMessage);
            Console.WriteLine("Done.");
            return 0;
        }

    }
}
