/*
 * Runs the program's local menu jobs on receipts written by TestApp.Seed rather than downloaded:
 * the startup upgrade, status reports, queueing, export, printing on the register, and resolving
 * an interrupted print. Seed gives each receipt one item of 10050 paid in cash, shown as 100.5,
 * and a fiscal sign of "40000" plus its fd number. So fd 1 appears as 400001 in the export, in tag
 * 1192 and in the SetStatusInProgress calls. Printing goes through AtolCashRegister, and the Print
 * helper reads back what the register's journal file gained.
 */
using System.IO;
using System.Text.RegularExpressions;
using Correction.Atol;
using Correction.Db;
using Correction.Helpers;
using Xunit;
using static Correction.Tests.TestApp;

namespace Correction.Tests
{
    public class LocalJobsTests
    {
        [Fact]
        public void Start_RerunsOnExistingFileAddsRegisterNumberAndFindsAnotherDrive()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", true, false));
            // With the column dropped, the start steps run again on the existing file have to add
            // it back and fill it. The row then holds 0001234567012345, the KktRegId that Seed
            // stored.
            Sql("ALTER TABLE documents DROP COLUMN kkt_reg_number");

            var database = new Database();
            database.Initialize();
            database.UpdateScript1();

            Assert.Equal("0001234567012345", Sql("SELECT kkt_reg_number FROM documents"));
            // Every row carries Fn, which the configured serial numbers include. After the UPDATE,
            // drive 1111 is not among them, so a mismatch is reported.
            Assert.False(Database.Instance.ContainsMismatchedRecords(Config.Instance.FnSerialNumbers));
            Sql("UPDATE documents SET fn_serial_number = '1111'");
            Assert.True(Database.Instance.ContainsMismatchedRecords(Config.Instance.FnSerialNumbers));
        }

