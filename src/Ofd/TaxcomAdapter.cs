/*
 * Loads Taxcom documents for a range of shift numbers and one FN serial number, both entered by
 * the user. Each shift is paged through TaxcomApi.GetDocuments until a page comes back empty, and
 * each listed document's tags are then fetched with GetDocumentInfo. The document is recorded by
 * Database.AddTaxcomDocument, and ProcessRawDocument derives its status, error flags, correction
 * need and zero-padded KKT number. For new documents only, that result is written back to the
 * database. The Try helpers read values from the tag dictionary, which is keyed by tag number
 * text.
 */
using Correction.Db;
using Correction.Exception;
using Correction.Helpers;
using Correction.Logger;
using Correction.Taxcom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Correction.Ofd
{
    public class TaxcomAdapter : BaseOfdAdapter
    {
        /// <summary>
        /// Walks each shift in the range page by page; an HTTP error on a page ends only the current
        /// shift, one on a document skips only that document, and the next shift still runs.
        /// </summary>
        public override async Task LoadCheques()
        {
            // Получаем номера смен для обработки
            var (shiftNumberFrom, shiftNumberTo) = Utils.ReadShiftNumbers();
            Log.Info($"Загружаем чеки с номерами смен {shiftNumberFrom}-{shiftNumberTo}");

            // Получаем номер ФН
            var fnSerialNumber = Utils.InputFnNumber();
            Log.Info($"Номер ФН: {fnSerialNumber}");

            // Цикл по сменам
            for (var shiftNumber = shiftNumberFrom; shiftNumber <= shiftNumberTo; shiftNumber++)
            {
                // Pages start at 1 and restart for every shift.
                var pageNumber = 1;
                // documentCounter runs across all pages of one shift and is shown against
                // RecordFilteredCount, the shift total.
                var documentCounter = 0;
                while (true)
                {
                    DocumentListResponse documents;

                    try
                    {
                        documents = await TaxcomApi.Instance.GetDocuments(fnSerialNumber, shiftNumber, pageNumber);
                    }
                    catch (HttpResponseException e)
                    {
                        var statusMsg = $"  Смена {shiftNumber}, ошибка {(int)e.Response.StatusCode} " + $"({e.Response.ReasonPhrase})";
                        Log.Error(statusMsg);
                        // The break ends only this shift's page loop; the for loop moves on to the
                        // next shift.
                        break;
                    }

                    // The page number advances before the empty check, so each pass requests the
                    // next page.
                    pageNumber++;

                    // An empty page is the only normal end of a shift's paging.
                    if (documents.Counts.RecordInResponceCount == 0)
                    {
                        break;
                    }

                    foreach (var document in documents.Records)
                    {
                        documentCounter++;
                        // Получаем детальные данные по документу
                        DocumentInfoResponse documentInfo;
                        try
                        {
                            documentInfo = await TaxcomApi.Instance.GetDocumentInfo(fnSerialNumber, document.FdNumber);
                        }
                        catch (HttpResponseException e)
                        {
                            Log.Error($"  Смена {shiftNumber}, номер документа: {document.FdNumber}, ошибка {(int)e.Response.StatusCode} ({e.Response.ReasonPhrase})");
                            // A document whose details fail to load is never stored or processed;
                            // the next document continues.
                            continue;
                        }

                        // Получаем признак "новый документ" сразу, т.к. далее код логического разбора документа
                        // может вносить изменения в таблицу TAXCOM_DOCUMENTS, например, устанавливать код ошибки 2108
                        var isNewDocument = Database.Instance.AddTaxcomDocument(document, documentInfo);

                        // Запускаем логический разбор документа (создание инвариантной структуры, 
                        // определение необходимости корректировки и вычисление аргумента StornoItems)
                        var processedDocumentInfo = ProcessRawDocument(document, documentInfo);

                        // Выводим в консоль результат
                        if (isNewDocument)
                        {
                            // Green or Red marks a document inserted in this run, and the choice
                            // depends on NeedCorrection.
                            Console.ForegroundColor = processedDocumentInfo.NeedCorrection == 0 ? ConsoleColor.Green : ConsoleColor.Red;
                        }
                        else
                        {
                            // Documents stored earlier print in darker colours, but their status
                            // is still computed afresh and shown.
                            Console.ForegroundColor = processedDocumentInfo.NeedCorrection == 0 ? ConsoleColor.DarkGray : ConsoleColor.DarkRed;
                        }

                        var statusMsg = $"  Смена {shiftNumber}, " + $"номер документа: {document.FdNumber} " +
                                        $"({documentCounter}/{documents.Counts.RecordFilteredCount}), " + $"Тип: {AccountingTypeToString(document.AccountingType)}, " + $"ФПД={document.Fpd}";

                        // Из-за отсутствия детального описания в документации Такском по получению информации о товаре (тег 2108)
                        // по Action-кодам, корректировки отмечаются как требующие корректировки, но не выполняются.
                        if ((processedDocumentInfo.ErrorFlags & (int)ErrorFlags.ErrorUnit2108) != 0)
                        {
                            statusMsg += " Ошибка реквизита 2108!";
                        }

                        // Обновление данных в базе данных по докуммнту
                        if (isNewDocument)
                        {
                            // Only new rows get the processed info, so rows stored earlier keep
                            // their old status even if processing would now differ.
                            Database.Instance.UpdateTaxcomProcessedDocumentInfo(document, processedDocumentInfo);
                        }

                        Console.WriteLine(statusMsg);
                    }
                }
            }

            // Each document line leaves its colour set, so White is restored once all shifts are
            // done.
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Looks up the tag by its invariant-culture text, e.g. 1037 becomes "1037"; an absent key
        /// gives null, and a stored value that isn't a string makes the cast throw.
        /// </summary>
        public string TryGetStringValue(IDictionary<string, object> tags, int tagNumber)
        {
            if (tags.TryGetValue(tagNumber.ToString(CultureInfo.InvariantCulture), out var s))
            {
                return (string)s;
            }

            return null;
        }

        public int? TryGetIntValue(IDictionary<string, object> tags, int tagNumber)
        {
            if (tags.TryGetValue(tagNumber.ToString(CultureInfo.InvariantCulture), out var s))
            {
                // Convert.ToInt32 accepts the long that a JSON number usually becomes, or numeric
                // text; a present key whose value is null yields 0 rather than null.
                return Convert.ToInt32(s);
            }

            return null;
        }

        /// <summary>
        /// Turns a tag holding a JSON array into one dictionary per array object, so nested tags
        /// can be read with the same Try helpers.
        /// </summary>
        public List<Dictionary<string, object>> TryGetNestedTags(IDictionary<string, object> tags, int tagNumber)
        {
            // A missing tag or a value that is not a JArray gives null, which callers must tell
            // apart from an empty list.
            if (tags.TryGetValue(tagNumber.ToString(CultureInfo.InvariantCulture), out var s) && s is JArray jArray)
            {
                var result = new List<Dictionary<string, object>>();
                foreach (var innerToken in jArray)
                {
                    // Array elements that are not objects are skipped, so an array without objects
                    // yields an empty list.
                    if (innerToken is JObject jObject)
                    {
                        var d = new Dictionary<string, object>();
                        foreach (var jProperty in jObject.Properties())
                        {
                            d.Add(jProperty.Name, jProperty.Value.ToObject<object>());
                        }
                        result.Add(d);
                    }
                }
                return result;
            }

            return null;
        }

        /// <summary>
        /// Builds the ProcessedDocumentInfo stored for a Taxcom document; only the unit-tag check
        /// decides error flags, status and NeedCorrection, and the raw tags are kept as JSON.
        /// </summary>
        public ProcessedDocumentInfo ProcessRawDocument(ShortDocumentInfo shortDocumentInfo, DocumentInfoResponse documentInfo)
        {
            // Сериализуем документ в инвариантную структуру
            var documentString = JsonConvert.SerializeObject(documentInfo.Tags);

            int? ffdVersion = TryGetIntValue(documentInfo.Tags, TagFfdVersion);

            // The document's own tag 1037 takes priority, and the configured KKT number is the
            // fallback.
            string kktRegNumber = TryGetStringValue(documentInfo.Tags, TagKktRegNumber) ?? Config.Instance.KktRegNumber;

            // The unit check runs only for FFD version value 4, document type 3, and Income or
            // IncomeReturn; a missing version tag makes ffdVersion null and the comparison false.
            var needReceipCheck = ffdVersion == 4 && shortDocumentInfo.DocumentType == 3 &&
                                  (shortDocumentInfo.AccountingTypeNum == (int)AccountingType.Income || shortDocumentInfo.AccountingTypeNum == (int)AccountingType.IncomeReturn);

            var error2108Flag = false;

            if (needReceipCheck)
            {
                // проверка на ошибки 2108 согласно http://kb.taxcom.ru/trogovoe-oborudovanie/3199-tag-2108-ehlektronnyj-chek
                var saleList = TryGetNestedTags(documentInfo.Tags, 1059);
                // When tag 1059 is missing or not an array, no sale line is checked and the
                // document counts as correct.
                if (saleList != null)
                {
                    foreach (var saleItem in saleList)    
                    {
                        // The first sale line without tag 2108 sets the flag and ends the scan;
                        // the tag's value itself is not checked.
                        var unit = TryGetIntValue(saleItem, TagUnit);
                        if (unit == null)
                        {
                            error2108Flag = true;
                            break;
                        }
                    }
                }
            }

            kktRegNumber = kktRegNumber.Trim();
            // Shorter numbers are left-padded with zeros to 16 characters, e.g. "123" becomes
            // "0000000000000123"; longer ones are kept unchanged.
            if (kktRegNumber.Length < RegNumberLength)
                kktRegNumber = kktRegNumber.PadLeft(RegNumberLength, '0');

            // All three derived fields follow error2108Flag: set gives ErrorUnit2108,
            // NeedCorrection 1 and Error status, otherwise 0, 0 and Success.
            return new ProcessedDocumentInfo
            {
                InvariantDocument = documentString,
                ErrorFlags = error2108Flag ? (int)ErrorFlags.ErrorUnit2108 : 0,
                NeedCorrection = error2108Flag ? 1 : 0,
                DocumentStatus = error2108Flag ? (int)Status.Error : (int)Status.Success,
                KktRegNumber = kktRegNumber
            };
        }

        /// <summary>
        /// Matches the textual accounting type exactly and case-sensitively; null or any other text
        /// gives N/A.
        /// </summary>
        private static string AccountingTypeToString(string accountingType)
        {
            switch (accountingType)
            {
                case "Income": return "Приход";
                case "IncomeReturn": return "Возврат прихода";
                case "Expenditure": return "Расход";
                case "ExpenditureReturn": return "Возврат расхода";
                default: return "N/A";
            }
        }

        /// <summary>
        /// Tag read for the FFD version compared with 4 in ProcessRawDocument.
        /// </summary>
        private const int TagFfdVersion = 1209;

        /// <summary>
        /// Tag whose absence in a sale line marks the document as needing correction.
        /// </summary>
        private const int TagUnit = 2108;

        private const int TagKktRegNumber = 1037;

        /// <summary>
        /// Target length for left-padding the KKT registration number.
        /// </summary>
        private const int RegNumberLength = 16;
    }
}
