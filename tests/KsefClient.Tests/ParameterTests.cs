/*
 * Runs the client with every option except -nip and with no API URL, and expects exit code 2 and a
 * message about missing input parameters.
 */
namespace KsefClient.Tests;

public class ParameterTests
{
    [Fact]
    public void MissingRequiredOptionExitsWithCode2()
    {
        var (exitCode, output) = KsefRun.Client(null, "-token", "SECRET", "-keyPemFile", "key.pem", "-ksefOperation", "ksefInvoiceStatus", "-invoiceElementReferenceNumber", "REF");

        Assert.Equal(2, exitCode);
        Assert.Contains("Missing input parameters", output);
    }
}
