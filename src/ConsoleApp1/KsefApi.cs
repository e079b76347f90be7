/*
 * Wraps the KSeF REST service on one HttpClient, whose base address comes from the testApi flag
 * or, when set, the KSEF_API_URL variable. A session runs in a fixed order.
 * AuthorisationChallengeAsync returns a challenge and timestamp, and GetInitTokenXml encrypts the
 * API token with that timestamp into an XML document. InitTokenAsync exchanges the XML for a
 * session token, which InvoiceSendAsync, InvoiceStatus and SessionTerminateAsync then use. The
 * token is placed in the client's default headers, so it rides on every later request from this
 * instance. Replies are parsed with System.Text.Json default options.
 */
using ConsoleApp1.JSON.RESPONSE;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ConsoleApp1.JSON.REQUEST;
using ConsoleApp1.JSON.COMMON;
using KsefClient.JSON.RESPONSE;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Security.Policy;

namespace ConsoleApp1
{
    class KsefApi
    {

        /// <summary>
        /// One client per KsefApi instance; headers added to its defaults apply to every request
        /// this instance sends.
        /// </summary>
        private HttpClient client = new HttpClient();
        public KsefApi(bool testApi)
        {
            if (testApi)
            {
                client.BaseAddress = new Uri("https://ksef-test.mf.gov.pl/api/");
            }
            else
            {
                client.BaseAddress = new Uri("https://ksef.mf.gov.pl/api/");
            }

            // KSEF_API_URL points the client at another KSeF service, e.g. a local one.
            string? apiUrl = Environment.GetEnvironmentVariable("KSEF_API_URL");
            // Relative paths such as "online/Session/Terminate" resolve against this base, so the
            // base must end with '/' or its last segment is replaced.
            if (!string.IsNullOrEmpty(apiUrl))
                client.BaseAddress = new Uri(apiUrl);

            // Add an Accept header for JSON format.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<SessionTerminateResponse> SessionTerminateAsync(string sessionToken)
        {

            using HttpResponseMessage response = await client.GetAsync(string.Format("online/Session/Terminate?SessionToken={0}", sessionToken));
            // A non-2xx status throws HttpRequestException here, before the body is parsed.
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<SessionTerminateResponse>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Synchronous: it reads the key file and encrypts locally, with no HTTP call.
        /// </summary>
        public string GetInitTokenXml(AuthorisationChallengeResponse authChallenge, string apiToken, string pemKeyFile, string NIP)
        {
            string token = BuildToken(authChallenge.timestamp, apiToken, pemKeyFile);

            // string.Format fills the template's {0} with the challenge, {1} with the encrypted
            // token and {2} with the NIP; any literal braces in the template must be doubled.
            return string.Format(KsefClient.Properties.Resources.InitTokenXml, authChallenge.challenge, token, NIP);
        }


        /// <summary>
        /// Unlike the other calls, this one does not throw on an error status. A 200 body becomes
        /// InvoiceStatusResponse and any other body becomes InvoiceStatusResponseException, so
        /// callers must type-test the returned object.
        /// </summary>
        public async Task<object> InvoiceStatus(string token, string referenceNumber)
        {
            // Removing first keeps a single SessionToken value, because TryAddWithoutValidation on
            // an existing header appends a second value rather than replacing it.
            client.DefaultRequestHeaders.Remove("SessionToken");
            client.DefaultRequestHeaders.TryAddWithoutValidation("SessionToken", token);

            using HttpResponseMessage response = await client.GetAsync(string.Format("online/Invoice/Status/{0}", referenceNumber));
            string sResp = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return JsonSerializer.Deserialize<InvoiceStatusResponse>(sResp);
            }
            else
            {
                return JsonSerializer.Deserialize<InvoiceStatusResponseException>(sResp);
            }

        }

        public async Task<InvoiceSendResponse> InvoiceSendAsync(string token, string invoiceFilePath)
        {
            FileStream fs = new FileStream(invoiceFilePath, FileMode.Open, FileAccess.Read);
            // Only the length is needed here; the bytes are read again below for the body.
            long fileSize = fs.Length;
            fs.Close();

            InvoiceSendRequest invoiceReq = new InvoiceSendRequest();
            invoiceReq.invoicePayload.type = "plain";
            // Example: a 300-byte invoice gives fileSize 300 and a 400-character Base64 body,
            // since Base64 turns each 3 bytes into 4 characters.
            invoiceReq.invoicePayload.invoiceBody = Convert.ToBase64String(File.ReadAllBytes(invoiceFilePath));
            invoiceReq.invoiceHash.fileSize = fileSize;

            invoiceReq.invoiceHash.hashSHA.algorithm = "SHA-256";
            invoiceReq.invoiceHash.hashSHA.encoding = "Base64";
            // Base64 SHA-256 of the raw file bytes, matching the encoding label above;
            // ComputeSha256 yields an empty string if the file cannot be opened.
            invoiceReq.invoiceHash.hashSHA.value = tools.ComputeSha256(invoiceFilePath);

            string json = JsonSerializer.Serialize<InvoiceSendRequest>(invoiceReq);

            using StringContent requestContent = new StringContent(json, Encoding.UTF8, "application/json");


            // The header stays in the client's defaults after this call, which is why
            // InvoiceStatus removes it before adding it again.
            client.DefaultRequestHeaders.TryAddWithoutValidation("SessionToken", token);


            using HttpResponseMessage response = await client.PutAsync("online/Invoice/Send", requestContent);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<InvoiceSendResponse>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The init-token XML goes out as UTF-8 text labelled application/octet-stream, not as
        /// JSON; only the reply is JSON.
        /// </summary>
        public async Task<InitTokenResponse> InitTokenAsync(string initTokenXml)
        {

            using StringContent requestContent = new StringContent(initTokenXml, Encoding.UTF8, "application/octet-stream");

            using HttpResponseMessage response = await client.PostAsync("online/Session/InitToken", requestContent);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<InitTokenResponse>(await response.Content.ReadAsStringAsync());
        }

        public async Task<AuthorisationChallengeResponse> AuthorisationChallengeAsync(string nip)
        {
            AuthorisationChallengeRequest authRequest = new AuthorisationChallengeRequest();
            authRequest.contextIdentifier = new contextIdentifierClass();
            authRequest.contextIdentifier.identifier = nip;
            // Serializes to {"contextIdentifier":{"type":"onip","identifier":<nip>}}, with keys in
            // declaration order and spelled exactly as the C# properties.
            authRequest.contextIdentifier.type = "onip";

            string json = JsonSerializer.Serialize<AuthorisationChallengeRequest>(authRequest);

            using StringContent jsonContent = new StringContent(json, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await client.PostAsync("online/Session/AuthorisationChallenge", jsonContent);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<AuthorisationChallengeResponse>(await response.Content.ReadAsStringAsync());
        }
        private string BuildToken(string timeStamp, string apiToken, string pemKeyFile)
        {
            string pem = System.IO.File.ReadAllText(pemKeyFile);

            // The PEM must hold an RSA key; ImportFromPem throws if none is found.
            var rsa = RSA.Create();
            rsa.ImportFromPem(pem);

            // DateTime.Parse honours an offset or Z in the timestamp and ToUniversalTime then
            // gives UTC; a timestamp without an offset is taken as local time.
            DateTimeOffset dateTimeOffset = new DateTimeOffset(DateTime.Parse(timeStamp).ToUniversalTime());
            // Example: a timestamp one second after the Unix epoch in UTC gives 1000, so the
            // plaintext becomes "<apiToken>|1000".
            long miliseconds = dateTimeOffset.ToUnixTimeMilliseconds();

            // PKCS#1 v1.5 padding limits the plaintext to the key size in bytes minus 11, e.g. 245
            // bytes for a 2048-bit key; longer input throws CryptographicException.
            return Convert.ToBase64String(rsa.Encrypt(System.Text.Encoding.UTF8.GetBytes(apiToken + "|" + miliseconds.ToString()), RSAEncryptionPadding.Pkcs1));
        }

        /// <summary>
        /// Queries the common status endpoint, which needs no session; the result is nullable
        /// because a JSON null body deserializes to null.
        /// </summary>
        public async Task<InvoiceStatusUpoResponse?> InvoiceStatusUpo(string referenceNumber)
        {
            using HttpResponseMessage response = await client.GetAsync(string.Format("common/Status/{0}", referenceNumber));
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<InvoiceStatusUpoResponse>(await response.Content.ReadAsStringAsync());
        }
    }
}
