/*
 * Binds one document-list reply: the report date as a raw string, the counts block, and the list
 * of short records.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class DocumentListResponse
    {
        [JsonProperty("reportDate")]
        public string ReportDate { get; set; }

        [JsonProperty("counts")]
        public DocumentsCounts Counts { get; set; }

        [JsonProperty("records")]
        public List<ShortDocumentInfo> Records { get; set; }
    }
}
