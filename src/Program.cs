/*
 * Runs a console menu for producing correction receipts. Documents are downloaded through an OFD
 * adapter into the database and grouped into numbered queues. A queue can then be written to a
 * text file, or printed one document at a time on the cash register behind AtolCashRegister.
 * Printing keeps a per-document status in the database: a document is marked in progress before
 * the register is driven, then ResolveDocumentInProgress settles it as completed or failed by
 * comparing the register's fiscal document counter with the number saved beforehand. A second
 * thread watches for Ctrl+P and flips the paper/electronic mode kept in Config, the same switch as
 * menu option 8.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Correction.Atol;
using Correction.Db;
using Correction.Exception;
using Correction.Helpers;
using Correction.Logger;
using Correction.Ofd;
using Newtonsoft.Json;

namespace Correction
{
    class Program
    {
        /// <summary>
        /// Отображает текущий статус всех документов
        /// </summary>
        private static void OutputGeneralStatus()
        {
            // All counters come from the database in one call; the indented lines are printed as a
            // breakdown of the line above them, and the error count is shown separately from that
            // breakdown.
            var counters = Database.Instance.GetGeneralStatus();

            Log.Info("Статус чеков:");
            Log.Info($"Всего документов: {counters.TotalDocumentsCount}, их них");
            Log.Info($"  - статус неизвестен: {counters.UnknownCount}");
            Log.Info($"  - не нужен чек коррекции: {counters.ValidDocumentsCount}");
            Log.Info($"  - нужен чек коррекции: {counters.NeedCorrectionCount}, из них:");
            Log.Info($"    - не поставлены в очередь: {counters.NotQueuedCount}");
            Log.Info($"    - поставлены в очередь: {counters.QueuedCount}");
            Log.Info($"    - напечатан чек коррекции: {counters.CorrectionCompletedCount}");

            Log.Info($"Ошибок печати чека коррекции: {counters.CorrectionErrorCount}");

        }

        /// <summary>
        /// Отображает текущий статус указанной очереди
        /// </summary>
        private static void OutputQueueStatus()
        {
            Console.Write("Укажите номер очереди: ");
            // NumberStyles.Number with the invariant culture accepts surrounding spaces, a sign
            // and comma group separators, so " 1,000 " parses as 1000.
            var queueNumber = int.Parse(Console.ReadLine(), NumberStyles.Number,
                CultureInfo.InvariantCulture);

            ShowQueueStatus(queueNumber);
        }

        /// <summary>
        /// Отображает текущий статус указанной очереди
        /// </summary>
        /// <param name="queueNumber">Номер очереди</param>
        private static void ShowQueueStatus(int queueNumber)
        {
            var counters = Database.Instance.GetQueueStatus(queueNumber);

            // A queue number with no documents, including one that was never created, reports an
            // error instead of a row of zero counters.
            if (counters.TotalDocumentsCount > 0)
            {
                Log.Info($"Сформирована очередь N{queueNumber}. Всего документов в очереди: {counters.TotalDocumentsCount}");
                Log.Info($" - не напечатан чек коррекции: {counters.QueuedCount}");
                Log.Info($" - чек коррекции печатается: {counters.CorrectionInProgressCount}");
                Log.Info($" - напечатан чек коррекции: {counters.CorrectionCompletedCount}");
                Log.Info($"Ошибок печати чека коррекции: {counters.CorrectionErrorCount}");
            }
            else
                Log.Error($"Не найдены документы для очереди N{queueNumber}", false);
        }

        /// <summary>
        /// Выгружает чеки из указанной очереди в файл
        /// </summary>
        private static void OutputToFile()
        {
            Console.Write("Номер очереди: ");
            var queueNumber = int.Parse(Console.ReadLine(), NumberStyles.Number,
                CultureInfo.InvariantCulture);

            Console.Write("Укажите имя файла: ");
            var path = Console.ReadLine();

            // An existing file is never overwritten; the user must pick the menu option again and
            // give another name.
            if (File.Exists(path))
            {
                Console.WriteLine("Файл уже существует. Попробуйте начать все сначала.");
                return;
            }

            var queuedDocuments = Database.Instance.GetQueuedDocuments(queueNumber);

            // The file is created here; disposing the writer at the end of the using block flushes
            // everything written to it.
            using (var outputWriter = new StreamWriter(path))
            {
                foreach (var document in queuedDocuments)
                {
                    // Each record keeps its receipt as JSON, which is parsed for every record in
                    // the queue before any of the checks below.
                    var invariantDocument =
                        JsonConvert.DeserializeObject<InvariantDocument>(document.InvariantDocument);

                    if (document.NeedCorrection == 0)
                    {
                        // не требуется печати чека коррекции - исходный чек был без ошибок
                        continue;
                    }

                    // Only income and income return get a block; any other value, such as the code
                    // for expenditure, writes a single error line for that record and skips the
                    // rest of it.
                    if (document.AccountingType == (int)AccountingType.Income)
                        outputWriter.Write("Коррекция прихода\n");
                    else if (document.AccountingType == (int)AccountingType.IncomeReturn)
                        outputWriter.Write("Коррекция возврата прихода\n");
                    else
                    {
                        outputWriter.Write($"Некорректное значение AccountingType: {document.AccountingType}\n");
                        continue;
                    }

                    // An unknown reason writes one error line after the heading already written
                    // above, then drops the rest of the record.
                    if (document.CorrectionReason == (int) CorrectionType.ByOwnDecision)
                        outputWriter.Write("Тип коррекции: самостоятельная коррекция\n");
                    else if(document.CorrectionReason == (int) CorrectionType.ByOrderOfTaxAuthorities)
                        outputWriter.Write("Тип коррекции: по предписанию\n");
                    else
                    {
                        outputWriter.Write($"Некорректное значение CorrectionReason: {document.CorrectionReason}\n");
                        continue;
                    }

                    outputWriter.Write("Кассир: " + document.CorrectionCashierName + "\n");
                    outputWriter.Write("ИНН кассира: " + document.CorrectionCashierTaxpayerId + "\n");
                    outputWriter.Write("Дата совершения корректируемого расчета: " +
                                       Utils.DateTimeToDateString(document.CorrectionDocumentDate) + "\n");

                    // A null or empty order number leaves this line out.
                    if (!string.IsNullOrEmpty(document.CorrectionDocumentNumber))
                    {
                        outputWriter.Write("Номер предписания налогового органа: " + document.CorrectionDocumentNumber + "\n");
                    }

                    // A TaxationSystem of zero or less counts as not set, and no line is written
                    // for it.
                    if (invariantDocument.TaxationSystem > 0)
                    {
                        outputWriter.Write("Система налогообложения: " +
                                           Utils.TaxationSystemToString(invariantDocument.TaxationSystem) + "\n");
                    }

                    outputWriter.Write("Место расчетов: " + invariantDocument.SettlementAddress + "\n");
                    outputWriter.Write("Дополнительный реквизит кассового чека (1192): " + document.Fpd + "\n");
                    foreach (var sale in invariantDocument.Sales)
                    {
                        outputWriter.Write("----------------\n");
                        outputWriter.Write($"{sale.ItemName}\n");
                        // Price and Cost are whole minor units divided by 100m, so a stored price
                        // of 12345 prints as 123.45. Amount is printed as stored.
                        outputWriter.Write($"{sale.Price / 100m} x {sale.Amount} == {sale.Cost / 100m}\n");
                        // TaxSum is not divided; it is only formatted with two decimals.
                        outputWriter.Write($"{Utils.TaxIdToString(sale.TaxId)}     {sale.TaxSum:0.00}\n");
                        outputWriter.Write(
                            $"Признак предмета расчета (1212): {sale.ItemCategory} ({Utils.ItemCategoryToString(sale.ItemCategory)})\n");
                        outputWriter.Write(
                            $"признак способа расчета (1214): {sale.TransferType} ({Utils.TransferTypeToString(sale.TransferType)})\n");
                        outputWriter.Write(
                            $"Мера количества предмета расчета (2108): {sale.Unit} ({Utils.UnitToString(sale.Unit)})\n");
                    }

                    outputWriter.Write("----------------\n");
                    outputWriter.Write($"ИТОГО: {invariantDocument.TotalSum / 100m}\n");
                    // A payment kind is only written when its sum is positive, so a cash-only
                    // receipt shows just the Наличные line.
                    if (invariantDocument.CashSum > 0)
                        outputWriter.Write($"Наличные: {invariantDocument.CashSum / 100m}\n");
                    if (invariantDocument.NonCashSum > 0)
                        outputWriter.Write($"Безналичные: {invariantDocument.NonCashSum / 100m}\n");
                    if (invariantDocument.PrepaymentSum > 0)
                        outputWriter.Write($"Предоплата: {invariantDocument.PrepaymentSum / 100m}\n");
                    if (invariantDocument.CreditSum > 0)
                        outputWriter.Write($"Кредит: {invariantDocument.CreditSum / 100m}\n");
                    if (invariantDocument.ConsiderationSum > 0)
                        outputWriter.Write($"Встречное представление: {invariantDocument.ConsiderationSum / 100m}\n");
                    outputWriter.Write("\n");
                    // Blank lines and a row of asterisks separate one record's block from the
                    // next.
                    outputWriter.Write("******************************************************************************\n");
                    outputWriter.Write("\n");
                }

                Console.WriteLine($"Файл {path} записан.");
            }
        }

        /// <summary>
        /// Печатает чеки указанной очереди
        /// </summary>
        private static async Task PrintCheques()
        {
            var atol = AtolCashRegister.Instance;
            // If the register cannot be reached, nothing is asked and nothing is printed.
            if (!atol.EnsureConnected())
                return;

            Log.InfoNoCr("Номер очереди: ");
            var queueNumber = int.Parse(Console.ReadLine(), NumberStyles.Number,
                CultureInfo.InvariantCulture);

            // A document left in progress, for example by a run that stopped mid-print, is settled
            // as completed or failed before the queue is read, with each step logged.
            ResolveDocumentInProgress(true, out _);

            var documents = Database.Instance.GetQueuedDocuments(queueNumber);
            var documentsCount = documents.Count;

            // An empty queue or an unknown queue number ends the operation here.
            if (documentsCount == 0)
            {
                Log.Error("Нет документов для печати", false);
                return;
            }

            Log.InfoNoCr($"Будет распечатано чеков коррекции: {documentsCount}. Продолжить? [Y/N]: ");

            string key;
            // Any answer other than y or n, in either letter case, is ignored and read again; the
            // prompt itself is not shown again.
            while (true)
            {
                key = Console.ReadLine().ToLower();
                if (key == "n" || key == "y")
                    break;
            }

            if (key == "n")
            {
                Log.Error("Операция отменена", false);
                return;
            }

            // счетчик чеков - для пауз между чеками
            var documentCount = 0;

            // Текстовое описание находящейся в обработке группы документов для лога
            string documentInfoStr;

            // Each document is handled in turn: check the shift, mark the document in progress
            // with the register's current fiscal document number, print it, then settle its status
            // from the counter.
            foreach (var document in documents)
            {
                documentCount++;

                var interactiveResolve = false;

                (int ShiftStatus, int FdNumber, string Fpd) status;
                try
                {
                    // The register is queried before every document. A shift that is not open, or
                    // a query that throws, stops the whole run before this document is marked in
                    // progress.
                    status = atol.GetCashRegisterStatus();
                    if (status.ShiftStatus != (int)Atol.ShiftStatus.Open)
                    {
                        Log.Error("Статус смены: " + Utils.ShiftStateToString(status.ShiftStatus) + ". Продолжение невозможно.", false);
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Log.Error("Ошибка: " + e.Message, false);
                    break;
                }

                try
                {
                    // status.FdNumber is the register's counter before printing. It is stored with
                    // the in-progress status, and ResolveDocumentInProgress later compares the
                    // register's new FdNumber against the document's CorrectionFdNumberBefore.
                    Database.Instance.SetStatusInProgress(document.FnFactoryNumber,
                        document.Fpd, status.FdNumber, status.ShiftStatus);

                    PrintCorrectionCheque(document);
                }
                catch (System.Exception e)
                {
                    documentInfoStr = $"[{documentCount}/{documentsCount}] смена {document.ShiftNumber}, "
                            + $"номер документа: {document.FdNumber}, " +
                            "ФПД(исходный чек)=" + document.Fpd;

                    Log.Error(documentInfoStr + " Ошибка: " + e.Message, false);
                    Log.Error("Пытаемся восстановить статус чека коррекции", false);

                    // A print exception does not decide the outcome. It only makes the resolution
                    // below log its steps, and the document still ends as completed if the
                    // register's counter advanced.
                    interactiveResolve = true;
                }

                bool isFailed;
                try
                {
                    // Resolution runs after every document, whether printing threw or not, so its
                    // in-progress status is settled before the next document is marked.
                    var newFpd = ResolveDocumentInProgress(interactiveResolve, out isFailed);

                    documentInfoStr = $"[{documentCount}/{documentsCount}] смена {document.ShiftNumber}, "
                                      + $"номер документа: {document.FdNumber}, " +
                                      "ФПД(исходный чек)=" + document.Fpd + ", ФПД=" + newFpd;

                    // isFailed is set only when the counter did not move, and then the remaining
                    // documents are not attempted.
                    if (isFailed)
                    {
                        Log.Error("Печать чеков остановлена.", false);
                        // прекратить печать остальных чеков
                        break;
                    }

                    Log.Success(documentInfoStr + " Успешно распечатан чек коррекции", false);
                }
                catch (System.Exception e)
                {
                    Log.Error("Ошибка: " + e.Message + ". Печать чеков остановлена.", false);

                    // прекратить печать остальных чеков
                    break;
                }

                // выполнить паузу
                foreach (var pauseEach in Config.Instance.Pauses.Keys.OrderByDescending(ch => ch))
                {
                    if (Config.Instance.Pauses.TryGetValue(pauseEach, out var pauseValue))
                    {
                        // Pause keys are tried from largest to smallest, and only the first key
                        // that divides the running count pauses. With pauses {10: a, 50: b},
                        // document 50 waits b, document 20 waits a, and document 25 does not
                        // pause.
                        if (documentCount % pauseEach == 0)
                        {
                            await Utils.PauseWithProgressBar(pauseValue);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one correction receipt to the register: open it with the stored document data, add
        /// each sale in order, then close it with the totals. Any exception from the register
        /// propagates to PrintCheques, which then resolves the status interactively.
        /// </summary>
        private static void PrintCorrectionCheque(ProcessedDocumentInfo document)
        {
            var atol = AtolCashRegister.Instance;
            var invariantDocument =
                JsonConvert.DeserializeObject<InvariantDocument>(document.InvariantDocument);

            atol.ChequeOpen(document, invariantDocument);
            foreach (var sale in invariantDocument.Sales)
            {
                atol.ChequeAppendSalesPosition(sale);

            }
            atol.ChequeClose(invariantDocument);
        }

        /// <summary>
        /// Обновляет статус документа, находящегося в обработке
        /// Следить за статусом печати чеков важно, так-как ошибки печати чеков не возвращаются по АПИ
        /// </summary>
        /// <param name="interactive">Выполнить проверки статуса и запросить у пользователя, можно ли
        /// обновить статус</param>
        /// <returns>ФПД обработанного документа</returns>
        public static string ResolveDocumentInProgress(bool interactive, out bool isFailed)
        {
            // isFailed stays false on every early return, so an unreachable register or having no
            // document in progress is not reported as a failed print.
            isFailed = false;

            var atol = AtolCashRegister.Instance;
            if (!atol.EnsureConnected())
                return string.Empty;

            // Only a single in-progress document is looked up; PrintCheques settles each document
            // before marking the next one.
            var document = Database.Instance.GetDocumentInProgress();

            if (document == null)
            {
                if (interactive)
                    Log.Info("Нет документов в статусе InProgress");
                return string.Empty;
            }

            if (interactive)
                Log.Info("Есть документ в статусе InProgress: ФПД=" + document.Fpd +
                         ".");

            var status = atol.GetCashRegisterStatus();

            if (interactive)
                Log.Info("Пытаемся обновить статус...");

            // For example, if the number saved before printing was 120 and the register now
            // reports 121, the receipt was issued, and 121 is stored with the register's Fpd. If
            // the register still reports 120, the document is marked failed.
            if (status.FdNumber > document.CorrectionFdNumberBefore)
            {
                // Чек коррекции был успешно распечатан
                // ФН выдал номер фискального документа бо́льший, чем ранее, когда нам был выдан номер ФД
                if (interactive)
                    Log.Info("Чек коррекции был успешно распечатан.");

                Database.Instance.SetStatusCompleted(document.FnFactoryNumber,
                    document.Fpd, status.FdNumber, status.Fpd);
            }
            else
            {
                // чек не был распечатан
                if (interactive)
                    Log.Info("Чек коррекции не был распечатан.");

                Database.Instance.SetStatusFailed(document.FnFactoryNumber,
                    document.Fpd);

                isFailed = true;
            }

            // The register's current Fpd is returned even when the document was marked failed;
            // PrintCheques only uses it in its log line.
            return status.Fpd;
        }

        /// <summary>
        /// The values are the numbers the user types. Main prints the menu and dispatches with the
        /// same casts, so renumbering a member changes the menu and the switch together.
        /// </summary>
        private enum NavigateOptions
        {
            ShowGeneralStatus = 1,
            ShowQueueStatus = 2,
            DownloadCheques = 3,
            EnqueueCheques = 4,
            OutputChequesToFile = 5,
            PrintCheques = 6,
            ResolveDocumentInProgress = 7,
            ChangeKktIsElectronicMode = 8,
            Exit = 9
        }

        /// <summary>
        /// Поток для обработки сочетаний клавиш
        /// </summary>
        static void KeyboardThread()
        {
            // The loop never ends, and a thread created with new Thread is a foreground thread, so
            // the process ends only through Environment.Exit in Main.
            while (true)
            {
                // Console.In holds this lock while a line is read, so keys typed at a prompt are
                // left to that prompt.
                lock (Console.In)
                {
                    if (Console.KeyAvailable)
                    {
                        // ReadKey(true) consumes the key without echoing it, so any key other than
                        // Ctrl+P read here is discarded.
                        var key = Console.ReadKey(true);

                        // Проверяем Ctrl+P
                        if (key.Key == ConsoleKey.P && (key.Modifiers & ConsoleModifiers.Control) != 0)
                        {
                            // This flips the same setting as menu option 8.
                            Config.Instance.ToggleKktElectronicMode();
                        }
                    }
                }

                // The lock is released between 50 ms polls, so a pending ReadLine can take the
                // console.
                Thread.Sleep(50);
            }
        }

        static async Task Main(string[] args)
        {
            // Поток обработки клавиш
            var keyboardThread = new Thread(KeyboardThread);
            keyboardThread.Start();

            Log.Info("Утилита для печати чеков коррекции");

            // The database is prepared before any query: Initialize, then UpdateScript1, then the
            // checks below, which go through Database.Instance.
            var database = new Database();
            database.Initialize();
            database.UpdateScript1();

            // Проверяем, проблемы в данных БД не связаны с изменением списка ФН в конфиге
            if (Database.Instance.ContainsMismatchedRecords(Config.Instance.FnSerialNumbers))
            {
                // If the database reports records that do not match the configured
                // FnSerialNumbers, the program waits for a key and exits with code -1 before the
                // menu is ever shown.
                Log.Error("База данных содержит несовместимые данные! Продолжение невозможно", false);
                Console.ReadKey();
                Environment.Exit(-1);
            }

            while (true)
            {
                Log.InfoConsole("===============================");

                Log.InfoConsole((int)NavigateOptions.ShowGeneralStatus + " - Отобразить общий статус");
                Log.InfoConsole((int)NavigateOptions.ShowQueueStatus + " - Отобразить статус очереди");
                Log.InfoConsole((int)NavigateOptions.DownloadCheques + " - Получить чеки из ОФД");
                Log.InfoConsole((int)NavigateOptions.EnqueueCheques + " - Сформировать очередь для чеков коррекции");
                Log.InfoConsole((int)NavigateOptions.OutputChequesToFile + " - Записать чеки из очереди в файл");
                Log.InfoConsole((int)NavigateOptions.PrintCheques + " - Распечатать чеки из очереди");
                Log.InfoConsole((int)NavigateOptions.ResolveDocumentInProgress + " - Проверка недопечатанного чека");
                // The mode label is read from Config on every redraw, so a Ctrl+P toggle shows up
                // the next time the menu is printed.
                Log.InfoConsole((int)NavigateOptions.ChangeKktIsElectronicMode + " - Изменить режим работы (бумажный/электроный чек). " +
                                "Сейчас: " + Utils.ElectronicModeToString(Config.Instance.KktIsElectronicMode));
                Log.InfoConsole((int)NavigateOptions.Exit + " - Выход");
                
                Log.InfoConsole("===============================");

                var option = Utils.ReadIntInput("Выберите вариант: ");
                // A number outside 1–9 matches no case, and the menu is drawn again.
                switch (option)
                {
                    case (int) NavigateOptions.Exit:
                        // Environment.Exit ends the process, including the keyboard thread, so the
                        // break after it is never reached.
                        Environment.Exit(0);
                        break;
                    case (int) NavigateOptions.ShowGeneralStatus:
                        OutputGeneralStatus();
                        break;
                    case (int) NavigateOptions.ShowQueueStatus:
                        OutputQueueStatus();
                        break;
                    case (int)NavigateOptions.DownloadCheques:
                        await DownloadCheques();
                        break;
                    case (int)NavigateOptions.EnqueueCheques:
                        EnqueueCheques();
                        break;
                    case (int)NavigateOptions.OutputChequesToFile:
                        OutputToFile();
                        break;
                    case (int)NavigateOptions.PrintCheques:
                        await PrintCheques();
                        break;
                    case (int) NavigateOptions.ResolveDocumentInProgress:
                        ResolveDocumentInProgress(true, out _);
                        break;
                    case (int)NavigateOptions.ChangeKktIsElectronicMode:
                        Config.Instance.ToggleKktElectronicMode();
                        break;
                }
            }
        }

        private static async Task DownloadCheques()
        {
            // The adapter kind comes from Config.Ofd. Download errors are logged and control
            // returns to the menu.
            var ofdAdapter = OfdAdapterFactory.Create(Config.Instance.Ofd);
            try
            {
                await ofdAdapter.LoadCheques();
            }
            catch (HttpResponseException e)
            {
                // An HttpResponseException is reported by its HTTP status code and reason phrase;
                // any other exception is reported by its message.
                Log.Error($"Ошибка при получении чеков: {e.Response.StatusCode}({e.Response.ReasonPhrase})", false);
            }
            catch (System.Exception e)
            {
                Log.Error("Ошибка при получении чеков: " + e.Message, false);
            }
        }

        private static void EnqueueCheques()
        {
            Log.Info("Сформировать очередь для печати чеков коррекции");
            Log.Info("  1 - по интервалу номеров смен");
            Log.Info("  2 - по интервалу дат и времени");
            Log.Info("  3 - по интервалу номеров документов");

            var method = Utils.ReadIntInput("Выберите вариант: ");
            int shiftNumberBegin = 0;
            int shiftNumberEnd = 0;
            var dateTimeBegin = new DateTime();
            var dateTimeEnd = new DateTime();
            // Options 1 and 3 both fill shiftNumberBegin and shiftNumberEnd, so for option 3 those
            // variables hold document numbers. The method value passed to EnqueueCorrectionCheques
            // selects which meaning applies. Dates that are not used stay at DateTime.MinValue.
            switch (method)
            {
                case 1:
                    (shiftNumberBegin, shiftNumberEnd) = Utils.ReadShiftNumbers();
                    break;
                case 2:
                    (dateTimeBegin, dateTimeEnd) = Utils.ReadDateTimeInterval();
                    break;
                case 3:
                    (shiftNumberBegin, shiftNumberEnd) = Utils.ReadDocumentNumbers();
                    break;
                // Any other choice returns without asking for the fiscal drive and without
                // enqueueing anything.
                default:
                    return;
            }

            var fn = Utils.InputFnNumber();

            // The correction reason, order number and cashier are taken from Config rather than
            // asked for; they are only shown here for confirmation.
            Log.Info("Тип коррекции: " + Config.Instance.CorrectionReasonStr);
            Log.Info("Номер документа: " + Config.Instance.CorrectionDocumentNumber);
            Log.Info("Кассир: " + Config.Instance.CorrectionCashierName);
            Log.Info("ИНН Кассира: " + Config.Instance.CorrectionCashierTaxpayerId);
            Log.Info("ФН: " + fn);

            Log.InfoNoCr("Все верно? [Y/N]: ");
            string key;
            while (true)
            {
                key = Console.ReadLine().ToLower();
                if (key == "n" || key == "y")
                    break;
            }

            // Answering n returns to the menu with nothing queued.
            if (key == "Y" || key == "y")
            {
                // The database returns the number of the new queue, and its counters are shown
                // right away.
                int queueNumber = Database.Instance.EnqueueCorrectionCheques(
                    method, 
                    shiftNumberBegin, shiftNumberEnd, dateTimeBegin, dateTimeEnd, 
                    fn, 
                    Config.Instance.CorrectionReason, Config.Instance.CorrectionDocumentNumber,
                    Config.Instance.CorrectionCashierName, Config.Instance.CorrectionCashierTaxpayerId
                );
                ShowQueueStatus(queueNumber);
            }
        }
    }
}
