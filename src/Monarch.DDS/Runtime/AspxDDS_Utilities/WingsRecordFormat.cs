/*
 * Converts display record formats between an ADO.NET DataSet and an XML record-format document. On
 * the write side, GetWrfDoc walks each DataTable (one per format) and the extended properties of
 * each column. It emits Format and Field elements with byte lengths and running input, output and
 * format-buffer offsets, then stores a SHA-1 of the Layout element's children in its Sha1
 * attribute. CreateWrfFile and UpdateWrfFile save the result as the page path plus ".wrf". On the
 * read side, LoadDataSet parses Format elements back into tables whose columns carry the same
 * property keys, adds three '*'-prefixed bookkeeping columns per table, and returns a
 * response-indicator template per format; the writer skips '*' columns, so those never reach the
 * XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;

using CYRIVO.VisualRPG.Runtime;


namespace CYRIVO.Runtime
{
    /// <summary>
    /// Holds no instance state: every member is static and works only on the DataSet, XML text,
    /// document or path passed to it.
    /// </summary>
    public class WingsRecordFormat
    {

        /// <summary>
        /// The numeric values of these members (None 0 through Graphic 5) are what is written to
        /// and read from the DbcsType attribute, so reordering members changes the meaning of
        /// stored documents.
        /// </summary>
        public enum DbcsType
        {
            None,
            Unicode,
            Open,
            Only,
            Either,
            Graphic
        };

        /// <summary>
        /// Written as the Layout element's Version attribute; it is an attribute of Layout, not a
        /// child element, so it does not enter the SHA-1.
        /// </summary>
        private const string wrfVersion = "1.1";

        #region QrnInternals

        /// <summary>
        /// Numeric codes stored in each Field's Type attribute; the writer emits Alpha, Decimal,
        /// Date, Time and Timestamp, and the loader builds columns only for those same five codes.
        /// </summary>
        private enum QrnDatatype
        {
            QrnDatatype_Alpha = 1,           /* Character data... well, this is really CCSID 0 (characters) */
            QrnDatatype_AlphaVarying = 2,     /* Character. */
            QrnDatatype_Unicode = 3,          /* Unicode    */
            QrnDatatype_UnicodeVarying = 4,   /* Unicode    */
            QrnDatatype_Dbcs = 5,            /* Unicode    */
            QrnDatatype_DbcsVarying = 6,     /* Unicode    */
            QrnDatatype_Indicator = 7,       /* Character. */
            QrnDatatype_Decimal = 8,         /* ZONED, PACKED, BINARY or FLOAT. */
            QrnDatatype_Integer = 9,         /* Binary  */
            QrnDatatype_Unsigned = 10,       /* Binary   */
            QrnDatatype_Float = 11,          /* Internal double   */
            QrnDatatype_Date = 12,           /* Date & Time */
            QrnDatatype_Time = 13,           /* Date & Time */
            QrnDatatype_Timestamp = 14,      /* Date & Time */
        } ;

        /// <summary>
        /// Codes stored in a Field's Format attribute; getDtzFormat and getDateFmtTypeString
        /// convert between these and their three-letter names.
        /// </summary>
        private enum QrnDtzFormat
        {
            QrnDtzFormat_ISO = 1, /* ISO format (yyyy-mm-dd | 1.1.1 hh.mm.ss) */
            QrnDtzFormat_USA = 2, /* USA format (mm/dd/yyyy)                  */
            QrnDtzFormat_EUR = 3, /* EUR format (dd.mm.yyyy)                  */
            QrnDtzFormat_JIS = 4, /* JIS format (yyyy-mm-dd)                  */
            QrnDtzFormat_YMD = 5, /* YMD format (yy/mm/dd)                    */
            QrnDtzFormat_MDY = 6, /* MDY format (mm/dd/yy)                    */
            QrnDtzFormat_DMY = 7, /* DMY format (dd/mm/yy)                    */
            QrnDtzFormat_JUL = 8, /* JUL format (yy/ddd)                      */
            QrnDtzFormat_HMS = 9  /* HMS format (hh:mm:ss)                    */
        } ;

        #endregion QrnInternals

        /// <summary>
        /// Template of 100 'x' characters, one per indicator position 0 to 99;
        /// MakeResponseIndTemplate copies it to mark positions, and returns this same shared string
        /// when no indicators are listed.
        /// </summary>
        static readonly string StarDontCareInd = new string('x', 100);

        /// <summary>
        /// The match is case-sensitive and any other text, including null or lower case, falls back
        /// to ISO; for example "DMY" gives 7 while "dmy" gives ISO.
        /// </summary>
        private static QrnDtzFormat getDtzFormat( string datetimeFormat)
        {
            switch (datetimeFormat)
            {
                case "ISO":
                    return QrnDtzFormat.QrnDtzFormat_ISO;
                case "USA":
                    return QrnDtzFormat.QrnDtzFormat_USA;
                case "EUR":
                    return QrnDtzFormat.QrnDtzFormat_EUR;
                case "JIS":
                    return QrnDtzFormat.QrnDtzFormat_JIS;
                case "YMD":
                    return QrnDtzFormat.QrnDtzFormat_YMD;
                case "MDY":
                    return QrnDtzFormat.QrnDtzFormat_MDY;
                case "DMY":
                    return QrnDtzFormat.QrnDtzFormat_DMY;
                case "JUL":
                    return QrnDtzFormat.QrnDtzFormat_JUL;
                case "HMS":
                    return QrnDtzFormat.QrnDtzFormat_HMS;
                default:
                    return QrnDtzFormat.QrnDtzFormat_ISO;
            }
        }

        /// <summary>
        /// Inverse of getDtzFormat, so a name stored on a column survives a write and reload
        /// unchanged; codes outside the enum become "ISO".
        /// </summary>
        private static string getDateFmtTypeString(QrnDtzFormat dateFormat)
        {

            switch (dateFormat)
            {
                case QrnDtzFormat.QrnDtzFormat_ISO: return "ISO";
                case QrnDtzFormat.QrnDtzFormat_USA: return "USA";
                case QrnDtzFormat.QrnDtzFormat_EUR: return "EUR";
                case QrnDtzFormat.QrnDtzFormat_JIS: return "JIS";
                case QrnDtzFormat.QrnDtzFormat_YMD: return "YMD";
                case QrnDtzFormat.QrnDtzFormat_MDY: return "MDY";
                case QrnDtzFormat.QrnDtzFormat_DMY: return "DMY";
                case QrnDtzFormat.QrnDtzFormat_JUL: return "JUL";
                case QrnDtzFormat.QrnDtzFormat_HMS: return "HMS";
                default: return "ISO";
            }

        }

        /// <summary>
        /// Names match case-insensitively through ToLower; unrecognized text, including an empty
        /// string, yields None, and a null argument throws on ToLower.
        /// </summary>
        private static DbcsType getDbcsTypefromString( string dbcsTypeStr)
        {
            var typeStr = dbcsTypeStr.ToLower();

            switch (typeStr)
            {
                case "either":
                    return DbcsType.Either;
                case "graphic":
                    return DbcsType.Graphic;
                case "only":
                    return DbcsType.Only;
                case "open":
                    return DbcsType.Open;
                case "unicode":
                    return DbcsType.Unicode;
                default:
                    return DbcsType.None;
            }
        }

        private static string getPropertyValue(DataColumn column, string keyword)
        {
            return getPropertyValue(column, keyword, "");
        }

        /// <summary>
        /// Reads a column's extended property as text, returning defaultValue when the key is
        /// absent; the two-argument overload uses an empty string as the default.
        /// </summary>
        private static string getPropertyValue(DataColumn column, string keyword, string defaultValue)
        {
            object oValue = column.ExtendedProperties[keyword];
            if (oValue == null) return defaultValue;
            return oValue.ToString();
        }

        /// <summary>
        /// Returns null, not an empty string, when the key is absent, and getFormatProps relies on
        /// that null to leave the matching attribute out entirely.
        /// </summary>
        private static string getExpression(DataTable ctlTable, string keyword)
        {
            object oValue = ctlTable.ExtendedProperties[keyword];
            if (oValue == null) return null;
            // in case it has been XML de-serialized, replace &amp; with &
            return oValue.ToString().Replace("&amp;", "&");
        }

        /// <summary>
        /// An absent key means false; a present value must be text bool.Parse accepts ("True" or
        /// "False" in any case), otherwise a FormatException propagates.
        /// </summary>
        private static bool getBoolean( DataTable ctlTable, string keyword)
        {
            object oValue = ctlTable.ExtendedProperties[keyword];
            if (oValue == null) return false;
            return bool.Parse(oValue.ToString());
        }

        /// <summary>
        /// Builds one Field element and advances the three offsets shared across a format's
        /// columns; each field's InOff, OutOff and FmtOff are the offsets before it is counted.
        /// Example in a non-subfile format with single-byte fields: A (byteLen 10, input only) then
        /// B (byteLen 5, output only) give A offsets 0/0/0, B InOff 10, OutOff 0, FmtOff 10, and
        /// totals In 10, Out 5, Fmt 15.
        /// </summary>
        private static XElement getFieldElement(bool isSubfile, DataColumn col, ref int inOffset, ref int outOffset, ref int formatOffset)
        {
            int byteLen = 0;
            int fmtByteLen = 0;
            FieldUsages fldDir = (FieldUsages)Convert.ToInt32(getPropertyValue(col, "direction"));
            // A field with a message id marked both input and output is demoted to input only;
            // HasFlag with the combined mask is true only when both bits are set.
            if (col.ExtendedProperties["messageId"] != null && fldDir.HasFlag(FieldUsages.InputOnly | FieldUsages.OutputOnly)) {
                fldDir = FieldUsages.InputOnly;
            }
            // Dir keeps only the input and output bits, dropping any other usage flag such as
            // Indicators.
            var result = new XElement("Field",
               new XAttribute("FieldName", col.ColumnName.ToUpper()),
               getTypeAttributes(col, out byteLen, out fmtByteLen),
               new XAttribute("Dir", (int)(fldDir & (FieldUsages.InputOnly | FieldUsages.OutputOnly))),
               new XAttribute("ByteLen", byteLen),
               new XAttribute("InOff", inOffset),
               new XAttribute("OutOff", outOffset),
               new XAttribute("FmtOff", formatOffset)
            );
            // Writes the format-buffer offset back onto the column, so the caller's DataSet is
            // changed as a side effect of building the document.
            col.ExtendedProperties["fmtoff"] = formatOffset;

            // The format offset advances for every written field whatever its direction, so the
            // Fmt total covers all of them.
            formatOffset += fmtByteLen;
            // Subfile fields take input-buffer space even when they are output only.
            if ((isSubfile || (fldDir & FieldUsages.InputOnly) == FieldUsages.InputOnly)) { inOffset += byteLen;
            }
            if ((fldDir & FieldUsages.OutputOnly) == FieldUsages.OutputOnly) outOffset += byteLen;
            return result;
        }


        /// <summary>
        /// Returns the type-specific attributes plus two sizes: byteLen, the field's size in the
        /// input and output buffers, and fmtByteLen, its size in the format buffer. The column must
        /// carry a fieldType property, otherwise ToString on the missing value throws.
        /// </summary>
        private static XAttribute[] getTypeAttributes(DataColumn col, out int byteLen, out int fmtByteLen)
        {
            byteLen = 0;
            fmtByteLen = 0;

            // Local vars
            List<XAttribute> attrs = new List<XAttribute>();

            string fldType = col.ExtendedProperties["fieldType"].ToString();
            switch (fldType)
            {
                case "Char":
                    int charLen = Convert.ToInt32(getPropertyValue(col, "length"));
                    attrs.Add(new XAttribute("Type", (int)QrnDatatype.QrnDatatype_Alpha));
                    attrs.Add(new XAttribute("Len", charLen));
                    // dbcsType is matched by name such as "open"; any other text gives None and
                    // the field is sized as plain single-byte characters.
                    DbcsType dbcsType = getDbcsTypefromString(getPropertyValue(col, "dbcsType"));
                    if (dbcsType == DbcsType.None)
                    {
                        byteLen = charLen;
                        fmtByteLen = byteLen;
                        break;
                    }
                    attrs.Add(new XAttribute("DbcsType", (int)dbcsType));

                    // An explicit nonzero dbcsByteLen is used as given; zero or absent means it is
                    // derived from the character length below.
                    int dbcsByteLen = Convert.ToInt32(getPropertyValue(col, "dbcsByteLen", "0"));
                    if (dbcsByteLen == 0)
                    {
                        switch (dbcsType)
                        {
                            case DbcsType.Unicode:
                            case DbcsType.Graphic:
                                dbcsByteLen = (charLen * 2);
                                break;
                            case DbcsType.Open:
                            case DbcsType.Only:
                            case DbcsType.Either:
                                // Open, Only and Either add two bytes to the doubled length: 10
                                // characters give 22 bytes here, while Unicode or Graphic give 20.
                                dbcsByteLen = (charLen * 2) + 2;
                                break;
                        }
                    }

                    byteLen = dbcsByteLen;
                    // The format buffer always reserves two bytes per character for a DBCS field,
                    // regardless of dbcsByteLen; 10 Open characters take 20 here while byteLen is
                    // 22.
                    fmtByteLen = charLen * 2;
                    attrs.Add(new XAttribute("DbcsByteLen", dbcsByteLen));
                    break;
                case "Zoned":
                case "Packed":
                case "Binary":
                    // The digit count doubles as the byte length, so precision 7 with scale 2
                    // gives byteLen 7, Len "7" and Dec "2"; a missing scale becomes "0", while a
                    // missing precision yields "" and Convert.ToInt32 throws a FormatException.
                    string propLength = getPropertyValue(col, "precision");
                    byteLen = Convert.ToInt32(propLength);
                    fmtByteLen = byteLen;
                    string propDec = getPropertyValue(col, "scale", "0");
                    attrs.Add(new XAttribute("Type", (int)WingsRecordFormat.QrnDatatype.QrnDatatype_Decimal));
                    attrs.Add(new XAttribute("Len", propLength));
                    attrs.Add(new XAttribute("Dec", propDec));
                    break;
                default:
                    // Date time timestamp 
                    string propFmt = getPropertyValue(col, "dateTimeSubType");
                    // Date lengths come from the subtype: 10 for ISO, USA, JIS and EUR, 8 for YMD,
                    // MDY and DMY, 6 for JUL; any other subtype, including HMS or none, leaves 0.
                    switch (propFmt)
                    {
                        case "ISO": case "USA": case "JIS": case "EUR":
                            byteLen = 10; break;
                        case "YMD": case "MDY": case "DMY":
                            byteLen = 8; break;
                        case "JUL":
                            byteLen = 6; break;
                    }
                    fmtByteLen = byteLen;
                    // Any fieldType other than Time or Timestamp, not only Date, is written as a
                    // Date.
                    switch (col.ExtendedProperties["fieldType"].ToString())
                    {
                        case "Date":
                        default:
                            attrs.Add(new XAttribute("Type", (int)QrnDatatype.QrnDatatype_Date));
                            attrs.Add(new XAttribute("Format", (int)getDtzFormat(propFmt)));
                            break;
                        case "Time":
                            // Time and Timestamp override the subtype-based length with a fixed 8
                            // and 26 bytes, though their Format attribute still comes from the
                            // subtype.
                            byteLen = 8;
                            fmtByteLen = byteLen;
                            attrs.Add(new XAttribute("Type", (int)QrnDatatype.QrnDatatype_Time));
                            attrs.Add(new XAttribute("Format", (int)getDtzFormat(getPropertyValue(col, "dateTimeSubType"))));
                            break;
                        case "Timestamp":
                            byteLen =26;
                            fmtByteLen = byteLen;
                            attrs.Add(new XAttribute("Type", (int)QrnDatatype.QrnDatatype_Timestamp));
                            attrs.Add(new XAttribute("Format", (int)getDtzFormat(getPropertyValue(col, "dateTimeSubType"))));
                            break;
                    }
                    break;
            }
            return attrs.ToArray();
        }

        /// <summary>
        /// FormatName and FormatLevel are always emitted; each other attribute appears only when
        /// its table property exists (or, for InitNotActive, is true). The attribute names are the
        /// ones LoadDataSet reads back into the same property keys, for example sflctl becomes
        /// SubfileName and back.
        /// </summary>
        private static XAttribute[] getFormatProps(DataTable table, Dictionary<string, string> formatLevelIds)
        {
            List<XAttribute> attrs = new List<XAttribute>();

            string formatName = table.TableName.ToUpper();
            string returnsData = getExpression(table, "returndata");
            string erase = getExpression(table, "erase");
            string respIndicators = getExpression(table, "responseinds");
            string sflclr = getExpression(table, "sflclr");
            string sfldsp = getExpression(table, "sfldsp");
            string sfldspctl = getExpression(table, "sfldspctl");
            string sflinz = getExpression(table, "sflinz");
            bool sflrna = getBoolean(table, "sflrna");
            string sflpag = getExpression(table, "sflpag");
            string sflsiz = getExpression(table, "sflsiz");
            string sflpgmq = getExpression(table, "sflpgmq");
            string programqlen = getExpression(table, "programqlen");
            string sflnxtchg = getExpression(table, "sflnxtchg");
            string sflctl = getExpression(table, "sflctl");
            string issubfile = getExpression(table, "issubfile");
            string parentformat = getExpression(table, "parentformat");
            string childformats = getExpression(table, "childformats");

            // Used only when no level dictionary is supplied; once a dictionary is given, every
            // format name must be one of its keys.
            string formatLevel = "0000000000000";
            // A missing key raises KeyNotFoundException, which becomes BadRecordNameException; the
            // key looked up is the uppercase table name, so keys must be uppercase unless the
            // dictionary compares case-insensitively.
            try {
                if (formatLevelIds != null) formatLevel = formatLevelIds[formatName];
            } catch {
                throw new BadRecordNameException();
            }

            attrs.Add(new XAttribute("FormatName", formatName));
            attrs.Add(new XAttribute("FormatLevel", formatLevel));
            if (returnsData != null) attrs.Add(new XAttribute("ReturnsSameData", returnsData));
            if (erase != null) attrs.Add(new XAttribute("EraseFormats", erase.Trim().ToUpper()));
            if (respIndicators != null) attrs.Add(new XAttribute("ResponseIndicators", respIndicators));
            // Subfile stuff
            if (sflctl != null) attrs.Add(new XAttribute("SubfileName", sflctl));
            if (sflclr != null) attrs.Add(new XAttribute("ClearRecords", sflclr));
            if (sfldsp != null) attrs.Add(new XAttribute("DisplayRecords", sfldsp));
            if (sfldspctl != null) attrs.Add(new XAttribute("DisplayFields", sfldspctl));
            if (sflinz != null) attrs.Add(new XAttribute("InitFields", sflinz));
            if (sflrna) attrs.Add(new XAttribute("InitNotActive", true.ToString()));
            if (sflpag != null) attrs.Add(new XAttribute("SubfilePageStr", sflpag));
            if (sflsiz != null) attrs.Add(new XAttribute("SubfileSizeStr", sflsiz));
            if (issubfile != null) attrs.Add(new XAttribute("IsSubfile", issubfile));
            if (sflnxtchg != null) attrs.Add(new XAttribute("NextChanged", sflnxtchg));
            if (sflpgmq != null)
            {
                attrs.Add(new XAttribute("ProgramQueue", sflpgmq));
                // Queue names starting with '*' get no length; any other name also gets
                // ProgramQLen, which defaults to 10 when programqlen is absent or not an integer.
                if (!sflpgmq.StartsWith("*"))
                {
                    int pgmqlen;
                    if (!int.TryParse(programqlen, out pgmqlen)) pgmqlen = 10;
                    attrs.Add(new XAttribute("ProgramQLen", pgmqlen));
                }
            }

            if (parentformat != null) attrs.Add(new XAttribute("ParentFormat", parentformat));
            if (childformats != null) attrs.Add(new XAttribute("ChildFormats", childformats));
            

            return attrs.ToArray();

        }

        /// <summary>
        /// Produces one Format element per table, in DataSet order, with offsets restarting at 0
        /// for each format.
        /// </summary>
        private static XElement[] getFileProps(DataSet dataSet, Dictionary<string, string> formatLevelIds)
        {
            List<XElement> formats = new List<XElement>();
            foreach (DataTable table in dataSet.Tables)
            {
                int outOffset = 0, inOffset = 0, fmtOffset = 0;
                // Only the presence of the issubfile property counts, not its value; for a
                // subfile, Lengths reports the format-buffer total as both In and Out.
                bool isSubfile = (getExpression(table, "issubfile") != null);
                // Output-only columns with a message id and the '*' bookkeeping columns are left
                // out. ToArray runs the offset-updating lambda over all columns before the Lengths
                // arguments are evaluated, so Lengths reads the final totals; a lazy sequence
                // would still be unenumerated at that point and report zeros.
                XElement formatNode = new XElement("Format", 
                        getFormatProps(table, formatLevelIds),
                        table.Columns.Cast<DataColumn>().Where(c => !isOutputOnlyWithMessage(c) && c.ColumnName[0] != '*' ).Select( c => getFieldElement(isSubfile, c, ref inOffset, ref outOffset, ref fmtOffset)).ToArray(),
                        new XElement("Lengths", 
                            new XAttribute("In", isSubfile ? fmtOffset : inOffset), 
                            new XAttribute("Out", isSubfile ? fmtOffset : outOffset), 
                            new XAttribute("Fmt", fmtOffset)
                        )
                );
                formats.Add(formatNode);
            }

            return formats.ToArray();
        }

        /// <summary>
        /// True only when a message id exists and direction equals OutputOnly with no other bit
        /// set; a missing direction converts to 0 and so never matches.
        /// </summary>
        private static bool isOutputOnlyWithMessage(DataColumn c)
        {
            FieldUsages fldDir = (FieldUsages)Convert.ToInt32(c.ExtendedProperties["direction"]);
            return (c.ExtendedProperties["messageId"] != null && fldDir == FieldUsages.OutputOnly);
        }

        /// <summary>
        /// Recomputes the hash of an existing document and saves it; the document needs a
        /// WingsRecordFormat root with a Layout child carrying a Sha1 attribute, otherwise a
        /// NullReferenceException results.
        /// </summary>
        public static void UpdateWrfFile( string aspxFilePath, XDocument wrfDoc)
        {
            signWithSha(wrfDoc.Element("WingsRecordFormat").Element("Layout"));
            writeWrfFile(aspxFilePath, wrfDoc);
        }
        /// <summary>
        /// Builds the full document with hashing on and writes it using the page path.
        /// </summary>
        public static void CreateWrfFile(string aspxFilePath, DataSet dataSet, Dictionary<string, string> formatLevelIds, DateTime aspxLastWriteTimeUtc, int ccsid, bool checkFormatLevels)
        {
            var wrfDoc = GetWrfDoc(aspxFilePath, dataSet, formatLevelIds, aspxLastWriteTimeUtc, ccsid, checkFormatLevels);
            writeWrfFile(aspxFilePath, wrfDoc);
        }

        /// <summary>
        /// The target is the page path plus ".wrf", resolved against the current directory when
        /// relative, so "Orders.aspx" becomes Orders.aspx.wrf in that directory; an existing file
        /// is overwritten.
        /// </summary>
        private static void writeWrfFile(string aspxFilePath, XDocument wrfDoc)
        {
            string recordFormatPath = Path.GetFullPath(aspxFilePath + ".wrf");
            wrfDoc.Save(recordFormatPath);
        }

        /// <summary>
        /// When dataSet is null, the formats are read from the page itself and the ccsid argument
        /// is replaced by the value that reader returns. Sha1 starts as "NotComputed" and stays so
        /// when computeSha is false; LastWrite holds the page's UTC write time in ticks.
        /// </summary>
        public static XDocument GetWrfDoc(string aspxFilePath, DataSet dataSet, Dictionary<string, string> formatLevelIds, DateTime aspxLastWriteTimeUtc, int ccsid, bool checkFormatLevels, bool computeSha = true, OpenAccessDspF handler = default(OpenAccessDspF))
        {
            if( dataSet == null)
            {
                WorkstationFileDataSetCreator dfdc = new WorkstationFileDataSetCreator();
                dataSet = dfdc.GetAspxDataSet(null, aspxFilePath, out ccsid, handler);
            }
            XElement WrfLayout;
            // WrfLayout is assigned inside the constructor expression so the Layout element can be
            // signed once the whole tree exists.
            var wrfDoc = new XDocument(
                new XElement("WingsRecordFormat",
                    new XAttribute("LvlChk", (checkFormatLevels ? "*YES" : "*NO")), new XAttribute("CcsId", ccsid),
                    new XComment("This portion is generated by CYRIVO tools, do NOT change it"),
                    WrfLayout = new XElement("Layout",
                        new XAttribute("Version", wrfVersion),
                        new XAttribute("Sha1", "NotComputed"),
                        new XElement("LastWrite",
                            new XAttribute("T", aspxLastWriteTimeUtc.Ticks.ToString())
                        ),
                        new XElement("FormatProps",
                            new XAttribute("CCSID", ccsid),
                            getFileProps(dataSet, formatLevelIds)
                        )
                    )
                )
            );

            // Signing must follow construction because the hash covers the serialized LastWrite
            // and FormatProps children.
            if (computeSha) signWithSha(WrfLayout);
            return wrfDoc;
        }

        /// <summary>
        /// Because the hash covers only child elements, writing the Sha1 attribute does not change
        /// the hash itself.
        /// </summary>
        private static void signWithSha(XElement layoutElement)
        {
            layoutElement.Attribute("Sha1").Value = ComputeSha(layoutElement);
        }

        /// <summary>
        /// Saves each child element of Layout, in order, into one StringWriter, encodes that text
        /// as UTF-16 (Encoding.Unicode) and returns its SHA-1 digest in Base64, 28 characters for
        /// the 20 bytes. Layout's own attributes, including Version and Sha1, are not hashed; any
        /// change to a child's serialized text, even attribute order, changes the result.
        /// </summary>
        public static string ComputeSha(XElement layoutElement)
        {
            // get xml text from element
            StringBuilder layoutXmlText = new StringBuilder();
            using (StringWriter sw = new StringWriter()) {
                foreach (XElement element in layoutElement.Elements()) {
                    element.Save(sw);
                }
                layoutXmlText.Append(sw.ToString());
            }
            // compute sha and store it as a Base64 string
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(layoutXmlText.ToString());
            return Convert.ToBase64String(sha1.ComputeHash(bytes));
        }

        /// <summary>
        /// Builds one DataTable per Format element of the XML text and fills responseIndTemplates
        /// with one template per uppercase format name. Tables and properties are added rather than
        /// replaced, so ds must not already hold them, or Add throws on the duplicate; malformed
        /// XML makes LoadXml throw.
        /// </summary>
        public static void LoadDataSet(DataSet ds, string formatProps, out Dictionary<string, string> responseIndTemplates, bool throwOnError = false)
        {
            Dictionary<string, object> subfiles = new Dictionary<string, object>(2);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(formatProps);
            if (xmlDoc == null)
            {
                if (throwOnError) throw new Exception("Could not Load XML document from Record Format Defintions");
                responseIndTemplates = null;
                return;
            }

            // GetElementsByTagName finds Format elements at any depth in document order; that
            // position becomes each table's iFormat property.
            XmlNodeList recordNodes = xmlDoc.GetElementsByTagName("Format");
            int cFormats = recordNodes.Count;
            responseIndTemplates = new Dictionary<string, string>(cFormats);
            ds.ExtendedProperties.Add("cFormats", cFormats.ToString());

            for (int i = 0; i < cFormats; i++)
            {
                XmlNode formatNode = recordNodes[i];

                // The Table
                string formatName = formatNode.Attributes["FormatName"].Value.ToUpperInvariant();

                DataTable formatTable = ds.Tables.Add(formatName);
                formatTable.ExtendedProperties.Add("iFormat", i.ToString());
                formatTable.ExtendedProperties.Add("format", formatName);


                //
                // Get Subfile characteristics, if any
                //

                string programQueue = null;
                // IsSubfile must be text Convert.ToBoolean accepts. A subfile record gets only its
                // next-changed expression, while control settings are read only for non-subfile
                // formats that name a subfile.
                bool isSubfile = Convert.ToBoolean(getAttr(formatNode, "IsSubfile", "False"));
                if (isSubfile)
                {
                    string nextChanged = getIndExpression(formatNode, "NextChanged", "*FALSE");
                    formatTable.ExtendedProperties.Add("issubfile", true);
                    formatTable.ExtendedProperties.Add("sflnxtchg", nextChanged);
                }
                else
                {
                    // A SubfileName marks a subfile control format; absent control attributes
                    // default to *FALSE for clear and initialize and *TRUE for both display
                    // settings. The subfiles map is keyed by subfile name, so two controls naming
                    // one subfile throw on Add.
                    string subfileName = getAttr(formatNode, "SubfileName", null);
                    if (subfileName != null)
                    {
                        // it's a subfile control
                        subfiles.Add(subfileName, formatName);
                        formatTable.ExtendedProperties.Add("sflclr", getIndExpression(formatNode, "ClearRecords", "*FALSE"));
                        formatTable.ExtendedProperties.Add("sfldsp", getIndExpression(formatNode, "DisplayRecords", "*TRUE"));
                        formatTable.ExtendedProperties.Add("sfldspctl", getIndExpression(formatNode, "DisplayFields", "*TRUE"));
                        formatTable.ExtendedProperties.Add("sflinz", getIndExpression(formatNode, "InitFields", "*FALSE"));
                        formatTable.ExtendedProperties.Add("sflrna", getBoolean(formatNode, "InitNotActive", false));
                        formatTable.ExtendedProperties.Add("sflpag", getExpression(formatNode, "SubfilePageStr", "0"));
                        formatTable.ExtendedProperties.Add("sflsiz", getExpression(formatNode, "SubfileSizeStr", "0"));

                        formatTable.ExtendedProperties.Add("sflctl", subfileName);
                        programQueue = getAttr(formatNode, "ProgramQueue", null);
                        if (programQueue != null)
                        {
                            programQueue = programQueue.ToUpperInvariant();
                            formatTable.ExtendedProperties.Add("sflpgmq", programQueue);
                        }
                    }
                }


                //
                // Other attributes
                //

                formatTable.ExtendedProperties.Add("erase", getExpression(formatNode, "EraseFormats", "*NONE"));
                
                // Absent response indicators become an empty string, whose template is all 'x'.
                string respIndicators = getExpression(formatNode, "ResponseIndicators", string.Empty);

                formatTable.ExtendedProperties.Add("responseinds", respIndicators);
                responseIndTemplates.Add(formatName, MakeResponseIndTemplate(respIndicators) );
                
                // ReturnsSameData counts only when it equals TRUE ignoring case; otherwise no
                // returndata property is added at all.
                if (getExpression(formatNode, "ReturnsSameData", "FALSE").ToUpperInvariant() == "TRUE")
                {
                    formatTable.ExtendedProperties.Add("returndata", true);
                }

                if (!addRecordFields(formatTable, formatName, isSubfile, formatNode.ChildNodes))
                {
                    if (throwOnError) throw new Exception("Could not Add Record Fields for Format " + formatName);
                    return;
                }

                // A queue name not starting with '*' names a field of this format; its column must
                // already exist from the field list, or the indexer gives null and setting
                // DefaultValue throws.
                if (programQueue != null && !programQueue.StartsWith("*"))
                {
                   formatTable.Columns[programQueue].DefaultValue = "";
                }

                // Record lengths are copied only when a Lengths element exists; otherwise
                // inreclen, outreclen and fmtreclen stay unset on the table.
                var lengthsNode = formatNode.SelectSingleNode("Lengths");
                if( lengthsNode != null)
                {
                    int inLen = getAttrInt(lengthsNode, "In", 0);
                    int outLen = getAttrInt(lengthsNode, "Out", 0);
                    int fmtLen = getAttrInt(lengthsNode, "Fmt", 0);

                    formatTable.ExtendedProperties["inreclen"] = inLen;
                    formatTable.ExtendedProperties["outreclen"] = outLen;
                    formatTable.ExtendedProperties["fmtreclen"] = fmtLen;
                }

                // Direction Column, overload ColumnMapping
                string fieldName = "*Direction";
                // Three bookkeeping columns follow the fields, and their '*' prefix makes
                // getFileProps skip them when writing; *Direction carries the indicator, input and
                // output flags, *Indicators is output only and *ResponseIndicators input only.
                DataColumn outputPropsColumn = formatTable.Columns.Add(fieldName, typeof(string));
                outputPropsColumn.ColumnMapping = MappingType.Attribute;
                outputPropsColumn.AllowDBNull = false;
                outputPropsColumn.ExtendedProperties.Add("direction", ((int)(FieldUsages.Indicators | FieldUsages.InputOnly | FieldUsages.OutputOnly)).ToString()); // input/output

                // Indicators Column
                fieldName = "*Indicators";
                DataColumn indColumn = formatTable.Columns.Add(fieldName, typeof(string));
                indColumn.ColumnMapping = MappingType.Attribute;
                indColumn.AllowDBNull = false;
                indColumn.ExtendedProperties.Add("direction", ((int)FieldUsages.OutputOnly).ToString()); // output only

                // Response indicators column
                fieldName = "*ResponseIndicators";
                DataColumn respIndColumn = formatTable.Columns.Add(fieldName, typeof(string));
                respIndColumn.ColumnMapping = MappingType.Attribute;
                respIndColumn.AllowDBNull = false;
                respIndColumn.ExtendedProperties.Add("direction", ((int)FieldUsages.InputOnly).ToString()); // input only
            }
        }

        /// <summary>
        /// Returns a 100-character mask with '0' at each listed indicator and 'x' elsewhere; for
        /// example "3 12" puts '0' at indexes 3 and 12. Tokens that are not integers or fall
        /// outside 1 to 99 are ignored, index 0 always stays 'x', and duplicates are harmless.
        /// </summary>
        internal static string MakeResponseIndTemplate(string responseIdsString)
        {
            if (string.IsNullOrWhiteSpace(responseIdsString)) return StarDontCareInd;
            char[] chars = StarDontCareInd.ToCharArray();
            foreach (string numStr in responseIdsString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i;
                if( int.TryParse(numStr, out i) && i > 0 && i < 100 )
                {
                    chars[i] = '0';
                }
            }
            return new string(chars);
        }

        #region Load

        /// <summary>
        /// Every child node of the Format is visited, including the Lengths element and any
        /// non-element nodes; these have no Type, fall to code 0 and get no column. The method
        /// always returns true.
        /// </summary>
        private static bool addRecordFields(DataTable dt, string recordTableName, bool isSubfile, XmlNodeList childNodes)
        {
            foreach (XmlNode xmlNode in childNodes)
            {
                // The column is named by the alias when one is given, else by FieldName, and
                // uppercased by the add helpers; a missing FieldName leaves the literal ">>ERROR"
                // as the name.
                string fieldName = getAttr(xmlNode, "FieldName", ">>ERROR");
                string alias = getAttr(xmlNode, "alias", "");
                if (alias == "")
                    alias = fieldName;

                // Dir = direction
                FieldUsages fieldDir = (FieldUsages)getAttrInt(xmlNode, "Dir", (int)(FieldUsages.InputOnly|FieldUsages.OutputOnly));

                // Type (our type, not Wings' type
                QrnDatatype type = (QrnDatatype)getAttrInt(xmlNode, "Type", 0);
                DataColumn column = null;

                // A missing Dir means both input and output; Integer, Unsigned, Float and any
                // unlisted code leave column null, so the field is dropped from the table.
                switch (type)
                {
                    case QrnDatatype.QrnDatatype_Alpha:
                        // Length defaults to "10"; isSubfile is passed as withDefault, so every
                        // subfile column gets a default value.
                        column = addCharField(dt, alias, getAttr(xmlNode, "Len", "10"), (DbcsType)getAttrInt(xmlNode, "DbcsType", (int)DbcsType.None),
                                              getAttrInt(xmlNode, "DbcsByteLen", 0), fieldDir, isSubfile);
                        break;

                    case QrnDatatype.QrnDatatype_Decimal:
                        string fldLen = getAttr(xmlNode, "Len", "15"), fldDec = getAttr(xmlNode, "Dec", "0");
                        // Every decimal is loaded as Zoned whatever packing it had, with a missing
                        // Len defaulting to 15 digits and Dec to 0.
                        column = addDecField(dt, alias, "Zoned", fldLen, fldDec, fieldDir, isSubfile);
                        // Zoned, packed, whatever
                        break;
                    case QrnDatatype.QrnDatatype_Date: // DateTime
                        int fmt = getAttrInt(xmlNode, "Format", (int)QrnDtzFormat.QrnDtzFormat_ISO);
                        column = addDateTimeField(dt, alias, "Date", (QrnDtzFormat)fmt, fieldDir, isSubfile);
                        break;
                    case QrnDatatype.QrnDatatype_Time: // DateTime
                        fmt = getAttrInt(xmlNode, "Format", (int)QrnDtzFormat.QrnDtzFormat_ISO);
                        column = addDateTimeField(dt, alias, "Time", (QrnDtzFormat)fmt, fieldDir, isSubfile);
                        break;
                    case QrnDatatype.QrnDatatype_Timestamp: // DateTime
                        // Timestamps ignore any stored Format and always load as ISO.
                        column = addDateTimeField(dt, alias, "Timestamp", QrnDtzFormat.QrnDtzFormat_ISO, fieldDir, isSubfile);
                        break;
                    case QrnDatatype.QrnDatatype_Integer:
                        break;
                    case QrnDatatype.QrnDatatype_Unsigned:
                        break;
                    case QrnDatatype.QrnDatatype_Float:
                        break;
                }
                // FmtOff and ByteLen from the file are kept on the column; missing or unparsable
                // values become 0.
                var fmtOffset = getAttrInt(xmlNode, "FmtOff",0);
                var byteLen = getAttrInt(xmlNode, "ByteLen",0);
                if (column != null)
                {
                 column.ExtendedProperties[ "fmtoff"] = fmtOffset;
                 column.ExtendedProperties["bytelen"] = byteLen;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a non-nullable string column mapped to an XML attribute under the uppercased
        /// name, with only a direction property.
        /// </summary>
        private static DataColumn addStringField(DataTable dt, string fieldName, FieldUsages direction)
        {
            fieldName = fieldName.ToUpperInvariant();
            DataColumn dc = dt.Columns.Add(fieldName, typeof(string));
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;
            dc.ExtendedProperties.Add("direction", ((int)direction).ToString());
            return dc;
        }

        /// <summary>
        /// MaxLength is the parsed length, so longer strings are rejected on assignment; a
        /// non-numeric length throws a FormatException after the column has already been added to
        /// the table.
        /// </summary>
        private static DataColumn addCharField(DataTable dt, string fieldName, string length, DbcsType dbcsType, int dbcsByteLen, FieldUsages direction, bool withDefault )
        {
            fieldName = fieldName.ToUpperInvariant();
            DataColumn dc = dt.Columns.Add(fieldName);
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;

            PropertyCollection dcprops = dc.ExtendedProperties;

            dcprops.Add("length", length);
            dcprops.Add("dbcsType", ((int)dbcsType).ToString());
            dcprops.Add("dbcsByteLen", dbcsByteLen.ToString());

            int len = Convert.ToInt32(length);
            dc.MaxLength = len;
            dc.DataType = typeof(string);
            dcprops.Add("fieldType", "Char");
            dcprops.Add("direction", ((int)direction).ToString());
            // Subfile columns and any column without the output bit get a default; because
            // AllowDBNull is false, the remaining columns need a value before a row can be added.
            if (withDefault || (direction & FieldUsages.OutputOnly) == 0)
            {
                dc.DefaultValue = "";
            }
            return dc;
        }

        /// <summary>
        /// Keeps digits and decimals under precision and scale, the keys getTypeAttributes reads
        /// when writing; decType is stored as both dgtype and fieldType.
        /// </summary>
        private static DataColumn addDecField(DataTable dt, string fieldName, string decType, string length, string decimals, FieldUsages direction, bool withDefault)
        {
            fieldName = fieldName.ToUpperInvariant();
            DataColumn dc = dt.Columns.Add(fieldName);
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;

            PropertyCollection dcprops = dc.ExtendedProperties;
            dcprops.Add("dgtype", decType);
            dcprops.Add("precision", length);
            dcprops.Add("scale", decimals);

            dc.DataType = typeof(Decimal);
            dcprops.Add("fieldType", decType);
            dcprops.Add("direction", ((int)direction).ToString());
            if (withDefault || (direction & FieldUsages.OutputOnly) == 0)
            {
                dc.DefaultValue = (Decimal)0;
            }
            return dc;
        }

        /// <summary>
        /// Stores the subtype as its three-letter name so getTypeAttributes can map it back to a
        /// format code and byte length; defaulted columns start at DateTime.MinValue.
        /// </summary>
        private static DataColumn addDateTimeField(DataTable dt, string fieldName, string fieldType, QrnDtzFormat dateFormat, FieldUsages direction, bool withDefault)
        {
            fieldName = fieldName.ToUpperInvariant();
            DataColumn dc = dt.Columns.Add(fieldName);
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;

            PropertyCollection dcprops = dc.ExtendedProperties;

            string strFormat = getDateFmtTypeString(dateFormat);

            dc.DataType = typeof(DateTime);
            dcprops.Add("fieldType", fieldType);
            dcprops.Add("dateTimeSubType", strFormat);
            dcprops.Add("direction", ((int)direction).ToString());
            if (withDefault || (direction & FieldUsages.OutputOnly) == 0)
            {
                dc.DefaultValue = DateTime.MinValue;
            }
            return dc;
        }

        #region Xml read helpers.

        /// <summary>
        /// A missing attribute, or a node with no attribute collection such as text or a comment,
        /// returns the default.
        /// </summary>
        private static string getAttr(XmlNode node, string attrName, string defaultValue)
        {
            if (node.Attributes != null)
            {
                XmlAttribute xa = node.Attributes[attrName];
                if (xa != null)
                    return xa.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns the default both when the attribute is missing and when its text is not a valid
        /// Int32, such as "" or "12a".
        /// </summary>
        private static int getAttrInt(XmlNode node, string attrName, int defaultValue)
        {
            if (node.Attributes != null)
            {
                XmlAttribute xa = node.Attributes[attrName];
                if (xa != null)
                {
                    int result = defaultValue;
                    try
                    {
                        result = Convert.ToInt32(xa.Value);
                    }
                    catch
                    {
                    }
                    return result;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Unlike getAttr, this needs an element: a node whose Attributes is null throws.
        /// getIndExpression below behaves the same way.
        /// </summary>
        private static string getExpression(XmlNode formatNode, string attribute, string defaultValue)
        {
            XmlAttribute att = formatNode.Attributes[attribute];
            if (att == null) return defaultValue;
            return att.Value;
        }

        /// <summary>
        /// An absent attribute returns the default; a present value other than true or false in any
        /// case makes bool.Parse throw.
        /// </summary>
        private static bool getBoolean(XmlNode formatNode, string attribute, bool defaultValue)
        {
            XmlAttribute att = formatNode.Attributes[attribute];
            if (att == null) return defaultValue;
            return bool.Parse(att.Value);
        }

        private static string getIndExpression(XmlNode formatNode, string attribute, string defaultValue)
        {
            XmlAttribute att = formatNode.Attributes[attribute];
            if (att == null) return defaultValue;
            return att.Value;
        }
        #endregion Xml read helpers.
        #endregion Load
    }
}
