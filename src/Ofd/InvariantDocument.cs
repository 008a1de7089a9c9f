/*
 * Describes a receipt whose JSON property names are fiscal tag numbers rather than words: a
 * document with a taxation system, settlement address, total and payment sums and a list of sale
 * lines, each of which can carry a fractional quantity. The DefaultValue attributes only take
 * effect through a Newtonsoft.Json DefaultValueHandling setting, for example to omit values equal
 * to the default when serializing. They do not set a property's initial value, so a new
 * TaxationSystem starts at 0, not -1.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Correction.Ofd
{
    public class InvariantDocument
    {
        [JsonProperty("1055")]
        [DefaultValue(-1)]
        public int TaxationSystem { get; set; }

        [JsonProperty("1187")]
        [DefaultValue("")]
        public string SettlementAddress { get; set; }

        /// <summary>
        /// Sales has no default and stays null when tag 1059 is absent from the JSON.
        /// </summary>
        [JsonProperty("1059")]
        public List<InvariantSale> Sales { get; set; }

        [JsonProperty("1020")]
        [DefaultValue(0)]
        public int TotalSum { get; set; }

        [JsonProperty("1031")]
        [DefaultValue(0)]
        public int CashSum { get; set; }

        [JsonProperty("1081")]
        [DefaultValue(0)]
        public int NonCashSum { get; set; }

        [JsonProperty("1215")]
        [DefaultValue(0)]
        public int PrepaymentSum { get; set; }

        [JsonProperty("1216")]
        [DefaultValue(0)]
        public int CreditSum { get; set; }

        [JsonProperty("1217")]
        [DefaultValue(0)]
        public int ConsiderationSum { get; set; }
    }

    /// <summary>
    /// Expresses a quantity as Numerator over Denominator, for example 1 and 3 for one third.
    /// </summary>
    public class InvariantFractionalAmount
    {
        [JsonProperty("1293")]
        public int Numerator { get; set; }

        [JsonProperty("1294")]
        public int Denominator { get; set; }
    }

    public class InvariantSale
    {
        [JsonProperty("1030")]
        [DefaultValue("")]
        public string ItemName { get; set; }

        /// <summary>
        /// Amount is decimal so line quantities can be fractional; its DefaultValue attribute holds
        /// the double 1.
        /// </summary>
        [JsonProperty("1023")]
        [DefaultValue(1d)]
        public decimal Amount { get; set; }

        [JsonProperty("1079")]
        public int Price { get; set; }

        [JsonProperty("1199")]
        public int TaxId { get; set; }

        [JsonProperty("1200")]
        public int TaxSum { get; set; }

        [JsonProperty("1043")]
        public int Cost { get; set; }

        [JsonProperty("1212")]
        [DefaultValue(1)]
        public int ItemCategory { get; set; }

        [JsonProperty("1214")]
        [DefaultValue(4)]
        public int TransferType { get; set; }

        [JsonProperty("2108")]
        [DefaultValue(0)]
        public int Unit { get; set; }

        /// <summary>
        /// FractionalAmount stays null unless tag 1291 is present.
        /// </summary>
        [JsonProperty("1291")]
        [DefaultValue(null)]
        public InvariantFractionalAmount FractionalAmount { get; set; }
    }
}
