/*
 * Runs the built client as a child process against the stub that the shared fixture starts, and
 * passes the NIP and key file on every call. Send writes the invoice XML to a temporary file, runs
 * the ksefSendInvoice operation and checks that the exit code is 0. It then reads the result file
 * as code page 1250 lines, where each line is a stage name followed by semicolon-separated
 * name=value fields that Field and Stages split apart. The status test takes its reference number
 * from a send run, so it depends on the send flow working.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace KsefClient.Tests;

// Both operations, run as the built program against the KSeF stand-in.
public class KsefJobTests : IClassFixture<KsefStubFixture>
{
    const string FaInvoice = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Faktura xmlns="http://crd.gov.pl/wzor/2021/11/29/11089/">
          <Podmiot1><DaneIdentyfikacyjne><NIP>1111111111</NIP><PelnaNazwa>Żółta Łódź sp. z o.o.</PelnaNazwa></DaneIdentyfikacyjne></Podmiot1>
          <Fa><KodWaluty>PLN</KodWaluty><P_1>2026-12-11</P_1><P_2>FV/1/12/2026</P_2><P_15>123.00</P_15></Fa>
        </Faktura>
        """;

    readonly KsefStubFixture stub;

    public KsefJobTests(KsefStubFixture stub)
    {
        this.stub = stub;
        // Without this provider registered, Encoding.GetEncoding(1250) in Send throws on .NET,
        // because code pages other than the Unicode ones are not built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    (int ExitCode, string Output) Client(params string[] args) =>
        KsefRun.Client(stub.ApiUrl, ["-nip", KsefStubFixture.Nip, "-keyPemFile", stub.KeyPemFile, .. args]);

    (string Output, string[] Lines) Send(string invoiceXml, string token = KsefStubFixture.Token)
    {
        string invoiceFile = Path.GetTempFileName(), resultFile = Path.GetTempFileName();
        File.WriteAllText(invoiceFile, invoiceXml);
        var (exitCode, output) = Client("-ksefOperation", "ksefSendInvoice", "-token", token, "-invFile", invoiceFile, "-resultFilePath", resultFile);
        Assert.Equal(0, exitCode);
        return (output, Encoding.GetEncoding(1250).GetString(File.ReadAllBytes(resultFile)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The leading ';' in the pattern keeps the stage name at the start of a line from matching.
    /// The match is case-sensitive, so "referencenumber" and "referenceNumber" are different
    /// fields. A missing field gives an empty string. For example, with
    /// "InvoiceStatus;status=200;x=1" and name "status" the result is "200".
    /// </summary>
    static string Field(string line, string name) => Regex.Match(line, ";" + name + "=([^;]*)").Groups[1].Value;

    static string[] Stages(string[] lines) => lines.Select(line => line.Split(';')[0]).ToArray();

    [Fact]
    public void SendInvoiceWritesEveryStageInCodePage1250()
    {
        var (_, lines) = Send(FaInvoice);

        Assert.Equal(["AuthorisationChallenge", "GetInitTokenXml", "InitToken", "InvoiceSend", "InvoiceStatus", "SessionTerminate"], Stages(lines));
        Assert.Equal("200", Field(lines[4], "status"));
        Assert.Equal("200", Field(lines[5], "processingCode"));
        Assert.Contains("zakończona", lines[5]);
    }

    [Fact]
    public void InvoiceStatusReturnsTheUpoOfTheSentInvoice()
    {
        var (_, lines) = Send(FaInvoice);

        // The reference given is the referencenumber of the InitToken line, which is the session
        // reference. The session has already been terminated, so the stub's common/Status returns
        // the UPO instead of code 310, and each document in that UPO carries the element reference
        // from the InvoiceSend line.
        var (_, output) = Client("-ksefOperation", "ksefInvoiceStatus", "-token", KsefStubFixture.Token, "-invoiceElementReferenceNumber", Field(lines[2], "referencenumber"));

        Assert.StartsWith("InvoiceStatusUpo;", output);
        Assert.Equal("200", Field(output, "processingCode"));
        XDocument upo = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(Field(output, "upo"))));
        Assert.Contains(upo.Descendants(), e => e.Value == Field(lines[3], "elementreferencenumber"));
    }

    [Fact]
    public void MalformedInvoiceGetsStatus400WithItsExceptionDetails()
    {
        // P_2 is never closed, so the stub's XML load fails and keeps the parser message. That
        // message names 'P_2', and the status call then answers 400 with it.
        var (_, lines) = Send("<Faktura><P_2>FV/2/12/2026</Faktura>");

        Assert.Equal("400", Field(lines[4], "status"));
        // The decoded list is expected to read code=description, and the description must carry
        // the parser message.
        Assert.Matches(@"^\d+=.*'P_2'", Encoding.UTF8.GetString(Convert.FromBase64String(Field(lines[4], "exceptionDetailList"))));
        Assert.Equal("SessionTerminate", Stages(lines)[5]);
    }

    [Fact]
    public void WrongTokenStopsAtInitToken()
    {
        // Send still requires exit code 0, so the client exits 0 even when the flow stops. The
        // failing stage is reported only in standard output and is not written to the result file.
        var (output, lines) = Send(FaInvoice, "WRONG");

        Assert.Contains("STAGEINFO=InitToken", output);
        Assert.Equal(["AuthorisationChallenge", "GetInitTokenXml"], Stages(lines));
    }

    [Fact]
    public void UnknownReferenceStopsAtInvoiceStatusUpo()
    {
        // The stub never issued this reference, so its status lookup answers 404 and no
        // InvoiceStatusUpo line is printed.
        var (_, output) = Client("-ksefOperation", "ksefInvoiceStatus", "-token", KsefStubFixture.Token, "-invoiceElementReferenceNumber", "20261211-SE-0000000000-0000000000-00");

        Assert.Contains("STAGEINFO=InvoiceStatusUpo", output);
        Assert.DoesNotContain("InvoiceStatusUpo;", output);
    }
}
