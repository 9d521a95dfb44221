using System.Runtime.Serialization;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// A mail handed to the web client by setOutlookEmail / addOutlookEmail.
    /// </summary>
    [DataContract]
    public class OutlookJson
    {
        /// <summary>
        /// The same id that PriderixController.TryGetOutlookId reads from a link.
        /// </summary>
        [DataMember(Name = "outlook_id")]
        public string OutlookId { get; set; }

        [DataMember(Name = "subject")]
        public string Subject { get; set; }
    }
}
