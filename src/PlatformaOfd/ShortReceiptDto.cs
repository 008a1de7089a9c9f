/*
 * Describes the Platforma OFD receipt list reply: ShortReceiptsDto wraps the statusAggregates
 * array, and each element pairs a status string and a list of messages with a ShortReceiptDto
 * holding the receipt's identifiers, FFD version, user, KKT and drive numbers, place, dates and
 * fiscal sign.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Correction.PlatformaOfd
{
    public class ShortReceiptDto
    {
        [JsonProperty("rqId")]
        public long RqId { get; set; }

        [JsonProperty("code")]
        public long ReceiptCode { get; set; }

        [JsonProperty("fiscalDocumentFormatVer")]
        public int FfdVersion { get; set; }

        [JsonProperty("userInn")]
        public string UserTaxpayerId { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("kktRegId")]
        public string KktRegId { get; set; }

        [JsonProperty("retailPlace")]
        public string RetailPlace { get; set; }

        [JsonProperty("retailPlaceAddress")]
        public string RetailPlaceAddress { get; set; }

        /// <summary>
        /// Both dates stay raw strings and are not parsed into DateTime here.
        /// </summary>
        [JsonProperty("isoDateTime")]
        public string DocumentDateTime { get; set; }

        [JsonProperty("rqDate")]
        public string RqDate { get; set; }

        [JsonProperty("fiscalDriveNumber")]
        public string FnSerialNumber { get; set; }

        /// <summary>
        /// The document number and fiscal sign are numeric, while the drive number is kept as a
        /// string.
        /// </summary>
        [JsonProperty("fiscalDocumentNumber")]
        public long FiscalDocumentNumber { get; set; }

        [JsonProperty("fiscalSign")]
        public long Fpd { get; set; }
    }

    /// <summary>
    /// One message attached to a receipt, with a numeric code and the number of the tag it refers
    /// to.
    /// </summary>
    public class ShortReceiptMessage
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("tag")]
        public int Tag { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// The JSON key statusAggregates is bound to Receipts, which stays null if the key is absent.
    /// </summary>
    public class ShortReceiptsDto
    {
        [JsonProperty("statusAggregates")]
        public List<ShortReceiptWithStatusDto> Receipts { get; set; }
    }

    public class ShortReceiptWithStatusDto
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("document")]
        public ShortReceiptDto Document { get; set; }

        [JsonProperty("messages")]
        public List<ShortReceiptMessage> Messages { get; set; }
    }

}
