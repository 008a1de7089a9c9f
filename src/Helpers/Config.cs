/*
 * Loads the program's settings once from appSettings into a process-wide singleton of read-only
 * properties, grouped per data source and for the cash register. The constructor runs when
 * Config.Instance is initialized. It checks a few keys and ends the process if the fiscal drive
 * number is absent. Afterwards only the electronic-receipt flag changes, through
 * ToggleKktElectronicMode or its public setter.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Correction.Helpers
{
    public class Config
    {
        // Методы ОФД, которые будут использованы для загрузки ФД
        public string Ofd { get; }
        
        // Серийные номера ФН (номер одной или двух кассовых машин, можно разделить запятой без пробелов, или номер учетного аккаута ОФД)
        public string[] FnSerialNumbers { get; }

        // Или рег. номер касс
        public string KktRegNumber { get; }

        // Свойства, описывающие вид пользовательских реквизитов
        public int CorrectionReason { get; }
        public string CorrectionReasonStr { get; }
        public string CorrectionDocumentNumber { get; }
        public string CorrectionCashierName { get; }
        public string CorrectionCashierTaxpayerId { get; }

        // TAXCOM API (https://api-doc.taxcom.ru/docs/api-ofd/v.3.2/)
        public string TaxcomApiBaseUrl { get; }
        public string TaxcomIntegratorId { get; }
        public string TaxcomLogin { get; }
        public string TaxcomPassword { get; }

        // PLATFORMA OFD API
        public string PlatformaOfdApiBaseUrl { get; }
        public string PlatformaOfdToken { get; }
        public string PlatformaOfdCsvDir { get; }
        public int PlatformaOfdApiRequestDelay { get; }
        public int PlatformaOfdRequestRangeInHours { get; }

        // KONTUR OFD API		
        public string KonturOfdSuccessXlsxFile { get; }
        public string KonturOfdFailedXlsxFile { get; }
        public string KonturOfdApiBaseAuthUrl { get; }
        public string KonturOfdApiBaseUrl { get; }
        public string KonturOfdLogin { get; }
        public string KonturOfdPassword { get; }
        public string KonturOfdApiKey { get; }
        public string KonturOfdOrganizationInn { get; }
        public int KonturOfdApiRequestDelay { get; }

        // Кассовый аппарат (подключен к АТОЛ ONLINE)
        public string KktConnectionString { get; }
        /// <summary>
        /// Starts false, so receipts are printed on paper until the flag is toggled.
        /// </summary>
        public bool KktIsElectronicMode { get; set; } = false;
        public string KktElectronicAddr { get; }
        /// <summary>
        /// Pause settings keyed by the number at the end of each KKT_Pause_Each_ key; the
        /// constructor shows how they are parsed.
        /// </summary>
        public Dictionary<int, int> Pauses { get; }

        /// <summary>
        /// Переключение печати чека
        /// </summary>
        public void ToggleKktElectronicMode()
        {
            if (KktIsElectronicMode)
            {
                Logger.Log.Success("Установлен режим печати: на чековой ленте", false);
                KktIsElectronicMode = false;
            }
            else
            {
                // Switching on is refused when no address is configured: an error is logged and
                // the flag stays false. Switching off always succeeds.
                if (!string.IsNullOrEmpty(KktElectronicAddr))
                {
                    KktIsElectronicMode = true;
                    Logger.Log.Success($"Установлен режим печати: электронный чек. Реквизит 1008 (электронный адрес): \"{KktElectronicAddr}\"", false);
                }
                else
                {
                    Logger.Log.Error("Ошибка! Не задан электронный адрес (KKT_Electronic_Addr)", false);
                }
            }
        }

        #region Создание экземпляра
        /// <summary>
        /// This is a static field initializer, so any exception from the constructor reaches
        /// callers as a TypeInitializationException on first use of Config.
        /// </summary>
        public static Config Instance = new Config();

        /// <summary>
        /// Reads each value by its appSettings key. A missing string key leaves its property null,
        /// while a missing numeric key becomes 0 through Convert.ToInt32.
        /// </summary>
        private Config()
        {
            var appSettings = ConfigurationManager.AppSettings;
            Ofd = appSettings["Ofd"];

            var fnSerialNumbers = appSettings["FnSerialNumber"];
            // Splits on commas and trims each part, so "A, B" yields ["A", "B"]; the result is
            // null when the key is absent.
            FnSerialNumbers = fnSerialNumbers?.Split(',').Select(s => s.Trim()).ToArray();
            KktRegNumber = appSettings["KKT_Reg_Number"];

            // If the value is absent or empty, prints an error, waits for a key press and exits
            // the process with code -1, so nothing after this runs.
            if (string.IsNullOrEmpty(fnSerialNumbers))
            {
                Console.WriteLine("Ошибка: не указан серийный номер ФН [FnSerialNumber]");
                Console.ReadKey();
                Environment.Exit(-1);
            }

            // A non-numeric value makes Convert.ToInt32 throw before the switch below is reached.
            CorrectionReason = Convert.ToInt32(appSettings["Correction_Reason"]);
            // Only the strings "0" and "1" are accepted; any other value, including an absent key,
            // throws ArgumentOutOfRangeException.
            CorrectionReasonStr = appSettings["Correction_Reason"] switch
            {
                "0" => "самостоятельная",
                "1" => "по предписанию",
                _ => throw new ArgumentOutOfRangeException("Correction_Reason"),
            };
            CorrectionDocumentNumber = appSettings["Correction_Document_Number"];
            CorrectionCashierName = appSettings["Correction_Cashier_Name"];
            CorrectionCashierTaxpayerId = appSettings["Correction_Cashier_TaxpayerId"];

            TaxcomApiBaseUrl = appSettings["Taxcom_ApiBaseUrl"];
            TaxcomIntegratorId = appSettings["Taxcom_IntegratorId"];
            TaxcomLogin = appSettings["Taxcom_Login"];
            TaxcomPassword = appSettings["Taxcom_Password"];

            PlatformaOfdApiBaseUrl = appSettings["PlatformaOfd_ApiBaseUrl"];
            PlatformaOfdToken = appSettings["PlatformaOfd_Token"];
            PlatformaOfdCsvDir = appSettings["PlatformaOfd_Csv_Dir"];
            PlatformaOfdApiRequestDelay = Convert.ToInt32(appSettings["PlatformaOfd_Api_Request_Delay"]);
            PlatformaOfdRequestRangeInHours = Convert.ToInt32(appSettings["PlatformaOfd_Request_Range_In_Hours"]);

            KonturOfdSuccessXlsxFile = appSettings["KonturOfd_Success_Xlsx_File"];
            KonturOfdFailedXlsxFile = appSettings["KonturOfd_Failed_Xlsx_File"];
            KonturOfdApiBaseAuthUrl = appSettings["KonturOfd_ApiBaseAuthUrl"];
            KonturOfdApiBaseUrl = appSettings["KonturOfd_ApiBaseUrl"];
            KonturOfdLogin = appSettings["KonturOfd_Login"];
            KonturOfdPassword = appSettings["KonturOfd_Password"];
            KonturOfdApiKey = appSettings["KonturOfd_ApiKey"];
            KonturOfdOrganizationInn = appSettings["KonturOfd_Organization_Inn"];
            KonturOfdApiRequestDelay = Convert.ToInt32(appSettings["KonturOfd_Api_Request_Delay"]);

            KktConnectionString = appSettings["KKT_Connection_String"];
            KktElectronicAddr = appSettings["KKT_Electronic_Addr"];
            // Each key starting with KKT_Pause_Each_ adds one entry. The text after the last
            // underscore becomes the dictionary key and the setting becomes the value, so
            // KKT_Pause_Each_50 set to 3000 gives Pauses[50] = 3000. A non-integer suffix or value
            // throws FormatException. Two keys with the same number, such as _05 and _5, make
            // ToDictionary throw ArgumentException.
            Pauses = appSettings.AllKeys
                .Where(key => key.StartsWith("KKT_Pause_Each_"))
                .ToDictionary(
                    key => int.Parse(key.Split('_').Last()),
                    key => int.Parse(appSettings[key])
                );
        }
        #endregion
    }
}
