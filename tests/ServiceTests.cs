/*
 * Starts the web app in memory through WebApplicationFactory and posts HTML to /convert, checking
 * the health and usage pages, each output format's media type, inline filename, leading bytes and
 * carried text, the page box for landscape A5, and the status and message of refused requests. The
 * size limit goes into the environment before the client is created, because creating it starts
 * the app.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

public class ServiceTests : IClassFixture<WebApplicationFactory<Program>> {
    const int MaxBytes = 1000;
    readonly HttpClient client;

    public ServiceTests(WebApplicationFactory<Program> factory) {
        // The variable is process-wide, and the 413 case below expects the limit 1000 in its
        // message.
        Environment.SetEnvironmentVariable("PD4ML_MAX_BYTES", MaxBytes.ToString()); // Program.cs reads it at start
        client = factory.CreateClient();
    }

    Task<HttpResponseMessage> Post(string query, string body) =>
        client.PostAsync("/convert" + query, new ByteArrayContent(Encoding.UTF8.GetBytes(body)));

    [Fact]
    public async Task HealthAndUsage() {
        Assert.Equal("ok\n", await client.GetStringAsync("/healthz"));
        Assert.Contains("POST HTML to /convert", await client.GetStringAsync("/"));
    }

    [Theory]
    [InlineData("pdf", "application/pdf", "pdf", "%PDF-1.7", "(Fish {&} chips) Tj")]
    [InlineData("pdfa", "application/pdf", "pdf", "%PDF-1.7", "/Conformance (PDF/A-1b)")]
    [InlineData("pdfua", "application/pdf", "pdf", "%PDF-1.7", "/Conformance (PDF/UA-1, PDF/A-2a)")]
    [InlineData("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx", "PK", "Fish {&} chips")]
    [InlineData("rtf", "application/rtf", "rtf", @"{\rtf1", @"Fish \{&\} chips\par}")]
    public async Task EachFormatCarriesTheText(string format, string contentType, string ext, string leading, string text) {
        // The stub turns each tag into a space, decodes &amp; and collapses whitespace, so this
        // body becomes "Fish {&} chips" with single spaces.
        var res = await Post($"?format={format}", "<p>Fish {&amp;}\n <b>chips</b></p>");
        var bytes = await res.Content.ReadAsByteArrayAsync();
        // Latin1 maps each byte to one character, so binary PDF and DOCX bytes survive for the
        // prefix check.
        string body = Encoding.Latin1.GetString(bytes);
        Assert.Equal(contentType, res.Content.Headers.ContentType!.MediaType);
        Assert.Equal($"inline; filename=\"document.{ext}\"", res.Content.Headers.ContentDisposition!.ToString());
        Assert.StartsWith(leading, body);
        // A DOCX is a zip package, so its text is read back through OpenXml instead of being
        // searched in the raw bytes.
        if (format == "docx") body = WordprocessingDocument.Open(new MemoryStream(bytes), false).MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Contains(text, body);
    }

    [Fact]
    public async Task LandscapeSwapsThePageBox() {
        string pdf = await (await Post("?page=a5&orientation=landscape", "<p>x</p>")).Content.ReadAsStringAsync();
        var box = Regex.Match(pdf, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
        // A5 is 148 by 210 mm, which is 419.53 by 595.28 pt in portrait, so landscape puts 595.28
        // first.
        Assert.Equal(("595.28", "419.53"), (box.Groups[1].Value, box.Groups[2].Value));
    }

    [Theory]
    [InlineData("", "", 400, "empty request body")]
    [InlineData("", null, 413, "request body exceeds PD4ML_MAX_BYTES (1000)")]
    [InlineData("?width=wide", "<p>x</p>", 400, "bad numeric parameter")]
    [InlineData("?insets=1,2,x,4", "<p>x</p>", 400, "bad numeric parameter")]
    [InlineData("?multicolumn=two,10mm", "<p>x</p>", 400, "bad numeric parameter")]
    [InlineData("?encoding=no-such-charset", "<p>x</p>", 500, "conversion failed: ArgumentException")]
    public async Task BadRequestsAreRefused(string query, string? body, int status, string message) {
        // A null body stands for MaxBytes + 1 'x' characters, one byte over the limit.
        var res = await Post(query, body ?? new string('x', MaxBytes + 1));
        Assert.Equal(status, (int)res.StatusCode);
        Assert.StartsWith(message, await res.Content.ReadAsStringAsync());
    }
}
