/*
 * Sends crash mail through EmailHelper inside a separate application domain whose configuration is
 * the test assembly's own .config, so its mail settings apply only there. It also runs a minimal
 * loopback SMTP server that captures a single session and returns the text the client sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WindowsPriderix.Helpers;
using WindowsPriderix.Services;

namespace Priderix.Tests
{
    /// <summary>
    /// Sends through EmailHelper in an application domain whose configuration is the tests' own
    /// App.config, whose mailSettings name the SMTP listener below.
    /// </summary>
    public class MailDomain : MarshalByRefObject
    {
        public static bool Send(string to, string subject, string body)
        {
            // The base directory is kept so the new domain loads the same assemblies; the config
            // file is the test assembly's path plus .config.
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = typeof(MailDomain).Assembly.Location + ".config"
            };
            var domain = AppDomain.CreateDomain("mail", null, setup);
            try
            {
                // MailDomain derives from MarshalByRefObject, so the instance lives in the new
                // domain and the call comes back through a proxy, running SendHere there.
                var sender = (MailDomain)domain.CreateInstanceAndUnwrap(typeof(MailDomain).Assembly.FullName, typeof(MailDomain).FullName);
                return sender.SendHere(to, subject, body);
            }
            finally
            {
                // Unloading in finally discards the domain and its configuration even when sending
                // throws.
                AppDomain.Unload(domain);
            }
        }

        private bool SendHere(string to, string subject, string body)
        {
            // The new domain has its own statics, so ApplicationId has to be set again there.
            PriderixController.ApplicationId = "Tests";
            return new EmailHelper().Send(to, subject, body);
        }

        /// <summary>
        /// Takes one mail on 127.0.0.1:2525 and returns what the client sent.
        /// </summary>
        public static Task<string> ReceiveOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 2525);
            // Listening starts before Task.Run, so the port is open by the time the caller sends.
            listener.Start();
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    // Stops accepting further connections once the single client has connected.
                    listener.Stop();
                    var received = new StringBuilder();
                    writer.WriteLine("220 tests");
                    // Each command is recorded and answered with 250. DATA gets 354 first, and
                    // every line up to the lone dot is recorded. QUIT or end of stream ends the
                    // loop with 221.
                    for (var line = reader.ReadLine(); line != null && line != "QUIT"; line = reader.ReadLine())
                    {
                        received.AppendLine(line);
                        if (line == "DATA")
                        {
                            writer.WriteLine("354 go on");
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                            {
                                received.AppendLine(line);
                            }
                        }
                        writer.WriteLine("250 ok");
                    }
                    writer.WriteLine("221 bye");
                    return received.ToString();
                }
            });
        }
    }
}
