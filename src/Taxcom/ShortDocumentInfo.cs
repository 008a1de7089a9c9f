/*
 * Binds one row of a document list to typed properties. Immediately after deserialization, it
 * turns the text accounting type into the numeric code from Db.AccountingType and stores it in
 * AccountingTypeNum. Money and VAT fields are bound as 64-bit integers exactly as sent, while
 * TaxationSystem and AccountingType are kept as strings.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    public class ShortDocumentInfo
    {
        [JsonProperty("fnFactoryNumber")]
        public string FnFactoryNumber { get; set; }

        [JsonProperty("shiftNumber")]
        public int ShiftNumber { get; set; }

        [JsonProperty("documentType")]
        public int DocumentType { get; set; }

        [JsonProperty("datetime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("fdNumber")]
        public int FdNumber { get; set; }

        [JsonProperty("numberInShift")]
        public int NumberInShift { get; set; }

        [JsonProperty("fpd")]
        public string Fpd { get; set; }

        [JsonProperty("cashier")]
        public string Cashier { get; set; }

        [JsonProperty("taxationSystem")] 
        public string TaxationSystem { get; set; }

        [JsonProperty("accountingType")]
        public string AccountingType { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute; the OnDeserialized callback below fills it
        /// from AccountingType.
        /// </summary>
        public int AccountingTypeNum { get; set; }


        [JsonProperty("sum")] public long Sum { get; set; }

        [JsonProperty("cash")] public long Cash { get; set; }

        [JsonProperty("electronic")] public long Electronic { get; set; }

        [JsonProperty("nondsSum")]
        public long NondsSum { get; set; }

        [JsonProperty("nds0Sum")]
        public long Nds0Sum { get; set; }

        [JsonProperty("nds10")] public long Nds10 { get; set; }

        [JsonProperty("nds18")]
        public long Nds18 { get; set; }

        [JsonProperty("nds20")] public long Nds20 { get; set; }

        [JsonProperty("ndsC10")]
        public long NdsC10 { get; set; }

        [JsonProperty("ndsC18")]
        public long NdsC18 { get; set; }

        [JsonProperty("ndsC20")]
        public long NdsC20 { get; set; }

        /// <summary>
        /// Maps Income to 1, IncomeReturn to 2, Expenditure to 3 and ExpenditureReturn to 4; a
        /// document other than a receipt has none and keeps 0. Any other value throws, which fails
        /// deserialization of the whole response.
        /// </summary>
        [OnDeserialized]
        void OnDeserializedMethod(StreamingContext context) {
            // The callback runs after every JSON property is assigned, so AccountingType already
            // holds the raw string here; when the field is absent from the JSON, the value is null
            // and the null case applies.
            switch (AccountingType)
            {
                case "Income":
                    AccountingTypeNum = (int)Db.AccountingType.Income;
                    break;
                case "IncomeReturn":
                    AccountingTypeNum = (int)Db.AccountingType.IncomeReturn;
                    break;
                case "Expenditure":
                    AccountingTypeNum = (int)Db.AccountingType.Expenditure;
                    break;
                case "ExpenditureReturn":
                    AccountingTypeNum = (int)Db.AccountingType.ExpenditureReturn;
                    break;
                case null:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown accountingType value: " + AccountingType);
            }

        }
    }
}
