/*
 * Runs KsefApi calls as staged workflows and turns each reply into one text line of the form
 * "Stage;key=value;...". SendInvoice goes through challenge, init-token XML, init token, send,
 * status and termination in that order, and each stage uses values from earlier replies. Before
 * every step stageInfo is set to that step's name, so if a step throws, the catch prints it and
 * returns only the lines gathered so far. Line breaks in service descriptions become spaces so
 * that each result stays on one line.
 */
using KsefClient.JSON.RESPONSE;
using System.Text;
using System.Text.RegularExpressions;

namespace ConsoleApp1
{
    class KsefExecutor
    {
        public string invoiceStatusInfo { get; set; }
        /// <summary>
        /// Name of the stage in progress; after an exception it keeps the failed stage, so
        /// Program's catch can print it too.
        /// </summary>
        public string stageInfo { get; set; }

        public async Task<List<string>> SendInvoice(bool testApi, string nip, string apiToken, string pemKey, string invoiceFile)
        {
            List<string> resultList = new List<string>();

            // A failure ends the sequence and skips every later stage, including SessionTerminate,
            // yet the method still returns normally.
            try
            {
                KsefApi ksef = new KsefApi(testApi);
                stageInfo = "AuthorisationChallenge";
                var authChallenge = await ksef.AuthorisationChallengeAsync(nip);
                resultList.Add(string.Format("{0};challenge={1};timestamp={2};", stageInfo, authChallenge.challenge, authChallenge.timestamp));

                stageInfo = "GetInitTokenXml";
                string initTokenXml = ksef.GetInitTokenXml(authChallenge, apiToken, pemKey, nip);
                // The XML is logged Base64-encoded, so its line breaks and semicolons cannot split
                // the result line.
                resultList.Add(string.Format("{0};token={1};", stageInfo, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(initTokenXml))));

                stageInfo = "InitToken";
                var resp = await ksef.InitTokenAsync(initTokenXml);
                // The session token from this reply authorises the send, status and terminate
                // calls below.
                resultList.Add(string.Format("{0};referencenumber={1};token={2};", stageInfo, resp.referenceNumber, resp.sessionToken.token));

                stageInfo = "InvoiceSend";
                var invoiceSendResponse = await ksef.InvoiceSendAsync(resp.sessionToken.token, invoiceFile);
                // The pattern tries \r\n before \r, so "a\r\nb" becomes "a b" with one space; a
                // bare \n is not matched.
                resultList.Add(string.Format("{0};elementreferencenumber={1};referencenumber={2};processingCode={3};processingDescription={4};",
                    stageInfo,
                    invoiceSendResponse.elementReferenceNumber,
                    invoiceSendResponse.referenceNumber,
                    invoiceSendResponse.processingCode,
                    Regex.Replace(invoiceSendResponse.processingDescription, @"(\r\n|\r)", " ")));

                stageInfo = "InvoiceStatus";
                var invoiceStatus = await ksef.InvoiceStatus(resp.sessionToken.token, invoiceSendResponse.elementReferenceNumber);
                // The runtime type of the object returned by the status query, made with the send
                // reply's elementReferenceNumber, decides which formatter writes the line.
                if (invoiceStatus is InvoiceStatusResponse invoiceStatusResponse)
                    FillResultFromResponse(resultList, invoiceStatusResponse);
                else
                    FillResultFromException(resultList, (InvoiceStatusResponseException)invoiceStatus);

                stageInfo = "SessionTerminate";
                var sessionTerminateResponse = await ksef.SessionTerminateAsync(resp.sessionToken.token);
                resultList.Add(string.Format("{0};processingCode={1};processingDescription={2};referenceNumber={3};", 
                    stageInfo,
                    sessionTerminateResponse.processingCode,
                    Regex.Replace(sessionTerminateResponse.processingDescription, @"(\r\n|\r)", " "),
                    sessionTerminateResponse.referenceNumber
                    ));


            }
            catch (System.Exception ex)
            {
                // System.Exception is written out in full because the imported
                // KsefClient.JSON.RESPONSE namespace declares its own Exception type. Errors only
                // reach the console, and the caller gets a shorter list instead of an exception.
                System.Console.WriteLine(string.Format("STAGEINFO={0}", stageInfo));
                System.Console.WriteLine(ex.Message);


            }

            // One line per completed stage; empty if the first call failed.
            return resultList;

        }

        public async Task<List<string>> InvoiceStatus(bool testApi, string invoiceElementReferenceNumber)
        {
            List<string> resultList = new List<string>();

            try
            {
                KsefApi ksef = new KsefApi(testApi);

                stageInfo = "InvoiceStatusUpo";
                // Single-stage lookup by element reference number; no session, key or NIP is used.
                var invoiceStatusUpoResponse = await ksef.InvoiceStatusUpo(invoiceElementReferenceNumber);

                // The upo field is copied as received.
                resultList.Add(string.Format("{0};processingCode={1};referenceNumber={2};processingDescription={3};upo={4};",
                    stageInfo,
                    invoiceStatusUpoResponse.processingCode,
                    invoiceStatusUpoResponse.referenceNumber,
                    Regex.Replace(invoiceStatusUpoResponse.processingDescription, @"(\r\n|\r)", " "),
                    invoiceStatusUpoResponse.upo));

            }

            catch (System.Exception ex)
            {
                System.Console.WriteLine(string.Format("STAGEINFO={0}", stageInfo));
                System.Console.WriteLine(ex.Message);


            }

            return resultList;
        }

        /// <summary>
        /// Builds "code=description" pairs joined by ';', so codes 1 and 2 give "1=a;2=b". The
        /// whole string is then Base64-encoded so those ';' do not clash with the line's own field
        /// separators. An empty detail list encodes to an empty string.
        /// </summary>
        private void FillResultFromException(List<string> resultList, InvoiceStatusResponseException invoiceStatusResponseException)
        {
            string exceptionsList = string.Empty;
            for (int i = 0; i < invoiceStatusResponseException.exception.exceptionDetailList.Count; i++)
            {
                // Adds the separator only between entries, never before the first.
                if (!exceptionsList.Equals(string.Empty))
                    exceptionsList += ";";

                exceptionsList += string.Format("{0}={1}", 
                    invoiceStatusResponseException.exception.exceptionDetailList[i].exceptionCode, 
                    invoiceStatusResponseException.exception.exceptionDetailList[i].exceptionDescription);
            }

            // status is written as 400 for any non-OK reply, whatever the actual HTTP code was.
            resultList.Add(string.Format("{0};status={1};referenceNumber={2};serviceCode={3};exceptionDetailList={4}",
                stageInfo,
                400,
                invoiceStatusResponseException.exception.referenceNumber,
                invoiceStatusResponseException.exception.serviceCode,
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(exceptionsList))
                ));

        }

        private void FillResultFromResponse(List<string> resultList, InvoiceStatusResponse invoiceStatusResponse)
        {
            // status=200 mirrors the OK branch that produced this object.
            resultList.Add(string.Format("{0};status={1};processingCode={2};processingDescription={3};elementReferenceNumber={4};referenceNumber={5}",
                                stageInfo,
                                200,
                                invoiceStatusResponse.processingCode,
                                Regex.Replace(invoiceStatusResponse.processingDescription, @"(\r\n|\r)", " "),
                                invoiceStatusResponse.elementReferenceNumber,
                                invoiceStatusResponse.referenceNumber
                                ));
        }
    }
}
