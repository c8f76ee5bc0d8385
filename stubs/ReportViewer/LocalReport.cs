// Stand-in for ReportViewer's LocalReport, which no registry here serves: no layout engine. Render
// reads the RDLC at ReportPath and writes each textbox's value (its literal text, or the named
// field of its data source's first row) as one line of a one-page PDF. It holds nothing to dispose.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSource
    {
        public ReportDataSource(String sName, DataTable dtValue)
        {
            Name = sName;
            Value = dtValue;
        }

        public String Name { get; set; }
        public DataTable Value { get; set; }
    }

    public class LocalReport : IDisposable
    {
        public String ReportPath { get; set; }
        public List<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public byte[] Render(String sFormat)
        {
            StringBuilder text = new StringBuilder("BT /F1 12 Tf 50 800 Td 16 TL");
            foreach (XElement textbox in XDocument.Load(ReportPath).Descendants().Where(e => e.Name.LocalName == "Textbox"))
            {
                String sValue = String.Concat(textbox.Descendants().Where(e => e.Name.LocalName == "Value").Select(e => e.Value));
                Match m = Regex.Match(sValue, @"^=(?:First\()?Fields!(\w+)\.Value(?:,\s*""(\w+)""\))?$");
                if (m.Success)
                    sValue = Convert.ToString(DataSources.First(d => !m.Groups[2].Success || d.Name == m.Groups[2].Value).Value.Rows[0][m.Groups[1].Value]);
                text.Append(" (" + Regex.Replace(sValue, @"[\\()]", @"\$0") + ") '");
            }
            String sContent = text.Append(" ET").ToString();
            String[] objects = { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>", "<</Length " + sContent.Length + ">>stream\n" + sContent + "\nendstream" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<Int32> offsets = new List<Int32>();
            for (Int32 i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            Int32 iXref = pdf.Length;
            pdf.Append("xref\n0 6\n0000000000 65535 f \n");
            foreach (Int32 iOffset in offsets)
                pdf.Append(iOffset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<</Size 6/Root 1 0 R>>\nstartxref\n" + iXref + "\n%%EOF\n");
            return Encoding.GetEncoding(1252).GetBytes(pdf.ToString());
        }

        public void Dispose() { }
    }
}
