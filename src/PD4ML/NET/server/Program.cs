/*
 * Runs a minimal HTTP service that turns posted HTML into PDF, PDF/A, PDF/UA, DOCX or RTF with the
 * PD4ML library, configured from environment variables. Startup reads settings, runs one throwaway
 * conversion, then maps the routes. Each /convert request buffers the body under a size cap, waits
 * for a semaphore slot, and runs Convert on the thread pool with a query lookup function that
 * Convert uses to read every option.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Pd4mlNet;
using Pd4mlNet.Engine.Util;

var license = Env("PD4ML_LICENSE", "pd4ml.lic");
var fonts = Env("PD4ML_FONTS", null);
var maxBytes = EnvLong("PD4ML_MAX_BYTES", 20L * 1024 * 1024);
int port = EnvInt("PD4ML_PORT", 8080);
int workers = EnvInt("PD4ML_WORKERS", Environment.ProcessorCount);
int defaultWidth = EnvInt("PD4ML_WIDTH", 800);
// Comma-separated list, trimmed with empty entries dropped; null when the variable is unset or
// empty, which skips AddAllowedResourceLocation entirely.
var allowed = Env("PD4ML_ALLOWED_LOCATIONS", null)?.Split(',', 59, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
// Caps concurrent conversions at the worker count; later requests wait in the endpoint rather than
// being rejected.
var slots = new SemaphoreSlim(workers);

try {
    // absorb the first-use JIT cost before accepting traffic
    byte[] warm = Convert("<html><body>warmup</body></html>"u8.ToArray(), _ => null);
    var probe = new PD4ML(File.Exists(license) ? license : null, null, null);
    Log($"warmup ok ({warm.Length} bytes, demoMode={probe.IsDemoMode().ToString().ToLowerInvariant()})");
} catch (Exception e) {
    Log("warmup failed: " + e); // keep going; the conversion endpoint surfaces the error too
}

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
// One byte above the limit, so the read loop below normally sees the overflow first and answers
// 413 with its own message.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = maxBytes + 1);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/healthz", () => Results.Text("ok\n"));
app.MapGet("/", () => Results.Text(
    "PD4ML conversion service (.NET). POST HTML to /convert [?format=pdf|pdfa|pdfua|docx|rtf" +
    "&page=A4&orientation=portrait|landscape&width=800&insets=top,left,bottom,right,mm&encoding=UTF-8" +
    "&base=<url>&forms=true&bookmarks=headings|anchors&engine=v42|v40" +
    "&bgcolor=%23ffffcc&nohyperlinks=true&kerning=true&ligatures=true&multicolumn=2,10mm]. GET /healthz for health.\n"));
app.MapPost("/convert", async (HttpRequest req) => {
    var buf = new MemoryStream();
    var chunk = new byte[8192];
    int n;
    while ((n = await req.Body.ReadAsync(chunk)) > 0) {
        // With the default 20 MiB limit (20971520 bytes), a body of exactly that size is accepted
        // and one byte more is refused.
        if (buf.Length + n > maxBytes) return Results.Text($"request body exceeds PD4ML_MAX_BYTES ({maxBytes})\n", statusCode: 413);
        buf.Write(chunk, 0, n);
    }
    if (buf.Length == 0) return Results.Text("empty request body\n", statusCode: 400);
    // StringValues.ToString joins repeated parameters with commas, so a duplicated numeric
    // parameter fails parsing.
    string? q(string name) => req.Query.TryGetValue(name, out var v) ? v.ToString() : null;
    string format = (q("format") ?? "pdf").ToLowerInvariant();

    // The body is read before taking a slot, so buffering does not count against the worker limit.
    await slots.WaitAsync();
    try {
        // FormatException from the int or float parses in Convert becomes a 400; anything else
        // becomes a 500.
        byte[] output = await Task.Run(() => Convert(buf.ToArray(), q));
        // pdfa, pdfua and unknown formats all produce PDF, so they share the .pdf extension and
        // content type.
        string ext = format is "docx" or "rtf" ? format : "pdf";
        string ct = format switch { "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                                    "rtf" => "application/rtf", _ => "application/pdf" };
        req.HttpContext.Response.Headers.ContentDisposition = $"inline; filename=\"document.{ext}\"";
        return Results.Bytes(output, ct);
    } catch (FormatException fe) {
        return Results.Text("bad numeric parameter: " + fe.Message + "\n", statusCode: 400);
    } catch (Exception e) {
        Log("convert failed: " + e);
        return Results.Text($"conversion failed: {e.GetType().Name}: {e.Message}\n", statusCode: 500);
    } finally {
        slots.Release();
    }
});

Log($"PD4ML service (.NET) listening on :{port} (workers={workers}, license={license}, container={ContainerDetector.InContainer().ToString().ToLowerInvariant()})");
app.Run();

byte[] Convert(byte[] html, Func<string, string?> q) {
    // A new converter per call; the license path is used only if the file exists, and any engine
    // value other than v40 selects v42.
    var pd4 = new PD4ML(File.Exists(license) ? license : null, null,
        "v40".Equals(q("engine"), StringComparison.OrdinalIgnoreCase) ? "v40" : "v42");
    pd4.SetHtmlWidth(q("width") is { } w ? int.Parse(w) : defaultWidth);
    if (fonts != null) pd4.UseTTF(fonts);
    if (allowed != null) foreach (var loc in allowed) pd4.AddAllowedResourceLocation(loc);

    // Unknown page names fall back to A4; landscape rotates whichever size was chosen.
    var page = PageSize.GetInstance((q("page") ?? "A4").ToUpperInvariant()) ?? PageSize.A4;
    pd4.SetPageSize("landscape".Equals(q("orientation"), StringComparison.OrdinalIgnoreCase) ? page.Rotate() : page);

    if (q("insets") is { } i) { // "top,left,bottom,right[,units]" (pt default)
        var v = i.Split(',');
        var units = v.Length > 4 && "mm".Equals(v[4].Trim(), StringComparison.OrdinalIgnoreCase) ? Units.MM : Units.PT;
        // Query order is top,left,bottom,right, so v[1], v[0], v[3], v[2] pass left, top, right,
        // bottom; a fifth value of mm switches units, anything else keeps points.
        pd4.SetPageMargins(new PageMargins(float.Parse(v[1]), float.Parse(v[0]), float.Parse(v[3]), float.Parse(v[2]), units));
    }
    if (q("bgcolor") is { } bg)
        pd4.SetPageBackground("<div style=\"background-color: " + bg + "\" width=\"100%\" height=\"100%\">");
    if ("true".Equals(q("nohyperlinks"), StringComparison.OrdinalIgnoreCase)) pd4.EnableHyperlinks(false);
    if (q("kerning") is { } k) pd4.ApplyKerning("true".Equals(k, StringComparison.OrdinalIgnoreCase));
    if ("true".Equals(q("ligatures"), StringComparison.OrdinalIgnoreCase)) pd4.EnableLigatures(true);
    if (q("multicolumn") is { } mc) { // "columns,gap[mm]"
        var v = mc.Split(',');
        var gap = v[1].Trim();
        bool mm = gap.EndsWith("mm", StringComparison.OrdinalIgnoreCase);
        // "2,10mm" gives gap 10 with mm true; "2,10pt" or "2,10" gives gap 10 with mm false.
        if (mm || gap.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) gap = gap[..^2].Trim();
        pd4.GenerateMulticolumn(int.Parse(v[0].Trim()), int.Parse(gap), mm);
    }
    if ("true".Equals(q("forms"), StringComparison.OrdinalIgnoreCase)) pd4.GenerateForms(true, "Arial");
    // Anchors take precedence; any other bookmarks value generates none.
    if ("anchors".Equals(q("bookmarks"), StringComparison.OrdinalIgnoreCase)) pd4.GenerateBookmarksFromAnchors(true);
    else if ("headings".Equals(q("bookmarks"), StringComparison.OrdinalIgnoreCase)) pd4.GenerateBookmarksFromHeadings(true);

    pd4.ReadHTML(html, q("base"), q("encoding"));
    // The format is read again here, matching the content type chosen in the endpoint.
    return (q("format") ?? "pdf").ToLowerInvariant() switch {
        "docx" => pd4.WriteDOCX(),
        "rtf" => pd4.WriteRTF(false),
        "pdfa" => pd4.WritePDF(PdfSpec.PDF_1_7.Combine(PdfSpec.PDFA_1B)),
        "pdfua" => pd4.WritePDF(PdfSpec.PDF_1_7.Combine(PdfSpec.PDFUA_1).Combine(PdfSpec.PDFA_2A)),
        _ => pd4.WritePDF(PdfSpec.PDF_1_7),
    };
}

// An empty variable counts as unset and yields the default.
string? Env(string name, string? dflt) {
    string? v = Environment.GetEnvironmentVariable(name);
    return string.IsNullOrEmpty(v) ? dflt : v;
}
// A non-numeric value throws at startup, before the server listens.
int EnvInt(string name, int dflt) { string? v = Env(name, null); return v == null ? dflt : int.Parse(v.Trim()); }
long EnvLong(string name, long dflt) { string? v = Env(name, null); return v == null ? dflt : long.Parse(v.Trim()); }
void Log(string msg) => Console.WriteLine("[pd4ml] " + msg);
