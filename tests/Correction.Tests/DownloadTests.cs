/*
 * Checks the Taxcom and Kontur download paths end to end. Each test loads through TestApp against
 * the local OfdServer and reads the results back from documents.db with raw SQL, and some go on to
 * queue and print the failed receipts. Kontur needs both xlsx files from KonturFile in the working
 * directory before it loads, because those files decide which receipts count as failed. Start
 * empties the documents table, so counts and flag strings reflect only what that test loaded.
 */
using System.IO;
using ClosedXML.Excel;
using Correction.Db;
using Correction.Ofd;
using Correction.Taxcom;
using Newtonsoft.Json;
using Xunit;
using static Correction.Tests.TestApp;

namespace Correction.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Reads the invariant_document JSON of the row with this fd_number, so the row must
        /// already exist.
        /// </summary>
        private static InvariantDocument Invariant(int fd) =>
            JsonConvert.DeserializeObject<InvariantDocument>((string)Sql("SELECT invariant_document FROM documents WHERE fd_number = @fd", ("@fd", fd)));

        /// <summary>An xlsx as the operator exports it: a title, the header row, data from two rows below.</summary>
        private static void KonturFile(string name, params int[] fdNumbers)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Чеки");
            sheet.Cell(1, 1).SetValue("Выгрузка чеков");
            // The title is in row 1, the header labels are in row 3 and row 4 is left blank. Drive
            // numbers go under column 2 and document numbers under column 4, one row per number
            // from row 5.
            sheet.Cell(3, 2).SetValue("ФН №");
            sheet.Cell(3, 4).SetValue("ФД №");
            for (var i = 0; i < fdNumbers.Length; i++)
            {
                sheet.Cell(5 + i, 2).SetValue(Fn);
                sheet.Cell(5 + i, 4).SetValue(fdNumbers[i]);
            }
            workbook.SaveAs(Path.Combine(WorkDir, name));
        }

        [Fact]
        public void Taxcom_LoadsTheShiftsMarks2108AndTheReceiptsArePrinted()
        {
            Start();

            var output = Load("Taxcom", "1\n4\n");

            Assert.Contains("Смена 2, номер документа: 7, ошибка 404", output);
            Assert.Contains("Смена 3, ошибка 404", output);
            Assert.Contains("Смена 4, номер документа: 8 (2/2), Тип: N/A", output);
            // Each entry is fd:need_correction:error_flags:document_status as produced by Flags.
            // fd 7 has no row, which matches the 404 reported for document 7 of shift 2.
            Assert.Equal("1:0:0:0,2:1:1:1,3:1:1:1,4:1:1:1,5:0:0:0,6:1:1:1,8:0:0:0", Flags());
            Assert.Equal("0001234567012345", Sql("SELECT kkt_reg_number FROM documents WHERE fd_number = 2"));

            Load("Taxcom", "1\n2\n");
            // Loading shifts 1 and 2 a second time keeps the seven rows listed above, so reloading
            // does not duplicate documents.
            Assert.Equal(7, Number("SELECT COUNT(*) FROM documents"));

            // Among documents 1 to 6, the ones needing correction are 2, 3, 4 and 6, which gives
            // four correction receipts; fd 8 lies outside the range.
            var (printOutput, printed) = Print(Enqueue(1, 6));
            Assert.Contains("Будет распечатано чеков коррекции: 4", printOutput);
            Assert.Contains("65631=Сахар, кг; 65632=90; 65633=0.5; 65634=45", printed);
            Assert.Contains("1192=2100000003; 65545=8", printed);
        }

        [Fact]
        public void Taxcom_2108CheckTakesOnlyIncomeReceiptsOfFfd12()
        {
            var adapter = new TaxcomAdapter();
            DocumentInfoResponse Document(string sales) => JsonConvert.DeserializeObject<DocumentInfoResponse>(
                "{\"document\": {\"1209\": 4, \"1037\": \"12345\", \"1059\": " + sales + "}}");
            var income = new ShortDocumentInfo { DocumentType = 3, AccountingTypeNum = 1 };
            // The second sale has no 2108 key at all, whereas a 2108 of 0 counts as present, as
            // the single-sale case below shows.
            var lacking = "[{\"1030\": \"a\", \"2108\": 0}, {\"1030\": \"b\"}]";

            var flagged = adapter.ProcessRawDocument(income, Document(lacking));
            Assert.Equal((1, (int)ErrorFlags.ErrorUnit2108, (int)Status.Error), (flagged.NeedCorrection, flagged.ErrorFlags, flagged.DocumentStatus));
            // The 1037 value "12345" comes back left-padded with zeros to 16 digits.
            Assert.Equal("0000000000012345", flagged.KktRegNumber);

            Assert.Equal(0, adapter.ProcessRawDocument(income, Document("[{\"1030\": \"a\", \"2108\": 0}]")).NeedCorrection);
            var expenditure = new ShortDocumentInfo { DocumentType = 3, AccountingTypeNum = 3 };
            Assert.Equal((int)Status.Success, adapter.ProcessRawDocument(expenditure, Document(lacking)).DocumentStatus);
        }

        [Fact]
        public void Kontur_LoadsEachDayAndClassesReceiptsByTheOperatorsFiles()
        {
            Start();
            KonturFile("kontur-success.xlsx", 101, 103, 104);
            KonturFile("kontur-failed.xlsx", 102, 104);

            Load("KonturOfd", "2024-03-01\n2024-03-02\n");

            // 101 and 103 are in the success file and need no correction. 102 is in the failed
            // file, needs correction and carries error_flags 2, not the 1 that Taxcom sets.
            Assert.Equal("101:0:0:0,102:1:2:1,103:0:0:0", Flags());
            Assert.Equal("2024-03-01 18:45:00", Sql("SELECT date_time FROM documents WHERE fd_number = 102"));
            var sale = Invariant(102).Sales[0];
            Assert.Equal((4, 1), (sale.ItemCategory, sale.TransferType));
            Assert.Equal(60000, Invariant(102).NonCashSum);

            // With 104 in both files the load stops with an error. After the rewrite puts 104 in
            // neither file, the load aborts as well, and the count staying at 3 shows that neither
            // aborted load stored anything.
            Assert.Contains("Документ с номером 104 не может быть одновременно в двух xlsx файлах!", Load("KonturOfd", "2024-03-03\n2024-03-03\n"));
            KonturFile("kontur-success.xlsx", 101, 103);
            KonturFile("kontur-failed.xlsx", 102);
            Assert.Contains("Документ с номером 104 не найден в xlsx-выгрузке! Операция прервана", Load("KonturOfd", "2024-03-03\n2024-03-03\n"));
            Assert.Equal(3, Number("SELECT COUNT(*) FROM documents"));
        }

        [Fact]
        public void TaxcomAndKontur_LogInAgainWhenTheServerNoLongerKnowsTheirSession()
        {
            Start();
            KonturFile("kontur-success.xlsx", 101, 102, 103);
            KonturFile("kontur-failed.xlsx");
            Load("Taxcom", "1\n1\n");
            Load("KonturOfd", "2024-03-01\n2024-03-01\n");

            // The new server instance knows none of the earlier tokens, so the next loads can
            // succeed only by logging in again.
            RestartServer();

            Assert.Contains("Авторизация пройдена успешно\n  Смена 2, номер документа: 4", Load("Taxcom", "2\n2\n"));
            Assert.Contains("Авторизация пройдена успешно", Load("KonturOfd", "2024-03-02\n2024-03-02\n"));
            Assert.Equal(8, Number("SELECT COUNT(*) FROM documents"));
        }
    }
}
