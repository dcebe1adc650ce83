/*
 * Sends one HTTP request with an optional JSON body and returns the response text, turning every
 * failure into an ExternalException carrying an ErrorCodes value. SendRestRequest records failures
 * in a flag and a status code inside the try block and logs them, then throws only after the try,
 * so the exception it raises is never caught by its own handlers. RestApiDefs supplies the method
 * strings that callers pass in.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using NLog;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using MainAgent;
using MainAgent.SQLiteDBAccessLayer;

namespace MainAgent.RestApiClient
{
    public class RestApiDefs
    {
        public static string MethodGet = "GET";
        public static string MethodPut = "PUT";
        public static string MethodPost = "POST";
    }


    public class RestApiAccess
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public static string SendRestRequest(string url, string method, string body, string cred = null)
        {
            var foundError = false;
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string resultValues = null;
            try
            {
                WebRequest myRequest = WebRequest.Create(url);
                myRequest.Method = method;

                // cred is placed verbatim as the Authorization header value, so callers must
                // include any scheme prefix themselves.
                if (cred != null)
                    myRequest.Headers[HttpRequestHeader.Authorization] = cred;

                log.Info("RestClient: Sending HTTP {0} Request: {1}", method, url);

                // A null body sends no content, while an empty string still opens the request
                // stream with a length of zero.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);

                    myRequest.ContentType = "application/json";
                    // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                    // text is not cut short.
                    myRequest.ContentLength = data.Length;

                    Stream stream = myRequest.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                    stream.Close();

                    log.Debug("RestClient: The content of the request: {0}", body);
                }
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

                WebResponse webResponse = myRequest.GetResponse();
                // A success status other than 200, such as 204 No Content, reaches the else branch
                // instead of raising a WebException, and that is how statusCode can become
                // NoContent below.
                if (((HttpWebResponse)webResponse).StatusCode == HttpStatusCode.OK)
                {
                    log.Info("RestClient: Response Status Code is OK and StatusDescription is: {0}", ((HttpWebResponse)webResponse).StatusDescription);
                }
                else
                {
                    log.Warn("RestClient: Request failed: {0}", ((HttpWebResponse)webResponse).StatusDescription);
                    foundError = true;
                    statusCode = ((HttpWebResponse)webResponse).StatusCode;
                }

                // The body is still read and logged for a non-OK status, but it is discarded when
                // the error is thrown below.
                Stream disp = webResponse.GetResponseStream();
                StreamReader read = new StreamReader(disp);
                resultValues = read.ReadToEnd();
                if (resultValues != "")
                {
                    log.Debug("RestClient: The content of the response: {0}", resultValues);
                }
                read.Close();
                disp.Close();
                webResponse.Close();
            }
            catch (WebException webEx)
            {
                foundError = true;
                log.Warn("RestClient: A problem occured while accessing {0}: {1}", url, webEx.Message);
                // Connection failures and timeouts carry no HttpWebResponse, so statusCode stays
                // OK and the generic ActionFailed error is thrown.
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    log.Error("RestClient: Server responded with status code: {0} ", httpResponse.StatusCode);
                    statusCode = httpResponse.StatusCode;
                }
                webEx.Response?.Close();
            }
            catch (Exception ex)
            {
                foundError = true;
                log.Warn("RestClient: The following Exception was raised: {0}", ex.Message);
            }

            // 204 maps to NoContent and 500 to SaveConfigFailed; any other status, including an
            // exception that carried no status, maps to ActionFailed.
            if (foundError)
            {
                if (statusCode == HttpStatusCode.NoContent)
                {
                    throw new System.Runtime.InteropServices.ExternalException("S/N is wrong or not found", ErrorCodes.NoContent);
                }
                else if (statusCode == HttpStatusCode.InternalServerError)
                {
                    throw new System.Runtime.InteropServices.ExternalException("Request return error", ErrorCodes.SaveConfigFailed);
                }
                else
                {
                    throw new System.Runtime.InteropServices.ExternalException($"A problem occured while accessing {url}", ErrorCodes.ActionFailed);
                }
            }


            // This can be an empty string when the server sends no body.
            return resultValues;
        }

        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
    }
}
