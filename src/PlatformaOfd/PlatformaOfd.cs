/*
 * Fetches one register's receipts and their processing statuses from the Platforma OFD HTTP API
 * for a date-time range, and turns a receipt into the program's InvariantDocument. Both public
 * calls go through Get. Get builds the query from the range and from the configured base URL and
 * register number, sends the configured Token header and reads the reply as JSON. Receipt JSON
 * lands in ReceiptDto, whose receiptDate is parsed by ReceiptDateConverter. PlatformaOfdConverter
 * then copies the kopeck amounts into int fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Correction.Exception;
using Correction.Helpers;
using Correction.Ofd;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Correction.PlatformaOfd
{
    /// <summary>
    /// Single client for the Platforma OFD client API; every request carries the Token header.
    /// </summary>
    public class PlatformaOfdApi
    {
        /// <summary>
        /// Private, so code outside the class reaches the API only through the static Instance
        /// field.
        /// </summary>
        private PlatformaOfdApi()
        {
        }

        public async Task<List<ReceiptDto>> GetReceipts(DateTime from, DateTime to)
        {
            // If the reply has no receipts key, Newtonsoft leaves Receipts null, and that null is
            // what this returns.
            return (await Get<ReceiptsResponse>("/receipts", from, to)).Receipts;
        }

        /// <summary>
        /// Status list of the receipts of the same range; the path is not published.
        /// </summary>
        public Task<ShortReceiptsDto> GetReceiptStatuses(DateTime from, DateTime to)
        {
            return Get<ShortReceiptsDto>("/receipts/status", from, to);
        }

        private async Task<TResponse> Get<TResponse>(string path, DateTime from, DateTime to)
        {
            // Path and query are built as one string. Each date is formatted by
            // Utils.DateTimeToString and, like the register number, percent-escaped with
            // Uri.EscapeDataString, so a space or colon in it reaches the server as %20 or %3A
            // instead of breaking the query.
            string url = Config.Instance.PlatformaOfdApiBaseUrl + path +
                         $"?dateFrom={Uri.EscapeDataString(Utils.DateTimeToString(from))}" +
                         $"&dateTo={Uri.EscapeDataString(Utils.DateTimeToString(to))}" +
                         $"&kktRegId={Uri.EscapeDataString(Config.Instance.KktRegNumber)}";

            using (var client = new HttpClient())
            {
                // The token goes in a custom Token header, not Authorization. It is added to each
                // request's own HttpClient, which is disposed when the using block ends.
                client.DefaultRequestHeaders.Add("Token", Config.Instance.PlatformaOfdToken);
                var httpResponse = await client.GetAsync(url);
                return await httpResponse.ReadJsonAsync<TResponse>();
            }
        }

        public static PlatformaOfdApi Instance = new PlatformaOfdApi();
    }

    // Конвертор
    public static class PlatformaOfdConverter
    {
        public static InvariantDocument ToInvariantDocument(ReceiptDto receipt)
        {
            // One InvariantSale is made per item, in the order of Items, and Select throws
            // ArgumentNullException when Items is null. TaxSum and Unit are set to 0 for every
            // item.
            var sales = receipt.Items.Select(item => new InvariantSale
            {
                Amount = item.Quantity,
                Cost = (int)item.Sum,
                ItemCategory = (int)item.ItemCategory,
                ItemName = item.ItemName,
                Price = (int)item.Price,
                TaxId = (int)item.TaxId,
                TaxSum = 0,
                TransferType = (int)item.TransferType,
                Unit = 0,
            }).ToList();

            // The long kopeck totals are cast to int, which holds at most 2,147,483,647 kopecks
            // (21,474,836.47 rubles). TaxationSystem and SettlementAddress are copied as they
            // come.
            return new InvariantDocument
            {
                CashSum = (int)receipt.CashTotalSum,
                ConsiderationSum = (int)receipt.ProvisionSum,
                CreditSum = (int)receipt.CreditSum,
                NonCashSum = (int)receipt.ECashTotalSum,
                PrepaymentSum = (int)receipt.PrepaidSum,
                Sales = sales,
                SettlementAddress = receipt.RetailPlaceAddress,
                TaxationSystem = receipt.TaxationType,
                TotalSum = (int)receipt.TotalSum
            };
        }
    }

    /// <summary>
    /// Matches the top-level object of the /receipts reply, {"receipts": [...]}.
    /// </summary>
    public class ReceiptsResponse
    {
        [JsonProperty("receipts")]
        public List<ReceiptDto> Receipts { get; set; }
    }

    /// <summary>
    /// Receipt of the /receipts list; money is in kopecks.
    /// </summary>
    public class ReceiptDto
    {
        [JsonProperty("fiscalDriveNumber")]
        public string FnSerialNumber { get; set; }

        [JsonProperty("kktRegId")]
        public string KktRegId { get; set; }

        [JsonProperty("receiptCode")]
        public int ReceiptCode { get; set; }

        [JsonProperty("operationType")]
        public int OperationType { get; set; }

        [JsonProperty("receiptDate")]
        [JsonConverter(typeof(ReceiptDateConverter))]
        public DateTime ReceiptDate { get; set; }

        [JsonProperty("shiftNumber")]
        public int ShiftNumber { get; set; }

        [JsonProperty("requestNumber")]
        public int NumberInShift { get; set; }

        /// <summary>
        /// Kept as long; the adapter orders each window's receipts by this number before storing
        /// them.
        /// </summary>
        [JsonProperty("fiscalDocumentNumber")]
        public long FiscalDocumentNumber { get; set; }

        /// <summary>
        /// A number in the JSON, kept as text like the other operators' fiscal signs.
        /// </summary>
        [JsonProperty("fiscalSign")]
        public string Fpd { get; set; }

        [JsonProperty("taxationType")]
        public int TaxationType { get; set; }

        [JsonProperty("retailPlaceAddress")]
        public string RetailPlaceAddress { get; set; }

        [JsonProperty("totalSum")]
        public long TotalSum { get; set; }

        [JsonProperty("cashTotalSum")]
        public long CashTotalSum { get; set; }

        [JsonProperty("ecashTotalSum")]
        public long ECashTotalSum { get; set; }

        [JsonProperty("prepaidSum")]
        public long PrepaidSum { get; set; }

        [JsonProperty("creditSum")]
        public long CreditSum { get; set; }

        [JsonProperty("provisionSum")]
        public long ProvisionSum { get; set; }

        [JsonProperty("items")]
        public List<SaleItemDto> Items { get; set; }
    }

    public class ReceiptDateConverter : IsoDateTimeConverter
    {
        public ReceiptDateConverter()
        {
            // Receipt dates use dots between year, month and day and a three-digit millisecond
            // part. With DateTimeFormat set, IsoDateTimeConverter parses with exactly this format,
            // so a value without milliseconds fails, and it writes dates back in the same format.
            DateTimeFormat = "yyyy.MM.dd HH:mm:ss.fff";
        }
    }
}
