/*
 * Holds one full fiscal document as returned by the Taxcom service and read with Newtonsoft.Json.
 * The document's own fields are placed in Tags, keyed by their JSON names, with the values left
 * dynamic instead of being mapped to typed properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class DocumentInfoResponse
    {
        [JsonProperty("reportDate")]
        public DateTime ReportDate { get; set; }

        [JsonProperty("documentFormatDate")]
        public string DocumentFormatDate { get; set; }

        [JsonProperty("documentType")]
        public string DocumentType { get; set; }

        [JsonProperty("documentFormatVersion")]
        public string DocumentFormatVersion { get; set; }

        [JsonProperty("document")]
        public Dictionary<string, dynamic> Tags { get; set; }
    }
}
