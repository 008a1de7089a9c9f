/*
 * Fetches receipts from the Kontur OFD HTTP API and converts them into the program's invariant
 * document model. KonturOfdApi is a singleton that logs in with a login and password, caches the
 * returned session id, and sends it with the API key on every request. Each request goes through
 * CallApiWithAuthRetry, which logs in again once when the server answers Unauthorized. The
 * response classes map the JSON payloads, and KonturOfdConverter turns one ReceiptDto into an
 * Ofd.InvariantDocument with one sale per receipt item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Correction.Exception;
using Newtonsoft.Json.Linq;
using Correction.Helpers;

namespace Correction.Kontur
{

    public class KonturOfdApi
    {
        /// <summary>
        /// Session id from AuthAsync, shared by all calls on the singleton. Null or empty means the
        /// next call logs in first, and a 401 response clears it.
        /// </summary>
        private string sid;

        private KonturOfdApi()
        {
        }

        /// <summary>
        /// Sends the configured password as a UTF-8 text/plain body, with the login as a query
        /// parameter. The AuthResponse it returns carries the Sid for later requests, but this
        /// method does not store it; CallApiWithAuthRetry does.
        /// </summary>
        public async Task<AuthResponse> AuthAsync()
        {
            using (var client = new HttpClient())
            {
                // Прикрепляем пароль в тело запроса
                var content = new StringContent(Config.Instance.KonturOfdPassword, Encoding.UTF8, "text/plain");

                // Вызов SID (сессия)
                string url = $"{Config.Instance.KonturOfdApiBaseAuthUrl}/auth/authenticate-by-pass?login=" + Config.Instance.KonturOfdLogin;

                var httpResponse = await client.PostAsync(url, content);
                httpResponse.EnsureSuccessCode();

                var jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                var loginResponse = JsonConvert.DeserializeObject<AuthResponse>(jsonResponse);

                // JsonConvert returns null for an empty body or a literal null, and that case is
                // rejected here.
                if (loginResponse == null)
                	throw new InvalidOperationException("Invalid result");

                Console.WriteLine("Авторизация пройдена успешно");

                return loginResponse;
            }
        }

        /// <summary>
        /// Runs apiCall with session headers attached and deserializes the JSON body to TResponse.
        /// The first attempt uses the cached sid and logs in first if there is none. On an
        /// HttpResponseException with status 401, the sid is cleared and the call is repeated once
        /// on the same HttpClient, which forces a fresh login. Any other status, a second failure,
        /// or an exception of another type propagates to the caller.
        /// </summary>
        async Task<TResponse> CallApiWithAuthRetry<TResponse>(
            Func<HttpClient, Task<HttpResponseMessage>> apiCall
        )
        {
            // Kept as a lambda so both attempts share the same login, header and parsing steps.
            Func<HttpClient, Task<TResponse>> callApi = async (client) =>
            {
                if (string.IsNullOrEmpty(this.sid))
                {
                    var loginResponse = await this.AuthAsync();
                    this.sid = loginResponse.Sid;
                }

                // Заголовки
                if (!client.DefaultRequestHeaders.Contains("X-Kontur-Ofd-ApiKey")) client.DefaultRequestHeaders.Add("X-Kontur-Ofd-ApiKey", Config.Instance.KonturOfdApiKey);
                // The retry reuses this client, so the ApiKey and Cache-Control headers are added
                // only when absent. The Authorization header is replaced every time, so a renewed
                // sid is sent.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("auth.sid", this.sid);
                if (!client.DefaultRequestHeaders.Contains("Cache-Control")) client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");

                var httpResponse = await apiCall(client);
                httpResponse.EnsureSuccessCode();

                var jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                var response = JsonConvert.DeserializeObject<TResponse>(jsonResponse);

                if (response == null)
                    throw new InvalidOperationException("Invalid result");

                return response;
            };

            using (var client = new HttpClient())
            {
                try
                {
                    return await callApi(client);
                }
                catch (HttpResponseException x)
                {
                    // Example: a call with an expired sid gets a 401, so the sid becomes null.
                    // callApi then runs AuthAsync, stores the new Sid, and repeats the request
                    // with it.
                    if (x.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // Если неавторизированы, то пробуем авторизироваться до конца сессии и выполняем запрос заново
                        this.sid = null;

                        try
                        {
                            return await callApi(client);
                        }
                        catch (HttpResponseException xx)
                        {
                            // Если неавторизированы, сбрасываем сессию
                            if (xx.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized) this.sid = null;

                            // A second 401 clears the sid again, so the next public call starts
                            // with a new login instead of the rejected session.
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the list from /v2/organizations under the API base URL. GetDocuments places its
        /// organizationId under the same /v2/organizations route.
        /// </summary>
        public async Task<List<OrganizationResponse>> GetOrganizations()
        {
            string url = Config.Instance.KonturOfdApiBaseUrl + "/v2/organizations";

            return await CallApiWithAuthRetry<List<OrganizationResponse>>(
                async (client) =>
                    await client.GetAsync(url)
            );
        }

        /// <summary>
        /// Requests one calendar day of documents for the cash register named by KktRegNumber in
        /// config. The date is sent as yyyy-MM-dd, so its time part is dropped, and types=receipt
        /// asks for receipts only.
        /// </summary>
        public async Task<List<Receipt>> GetDocuments(string organizationId, DateTime date)
        {
            string url =
                Config.Instance.KonturOfdApiBaseUrl +
                $"/v2/organizations/{organizationId}/" +
                $"cashboxes/{Config.Instance.KktRegNumber}/documents?date={date:yyyy-MM-dd}&types=receipt";

            return await CallApiWithAuthRetry<List<Receipt>>(
                async (client) =>
                    await client.GetAsync(url)
            );
        }

        /// <summary>
        /// Created by the static initializer; the private constructor makes this the only instance,
        /// so every caller shares the sid cache.
        /// </summary>
        public static KonturOfdApi Instance = new KonturOfdApi();
    }

    // Конвертор
    public static class KonturOfdConverter
    {
        /// <summary>
        /// Builds one InvariantSale per entry of receipt.Items, taking tax rate, category and
        /// payment mode from each item, then copies the receipt-level totals and address.
        /// </summary>
        public static Ofd.InvariantDocument ToInvariantDocument(ReceiptDto receipt)
        {
            var sales = new List<Ofd.InvariantSale>();
            foreach (var item in receipt.Items)
            {
                // 1 - tax_nds_18, 2 - tax_nds_10, 5 - tax_nds_0, 6 - tax_no_nds 3 - calculated_18_118, 4 - calculated_10_110
                var taxId = 6;
                // Checks run in this order and the first key present wins, so an item with both
                // nds20 and nds10 gets 1. An item with none of these keys gets 6, the same as
                // ndsNo. The keys are read from AdditionalData because ReceiptItemDto maps no nds
                // properties.
                if (item.AdditionalData.ContainsKey("nds20") || item.AdditionalData.ContainsKey("nds18")) taxId = 1;
                else if (item.AdditionalData.ContainsKey("nds10")) taxId = 2;
                else if (item.AdditionalData.ContainsKey("ndsCalculated20") || item.AdditionalData.ContainsKey("ndsCalculated18")) taxId = 3;
                else if (item.AdditionalData.ContainsKey("ndsCalculated10")) taxId = 4;
                else if (item.AdditionalData.ContainsKey("nds0")) taxId = 5;
                else if (item.AdditionalData.ContainsKey("ndsNo")) taxId = 6;

                var itemCategory = 1;
                // ItemCategoryToString is called only as a check. If it throws for PaymentSubject,
                // the category stays 1; otherwise PaymentSubject is used as is. The next line does
                // the same for PaymentMode, with a default of 4.
                try { Utils.ItemCategoryToString(item.PaymentSubject); itemCategory = item.PaymentSubject; } catch (System.Exception) { }
                var transferType = 4;
                try { Utils.TransferTypeToString(item.PaymentMode); transferType = item.PaymentMode; } catch (System.Exception) { }


                // Cost and Price are the item's Sum and Price cast to int, while TaxSum and Unit
                // are always 0 here.
                sales.Add(new Ofd.InvariantSale
                {
                    Amount = item.Quantity,
                    Cost = (int)item.Sum,
                    ItemCategory = itemCategory,
                    ItemName = item.ItemName,
                    Price = (int)item.Price,
                    TaxId = taxId,
                    TaxSum = 0,
                    TransferType = transferType,
                    Unit = 0,
                });
            }

            // Totals map by role: PostPaymentTotalSum to CreditSum, ECashTotalSum to NonCashSum,
            // PrePaymentTotalSum to PrepaymentSum and ConsiderationTotalSum to ConsiderationSum.
            // Each long is cast to int.
            return new Ofd.InvariantDocument
            {
                CashSum = (int)receipt.CashTotalSum,
                ConsiderationSum = (int)receipt.ConsiderationTotalSum,
                CreditSum = (int)receipt.PostPaymentTotalSum,
                NonCashSum = (int)receipt.ECashTotalSum,
                PrepaymentSum = (int)receipt.PrePaymentTotalSum,
                Sales = sales,
                SettlementAddress = receipt.RetailPlaceAddress,
                TaxationSystem = receipt.TaxationType,
                TotalSum = (int)receipt.TotalSum
            };
        }
    }

    /// <summary>
    /// Element of the list returned by GetOrganizations; only these six JSON fields are mapped.
    /// </summary>
    public class OrganizationResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("inn")]
        public string Inn { get; set; }

        [JsonProperty("kpp")]
        public string Kpp { get; set; }

        [JsonProperty("ogrn")]
        public string Ogrn { get; set; }

        [JsonProperty("shortName")]
        public string ShortName { get; set; }

        [JsonProperty("fullName")]
        public string FullName { get; set; }
    }

    /// <summary>
    /// One receipt line, where price and sum are whole numbers (long) and quantity is decimal.
    /// </summary>
    public class ReceiptItemDto
    {
        [JsonProperty("name")]
        public string ItemName { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("price")]
        public long Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("paymentMode")]
        public int PaymentMode { get; set; }

        [JsonProperty("paymentSubject")]
        public int PaymentSubject { get; set; }

        [JsonProperty("sum")]
        public long Sum { get; set; }

        /// <summary>
        /// Collects every JSON property of the item that is not mapped above, which is where the
        /// per-item nds keys read by KonturOfdConverter end up.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    /// <summary>
    /// Element of the list returned by GetDocuments; the receipt data sits under the "receipt"
    /// property.
    /// </summary>
    public class Receipt
    {
        [JsonProperty("receipt")]
        public ReceiptDto ReceiptDto { get; set; }
    }

    /// <summary>
    /// Receipt body from the API; KonturOfdConverter reads its items, address, taxation type and
    /// totals.
    /// </summary>
    public class ReceiptDto
    {
        [JsonProperty("receiptCode")]
        public int ReceiptCode { get; set; }

        [JsonProperty("bsoCode")]
        public int BsoCode { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("userInn")]
        public string UserInn { get; set; }

        [JsonProperty("buyerInn")]
        public string BuyerInn { get; set; }

        [JsonProperty("requestNumber")]
        public string RequestNumber { get; set; }

        /// <summary>
        /// Typed as string, unlike ReceiveDateTimeUtc, which is a nullable DateTime that stays null
        /// when the JSON value is missing or null.
        /// </summary>
        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("receiveDateTimeUtc")]
        public DateTime? ReceiveDateTimeUtc { get; set; }

        [JsonProperty("shiftNumber")]
        public int ShiftNumber { get; set; }

        [JsonProperty("operationType")]
        public int OperationType { get; set; }

        [JsonProperty("taxationType")]
        public int TaxationType { get; set; }

        [JsonProperty("operator")]
        public string OperatorName { get; set; }

        [JsonProperty("kktRegId")]
        public string KktRegId { get; set; }

        [JsonProperty("fiscalDriveNumber")]
        public string FiscalDriveNumber { get; set; }

        [JsonProperty("retailPlaceAddress")]
        public string RetailPlaceAddress { get; set; }

        [JsonProperty("buyerAddress")]
        public string BuyerAddress { get; set; }

        [JsonProperty("senderAddress")]
        public string SenderAddress { get; set; }

        [JsonProperty("addressToCheckFiscalSign")]
        public string AddressToCheckFiscalSign { get; set; }

        [JsonProperty("items")]
        public List<ReceiptItemDto> Items { get; set; }

        [JsonProperty("stornoItems")]
        public List<ReceiptItemDto> StornoItems { get; set; }

        [JsonProperty("nds20")]
        public long Nds20 { get; set; }

        [JsonProperty("nds18")]
        public long Nds18 { get; set; }

        [JsonProperty("nds10")]
        public long Nds10 { get; set; }

        [JsonProperty("nds0")]
        public long Nds0 { get; set; }

        [JsonProperty("ndsNo")]
        public long NdsNo { get; set; }

        [JsonProperty("ndsCalculated20")]
        public long NdsCalculated20 { get; set; }

        [JsonProperty("ndsCalculated18")]
        public long NdsCalculated18 { get; set; }

        [JsonProperty("ndsCalculated10")]
        public long NdsCalculated10 { get; set; }

        [JsonProperty("totalSum")]
        public long TotalSum { get; set; }

        [JsonProperty("cashTotalSum")]
        public long CashTotalSum { get; set; }

        [JsonProperty("ecashTotalSum")]
        public long ECashTotalSum { get; set; }

        [JsonProperty("prePaymentTotalSum")]
        public long PrePaymentTotalSum { get; set; }

        [JsonProperty("postPaymentTotalSum")]
        public long PostPaymentTotalSum { get; set; }

        [JsonProperty("considerationTotalSum")]
        public long ConsiderationTotalSum { get; set; }

        [JsonProperty("fiscalDocumentNumber")]
        public long FiscalDocumentNumber { get; set; }

        [JsonProperty("fiscalSign")]
        public string FiscalSign { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
