/*
 * Tests the Platforma OFD adapter with a full load from the local OfdServer followed by queueing
 * and printing. It also checks two static pieces directly: splitting a time span into request
 * windows, and converting one receipt into an InvariantDocument. Only the load test needs Start
 * and the server.
 */
using System;
using System.Linq;
using Correction.PlatformaOfd;
using Newtonsoft.Json;
using Xunit;
using static Correction.Tests.TestApp;

namespace Correction.Tests
{
    public class PlatformaOfdTests
    {
        [Fact]
        public void Load_StoresEachReceiptOnceClassesItByStatusAndTheReceiptsArePrinted()
        {
            Start();

            // The two-day span is requested one day at a time, as the two reported windows show,
            // and each window returns two receipts.
            var output = Load("PlatformaOfd", "2024-03-01 00:00:00\n2024-03-02 23:59:59\n");

            Assert.Contains("Загружены чеки [2024-03-01 00:00:00 - 2024-03-01 23:59:59] (2)", output);
            Assert.Contains("Загружены чеки [2024-03-02 00:00:00 - 2024-03-02 23:59:59] (2)", output);
            // 202 and 203 need correction with error_flags 1 and 2 respectively, while 201 and 204
            // need none.
            Assert.Equal("201:0:0:0,202:1:1:1,203:1:2:1,204:0:0:0", Flags());
            Assert.Equal("2024-03-01 15:00:00", Sql("SELECT date_time FROM documents WHERE fd_number = 202"));
            // Loading the same span again still leaves four rows, so stored receipts are not added
            // twice.
            Load("PlatformaOfd", "2024-03-01 00:00:00\n2024-03-02 23:59:59\n");
            Assert.Equal(4, Number("SELECT COUNT(*) FROM documents"));

            var (printOutput, printed) = Print(Enqueue(201, 204));
            Assert.Contains("Будет распечатано чеков коррекции: 2", printOutput);
            Assert.Contains("65569=6; 65631=Сахар, кг; 65632=90; 65633=0.5; 65634=45", printed);
            Assert.Contains("65569=7; 65631=Капучино; 65632=220; 65633=1; 65634=220", printed);
            Assert.Contains("Payment 65564=1; 65565=265", printed);
            Assert.Contains("1192=4100000203; 65545=8", printed);
        }

        [Fact]
        public void RequestWindows_CoverTheRangeOnce()
        {
            var from = new DateTime(2024, 3, 1, 6, 30, 0);
            var to = new DateTime(2024, 3, 3, 8, 0, 0);

            // The span from 06:30 on 1 March to 08:00 on 3 March with a step of 24 yields three
            // windows. The first starts at from and the last ends at to. Each window starts one
            // second after the previous one ends, so no second is requested twice or skipped.
            var windows = PlatformaOfdAdapter.GetRequestWindows(from, to, 24).ToList();

            Assert.Equal(3, windows.Count);
            Assert.Equal(from, windows[0].Item1);
            Assert.Equal(to, windows[2].Item2);
            for (var i = 1; i < windows.Count; i++)
                Assert.Equal(windows[i - 1].Item2.AddSeconds(1), windows[i].Item1);
            // A step of 0 returns the whole span as a single window.
            Assert.Equal(new[] { (from, to) }, PlatformaOfdAdapter.GetRequestWindows(from, to, 0));
        }

        [Fact]
        public void Converter_TakesSumsAndItemsOfTheReceipt()
        {
            var receipt = JsonConvert.DeserializeObject<ReceiptDto>(@"{""receiptDate"": ""2024.03.01 10:15:00.000"", ""fiscalSign"": 123,
                ""taxationType"": 4, ""retailPlaceAddress"": ""Тверская, 1"", ""totalSum"": 1000, ""cashTotalSum"": 100,
                ""ecashTotalSum"": 200, ""prepaidSum"": 300, ""creditSum"": 150, ""provisionSum"": 250,
                ""items"": [{""name"": ""Работа"", ""price"": 500, ""quantity"": 2, ""sum"": 1000, ""nds_1199"": 2,
                    ""productType"": 3, ""paymentType"": 6}]}");

            var document = PlatformaOfdConverter.ToInvariantDocument(receipt);

            // The dotted date with milliseconds parses to 10:15 on 1 March, and the numeric
            // fiscalSign 123 becomes the string "123".
            Assert.Equal((new DateTime(2024, 3, 1, 10, 15, 0), "123"), (receipt.ReceiptDate, receipt.Fpd));
            Assert.Equal((1000, 100, 200, 300, 150, 250), (document.TotalSum, document.CashSum, document.NonCashSum,
                document.PrepaymentSum, document.CreditSum, document.ConsiderationSum));
            Assert.Equal((4, "Тверская, 1"), (document.TaxationSystem, document.SettlementAddress));
            var sale = document.Sales.Single();
            // Sums and price pass through unscaled. Quantity 2 becomes the decimal amount 2, and
            // nds_1199, productType and paymentType land in TaxId, ItemCategory and TransferType.
            Assert.Equal(("Работа", 500, 2m, 1000, 2, 3, 6), (sale.ItemName, sale.Price, sale.Amount, sale.Cost, sale.TaxId,
                sale.ItemCategory, sale.TransferType));
        }
    }
}
