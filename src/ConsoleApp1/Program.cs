/*
 * Command-line entry point: reads "-name value" argument pairs, checks that the chosen operation
 * has its required values, then runs KsefExecutor.SendInvoice or KsefExecutor.InvoiceStatus
 * synchronously. Result lines go to the console, each followed by a blank line, and also to a code
 * page 1250 file when -resultFilePath is given. The process exit code is an ExitCode value: 0
 * after the operation returns, 1 on an escaped exception, 2 on missing parameters.
 */
using System.Text;

namespace ConsoleApp1.JSON.COMMON
{
    /// <summary>
    /// Used as process exit codes, so declaration order fixes the numbers 0, 1 and 2.
    /// </summary>
    enum ExitCode { ecOk, ecException, ecMissingParam };

    /// <summary>
    /// ksefUnknown is the default and is rejected by validation.
    /// </summary>
    enum KsefOperation { ksefUnknown, ksefSendInvoice, ksefInvoiceStatus };

    class Program
    {
        static void Main(string[] args)
        {
            // Registers legacy code pages so that Encoding.GetEncoding(1250) below works on modern
            // .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            string token = string.Empty;
            string keyPem = string.Empty;
            bool testApi = false;
            string nip = string.Empty;
            string invFile = string.Empty;
            KsefOperation ksefOperation = KsefOperation.ksefUnknown;

            string resultFilePath = string.Empty;
            string invoiceElementReferenceNumber = string.Empty;

            // Each flag takes the next argument as its value; unrecognised arguments are skipped,
            // and a repeated flag overwrites its earlier value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-token"))
                    token = args[i + 1];
                else if (args[i].Equals("-keyPemFile"))
                    keyPem = args[i + 1];
                else if (args[i].Equals("-testApi"))
                    bool.TryParse(args[i + 1], out testApi);
                else if (args[i].Equals("-nip"))
                    nip = args[i + 1];
                else if (args[i].Equals("-invFile"))
                    invFile = args[i + 1];
                else if (args[i].Equals("-ksefOperation"))
                    Enum.TryParse<KsefOperation>(args[i + 1], out ksefOperation);
                else if (args[i].Equals("-resultFilePath"))
                    resultFilePath = args[i + 1];
                else if (args[i].Equals("-invoiceElementReferenceNumber"))
                    invoiceElementReferenceNumber = args[i + 1];
            }

            // token, keyPem and nip are required for every operation, including ksefInvoiceStatus,
            // which does not pass them on; the invoice file or reference number is required only
            // for its own operation.
            if (
                token.Equals(string.Empty) ||
                keyPem.Equals(string.Empty) ||
                nip.Equals(string.Empty) ||
                ((ksefOperation.Equals(KsefOperation.ksefSendInvoice)) && invFile.Equals(string.Empty)) ||
                (ksefOperation.Equals(KsefOperation.ksefUnknown)) ||
                ((ksefOperation.Equals(KsefOperation.ksefInvoiceStatus)) && invoiceElementReferenceNumber.Equals(string.Empty)))
            {
                System.Console.WriteLine("Missing input parameters");
                // Exits with code 2 before any network call.
                System.Environment.Exit((int)ExitCode.ecMissingParam);
            }

            KsefExecutor ksefExecutor = new KsefExecutor();
#pragma warning disable CS8600, CS8602
            try
            {
                if (ksefOperation.Equals(KsefOperation.ksefSendInvoice))
                {
                    Task<List<string>> tskRes = ksefExecutor.SendInvoice(testApi, nip, token, keyPem, invFile);
                    // Blocks until the whole workflow ends; SendInvoice catches its own errors, so
                    // a failed stage arrives here as a shorter list.
                    tskRes.Wait();

                    if (!resultFilePath.Equals(string.Empty))
                        System.IO.File.WriteAllLines(resultFilePath, tskRes.Result, Encoding.GetEncoding(1250));

                    for (int i = 0; i < tskRes.Result.Count; i++)
                    {
                        System.Console.WriteLine(tskRes.Result[i]);
                        System.Console.WriteLine(string.Empty);
                    }

                }
                else if (ksefOperation.Equals(KsefOperation.ksefInvoiceStatus))
                {
                    Task<List<string>> tskRes = ksefExecutor.InvoiceStatus(testApi, invoiceElementReferenceNumber);
                    tskRes.Wait();

                    if (!resultFilePath.Equals(string.Empty))
                        System.IO.File.WriteAllLines(resultFilePath, tskRes.Result, Encoding.GetEncoding(1250));

                    for (int i = 0; i < tskRes.Result.Count; i++)
                    {
                        System.Console.WriteLine(tskRes.Result[i]);
                        System.Console.WriteLine(string.Empty);
                    }

                }

                // Reached after either branch, so exit code 0 follows whenever the chosen
                // operation returns, whatever its lines say.
                System.Environment.Exit((int)ExitCode.ecOk);

            }
            catch (Exception ex)
            {
                // Catches what the executor does not, such as an error writing the result file;
                // stageInfo shows the last stage reached.
                System.Console.WriteLine("[" + ksefExecutor.stageInfo + "]" + ex.ToString());

                System.Environment.Exit((int)ExitCode.ecException);
            }

        }
    }
}
