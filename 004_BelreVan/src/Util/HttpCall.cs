/*
 * Sends HTTP GET and POST requests and turns failures into a response instead of throwing: an
 * HttpRequestException becomes status 503, any other exception becomes 500, and both are logged.
 * The static constructor runs once, before the class is first used. It creates the logger and
 * registers a process-wide ServicePointManager callback that accepts a server certificate only
 * when there are no SslPolicyErrors. GET adds a User-Agent built from the app version and OS
 * version. POST sends its argument as a UTF-8 JSON body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using NLog;

namespace BelreVan.Util
{
    public class HttpCall
    {
        static readonly Logger Logger;

        static HttpCall()

        {
            Logger = LogManager.GetCurrentClassLogger();
            SetGlobalCertificatePolicy();
        }

        public static async Task<HttpResponseMessage> Get(string url, string requestParameters)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", "BelreVan " + Versioning.GetAppVersion() + "/Windows " + Environment.OSVersion.VersionString);
            // Returned only if the request throws. Its status starts at 200 OK and is changed to
            // 503 or 500 in the catch blocks.
            var response = new HttpResponseMessage();

            try
            {
                var requestUri = url;
                if (!string.IsNullOrEmpty(requestParameters))
                {
                    requestUri += "?" + requestParameters;
                }

                response = await client.GetAsync(requestUri);
            }
            catch (HttpRequestException e)
            {
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
                Logger.Error(e);
            }
            catch (Exception e)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                Logger.Error(e);
            }

            return response;
        }

        public static async Task<HttpResponseMessage> Post(string url, string requestParameters)
        {
            var client = new HttpClient();
            // requestParameters has to be JSON text already. A null value makes StringContent
            // throw here, before the try block, so the exception reaches the caller.
            var httpContent = new StringContent(requestParameters, Encoding.UTF8, "application/json");
            var response = new HttpResponseMessage();

            try
            {
                response = await client.PostAsync(url, httpContent);
            }
            catch (HttpRequestException e)
            {
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
                Logger.Error(e);
            }
            catch (Exception e)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                Logger.Error(e);
            }

            return response;
        }

        static void SetGlobalCertificatePolicy()
        {
            // Applies to every HTTPS connection in the process that goes through
            // ServicePointManager, not just the ones this class makes.
            ServicePointManager.ServerCertificateValidationCallback += ValidCertificatePolicy.AcceptValidCerts;
        }

        /// <summary>
        /// CheckValidationResult accepts only a zero problem code under the older
        /// ICertificatePolicy interface. AcceptValidCerts is the method that
        /// SetGlobalCertificatePolicy registers.
        /// </summary>
        public class ValidCertificatePolicy : ICertificatePolicy
        {
            public static bool DefaultValidate = false;

            public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate cert, WebRequest request,
                int problem)
            {
                return problem == 0;
            }

            public static bool AcceptValidCerts(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        }
    }
}
