/*
 * Binds the counts block of a document-list reply to three integers.
 */
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class DocumentsCounts
    {
        [JsonProperty("recordCount")]
        public int RecordCount { get; set; }

        [JsonProperty("recordFilteredCount")]
        public int RecordFilteredCount { get; set; }
                
        /// <summary>
        /// The JSON key must stay spelled exactly as the service sends it, or this property keeps
        /// its default value of 0.
        /// </summary>
        [JsonProperty("recordInResponceCount")]
        public int RecordInResponceCount { get; set; }
    }
}
