/*
 * Loads Kontur OFD receipts day by day for the organization whose INN matches the configuration.
 * Each receipt is classified by looking up its fiscal drive number and document number pair in two
 * spreadsheet exports, one for successful uploads and one for failed ones. New receipts are stored
 * through Database.AddKonturOfdDocument, with one SQLite transaction per day. A receipt missing
 * from both sheets, or present in both, stops the whole run. OperationTypeToString turns the
 * numeric operation type into the label printed on each console line.
 */
using Correction.Db;
using Correction.Helpers;
using Correction.Logger;
using Correction.Ofd;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Correction.Kontur
{
    /// <summary>
    /// OfdAdapterFactory selects this adapter for the name konturofd; its work is the LoadCheques
    /// override plus a static label helper.
    /// </summary>
    public class KonturOfdAdapter : BaseOfdAdapter
    {
        /// <summary>
        /// The steps run in a fixed order: organization lookup, date range input, both spreadsheet
        /// reads, then for each day from dateFrom to dateTo inclusive one API call, an optional
        /// pause and one database transaction.
        /// </summary>
        public override async Task LoadCheques()
        {
            // Получаем организацию по ИНН из конфигурации
            List<OrganizationResponse> organizations = await KonturOfdApi.Instance.GetOrganizations();
            // The first organization whose Inn equals the configured INN is used; any others with
            // the same INN are ignored.
            OrganizationResponse organization = organizations.FirstOrDefault(org => org.Inn == Config.Instance.KonturOfdOrganizationInn);
            if (organization == null)
            {
                // Nothing has been read from or written to the database yet, so failing here
                // leaves it untouched.
                throw new System.Exception("Огранизация с ИНН " + Config.Instance.KonturOfdOrganizationInn + " не найдена");
            }

            // Получаем интервал дат для обработки
            var (dateFrom, dateTo) = Utils.ReadDateInterval();
            Log.Info($"Загружаем чеки с интервалами дат {dateFrom:yyyy-MM-dd}-{dateTo:yyyy-MM-dd}");
            Log.Info($"Регистрационный номер ККТ: {Config.Instance.KktRegNumber}");

            // Читаем из xlsx документы, для которых была произведена выгрузка в ФНС
            var successDocuments = ClosedXMLHelper.ReadColumnData(Config.Instance.KonturOfdSuccessXlsxFile, "ФН №", "ФД №");

            // Загружаем данные из xlsx-файла по документам, для которых не была произведена выгрузка в ФНС
            var failedDocuments = ClosedXMLHelper.ReadColumnData(Config.Instance.KonturOfdFailedXlsxFile, "ФН №", "ФД №");

            // Цикл по датам
            for (var currentDate = dateFrom.Date; currentDate <= dateTo.Date; currentDate = currentDate.AddDays(1))
            {
                // Получаем документы по дате
                List<Receipt> receipts = await KonturOfdApi.Instance.GetDocuments(organization.Id, currentDate);
                Log.Info($"Загружены чеки [{currentDate:yyyy-MM-dd}] ({receipts.Count})");

                // Ждем с признаком отображения обратного отсчета с прогресс-баром
                if (Config.Instance.KonturOfdApiRequestDelay > 0)
                    await Utils.PauseWithProgressBar(Config.Instance.KonturOfdApiRequestDelay);
                // counter numbers the documents of the current day only, resets for each date, and
                // feeds the [n/total] prefix on the console line.
                int counter = 0;
                // Перебираем документы
                // Запускаем транзакцию SQLite. Для ускорения записи при большом количестве документов.
                var transaction = Database.Instance.StartNewTransaction();
                // The finally block commits even when the loop ends by return or exception, so
                // rows added before that point stay in the database.
                try
                {
                    // Documents are handled in ascending fiscal document number, not in the order
                    // the API returned them.
                    foreach (var document in receipts.OrderBy(receipt => receipt.ReceiptDto.FiscalDocumentNumber))
                    {
                        counter++;

                        // Проверяем, есть ли документ в файлах "не выгруженные"/"выгруженные" из Контур.ОФД
                        var isFailed = failedDocuments.Any(doc => doc.Item1 == document.ReceiptDto.FiscalDriveNumber && doc.Item2 == document.ReceiptDto.FiscalDocumentNumber);
                        var isSuccess = successDocuments.Any(doc => doc.Item1 == document.ReceiptDto.FiscalDriveNumber && doc.Item2 == document.ReceiptDto.FiscalDocumentNumber);

                        // A document absent from both exports ends LoadCheques entirely, so later
                        // days are never fetched.
                        if (!isFailed && !isSuccess)
                        {
                            Log.Error($"Документ с номером {document.ReceiptDto.FiscalDocumentNumber} не найден в xlsx-выгрузке! Операция прервана");
                            return;
                        }

                        // The two sheets must not share a pair; a pair found in both is treated as
                        // fatal, like a missing one.
                        if (isFailed && isSuccess)
                        {
                            Log.Error($"Документ с номером {document.ReceiptDto.FiscalDocumentNumber} не может быть одновременно в двух xlsx файлах! Операция прервана");
                            return;
                        }

                        // Проверяем, требует ли документ корректировку (на основании файлов из Контур.ОФД, сгенерированных ими)
                        int status = isFailed ? (int)Status.Error : (int)Status.Success;
                        // The three values depend on isFailed alone: failed gives Error status,
                        // the UploadToFnsFailed flag and NeedCorrection 1, while success gives
                        // Success, 0 and 0.
                        int errorFlags = isFailed ? (int)ErrorFlags.UploadToFnsFailed : 0;
                        int needCorrection = isFailed ? 1 : 0;
                        var processedDocument = new ProcessedDocumentInfo
                        {
                            DocumentStatus = status,
                            ErrorFlags = errorFlags,
                            NeedCorrection = needCorrection
                        };

                        // A document already stored under the same drive and document number is
                        // left as is, and its stored status is not changed by the current
                        // spreadsheets.
                        var isNewDocument = !Database.Instance.CheckDocumentExistsByDocumentNumber(document.ReceiptDto.FiscalDriveNumber, document.ReceiptDto.FiscalDocumentNumber);
                        if (isNewDocument)
                            Database.Instance.AddKonturOfdDocument(transaction, document.ReceiptDto, processedDocument);

                        // New documents print in White or DarkRed and stored ones in DarkGray or
                        // Red; the second colour of each pair means a correction is needed.
                        Console.ForegroundColor = isNewDocument ? (needCorrection == 0 ? ConsoleColor.White : ConsoleColor.DarkRed) : (needCorrection == 0 ? ConsoleColor.DarkGray : ConsoleColor.Red);
                        var statusMsg = $" [{counter}/{receipts.Count}] [{document.ReceiptDto.DateTime:yyyy-MM-dd HH:mm:ss}], " +
                                        $"cмена {document.ReceiptDto.ShiftNumber}, " + $"ФД: {document.ReceiptDto.FiscalDocumentNumber} " + $"тип: {OperationTypeToString(document.ReceiptDto.OperationType)}, " +
                                        $"ФПД={document.ReceiptDto.FiscalSign}";
                        if (needCorrection != 0)
                            statusMsg += $" Ошибка выгрузки в ФНС!";
                        Console.WriteLine(statusMsg);
                    }
                }
                finally
                {
                    // The commit runs once per day, after every document of that date is handled
                    // or on an early exit.
                    Database.Instance.CommitTransaction(transaction);
                }
            }
        }

        /// <summary>
        /// Maps the numeric operation type to a Russian label; any value outside the four
        /// AccountingType cases prints N/A.
        /// </summary>
        internal static string OperationTypeToString(int accountingType)
        {
            switch (accountingType)
            {
                case (int)AccountingType.Income: return "Приход";
                case (int)AccountingType.IncomeReturn: return "Возврат прихода";
                case (int)AccountingType.Expenditure: return "Расход";
                case (int)AccountingType.ExpenditureReturn: return "Возврат расхода";
                default: return "N/A";
            }
        }
    }
}
