/*
 * Turns an ExceptionDescription into a plain-text report for the ErrorMessageReporter base. Every
 * constructor chains to the one taking a description and flag, which builds the text with
 * GetReport before the base constructor runs. GetReportInt writes sender, exception and
 * description sections, then that text goes to a four-argument GetReport overload with any extra
 * part sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace WindowsPriderix.Exceptions {
    public class ExceptionReporter : ErrorMessageReporter {
        /// <summary>
        /// The report is built by a static call because it must exist before the base constructor
        /// runs.
        /// </summary>
        public ExceptionReporter(ExceptionDescription description, bool collectReports)
            : base(GetReport(description, collectReports), null, false, false) {
        }
        public ExceptionReporter(ExceptionDescription description)
            : this(description, false) {
        }

        public ExceptionReporter(Exception e, bool collectReports)
            : this(new ExceptionDescription(e), collectReports) {
        }
        public ExceptionReporter(Exception e)
            : this(new ExceptionDescription(e), false) {
        }

        public static string GetReport(ExceptionDescription exd, bool collectReports) {
            return GetReport(exd, null, collectReports);
        }

        public static string GetReport(ExceptionDescription exd, IEnumerable<IReportPartSource> customSources, bool collectFromRegistred) {
            return GetReport(GetReportInt(exd), customSources, collectFromRegistred, true);
        }

        private static string GetReportInt(ExceptionDescription exd) {
            var sb = new StringBuilder();
            sb.AppendLine("----- Sender: -----");
            sb.AppendFormat("Sender: {0}\n", exd.Source ?? "unknown");
            if (exd.Source != null) {
                // Reached only with a non-null sender; the owner is the assembly defining the
                // sender's runtime type.
                Assembly owner = Assembly.GetAssembly(exd.Source.GetType());
                sb.Append("Owner assembly:");
                sb.AppendLine(owner.FullName);
            }

            sb.AppendLine();
            sb.AppendLine("----- Exception: -----");
            sb.AppendLine(exd.Unhandled ? "Unhandled" : "Handled");
            if (exd.Terminating)
                sb.AppendLine("Is terminating");
            sb.AppendFormat("Source: {0}", exd.ExceptionObject.Source);
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("----- Description: -----");
            // Formatting an exception writes its ToString text, which includes type, message and
            // stack trace.
            sb.AppendFormat("{0}", exd.ExceptionObject);
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