        [Fact]
        public void GeneralAndQueueStatus_CountOperatorStatusesAndQueueOnlyFailedDocuments()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", false, false), (2, 1, "2024-03-01T10:05:00", true, false),
                (3, 2, "2024-03-02T09:00:00", true, false));

            // Of the three seeded documents only fd 1 did not fail, which gives 1 not needing
            // correction and 2 needing it, both still unqueued.
            var general = Run("OutputGeneralStatus", "");
            Assert.Contains("Всего документов: 3", general);
            Assert.Contains("не нужен чек коррекции: 1", general);
            Assert.Contains("нужен чек коррекции: 2", general);
            Assert.Contains("не поставлены в очередь: 2", general);

            var queue = Enqueue(1, 3);
            var status = Run("OutputQueueStatus", $"{queue}\n");
            Assert.Contains($"Сформирована очередь N{queue}. Всего документов в очереди: 2", status);
            Assert.Contains("не напечатан чек коррекции: 2", status);

            Assert.Contains("Не найдены документы для очереди N77", Run("OutputQueueStatus", "77\n"));
        }

        /// <summary>
        /// Each input picks a range mode and its bounds, then confirms with y. Bounds 2 and 2 in
        /// the first mode give 3 and 4, the failed documents of shift 2. The times 10:00 to 10:05
        /// give only 2, because fd 1 at 10:00 did not fail. fd bounds 1 to 3 give 2 and 3 for the
        /// same reason.
        /// </summary>
        [Theory]
        [InlineData("1\n2\n2\n", "3,4")]
        [InlineData("2\n2024-03-01 10:00:00\n2024-03-01 10:05:00\n", "2")]
        [InlineData("3\n1\n3\n", "2,3")]
        public void Enqueue_TakesTheRangeOfFailedDocumentsOfTheDrive(string range, string expected)
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", false, false), (2, 1, "2024-03-01T10:05:00", true, false),
                (3, 2, "2024-03-01T11:00:00", true, false), (4, 2, "2024-03-02T09:00:00", true, false));

            var output = Run("EnqueueCheques", range + "y\n");

            Assert.Contains("Сформирована очередь N1.", output);
            Assert.Equal(expected, Sql("SELECT group_concat(fd_number) FROM (SELECT fd_number FROM documents WHERE queue_number = 1 ORDER BY fd_number)"));
        }

        [Fact]
        public void Export_WritesTheQueueAndNeverOverwritesAFile()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", true, false));
            var queue = Enqueue(1, 1);
            var path = Path.Combine(WorkDir, "queue.txt");
            // The path must be free beforehand, because the job refuses to write over an existing
            // file, as the second run below shows.
            File.Delete(path);

            Run("OutputToFile", $"{queue}\n{path}\n");
            var text = File.ReadAllText(path);
            Assert.Contains("Коррекция прихода\nТип коррекции: самостоятельная коррекция\nКассир: Иванов И.И.\n", text);
            Assert.Contains("Дата совершения корректируемого расчета: 2024-03-01\n", text);
            Assert.Contains("Дополнительный реквизит кассового чека (1192): 400001\n", text);
            // Seed's 10050 for both price and sum is printed as 100.5, with quantity 1 printed as
            // 1.0.
            Assert.Contains("Кофе\n100.5 x 1.0 == 100.5\n", text);
            Assert.Contains("ИТОГО: 100.5\nНаличные: 100.5\n", text);

            Assert.Contains("Файл уже существует", Run("OutputToFile", $"{queue}\n{path}\n"));
            Assert.Equal(text, File.ReadAllText(path));
        }

        [Fact]
        public void Print_PutsEachDocumentOnTheRegisterAndCompletesIt()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", true, false), (2, 1, "2024-03-01T10:05:00", true, false));
            var (output, printed) = Print(Enqueue(1, 2));

            Assert.Equal(2, Regex.Matches(output, "Успешно распечатан чек коррекции").Count);
            // Each printed receipt adds a journal line that starts with its number and FPD. The
            // second match is compared with fd 2's row, which must then hold both values.
            var receipts = Regex.Matches(printed, @"^Receipt (\d+) FPD (\d+)", RegexOptions.Multiline);
            Assert.Equal(2, receipts.Count);
            Assert.Contains("1021=Иванов И.И.", printed);
            Assert.Matches("1055=2; 1173=0; 1174=[0-9A-F]+; 1187=Москва, ул. Тверская, 1; 1192=400001; 65545=7", printed);
            Assert.Contains("1212=1; 1214=4; 2108=0; 65569=6; 65631=Кофе; 65632=100.5; 65633=1; 65634=100.5", printed);
            Assert.Contains("Payment 65564=0; 65565=100.5", printed);
            Assert.Equal(2, Number("SELECT COUNT(*) FROM documents WHERE document_status = @s", ("@s", (int)AppDocumentStatus.CorrectionCompleted)));
            Assert.Equal(long.Parse(receipts[1].Groups[1].Value), Number("SELECT correction_fd_number FROM documents WHERE fd_number = 2"));
            Assert.Equal(receipts[1].Groups[2].Value, Sql("SELECT correction_fpd FROM documents WHERE fd_number = 2"));
        }

        [Fact]
        public void Print_RefusedByTheRegisterStopsTheRunAndLeavesTheDocumentQueued()
        {
            Start();
            // fd 1 is underpaid, with 5000 in cash against a total of 10050, so the register
            // refuses it. Printing halts before fd 2 is tried, as its attempt count of 0 shows,
            // and both documents stay Queued.
            Seed((1, 1, "2024-03-01T10:00:00", true, true), (2, 1, "2024-03-01T10:05:00", true, false));
            var (output, printed) = Print(Enqueue(1, 2));

            Assert.Contains("меньше итога чека", output);
            Assert.Contains("Печать чеков остановлена.", output);
            Assert.Equal("", printed);
            Assert.Equal(1, Number("SELECT correction_attemps_count FROM documents WHERE fd_number = 1"));
            Assert.Equal(0, Number("SELECT correction_attemps_count FROM documents WHERE fd_number = 2"));
            Assert.Equal(2, Number("SELECT COUNT(*) FROM documents WHERE document_status = @s", ("@s", (int)AppDocumentStatus.Queued)));
            Assert.Contains("Ошибок печати чека коррекции: 1", Run("OutputGeneralStatus", ""));
        }

        [Fact]
        public void Resolve_CompletesADocumentTheRegisterPrintedAndRequeuesOneItDidNot()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", true, false), (2, 1, "2024-03-01T10:05:00", true, false));
            Enqueue(1, 2);
            AtolCashRegister.Instance.EnsureConnected();
            var (_, number, fpd) = AtolCashRegister.Instance.GetCashRegisterStatus();

            // Marking fd 1 in progress with one below the register's current number makes the
            // resolve job report it printed and store the register's FPD. Marking fd 2 with the
            // current number makes the job report it unprinted and return it to Queued.
            Database.Instance.SetStatusInProgress(Fn, "400001", number - 1, 1);
            Assert.Contains("Чек коррекции был успешно распечатан.", Run("ResolveDocumentInProgress", "", true, false));
            Assert.Equal(fpd, Sql("SELECT correction_fpd FROM documents WHERE fd_number = 1"));

            Database.Instance.SetStatusInProgress(Fn, "400002", number, 1);
            Assert.Contains("Чек коррекции не был распечатан.", Run("ResolveDocumentInProgress", "", true, false));
            Assert.Equal((int)AppDocumentStatus.Queued, Number("SELECT document_status FROM documents WHERE fd_number = 2"));
        }

        [Fact]
        public void ElectronicMode_SendsTheReceiptToTheBuyersAddress()
        {
            Start();
            Seed((1, 1, "2024-03-01T10:00:00", true, false));
            var queue = Enqueue(1, 1);

            // The toggle flips a setting shared by every test, so the finally flips it back even
            // if printing throws.
            Config.Instance.ToggleKktElectronicMode();
            string printed;
            try
            {
                printed = Print(queue).printed;
            }
            finally
            {
                Config.Instance.ToggleKktElectronicMode();
            }

            Assert.Contains("1008=buyer@example.com", printed);
            Assert.Contains("65572=True", printed);
        }
    }
}
