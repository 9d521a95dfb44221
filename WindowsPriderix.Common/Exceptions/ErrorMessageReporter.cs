using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace WindowsPriderix.Exceptions
{
    /// <summary>
    /// Class for generation error messages with additional environment information and saving reports for SendBugReport
    /// </summary>
    public class ErrorMessageReporter
    {
        #region Private fields

        private string _report;

        #endregion

        #region Static

	    /// <summary>
	    /// Shared by every reporter; the static constructor fills it with the OS, application and
	    /// network parts, so anything added later is collected after those three.
	    /// </summary>
	    private static readonly ReportPartSourceCollection DataSources = new ReportPartSourceCollection();

        static ErrorMessageReporter()
        {
            // Off until the host opts in.
            EnableEMailSending = false;
            RegistredSources.Add(new ReportPartOS());
            RegistredSources.Add(new ReportPartApp());
            RegistredSources.Add(new ReportPartNet());
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs ErrorMessageReporter with all predefined data
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="customSources"></param>
        /// <param name="collectFromRegistered"></param>
        /// <param name="prependHat"></param>
        public ErrorMessageReporter(string errorMessage, IEnumerable<IReportPartSource> customSources, bool collectFromRegistered, bool prependHat)
        {
            // Goes through the Report setter, so a new report always starts with Saved false.
            Report = GetReport(errorMessage, customSources, collectFromRegistered, prependHat);
        }

        /// <summary>
        /// Constructs ErrorMessageReporter with no extra arguments
        /// </summary>
        /// <param name="errorMessage"></param>
        public ErrorMessageReporter(string errorMessage) : this(errorMessage, null, false, false)
        {
        }     

        #endregion

        #region Properties      

        /// <summary>
        /// Returns generated report, Only available in READ-ONLY mode
        /// </summary>
        public string Report
        {
            get { return _report; }
            protected set
            {
                _report = value;
                // Any new report text invalidates an earlier save, so the next Save call writes
                // again.
                Saved = false; // We need to mark bug report as Unsaved
            }
        }
        
        /// <summary>
        /// Shows whenether bug report was saved or not
        /// </summary>
        public bool Saved { get; private set; }

        #endregion

        #region Static methods

	    /// <summary>
        /// Generates error report
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        /// <param name="customSources">Custom source to collect information from</param>
        /// <param name="collectFromRegistered">Whether to collect information from registered sources or not</param>
        /// <param name="prependHat">Whether to prepend <see cref="Report"/> with Report hat</param>
        public static string GetReport(string errorMessage, IEnumerable<IReportPartSource> customSources, bool collectFromRegistered, bool prependHat)
        {         
            // Not hat and no registred parts - nothing to collect
            if (!prependHat && !collectFromRegistered && customSources == null)
            {
                // With no hat and no sources the message comes back exactly as given, with no
                // trailing line break.
                return errorMessage;
            }

            // Let's collect and form our report
            StringBuilder report = new StringBuilder();

            // Preparing hat info
            if (prependHat)
            {
                // Local time in the full date/time pattern of the current culture.
                report.AppendFormat("*****Exception report ({0:F}) *****", DateTime.Now);
                report.AppendLine();
                report.AppendLine("----- Program: -----");
                report.AppendLine();
                report.AppendLine();                
            }

            // Error info
            report.AppendLine(errorMessage);
            
            // Collecting core data parts
            Dictionary<string, string> coreData = CollectReports(customSources, collectFromRegistered);            
            
            // Adding collected core data
            if (coreData != null && coreData.Count > 0)
            {                
                // ------ Environment ({0} reports):-------
                report.AppendFormat("------------ Environment ({0} reports):-------------", coreData.Count);
                report.AppendLine();
                // Report numbers start at 1, so three parts give "Report #1" to "Report #3".
                int i = 0;
                foreach (KeyValuePair<string, string> pair in coreData)
                {
                    i++;
                    // --- Report #{0} from {1} ---
                    report.AppendFormat("--- Report #{0} from {1} ---", i, pair.Key);
                    report.AppendLine();
                    report.AppendLine(pair.Value);
                    // --- End report #{0} ---
                    report.AppendFormat("--- End report #{0} ---", i);
                    report.AppendLine();
                }
                // ------------ End environment -------------
                report.AppendLine("------------ End environment -------------");
            }

            // End hat
            if (prependHat)
            {
                report.AppendLine("***** End report *****");
            }

            // The environment block is written only when at least one source returned non-empty
            // data.
            return report.ToString();
        }

		#endregion

		/// <summary>
        /// Saves report in file with given name
        /// </summary>
        /// <param name="fileName"></param>
        public void Save(string fileName)
        {
            // A report is written at most once; a second call with another file name writes
            // nothing.
            if (Saved) return; // No reason to save report twice
            // Opens in append mode, so several reports can pile up in one file.
            using (StreamWriter sw = new StreamWriter(fileName, true))
            {
                sw.Write(Report);
                // Set only after Write returns; if writing throws, Saved stays false and a retry
                // writes again.
                Saved = true;
            }
        }

        public string Save()
        {
	        // Writes nothing and returns an empty string.
	        return string.Empty;
        }

	    /// <summary>
        /// Saves report in file with given name in current user application data folder
        /// </summary>        
        public string SaveToAppData(string fileName)
        {
            // Relative to the roaming application data folder of the current user; a rooted
            // fileName replaces that folder.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fileName);            
            Save(path);
            return path;
        }

        /// <summary>
        /// Returns collection of core data history
        /// </summary>
        public static ReportPartSourceCollection RegistredSources
        {
            get
            {
                return DataSources;
            }
        }

        /// <summary>
        /// Whether it's allowed to send e-mail
        /// </summary>
        public static bool EnableEMailSending { get; set; }
        
        #region Protected methods

        /// <summary>
        /// Collects core data from all sources
        /// </summary>
        /// <param name="customSources">Additional sources to collect from</param>
        /// <param name="collectFromRegistered">Whether to collect from registered sources</param>
        /// <returns></returns>
        protected static Dictionary<string,string> CollectReports(IEnumerable<IReportPartSource> customSources, bool collectFromRegistered)
        {
            // Determining final collection of sources
            IEnumerable<IReportPartSource> finalCollection;            
            // Custom sources go first, so their parts are numbered before the registered ones.
            if (collectFromRegistered)
            {
                if (customSources != null)
                {
                    // collect from registered + custom sources
                    List<IReportPartSource> parts = new List<IReportPartSource>();
                    parts.AddRange(customSources);
                    parts.AddRange(DataSources);
                    finalCollection = parts;                   
                }
                else
                {
                    // collect only from registered
                    finalCollection = DataSources;
                    
                }
            }
            else if (customSources != null)
            {
                finalCollection = customSources;
            }
            else
            {
                //no sources
                finalCollection = null;
            }            

            // Collecting data from sources
            Dictionary<string,string> result = new Dictionary<string, string>();
            if (finalCollection != null)
            {
                foreach (IReportPartSource source in finalCollection)
                {
                    // Read outside the try, so a source whose name getter throws stops the whole
                    // collection.
                    string key = source.ReportPartSourceName;
                    try
                    {
                        string data = source.GetReportPart();
                        if (!string.IsNullOrEmpty(data))
                        {
                            // The name is the key: a later source with the same name overwrites an
                            // earlier part but keeps its original position in the dictionary's
                            // enumeration order.
                            result[key] = data;
                        }
                    }
                    catch
                    {
                        //just skip
                    }
                }
            }           
            // Never null; empty when there are no sources or none returned data.
            return result;
        }
        #endregion
     
   }   
}
