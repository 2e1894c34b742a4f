// Stand-in for the PD4ML .NET library (commercial, not served here): it writes the HTML's text as a plain
// one-page PDF, a DOCX or an RTF, renders nothing else, validates no licence and always runs in demo mode.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Pd4mlNet;

public class PD4ML {
    PageSize page = PageSize.A4;
    PageMargins margins = new(36, 36, 36, 36, Units.PT);
    string text = "";

    public PD4ML(string? licenseFile, string? licenseKey, string? engine) { }

    public bool IsDemoMode() => true;
    public void SetHtmlWidth(int width) { }
    public void UseTTF(string fontsDirectory) { }
    public void AddAllowedResourceLocation(string location) { }
    public void SetPageSize(PageSize size) => page = size;
    public void SetPageMargins(PageMargins pageMargins) => margins = pageMargins;
    public void SetPageBackground(string html) { }
    public void EnableHyperlinks(bool enable) { }
    public void ApplyKerning(bool enable) { }
    public void EnableLigatures(bool enable) { }
    public void GenerateMulticolumn(int columns, int gap, bool mm) { }
    public void GenerateForms(bool enable, string font) { }
    public void GenerateBookmarksFromAnchors(bool enable) { }
    public void GenerateBookmarksFromHeadings(bool enable) { }

    public void ReadHTML(byte[] html, string? baseUrl, string? encoding) {
        string s = Encoding.GetEncoding(encoding ?? "UTF-8").GetString(html);
        s = Regex.Replace(s, @"<(script|style)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", " ")), @"\s+", " ").Trim();
    }

    public byte[] WritePDF(PdfSpec spec) {
        const float size = 12, leading = 14;
        float y = page.Height - margins.Top - size;
        var content = new StringBuilder($"BT /F1 {size} Tf {leading} TL {F(margins.Left)} {F(y)} Td\n");
        int perLine = Math.Max(1, (int)((page.Width - margins.Left - margins.Right) / (size * 0.55f)));
        // Text that does not fit above the bottom margin is dropped in this stub, whereas PD4ML
        // flows it onto further pages.
        for (string rest = text; rest.Length > 0 && y >= margins.Bottom; y -= leading) {
            int cut = rest.Length <= perLine ? rest.Length : rest.LastIndexOf(' ', perLine) is > 0 and var sp ? sp : perLine;
            content.Append('(').Append(Regex.Replace(rest[..cut], @"[\\()]|[^\u0000-\u00FF]", m => m.Value[0] > 255 ? "?" : "\\" + m.Value)).Append(") Tj T*\n");
            rest = rest[cut..].TrimStart();
        }
        content.Append("ET");
        string[] objects = [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(page.Width)} {F(page.Height)}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            $"<< /Producer (PD4ML stand-in) /Conformance ({string.Join(", ", spec.Names)}) >>",
        ];
        var pdf = new StringBuilder($"%PDF-{spec.Version}\n");
        var offsets = new StringBuilder();
        for (int i = 0; i < objects.Length; i++) {
            offsets.Append($"{pdf.Length:D10} 00000 n \n");
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n{offsets}trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info 6 0 R >>\n");
        return Encoding.Latin1.GetBytes(pdf.Append($"startxref\n{xref}\n%%EOF\n").ToString());
    }

    public byte[] WriteDOCX() {
        var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        return stream.ToArray();
    }

    public byte[] WriteRTF(bool layout) {
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Helvetica;}}\f0\fs24 ");
        foreach (char c in text) rtf.Append(c is '\\' or '{' or '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString());
        return Encoding.ASCII.GetBytes(rtf.Append(@"\par}").ToString());
    }

    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

public class PageSize {
    public static readonly PageSize A4 = GetInstance("A4")!;
    internal readonly float Width, Height; // pt

    PageSize(float width, float height) { Width = width; Height = height; }

    public PageSize Rotate() => new(Height, Width);

    public static PageSize? GetInstance(string name) {
        if (name == "LETTER") return new(612, 792);
        if (name == "LEGAL") return new(612, 1008);
        if (name.Length < 2 || name[0] != 'A' || !int.TryParse(name[1..], NumberStyles.None, null, out int n) || n > 10) return null;
        int w = 841, h = 1189; // A0 in mm; each next size halves the longer side
        for (; n > 0; n--) (w, h) = (h / 2, w);
        return new(w * 72f / 25.4f, h * 72f / 25.4f);
    }
}

public enum Units { PT, MM }

public class PageMargins {
    internal readonly float Left, Top, Right, Bottom; // pt

    public PageMargins(float left, float top, float right, float bottom, Units units) {
        float k = units == Units.MM ? 72 / 25.4f : 1;
        (Left, Top, Right, Bottom) = (left * k, top * k, right * k, bottom * k);
    }
}

public class PdfSpec {
    public static readonly PdfSpec PDF_1_7 = new("1.7"), PDFA_1B = new(null, "PDF/A-1b"),
        PDFA_2A = new(null, "PDF/A-2a"), PDFUA_1 = new(null, "PDF/UA-1");
    internal readonly string? Version;
    internal readonly string[] Names;

    PdfSpec(string? version, params string[] names) { Version = version; Names = names; }

    public PdfSpec Combine(PdfSpec other) => new(Version ?? other.Version, [.. Names, .. other.Names]);
}
