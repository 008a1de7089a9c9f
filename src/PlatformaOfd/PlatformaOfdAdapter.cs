using Correction.Db;
using Correction.Helpers;
using Correction.Kontur;
using Correction.Logger;
using Correction.Ofd;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Correction.PlatformaOfd
{
    public class PlatformaOfdAdapter : BaseOfdAdapter
    {
        /// <summary>
        /// Loads receipts of a date-time range window by window, then classes them by the
        /// operator's status list of the same window.
        /// </summary>
        public override async Task LoadCheques()
        {
            var (dateFrom, dateTo) = Utils.ReadDateTimeInterval();
            Log.Info($"Загружаем чеки с интервалом {Utils.DateTimeToString(dateFrom)} - {Utils.DateTimeToString(dateTo)}");
            Log.Info($"Регистрационный номер ККТ: {Config.Instance.KktRegNumber}");

            foreach (var (windowFrom, windowTo) in GetRequestWindows(dateFrom, dateTo, Config.Instance.PlatformaOfdRequestRangeInHours))
            {
                List<ReceiptDto> receipts = await PlatformaOfdApi.Instance.GetReceipts(windowFrom, windowTo);
                Log.Info($"Загружены чеки [{Utils.DateTimeToString(windowFrom)} - {Utils.DateTimeToString(windowTo)}] ({receipts.Count})");
                await PauseAfterRequest();

                int counter = 0;
                // Запускаем транзакцию SQLite. Для ускорения записи при большом количестве документов.
                var transaction = Database.Instance.StartNewTransaction();
                try
                {
                    foreach (var receipt in receipts.OrderBy(receipt => receipt.FiscalDocumentNumber))
                    {
                        counter++;

                        // Статус документа станет известен из списка статусов ниже
                        var isNewDocument = !Database.Instance.CheckDocumentExistsByFpd(receipt.Fpd);
                        if (isNewDocument)
                            Database.Instance.AddPlatformaOfdDocument(transaction, receipt,
                                new ProcessedDocumentInfo { DocumentStatus = (int)AppDocumentStatus.DocumentStateUnknown });

                        Console.ForegroundColor = isNewDocument ? ConsoleColor.White : ConsoleColor.DarkGray;
                        Console.WriteLine($" [{counter}/{receipts.Count}] [{Utils.DateTimeToString(receipt.ReceiptDate)}], " +
                                          $"cмена {receipt.ShiftNumber}, ФД: {receipt.FiscalDocumentNumber} " +
                                          $"тип: {KonturOfdAdapter.OperationTypeToString(receipt.OperationType)}, ФПД={receipt.Fpd}");
                    }
                }
                finally
                {
                    Database.Instance.CommitTransaction(transaction);
                }

                var statuses = await PlatformaOfdApi.Instance.GetReceiptStatuses(windowFrom, windowTo);
                await PauseAfterRequest();
                foreach (var status in statuses.Receipts)
                {
                    var (errorFlags, needCorrection, documentStatus) = ClassifyStatus(status);
                    Database.Instance.PlatformaOfdSetDocumentStatus(status.Document.Fpd.ToString(CultureInfo.InvariantCulture),
                        errorFlags, needCorrection, (int)documentStatus);
                }
            }

            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Splits the range into windows of the given hours that meet without overlap (the API
        /// takes whole seconds); the whole range is one window when hours is not above 0.
        /// </summary>
        public static IEnumerable<(DateTime, DateTime)> GetRequestWindows(DateTime dateFrom, DateTime dateTo, int hours)
        {
            if (hours <= 0)
            {
                yield return (dateFrom, dateTo);
                yield break;
            }

            for (var windowFrom = dateFrom; windowFrom <= dateTo; windowFrom = windowFrom.AddHours(hours))
            {
                var windowTo = windowFrom.AddHours(hours).AddSeconds(-1);
                yield return (windowFrom, windowTo < dateTo ? windowTo : dateTo);
            }
        }

        /// <summary>
        /// "OK" needs no correction; any other status does, flagged 2108 when a message names that
        /// tag, else as failed upload to the tax service.
        /// </summary>
        public static (int errorFlags, int needCorrection, Status status) ClassifyStatus(ShortReceiptWithStatusDto receiptStatus)
        {
            if (receiptStatus.Status == "OK")
                return (0, 0, Status.Success);

            var errorFlags = receiptStatus.Messages != null && receiptStatus.Messages.Any(message => message.Tag == 2108)
                ? ErrorFlags.ErrorUnit2108
                : ErrorFlags.UploadToFnsFailed;
            return ((int)errorFlags, 1, Status.Error);
        }

        private static async Task PauseAfterRequest()
        {
            if (Config.Instance.PlatformaOfdApiRequestDelay > 0)
                await Utils.PauseWithProgressBar(Config.Instance.PlatformaOfdApiRequestDelay);
        }
    }
}
