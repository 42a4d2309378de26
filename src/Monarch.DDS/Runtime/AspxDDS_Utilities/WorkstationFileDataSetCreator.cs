/*
 * Scans the raw text of an .aspx page with regular expressions and turns its Dds server tags into
 * a DataSet, after first stripping <%-- --%> server comments. A DdsFile tag sets the out ccsid.
 * Each DdsRecord tag adds a table named by its FormatName and copies the attributes it recognises
 * into table extended properties. Each DdsCharField, DdsDecField or DdsDateTimeField tag between a
 * record's opening and closing tags adds a column whose extended properties give type, size and
 * direction. The tag prefix is not checked, and a tag matches only when every attribute it has is
 * quoted.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using CYRIVO.VisualRPG.Runtime;


namespace CYRIVO.Runtime
{
    /// <summary>
    /// Reads the Dds server controls of an .aspx display page into a DataSet: one table a record format,
    /// its columns the record's fields, carrying the extended properties that WingsRecordFormat reads.
    /// </summary>
    public class WorkstationFileDataSetCreator
    {
        // DdsRecord attribute -> table property, as WingsRecordFormat.getFormatProps reads them
        private static readonly Dictionary<string, string> recordProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ReturnsSameData", "returndata" },
            { "EraseFormats", "erase" },
            { "ResponseIndicators", "responseinds" },
            { "SubfileName", "sflctl" },
            { "ClearRecords", "sflclr" },
            { "DisplayRecords", "sfldsp" },
            { "DisplayFields", "sfldspctl" },
            { "InitFields", "sflinz" },
            { "InitNotActive", "sflrna" },
            { "SubfilePageStr", "sflpag" },
            { "SubfileSizeStr", "sflsiz" },
            { "IsSubfile", "issubfile" },
            { "NextChanged", "sflnxtchg" },
            { "ProgramQueue", "sflpgmq" },
            { "ProgramQLen", "programqlen" },
            { "ParentFormat", "parentformat" },
            { "ChildFormats", "childformats" }
        };

        /// <summary>
        /// Lazy .*? with Singleline removes each server comment on its own, including multi-line
        /// ones, so a field commented out this way is never seen.
        /// </summary>
        private static readonly Regex serverComment = new Regex(@"<%--.*?--%>", RegexOptions.Singleline);
        /// <summary>
        /// Group 1 is '/' for a closing tag, group 2 the name after the prefix, group 3 the whole
        /// attribute text, and group 4 '/' for a self-closing tag. For example, &lt;dds:DdsRecord
        /// FormatName="SFL1" /&gt; gives group 2 DdsRecord and group 4 '/'.
        /// </summary>
        private static readonly Regex serverTag = new Regex(@"<(/?)\w+:(\w+)((?:\s+[\w:.-]+\s*=\s*(?:""[^""]*""|'[^']*'))*)\s*(/?)>");
        /// <summary>
        /// Group 2 holds a double-quoted value and group 3 a single-quoted one, and the value text
        /// is kept as written.
        /// </summary>
        private static readonly Regex tagAttribute = new Regex(@"([\w:.-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')");

        public DataSet GetAspxDataSet(string aspxText, string aspxFilePath, out int ccsid, OpenAccessDspF handler)
        {
            // Text passed by the caller takes precedence, and the file is read only when aspxText
            // is null.
            if (aspxText == null) aspxText = File.ReadAllText(aspxFilePath);
            aspxText = serverComment.Replace(aspxText, "");

            ccsid = 0;
            DataSet dataSet = new DataSet();
            DataTable record = null;

            foreach (Match tag in serverTag.Matches(aspxText))
            {
                string tagName = tag.Groups[2].Value.ToLowerInvariant();
                // Closing tags other than DdsRecord are ignored. Closing a record clears it, so
                // later field tags attach to nothing.
                if (tag.Groups[1].Value == "/")
                {
                    if (tagName == "ddsrecord") record = null;
                    continue;
                }

                Dictionary<string, string> attrs = getAttributes(tag.Groups[3].Value);
                switch (tagName)
                {
                    case "ddsfile":
                        // A missing CCSID gives 0, a non-numeric one makes Convert.ToInt32 throw
                        // FormatException, and a later DdsFile tag overwrites an earlier one.
                        ccsid = Convert.ToInt32(getAttr(attrs, "CCSID", "0"));
                        break;
                    case "ddsrecord":
                        // A repeated FormatName makes Tables.Add throw DuplicateNameException.
                        record = dataSet.Tables.Add(getAttr(attrs, "FormatName", null));
                        foreach (var attr in attrs)
                        {
                            string keyword;
                            // Attributes not in recordProps, such as runat, are dropped. Values
                            // stay strings, so IsSubfile="True" is stored as issubfile "True".
                            if (recordProps.TryGetValue(attr.Key, out keyword)) record.ExtendedProperties[keyword] = attr.Value;
                        }
                        // A self-closing record has no body, so it gets no fields.
                        if (tag.Groups[4].Value == "/") record = null;
                        break;
                    case "ddscharfield":
                    case "ddsdecfield":
                    case "ddsdatetimefield":
                        // Field tags found outside an open record are skipped.
                        if (record != null) addField(record, tagName, attrs);
                        break;
                }
            }
            return dataSet;
        }

        private static void addField(DataTable record, string tagName, Dictionary<string, string> attrs)
        {
            // A FieldName repeated within one record makes Columns.Add throw
            // DuplicateNameException.
            DataColumn col = record.Columns.Add(getAttr(attrs, "FieldName", null));
            PropertyCollection props = col.ExtendedProperties;

            // Usage defaults to Both, stored as InputOnly|OutputOnly = 2|4 = 6. "Input" gives 2
            // and "Output" gives 4, and any other text also gives 6.
            FieldUsages direction = FieldUsages.InputOnly | FieldUsages.OutputOnly;
            switch (getAttr(attrs, "Usage", "Both").ToLowerInvariant())
            {
                case "input": direction = FieldUsages.InputOnly; break;
                case "output": direction = FieldUsages.OutputOnly; break;
            }
            props["direction"] = ((int)direction).ToString();
            setProperty(props, "messageId", attrs, "MessageId");

            switch (tagName)
            {
                case "ddscharfield":
                    props["fieldType"] = "Char";
                    setProperty(props, "length", attrs, "Length");
                    setProperty(props, "dbcsType", attrs, "DbcsType");
                    setProperty(props, "dbcsByteLen", attrs, "DbcsByteLen");
                    break;
                case "ddsdecfield":
                    // Type text is kept, defaulting to Zoned. Length becomes precision and
                    // Decimals becomes scale, so Length="7" Decimals="2" gives precision 7 and
                    // scale 2.
                    props["fieldType"] = getAttr(attrs, "Type", "Zoned");
                    setProperty(props, "precision", attrs, "Length");
                    setProperty(props, "scale", attrs, "Decimals");
                    break;
                default:
                    // Only DdsDateTimeField tags reach here. Type defaults to Date and DateFormat
                    // to ISO.
                    props["fieldType"] = getAttr(attrs, "Type", "Date");
                    props["dateTimeSubType"] = getAttr(attrs, "DateFormat", "ISO");
                    break;
            }
        }

        /// <summary>
        /// When the attribute is absent the property stays unset rather than empty, so a reader can
        /// tell absent apart from empty.
        /// </summary>
        private static void setProperty(PropertyCollection props, string keyword, Dictionary<string, string> attrs, string attrName)
        {
            string value = getAttr(attrs, attrName, null);
            if (value != null) props[keyword] = value;
        }

        private static Dictionary<string, string> getAttributes(string attrsText)
        {
            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match attr in tagAttribute.Matches(attrsText))
            {
                // Lookups ignore case, and a repeated attribute keeps its last value.
                attrs[attr.Groups[1].Value] = attr.Groups[2].Success ? attr.Groups[2].Value : attr.Groups[3].Value;
            }
            return attrs;
        }

        private static string getAttr(Dictionary<string, string> attrs, string attrName, string defaultValue)
        {
            string value;
            return attrs.TryGetValue(attrName, out value) ? value : defaultValue;
        }
    }
}
