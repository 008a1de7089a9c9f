/*
 * Reads two named columns from the first worksheet of an Excel workbook into a set of (text,
 * integer) pairs. It finds both header cells with a case-insensitive scan of the top-left block of
 * the sheet. It then reads every row from two below the header row down to the last used row.
 */
using Correction.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Correction.Helpers
{
    public class ClosedXMLHelper
    {
        /// <summary>
        /// The result holds only distinct pairs, because Tuple compares by value: two rows with the
        /// same text and number add one entry. The count logged at the end is that distinct count,
        /// not the row count.
        /// </summary>
        public static HashSet<Tuple<string, int>> ReadColumnData(string fileName, string columnName1, string columnName2)
        {
            var result = new HashSet<Tuple<string, int>>();
            Log.Info($"Загружаем файл {fileName}...");

            using (var workbook = new ClosedXML.Excel.XLWorkbook(fileName))
            {
                var worksheet = workbook.Worksheet(1); // Assuming we are working with the first worksheet

                int foundCount = 0;
                int columnNum1 = 0;
                int columnNum2 = 0;
                int headerRow = 1;

                // Find the header row within the first 10 rows and exit early if found
                for (int row = 1; row <= 10 && foundCount < 2; row++)
                {
                    // The scan covers rows 1–10 and columns 1–50, and a header outside that block
                    // is not found. The outer loop stops only after it finishes the row where the
                    // second match occurred.
                    for (int col = 1; col <= 50; col++)
                    {
                        string value = worksheet.Cell(row, col).GetValue<string>();
                        if (value.Equals(columnName1, StringComparison.OrdinalIgnoreCase))
                        {
                            columnNum1 = col;
                            foundCount++;
                            // headerRow keeps the row of the latest match, and data reading is
                            // aligned to that row.
                            headerRow = row;
                        }
                        else if (value.Equals(columnName2, StringComparison.OrdinalIgnoreCase))
                        {
                            columnNum2 = col;
                            foundCount++;
                            headerRow = row;
                        }
                    }
                }

                if (foundCount < 2)
                {
                    throw new FormatException("One or both column headers not found in the specified range.");
                }

                // Read data from the columns until the last row
                int lastUsedRow = worksheet.LastRowUsed().RowNumber();
                // For example, headers on row 3 give data rows 5 through LastRowUsed, so row 4 is
                // never read.
                for (int currentRow = headerRow + 2; currentRow <= lastUsedRow; currentRow++) // Start reading two rows below the header row
                {
                    // Read data
                    var value1 = worksheet.Cell(currentRow, columnNum1).GetValue<string>();
                    var value2 = worksheet.Cell(currentRow, columnNum2).GetValue<int>();
                    result.Add(new Tuple<string, int>(value1, value2));
                }

                Log.Info($"файл загружен. Найдено чеков: {result.Count}");

                return result;
            }
        }
    }
}
