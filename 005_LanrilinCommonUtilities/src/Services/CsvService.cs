/*
 * Writes any sequence of records to CSV with CsvHelper and returns the whole text, header row
 * included.
 */
using System.Collections;
using System.IO;
using CsvHelper;

namespace Lanrilin.Common.Utilities.Services
{
    public static class CsvService
    {
        public static string ConvertEnumerableToCsvString(IEnumerable enumerable)
        {
            var result = "";
            using (var ms = new MemoryStream())
            {
                using (var sourceReader = new StreamReader(ms))
                using (var sourceWriter = new StreamWriter(ms))
                using (var csvWriter = new CsvWriter(sourceWriter))
                {
                    csvWriter.WriteRecords(enumerable);
                    // Flushing moves buffered text into the memory stream, and rewinding lets the
                    // reader start at the first byte; without both steps the result would be empty
                    // or partial.
                    sourceWriter.Flush();
                    ms.Position = 0;

                    result = sourceReader.ReadToEnd();
                }
            }

            return result;
        }
    }
}
