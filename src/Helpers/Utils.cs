/*
 * Static helpers shared by the console tool, in four groups. Date parsing and formatting use fixed
 * "yyyy-MM-dd" based layouts. Typed readers pull values out of Newtonsoft JSON objects: the plain
 * variants throw InvalidOperationException when a key is missing or has the wrong type, and the
 * OrDefault variants return the caller's fallback instead. Lookup methods turn numeric codes into
 * Russian display labels and throw ArgumentOutOfRangeException for any unlisted code. Interactive
 * methods prompt on the console through Log.InfoNoCr, loop until the input parses, draw a timed
 * progress bar, or pick a fiscal drive serial from Config.Instance.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Correction.Exception;
using Correction.Db;
using Correction.Logger;

namespace Correction.Helpers
{
    public class Utils
    {
        /// <summary>
        /// Accepts exactly one of three layouts and nothing looser. A value with a 'T' between date
        /// and time matches the first, a space matches the second, and a bare date matches the
        /// third and gives midnight.
        /// </summary>
        public static DateTime ParseDateTime(string value)
        {
            string[] formats = new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
            // Invariant culture with DateTimeStyles.None means no leading or trailing whitespace
            // and no time-zone suffix is allowed, so a trailing "Z" or a fractional second makes
            // the call throw.
            if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                return result;
            else
                throw new ArgumentException(nameof(value));
        }

        /// <summary>
        /// Преобразует дату и время в строку с форматом даты.
        /// </summary>
        /// <param name="dateTime">Дата и время для преобразования.</param>
        /// <returns>Строка, представляющая дату.</returns>
        public static string DateTimeToDateString(DateTime dateTime)
        {
            // Drops the time part; the result has the same layout as the third format
            // ParseDateTime accepts.
            return dateTime.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Преобразует дату и время в строку с форматом даты и времени.
        /// </summary>
        /// <param name="dateTime">Дата и время для преобразования.</param>
        /// <returns>Строка, представляющая дату и время.</returns>
        public static string DateTimeToString(DateTime dateTime)
        {
            // Produces the same layout as the second format ParseDateTime accepts, so its output
            // can be parsed back.
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Возвращает строку, представляющую интернет-режим.
        /// </summary>
        /// <param name="isElectronicMode">Флаг, указывающий, используется ли интернет-режим.</param>
        /// <returns>Строка, представляющая интернет-режим.</returns>
        public static string ElectronicModeToString(bool isElectronicMode)
        {
            return isElectronicMode ? "электронные чеки" : "бумажные чеки";
        }

        /// <summary>
        /// Retrieves the value associated with the specified key from the JObject .
        /// </summary>
        /// <param name="tags">The JObject containing the key-value pair.</param>
        /// <param name="key">The key to retrieve the value for.</param>
        /// <param name="defaultValue">The default value to return if the key is missing or not an integer</param>
        /// <returns>The integer value associated with the specified key, or the default value if the key is missing or not an integer.</returns>
        public static int GetIntValueOrDefault(JObject tags, string key, int defaultValue)
        {
            // This overload takes a JObject, so calls with a JObject argument bind here rather
            // than to the JToken overload below. Unlike that overload, a numeric string such as
            // "5" is not parsed and yields defaultValue.
            if (tags.ContainsKey(key))
            {
                var value = tags[key];
                // Only a JSON integer literal qualifies; a float like 5.0, a string, a JSON null
                // or a nested object all fall through to the default.
                if (value is JValue token && token.Type == JTokenType.Integer)
                {
                    return token.Value<int>();
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// A non-object source, a missing key or a non-scalar value all end at the throw below.
        /// </summary>
        public static decimal GetDecimalValue(JToken source, string key) {
            if (source is JObject jObject && jObject.ContainsKey(key))
            {
                if (jObject[key] is JValue token)
                {
                    // Only Float and String tokens are read; a JSON integer literal such as 5 is
                    // not a Float token and ends in the exception, while 5.0 returns 5.0.
                    if (token.Type == JTokenType.Float)
                    {
                        return token.Value<decimal>();
                    }
                    else if (token.Type == JTokenType.String)
                    {
                        // NumberStyles.Any with invariant culture allows thousands separators, a
                        // sign and an exponent, so "1,000.5" parses to 1000.5 and "1e3" to 1000.
                        if (decimal.TryParse(token.Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                        {
                            return result;
                        }
                    }
                }
            }
            throw new InvalidOperationException($"The specified key '{key}' does not exist or its value is not a decimal.");
        }

        /// <summary>
        /// Draws a 30-column bar between brackets and fills it with dots in proportion to elapsed
        /// time until pauseValue milliseconds have passed.
        /// </summary>
        public static async Task PauseWithProgressBar(int pauseValue)
        {
            Log.InfoNoCr($"Пауза {pauseValue} мс: [");

            // The cursor position is saved so the closing bracket can be drawn in advance and the
            // dots written from the start of the bar.
            int originalLeft = Console.CursorLeft;
            int originalTop = Console.CursorTop;             
            // Places the closing bracket 30 columns ahead, matching the 30-step scale used for
            // progress below.
            Console.SetCursorPosition(originalLeft + 30, originalTop);
            Console.Write(']');                  
            Console.SetCursorPosition(originalLeft, originalTop);

            var stopwatch = new Stopwatch();
            stopwatch.Restart();
            int lastProgress = 0;

            while (true)
            {
                await Task.Delay(30);
                // Progress is elapsed time scaled to 30 steps; with pauseValue 3000, 1500 ms
                // elapsed gives 15, so 15 dots are on screen.
                int currentProgress = (int)(stopwatch.ElapsedMilliseconds / (double)pauseValue * 30);
                if (currentProgress > lastProgress)
                {
                    // Writes only the new dots since the last check, so the bar grows without
                    // redrawing. The 30 ms delay sets how often it updates.
                    Console.Write(new string('.', currentProgress - lastProgress));
                    lastProgress = currentProgress;
                }
                // Leaves the loop only after the elapsed time exceeds pauseValue, so the pause
                // lasts at least that long plus up to one delay step.
                if (stopwatch.ElapsedMilliseconds > pauseValue) break;
            }
            Log.Info("]");
        }
    

        /// <summary>
        /// Applies the same Float-or-numeric-string rules as GetDecimalValue, but returns
        /// defaultValue wherever that method would throw.
        /// </summary>
        public static decimal GetDecimalValueOrDefault(JToken source, string key, decimal defaultValue)
        {
            if (source is JObject jObject && jObject.ContainsKey(key))
            {
                if (jObject[key] is JValue token)
                {
                    if (token.Type == JTokenType.Float)
                    {
                        return token.Value<decimal>();
                    }
                    else if (token.Type == JTokenType.String)
                    {
                        if (decimal.TryParse(token.Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                        {
                            return result;
                        }
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Accepts a JSON integer or a string that parses as an int. A Float token such as 12.0 is
        /// rejected and ends in the exception.
        /// </summary>
        public static int GetIntValue(JToken source, string key)
        {
            if (source is JObject jObject && jObject.ContainsKey(key))
            {
                if (jObject[key] is JValue token)
                {
                    if (token.Type == JTokenType.Integer)
                    {
                        return token.Value<int>();
                    }
                    else if (token.Type == JTokenType.String)
                    {
                        // NumberStyles.Any permits separators and a decimal point with zero
                        // fraction, so "1,000" gives 1000 and "12.0" gives 12, while "12.5" fails
                        // and falls through to the throw.
                        if (int.TryParse(token.Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out int result))
                        {
                            return result;
                        }
                    }
                }
            }
            throw new InvalidOperationException($"The specified key '{key}' does not exist or its value is not an integer.");
        }

        /// <summary>
        /// This overload is chosen for plain JToken arguments. Unlike the JObject overload above,
        /// it also parses numeric strings.
        /// </summary>
        public static int GetIntValueOrDefault(JToken source, string key, int defaultValue)
        {
            if (source is JObject @object && @object.ContainsKey(key))
            {
                if (@object[key] is JValue token)
                {
                    if (token.Type == JTokenType.Integer)
                    {
                        return token.Value<int>();
                    }
                    else if (token.Type == JTokenType.String)
                    {
                        if (int.TryParse(token.Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out int result))
                        {
                            return result;
                        }
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Only a JSON string qualifies. A number is not converted to text, and a JSON null value
        /// also throws.
        /// </summary>
        public static string GetStringValue(JToken source, string key)
        {
            if (source is JObject @object && @object.ContainsKey(key) && @object[key] is JValue token && token.Type == JTokenType.String)
                return token.Value<string>();
            else
                throw new InvalidOperationException($"The specified key '{key}' does not exist or its value is not a string.");
        }

        /// <summary>
        /// Returns defaultValue, which may be null, for a missing key, a non-string value or a JSON
        /// null.
        /// </summary>
        public static string? GetStringValueOrDefault(JToken source, string key, string? defaultValue)
        {
            if (source is JObject @object && @object.ContainsKey(key) && @object[key] is JValue token && token.Type == JTokenType.String)
                return token.Value<string>();
            else
                return defaultValue;
        }

        /// <summary>
        /// Returns null rather than throwing when the key is absent or holds a non-array value such
        /// as an object or null, so callers must check the result.
        /// </summary>
        public static JArray? GetNestedArray(JObject obj, string key)
        {
            if (obj.ContainsKey(key) && obj[key] is JArray array)
                return array;

            return null;
        }

        /// <summary>
        /// Возвращает строку, представляющую состояние смены по ее номеру.
        /// </summary>
        /// <param name="shiftState">Номер состояния смены.</param>
        /// <returns>Строка, представляющая состояние смены.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер состояния смены выходит за пределы допустимого диапазона.
        /// Допустимый диапазон: 0..2
        /// </exception>
        public static string ShiftStateToString(int shiftState)
        {
            // Matches against the three Defs shift-state constants; any other value throws.
            return shiftState switch
            {
                Defs.ShiftStateClosed => "закрыта",
                Defs.ShiftStateOpen => "открыта",
                Defs.ShiftStateExpired => "смена истекла",
                _ => throw new ArgumentOutOfRangeException(nameof(shiftState))
            };
        }

        /// <summary>
        /// Возвращает строку, представляющую идентификатор НДС по его номеру.
        /// </summary>
        /// <param name="taxId">Номер идентификатора НДС.</param>
        /// <returns>Строка, представляющая идентификатор НДС.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер идентификатора НДС выходит за пределы допустимого диапазона.
        /// Допустимый диапазон: 1..6
        /// </exception>
        public static string TaxIdToString(int taxId)
        {
            return taxId switch
            {
                1 => "НДС 20%",
                2 => "НДС 10%",
                3 => "НДС 20/120",
                4 => "НДС 10/110",
                5 => "НДС 0%",
                6 => "БЕЗ НДС",
                _ => throw new ArgumentOutOfRangeException(nameof(taxId))
            };
        }

        /// <summary>
        /// Возвращает строку, представляющую категорию товара по его номеру.
        /// </summary>
        /// <param name="itemCategory">Номер категории товара.</param>
        /// <returns>Строка, представляющая категорию товара.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер категории товара выходит за пределы допустимого диапазона.
        /// Допустимый диапазон: 1..27, 30..33
        /// </exception>
        public static string ItemCategoryToString(int itemCategory)
        {
            // Codes 28 and 29 are absent from the table, so they throw like any out-of-range
            // value.
            return itemCategory switch
            {
                1 => "ТОВАР",
                2 => "ПОДАКЦИЗНЫЙ ТОВАР",
                3 => "РАБОТА",
                4 => "УСЛУГА",
                5 => "СТАВКА АЗАРТНОЙ ИГРЫ",
                6 => "ВЫИГРЫШ АЗАРТНОЙ ИГРЫ",
                7 => "ЛОТЕРЕЙНЫЙ БИЛЕТ",
                8 => "ВЫИГРЫШ ЛОТЕРЕИ",
                9 => "ПРЕДОСТАВЛЕНИЕ РИД",
                10 => "ПЛАТЕЖ",
                11 => "АГЕНТСКОЕ ВОЗНАГРАЖДЕНИЕ",
                12 => "ВЫПЛАТА",
                13 => "ИНОЙ ПРЕДМЕТ РАСЧЕТА",
                14 => "ИМУЩЕСТВЕННОЕ ПРАВО",
                15 => "ВНЕРЕАЛИЗАЦИОННЫЙ ДОХОД",
                16 => "ИНЫЕ ПЛАТЕЖИ И ВЗНОСЫ",
                17 => "ТОРГОВЫЙ СБОР",
                18 => "КУРОРТНЫЙ СБОР",
                19 => "ЗАЛОГ",
                20 => "РАСХОД",
                21 => "ВЗНОСЫ НА ОБЯЗАТЕЛЬНОЕ ПЕНСИОННОЕ СТРАХОВАНИЕ ИП",
                22 => "ВЗНОСЫ НА ОБЯЗАТЕЛЬНОЕ ПЕНСИОННОЕ СТРАХОВАНИЕ",
                23 => "ВЗНОСЫ НА ОБЯЗАТЕЛЬНОЕ МЕДИЦИНСКОЕ СТРАХОВАНИЕ ИП",
                24 => "ВЗНОСЫ НА ОБЯЗАТЕЛЬНОЕ МЕДИЦИНСКОЕ СТРАХОВАНИЕ",
                25 => "ВЗНОСЫ НА ОБЯЗАТЕЛЬНОЕ СОЦИАЛЬНОЕ СТРАХОВАНИЕ",
                26 => "ПЛАТЕЖ КАЗИНО",
                27 => "ВЫДАЧА ДЕНЕЖНЫХ СРЕДСТВ",
                30 => "АТНМ",
                31 => "АТМ",
                32 => "ТНМ",
                33 => "ТМ",
                _ => throw new ArgumentOutOfRangeException(nameof(itemCategory))
            };
        }

        /// <summary>
        /// Возвращает строку, представляющую тип перевода по его номеру.
        /// </summary>
        /// <param name="transferType">Номер типа перевода.</param>
        /// <returns>Строка, представляющая тип перевода.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер типа перевода выходит за пределы допустимого диапазона.
        /// Допустимый диапазон: 1..7
        /// </exception>
        public static string TransferTypeToString(int transferType)
        {
            return transferType switch
            {
                1 => "ПРЕДОПЛАТА 100%",
                2 => "ПРЕДОПЛАТА",
                3 => "АВАНС",
                4 => "ПОЛНЫЙ РАСЧЕТ",
                5 => "ЧАСТИЧНЫЙ РАСЧЕТ И КРЕДИТ",
                6 => "ПЕРЕДАЧА В КРЕДИТ",
                7 => "ОПЛАТА КРЕДИТА",
                _ => throw new ArgumentOutOfRangeException(nameof(transferType))
            };
        }

        /// <summary>
        /// Возвращает строку, представляющую единицу измерения по ее номеру.
        /// </summary>
        /// <param name="unit">Номер единицы измерения.</param>
        /// <returns>Строка, представляющая единицу измерения.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер единицы измерения выходит за пределы допустимого диапазона.
        /// Библиотечный диапазон: 0...255
        /// Фактический диапазон: 0,10,11,12,20,21,22,30,31,32,40,41,42,50,51,70,71,72,73,80,81,82,83,255
        /// </exception>
        public static string UnitToString(int unit)
        {
            // The codes are sparse and grouped by tens per kind of measure; any gap, such as 1 or
            // 60, throws.
            return unit switch
            {
                0 => "шт.",
                10 => "г",
                11 => "кг",
                12 => "т",
                20 => "см",
                21 => "дм",
                22 => "м",
                30 => "кв. см",
                31 => "кв. дм",
                32 => "кв. м",
                40 => "мл",
                41 => "л",
                42 => "куб. м",
                50 => "кВт · ч",
                51 => "Гкал",
                70 => "сутки",
                71 => "час",
                72 => "мин",
                73 => "с",
                80 => "Кбайт",
                81 => "Мбайт",
                82 => "Гбайт",
                83 => "Тбайт",
                255 => "Другое",
                _ => throw new ArgumentOutOfRangeException(nameof(unit))
            };
        }

        /// <summary>
        /// Возвращает строку, представляющую систему налогообложения по ее номеру.
        /// </summary>
        /// <param name="taxationSystem">Номер системы налогообложения.</param>
        /// <returns>Строка, представляющая систему налогообложения.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Выбрасывается, если переданный номер системы налогообложения выходит за пределы допустимого диапазона.
        /// Допустимый диапазон: 1, 2, 4, 8, 16, 32
        /// </exception>
        public static string TaxationSystemToString(int taxationSystem)
        {
            // Each code is a single bit, so only one system can be described per call; a combined
            // value such as 3 (1 | 2) throws.
            return taxationSystem switch
            {
                1 => "ОСН",
                2 => "УСН доход",
                4 => "УСН доход - расход",
                8 => "ЕНВД",
                16 => "ЕСХН",
                32 => "Патент",
                _ => throw new ArgumentOutOfRangeException(nameof(taxationSystem))
            };
        }

        /// <summary>
        /// Each number comes from ReadIntInput, so each prompt repeats until it parses. The two
        /// values are returned in entry order and are not compared with each other.
        /// </summary>
        public static (int startingShiftNumber, int endingShiftNumber) ReadShiftNumbers()
        {
            int startingShiftNumber = ReadIntInput("Введите номер начальной смены: ");
            int endingShiftNumber = ReadIntInput("Введите номер конечной смены: ");
            return (startingShiftNumber, endingShiftNumber);
        }

        /// <summary>
        /// Reads the two numbers through ReadIntInput in the same way as ReadShiftNumbers,
        /// returning them in entry order.
        /// </summary>
        public static (int startingDocumentNumber, int endingDocumentNumber) ReadDocumentNumbers()
        {
            int startingDocumentNumber = ReadIntInput("Введите начальный номер документа: ");
            int endingDocumentNumber = ReadIntInput("Введите конечный номер документа: ");
            return (startingDocumentNumber, endingDocumentNumber);
        }

        /// <summary>
        /// Each bound goes through ReadDateTimeInput and must match "yyyy-MM-dd HH:mm:ss" exactly
        /// before the next prompt appears.
        /// </summary>
        public static (DateTime, DateTime) ReadDateTimeInterval()
        {
            var startDateTime = ReadDateTimeInput("Введите начальную дату и время (YYYY-MM-DD HH:MM:SS): ");
            var endDateTime = ReadDateTimeInput("Введите конечную дату и время (YYYY-MM-DD HH:MM:SS): ");
            return (startDateTime, endDateTime);
        }

        /// <summary>
        /// Uses ReadDateInput, so only a bare date is accepted despite the prompt text, and both
        /// results carry midnight as their time.
        /// </summary>
        public static (DateTime, DateTime) ReadDateInterval()
        {
            var startDateTime = ReadDateInput("Введите начальную дату и время (YYYY-MM-DD): ");
            var endDateTime = ReadDateInput("Введите конечную дату и время (YYYY-MM-DD): ");
            return (startDateTime, endDateTime);
        }

        public static int ReadIntInput(string prompt)
        {
            // Holds 0 until a conversion succeeds; the value is overwritten on the first success.
            var value = 0;
            
            while (true)
            {
                Log.InfoNoCr(prompt);
                // Any conversion failure, such as empty text, letters or a value beyond int range,
                // is swallowed and the prompt repeats. Convert.ToInt32 returns 0 for a null
                // string, so end of input yields 0 instead of another prompt.
                try { value = Convert.ToInt32(Console.ReadLine()); } catch { continue;}
                break;
            }
            return value;

        }

        public static DateTime ReadDateTimeInput(string prompt)
        {
            string format = "yyyy-MM-dd HH:mm:ss";
            while (true)
            {
                Log.InfoNoCr(prompt);
                var input = Console.ReadLine();
                // The null provider makes parsing use the current culture's format information.
                // DateTimeStyles.None rejects surrounding spaces, so " 2020" style input with a
                // leading blank re-prompts.
                if (DateTime.TryParseExact(input, format, null, DateTimeStyles.None, out var value))
                    return value;
            }
        }

        public static DateTime ReadDateInput(string prompt)
        {
            string format = "yyyy-MM-dd";
            while (true)
            {
                Log.InfoNoCr(prompt);
                var input = Console.ReadLine();
                // Uses the same retry rules as ReadDateTimeInput, but with the date-only format,
                // so the result always has midnight as its time.
                if (DateTime.TryParseExact(input, format, null, DateTimeStyles.None, out var value))
                    return value;
            }
        }

        /// <summary>
        /// Chooses the fiscal drive serial to work with from Config.Instance.FnSerialNumbers,
        /// asking the user only when there is more than one.
        /// </summary>
        public static string InputFnNumber()
        {
            // An empty list stops the caller with a general exception, because there is nothing to
            // choose from.
            if (Config.Instance.FnSerialNumbers.Length == 0) throw new System.Exception("ФН не настроен");

            // With exactly one serial it is returned without any console output.
            if (Config.Instance.FnSerialNumbers.Length == 1) return Config.Instance.FnSerialNumbers[0];

            int selectedIndex;
            // The menu is numbered from 1. With three serials, entering 0 or 4 redisplays the
            // whole list, and entering 2 returns the element at index 1.
            do
            {
                Log.Info("Найдено несколько ФН:");
                for (int i = 0; i < Config.Instance.FnSerialNumbers.Length; i++)
                {
                    Log.Info($"  {i + 1} - {Config.Instance.FnSerialNumbers[i]}");
                }
                selectedIndex = ReadIntInput("Выберите вариант:");
            }
            while (selectedIndex < 1 || selectedIndex > Config.Instance.FnSerialNumbers.Length);
            // Converts the 1-based choice back to an array index. The loop condition guarantees it
            // is in range.
            return Config.Instance.FnSerialNumbers[selectedIndex - 1];
        }                
    }

}
