/*
 * Maps one sale line of a Platforma OFD receipt from camelCase JSON keys onto typed properties:
 * name and barcode, price, quantity, per-rate tax sums, tax id, line sum, item category and
 * payment type, plus product code and provider fields kept as strings. Money-like values are long
 * integers.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Correction.PlatformaOfd
{
    public class SaleItemDto
    {
        [JsonProperty("name")]
        [DefaultValue(null)]
        public string ItemName { get; set; }

        [JsonProperty("barcode")]
        [DefaultValue(null)]
        public string Barcode { get; set; }

        [JsonProperty("price")]
        public long Price { get; set; }

        /// <summary>
        /// decimal lets a fractional quantity such as 0.5 deserialize without loss.
        /// </summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("ndsNo")]
        public long NoTaxableSum { get; set; }

        [JsonProperty("nds10")]
        public long Nds10Sum { get; set; }

        [JsonProperty("nds18")]
        public long Nds18Sum { get; set; }

        [JsonProperty("nds20")]
        public long Nds20Sum { get; set; }

        [JsonProperty("ndsCalculated10")]
        public long NdsCalculated10 { get; set; }

        [JsonProperty("ndsCalculated20")]
        public long NdsCalculated20Sum { get; set; }

        [JsonProperty("ndsCalculated18")]
        public long NdsCalculated18 { get; set; }

        /// <summary>
        /// The JSON key nds_1199 feeds TaxId and is kept as a long.
        /// </summary>
        [JsonProperty("nds_1199")]
        public long TaxId { get; set; }

        [JsonProperty("sum")]
        public long Sum { get; set; }

        /// <summary>
        /// The defaults of 1 here and 4 for TransferType act only through a Newtonsoft
        /// DefaultValueHandling setting; otherwise a missing key leaves 0.
        /// </summary>
        [JsonProperty("productType")]
        [DefaultValue(1)]
        public long ItemCategory { get; set; }

        [JsonProperty("paymentType")]
        [DefaultValue(4)]
        public long TransferType { get; set; }

        [JsonProperty("productCode")]
        public string ProductCode { get; set; }

        [JsonProperty("providerName")]
        public string ProviderName { get; set; }

        [JsonProperty("providerInn")]
        public string ProviderInn { get; set; }

        [JsonProperty("propData")]
        public string PropData { get; set; }
    }

}
