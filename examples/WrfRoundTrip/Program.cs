/*
 * Builds the .wrf for one display page through WingsRecordFormat.CreateWrfFile, then reloads the
 * file, checks that its Layout's Sha1 attribute equals a freshly computed ComputeSha value, and
 * loads the Layout's FormatProps back into a DataSet to print each format's fields. Arguments
 * after the page path become a case-insensitive map from format name to level id. When there are
 * no such arguments, the map stays null and the last CreateWrfFile argument is false. Exit code 2
 * means no arguments, 1 means BadRecordNameException was thrown, and 0 means the run finished.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Xml.Linq;

using CYRIVO.Runtime;


namespace WrfRoundTrip
{
    /// <summary>
    /// Makes the .wrf of a display page, as its host does, and reads it back.
    /// Usage: WrfRoundTrip page.aspx [FORMAT=LEVELID ...]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: WrfRoundTrip <page.aspx> [FORMAT=LEVELID ...]");
                return 2;
            }
            string aspxFilePath = args[0];

            Dictionary<string, string> formatLevelIds = null;
            for (int i = 1; i < args.Length; i++)
            {
                // Splits at the first '=' only, so "REC1=AB=C" maps REC1 to "AB=C". An argument
                // without '=' maps to an empty level id, and a repeated format name keeps its last
                // value.
                string[] pair = args[i].Split(new char[] { '=' }, 2);
                if (formatLevelIds == null) formatLevelIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                formatLevelIds[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            try
            {
                WingsRecordFormat.CreateWrfFile(aspxFilePath, null, formatLevelIds, File.GetLastWriteTimeUtc(aspxFilePath), 0, formatLevelIds != null);
            }
            catch (BadRecordNameException)
            {
                Console.Error.WriteLine("A format of " + aspxFilePath + " has no format level among those given.");
                return 1;
            }

            string wrfPath = aspxFilePath + ".wrf";
            XElement layout = XDocument.Load(wrfPath).Root.Element("Layout");
            // A mismatch is only reported, and the exit code still stays 0.
            bool signed = WingsRecordFormat.ComputeSha(layout) == (string)layout.Attribute("Sha1");
            Console.WriteLine(wrfPath + ": Sha1 " + (signed ? "matches" : "does NOT match") + " its Layout");

            DataSet dataSet = new DataSet();
            Dictionary<string, string> responseIndTemplates;
            WingsRecordFormat.LoadDataSet(dataSet, layout.Element("FormatProps").ToString(), out responseIndTemplates, true);
            foreach (DataTable table in dataSet.Tables)
            {
                Console.WriteLine("Format " + table.TableName);
                foreach (DataColumn col in table.Columns)
                {
                    // Skips the '*'-prefixed bookkeeping columns that the tests show LoadDataSet
                    // appending after the real fields.
                    if (col.ColumnName[0] == '*') continue;
                    Console.WriteLine("  " + col.ColumnName + " " + col.ExtendedProperties["fieldType"] + " direction " + col.ExtendedProperties["direction"]);
                }
                // The tests show templates keyed by the upper-cased format name, one for each
                // table LoadDataSet creates.
                Console.WriteLine("  response indicators " + responseIndTemplates[table.TableName]);
            }
            return 0;
        }
    }
}
