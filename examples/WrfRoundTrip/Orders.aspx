<%@ Page Language="C#" %>
<%@ Register TagPrefix="dds" Namespace="CYRIVO.Monarch.WebformDDSLib" Assembly="CYRIVO.Monarch.WebformDDSLib" %>
<html>
<body>
<form runat="server">
<dds:DdsFile runat="server" CCSID="37" />

<dds:DdsRecord runat="server" FormatName="ORDHDR" ResponseIndicators="03 12" EraseFormats="*ALL">
  <dds:DdsCharField runat="server" FieldName="CUSTNAME" Length="30" />
  <dds:DdsCharField runat="server" FieldName="NOTE" Length="10" DbcsType="Open" />
  <dds:DdsDecField runat="server" FieldName="AMOUNT" Length="9" Decimals="2" Type="Packed" />
  <dds:DdsDateTimeField runat="server" FieldName="DUEDATE" Type="Date" DateFormat="USA" />
  <dds:DdsCharField runat="server" FieldName="ERRMSG" Length="70" Usage="Output" MessageId="ORD0001" />
</dds:DdsRecord>

<dds:DdsRecord runat="server" FormatName="ORDSFL" IsSubfile="True" NextChanged="*IN50">
  <dds:DdsCharField runat="server" FieldName="OPT" Length="1" Usage="Input" />
  <dds:DdsDecField runat="server" FieldName="ITEM" Length="5" Usage="Output" />
</dds:DdsRecord>

<dds:DdsRecord runat="server" FormatName="ORDCTL" SubfileName="ORDSFL" ClearRecords="*IN40" DisplayRecords="*IN41"
    SubfilePageStr="10" SubfileSizeStr="50" ProgramQueue="PGMQ" ResponseIndicators="03">
  <dds:DdsCharField runat="server" FieldName="PGMQ" Length="10" Usage="Output" />
</dds:DdsRecord>
</form>
</body>
</html>
