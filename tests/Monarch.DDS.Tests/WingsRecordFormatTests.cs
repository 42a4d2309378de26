/*
 * Tests WingsRecordFormat in both directions: building a .wrf document and loading one back. One
 * test feeds a hand-built DataSet and checks each Field's attributes and offsets, the Lengths
 * totals, the Layout hash, and the exception raised when a format has no level id. Another writes
 * a sample .aspx page to a fresh temp folder and lets GetWrfDoc read the page itself. The rest
 * check that CreateWrfFile and UpdateWrfFile keep the Layout's Sha1 equal to ComputeSha, that
 * LoadDataSet rebuilds tables, properties and response indicator templates from FormatProps XML,
 * and that returndata survives a write and load.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using CYRIVO.Runtime;
using Xunit;

namespace Monarch.DDS.Tests
{
    public class WingsRecordFormatTests
    {
        /// <summary>
        /// props holds key, value pairs, so props[i] is a key and props[i + 1] its value.
        /// </summary>
        private static void addColumn(DataTable table, string name, params string[] props)
        {
            DataColumn col = table.Columns.Add(name);
            for (int i = 0; i < props.Length; i += 2) col.ExtendedProperties[props[i]] = props[i + 1];
        }

        /// <summary>
        /// Directions use the FieldUsages bits: 2 is input, 4 output and 6 both. REC1 mixes a DBCS
        /// field, a packed decimal, two fields with message ids and a date, while SFL1 is flagged
        /// as a subfile.
        /// </summary>
        private static DataSet sampleDataSet()
        {
            DataSet ds = new DataSet();
            // The table name is lower case "rec1", yet the test expects format "REC1", so format
            // names are expected upper-cased.
            DataTable rec = ds.Tables.Add("rec1");
            addColumn(rec, "name", "fieldType", "Char", "length", "10", "direction", "6");
            addColumn(rec, "dname", "fieldType", "Char", "length", "5", "dbcsType", "Open", "direction", "2");
            addColumn(rec, "amt", "fieldType", "Packed", "precision", "9", "scale", "2", "direction", "4");
            addColumn(rec, "msg", "fieldType", "Char", "length", "20", "direction", "4", "messageId", "MSG0001");
            addColumn(rec, "err", "fieldType", "Char", "length", "30", "direction", "6", "messageId", "MSG0002");
            addColumn(rec, "due", "fieldType", "Date", "dateTimeSubType", "USA", "direction", "6");
            DataTable sfl = ds.Tables.Add("SFL1");
            sfl.ExtendedProperties["issubfile"] = "True";
            addColumn(sfl, "opt", "fieldType", "Char", "length", "1", "direction", "2");
            addColumn(sfl, "item", "fieldType", "Zoned", "precision", "5", "direction", "4");
            return ds;
        }

        private static XElement format(XDocument wrfDoc, string name)
        {
            return wrfDoc.Descendants("Format").Single(f => (string)f.Attribute("FormatName") == name);
        }

        private static string fieldAttrs(XElement field)
        {
            return string.Join(" ", field.Attributes().Select(a => a.Name + "=" + a.Value));
        }

        private static string writePage(string markup)
        {
            // A new GUID-named folder for each call keeps each test's Page.aspx and its .wrf
            // apart.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string aspxPath = Path.Combine(dir, "Page.aspx");
            File.WriteAllText(aspxPath, markup);
            return aspxPath;
        }

        /// <summary>
        /// The page covers several cases. It has a CCSID on a DdsFile under another prefix (cc), an
        /// asp:Label the switch ignores, a field hidden in a server comment, a Usage Output
        /// decimal, a Time field with no Usage, and a self-closing subfile record.
        /// </summary>
        private const string samplePage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""dds"" Namespace=""CYRIVO.Monarch.WebformDDSLib"" %>
<html><body><form runat=""server"">
<cc:DdsFile runat=""server"" CCSID=""37"" />
<dds:DdsRecord runat=""server"" FormatName=""REC1"" ResponseIndicators=""03"">
  <asp:Label runat=""server"" Text=""Name"" />
  <dds:DdsCharField runat=""server"" FieldName=""NAME"" Length=""10"" Usage=""Input"" />
  <%-- <dds:DdsCharField runat=""server"" FieldName=""OLD"" Length=""3"" /> --%>
  <dds:DdsDecField runat=""server"" FieldName=""AMT"" Length=""7"" Decimals=""2"" Usage=""Output"" />
  <dds:DdsDateTimeField runat=""server"" FieldName=""AT"" Type=""Time"" />
</dds:DdsRecord>
<dds:DdsRecord runat=""server"" FormatName=""SFL1"" IsSubfile=""True"" />
</form></body></html>";

        [Fact]
        public void GetWrfDocFromDataSetWritesFieldsOffsetsAndLengths()
        {
            var levels = new Dictionary<string, string> { { "REC1", "1A2B3C4D5E6F7" }, { "SFL1", "0123456789ABC" } };
            XDocument wrfDoc = WingsRecordFormat.GetWrfDoc("Page.aspx", sampleDataSet(), levels, DateTime.UtcNow, 37, true);

            XElement rec = format(wrfDoc, "REC1");
            Assert.Equal("1A2B3C4D5E6F7", (string)rec.Attribute("FormatLevel"));
            // InOff is expected to sum ByteLen over input fields (Dir 2 or 6) and OutOff over
            // output fields (Dir 4 or 6). Tracing REC1, NAME 10 and DNAME 12 put AMT at InOff 22,
            // and NAME alone puts it at OutOff 10. MSG, output-only with a message id, is expected
            // to be absent. ERR, written as 6 with a message id, is expected as Dir 2. FmtOff
            // counts every listed field, though it steps by 10 after DNAME, not by DNAME's ByteLen
            // 12.
            Assert.Equal(new[] {
                "FieldName=NAME Type=1 Len=10 Dir=6 ByteLen=10 InOff=0 OutOff=0 FmtOff=0",
                "FieldName=DNAME Type=1 Len=5 DbcsType=2 DbcsByteLen=12 Dir=2 ByteLen=12 InOff=10 OutOff=10 FmtOff=10",
                "FieldName=AMT Type=8 Len=9 Dec=2 Dir=4 ByteLen=9 InOff=22 OutOff=10 FmtOff=20",
                "FieldName=ERR Type=1 Len=30 Dir=2 ByteLen=30 InOff=22 OutOff=19 FmtOff=29",
                "FieldName=DUE Type=12 Format=2 Dir=6 ByteLen=10 InOff=52 OutOff=19 FmtOff=59" },
                rec.Elements("Field").Select(fieldAttrs));
            // These are the final running sums. In is 22 + ERR 30 + DUE 10 = 62, Out is 19 + DUE
            // 10 = 29, and Fmt is 59 + 10 = 69.
            Assert.Equal("In=62 Out=29 Fmt=69", fieldAttrs(rec.Element("Lengths")));

            XElement sfl = format(wrfDoc, "SFL1");
            Assert.Equal(new[] {
                "FieldName=OPT Type=1 Len=1 Dir=2 ByteLen=1 InOff=0 OutOff=0 FmtOff=0",
                "FieldName=ITEM Type=8 Len=5 Dec=0 Dir=4 ByteLen=5 InOff=1 OutOff=0 FmtOff=1" },
                sfl.Elements("Field").Select(fieldAttrs));
            // All three subfile totals are expected to be 6, the sum 1 + 5 of both fields, though
            // the InOff and OutOff sums alone reach only 1 and 5. ITEM gets Dec=0 because it has
            // no scale.
            Assert.Equal("In=6 Out=6 Fmt=6", fieldAttrs(sfl.Element("Lengths")));

            XElement layout = wrfDoc.Root.Element("Layout");
            Assert.Equal(WingsRecordFormat.ComputeSha(layout), (string)layout.Attribute("Sha1"));
            Assert.Equal("*YES", (string)wrfDoc.Root.Attribute("LvlChk"));

            // Once SFL1 has no level id, GetWrfDoc is expected to throw BadRecordNameException.
            levels.Remove("SFL1");
            Assert.Throws<BadRecordNameException>(() => WingsRecordFormat.GetWrfDoc("Page.aspx", sampleDataSet(), levels, DateTime.UtcNow, 37, true));
        }

        [Fact]
        public void GetWrfDocWithoutDataSetReadsThePage()
        {
            string aspxPath = writePage(samplePage);
            // CcsId 37 is expected although 0 is passed here, so it comes from the page's
            // cc:DdsFile tag.
            XDocument wrfDoc = WingsRecordFormat.GetWrfDoc(aspxPath, null, null, DateTime.UtcNow, 0, false);

            Assert.Equal("37", (string)wrfDoc.Root.Attribute("CcsId"));
            Assert.Equal(new[] { "REC1", "SFL1" }, wrfDoc.Descendants("Format").Select(f => (string)f.Attribute("FormatName")));
            XElement rec = format(wrfDoc, "REC1");
            Assert.Equal("03", (string)rec.Attribute("ResponseIndicators"));
            // OLD is absent because it sits inside a server comment. NAME (Input) gets Dir 2, AMT
            // (Output) gets Dir 4, and AT (no Usage) gets Dir 6. AT starts at InOff 10 because
            // output-only AMT adds nothing to input. It starts at OutOff 7, after AMT's 7 bytes.
            Assert.Equal(new[] {
                "FieldName=NAME Type=1 Len=10 Dir=2 ByteLen=10 InOff=0 OutOff=0 FmtOff=0",
                "FieldName=AMT Type=8 Len=7 Dec=2 Dir=4 ByteLen=7 InOff=10 OutOff=0 FmtOff=10",
                "FieldName=AT Type=13 Format=1 Dir=6 ByteLen=8 InOff=10 OutOff=7 FmtOff=17" },
                rec.Elements("Field").Select(fieldAttrs));
            // The value comes from the page's IsSubfile attribute, carried by the issubfile table
            // property.
            Assert.Equal("True", (string)format(wrfDoc, "SFL1").Attribute("IsSubfile"));
        }

        [Fact]
        public void CreateAndUpdateWrfFileSignTheLayout()
        {
            string aspxPath = writePage(samplePage);
            WingsRecordFormat.CreateWrfFile(aspxPath, null, null, DateTime.UtcNow, 0, false);
            XDocument wrfDoc = XDocument.Load(aspxPath + ".wrf");
            XElement layout = wrfDoc.Root.Element("Layout");
            string createdSha = (string)layout.Attribute("Sha1");
            Assert.Equal(WingsRecordFormat.ComputeSha(layout), createdSha);

            // Changing a Layout field changes what ComputeSha hashes, so UpdateWrfFile is expected
            // to write a new Sha1 rather than keep the old one.
            layout.Descendants("Field").First().SetAttributeValue("Len", "12");
            WingsRecordFormat.UpdateWrfFile(aspxPath, wrfDoc);

            XElement reloaded = XDocument.Load(aspxPath + ".wrf").Root.Element("Layout");
            Assert.NotEqual(createdSha, (string)reloaded.Attribute("Sha1"));
            Assert.Equal(WingsRecordFormat.ComputeSha(reloaded), (string)reloaded.Attribute("Sha1"));
        }

        [Fact]
        public void LoadDataSetBuildsTablesAndResponseIndicatorTemplates()
        {
            // DUE has no Dir attribute, and the test expects direction 6 for it. CTL1's
            // ProgramQueue names one of its own fields, while CTL2's *PGMQ names none.
            const string formatProps = @"<FormatProps CCSID=""37"">
  <Format FormatName=""rec1"" FormatLevel=""0000000000000"" ResponseIndicators=""03 12"">
    <Field FieldName=""NAME"" Type=""1"" Len=""10"" Dir=""2"" ByteLen=""10"" InOff=""0"" OutOff=""0"" FmtOff=""0"" />
    <Field FieldName=""AMT"" Type=""8"" Len=""9"" Dec=""2"" Dir=""4"" ByteLen=""9"" InOff=""10"" OutOff=""0"" FmtOff=""10"" />
    <Field FieldName=""DUE"" Type=""12"" Format=""2"" ByteLen=""10"" InOff=""10"" OutOff=""9"" FmtOff=""19"" />
    <Lengths In=""20"" Out=""19"" Fmt=""29"" />
  </Format>
  <Format FormatName=""SFL1"" FormatLevel=""0000000000000"" IsSubfile=""True"" />
  <Format FormatName=""CTL1"" FormatLevel=""0000000000000"" SubfileName=""SFL1"" ProgramQueue=""PGMQ"" ClearRecords=""*IN40"">
    <Field FieldName=""PGMQ"" Type=""1"" Len=""10"" Dir=""4"" ByteLen=""10"" InOff=""0"" OutOff=""0"" FmtOff=""0"" />
  </Format>
  <Format FormatName=""CTL2"" FormatLevel=""0000000000000"" SubfileName=""SFL2"" ProgramQueue=""*PGMQ"" />
</FormatProps>";
            DataSet ds = new DataSet();
            Dictionary<string, string> templates;
            WingsRecordFormat.LoadDataSet(ds, formatProps, out templates, true);

            // Names are expected upper-cased (rec1 becomes REC1) and in document order.
            Assert.Equal(new[] { "REC1", "SFL1", "CTL1", "CTL2" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            DataTable rec = ds.Tables["REC1"];
            Assert.Equal(new[] { "NAME", "AMT", "DUE", "*Direction", "*Indicators", "*ResponseIndicators" },
                rec.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("2", rec.Columns["NAME"].ExtendedProperties["direction"]);
            Assert.Equal("10", rec.Columns["NAME"].ExtendedProperties["length"]);
            Assert.Equal("9", rec.Columns["AMT"].ExtendedProperties["precision"]);
            Assert.Equal("2", rec.Columns["AMT"].ExtendedProperties["scale"]);
            Assert.Equal("6", rec.Columns["DUE"].ExtendedProperties["direction"]);
            Assert.Equal("USA", rec.Columns["DUE"].ExtendedProperties["dateTimeSubType"]);
            // fmtoff and the three record lengths are expected as ints, while length, precision
            // and direction stay strings.
            Assert.Equal(19, rec.Columns["DUE"].ExtendedProperties["fmtoff"]);
            Assert.Equal(new object[] { 20, 19, 29 }, new[] { "inreclen", "outreclen", "fmtreclen" }.Select(k => rec.ExtendedProperties[k]));
            // issubfile is expected as a bool, not the string "True" that the page reader stores.
            Assert.Equal(true, ds.Tables["SFL1"].ExtendedProperties["issubfile"]);
            Assert.Equal("*IN40", ds.Tables["CTL1"].ExtendedProperties["sflclr"]);
            Assert.Equal("PGMQ", ds.Tables["CTL1"].ExtendedProperties["sflpgmq"]);
            // The field named by ProgramQueue is expected to get an empty-string DefaultValue.
            Assert.Equal("", ds.Tables["CTL1"].Columns["PGMQ"].DefaultValue);
            Assert.Equal("*PGMQ", ds.Tables["CTL2"].ExtendedProperties["sflpgmq"]);

            // The template is 100 'x' characters with '0' at each response indicator's number.
            // Indicator 03 sets index 3, and indicator 12 sets index 12 (3 + 1 + 8). A format
            // without ResponseIndicators is all 'x'.
            string expected = new string('x', 100);
            expected = expected.Substring(0, 3) + "0" + expected.Substring(4, 8) + "0" + expected.Substring(13);
            Assert.Equal(expected, templates["REC1"]);
            Assert.Equal(new string('x', 100), templates["SFL1"]);
        }

        [Fact]
        public void ReturnsSameDataSurvivesWriteAndLoad()
        {
            DataSet written = new DataSet();
            written.Tables.Add("REC1").ExtendedProperties["returndata"] = true;
            // returndata is set as a bool and is expected back as bool true after GetWrfDoc and
            // LoadDataSet.
            XDocument wrfDoc = WingsRecordFormat.GetWrfDoc("Page.aspx", written, null, DateTime.UtcNow, 0, false);

            DataSet loaded = new DataSet();
            Dictionary<string, string> templates;
            WingsRecordFormat.LoadDataSet(loaded, wrfDoc.Descendants("FormatProps").Single().ToString(), out templates);

            Assert.Equal(true, loaded.Tables["REC1"].ExtendedProperties["returndata"]);
        }
    }
}
