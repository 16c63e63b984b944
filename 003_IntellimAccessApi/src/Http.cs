/*
 * Wraps HttpWebRequest to send GET, DELETE, PUT and POST requests and a multipart image upload,
 * returning the response body as a string. The public methods choose the verb and, for PUT and
 * POST, the content type, then hand off to one of three private workers. Each worker attaches the
 * caller's CookieContainer and adds a Bearer Authorization header when an sso token is given. It
 * registers the certificate callback, sends the request, copies cookies back and reads the body. A
 * WebException is turned into the returned string rather than thrown, so callers get the body or
 * an error message through the same return value; the upload method lets its exceptions propagate.
 * Errors are logged through log4net, with escaped line breaks turned into real ones.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;
using System.Net.Security;

namespace IntellimAccess.Api
{
    public static class Http
    {
        #region logger

        /// <summary>
        /// Shared by every method in the class; errors are logged here as well as being folded into
        /// the returned strings.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof (Http));
        /// <summary>
        /// Guards SetCertificateValidationCallback so ValidateRemoteCertificate is added to the
        /// process-wide ServicePointManager callback only once; without the flag each request would
        /// append another delegate.
        /// </summary>
        static bool _validationCallbackIsSet = false;
        #endregion

        /// <summary>
        /// The returned string is the response body on success or the WebException text on failure,
        /// so callers cannot tell the two apart by type.
        /// </summary>
        public static string HttpGet(string uri, CookieContainer cookie, string sso=null)
        {
            return InnerHttpGetDelete("GET", uri, cookie, sso);
        }

        /// <summary>
        /// Shared by HttpGet and HttpDelete, with method as the verb; no request body is written.
        /// </summary>
        private static string InnerHttpGetDelete(string method, string uri, CookieContainer cookie, string sso=null)

        {
            var rtnData = string.Empty;

            try
            {
                var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.Method = method;
                httpRequest.CookieContainer = cookie;

                // A null or empty sso sends no Authorization header; otherwise the token is sent
                // as "Bearer " plus the token.
                if (!string.IsNullOrEmpty(sso))
                {
                    httpRequest.Headers.Add("Authorization", "Bearer " + sso);
                }

                // Must run before GetResponse so that the TLS handshake uses
                // ValidateRemoteCertificate.
                SetCertificateValidationCallback();

                // GetResponse throws WebException for non-success status codes, which lands in the
                // catch below.
                var response = (HttpWebResponse)httpRequest.GetResponse();
                // httpRequest.CookieContainer is the caller's container, so the container's
                // cookies for this URI are what the loop adds back into that same container.
                response.Cookies = httpRequest.CookieContainer.GetCookies(httpRequest.RequestUri);

                foreach (Cookie respCookie in response.Cookies)
                {
                    try
                    {
                        cookie.Add(respCookie);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("_HttpGetDelete: ", ex);
                        // A failed cookie add returns the exception message as the result and
                        // skips reading the body.
                        return ex.Message;
                    }
                }

                using (var stream = response.GetResponseStream())
                {
                    _logger.Debug(response.StatusCode);
                    _logger.Debug(response.Server);
                    // StreamReader decodes as UTF-8 unless the stream starts with a byte order
                    // mark for another encoding.
                    rtnData = new StreamReader(stream).ReadToEnd();
                }

                _logger.Debug(rtnData);
            }
            catch (WebException webEx)
            {
                // The result is the WebException message, with the inner message in parentheses
                // when there is one; for example, message "A" and inner "B" give "A (B)".
                if (webEx.InnerException == null || string.IsNullOrEmpty(webEx.InnerException.Message))
                {
                    rtnData = webEx.Message;
                }
                else
                {
                    rtnData = webEx.Message + " (" + webEx.InnerException.Message + ")";
                }
                
                _logger.ErrorFormat("WebException: {0}, InnerException: {1}", NormalizeLineBreaks(webEx.Message), webEx.InnerException != null ? NormalizeLineBreaks(webEx.InnerException.Message) : "None");
                // Closes any error response that came with the exception so its connection is
                // released.
                webEx.Response?.Close();
            }
            return rtnData;
        }

        /// <summary>
        /// Idempotent per process by way of _validationCallbackIsSet.
        /// </summary>
        private static void SetCertificateValidationCallback()
        {
            if (!_validationCallbackIsSet)
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                _validationCallbackIsSet = true;
            }
        }

        public static string HttpPut(string uri, string body, CookieContainer cookie, string sso = null)
        {
            return InnerHttpPutPost("PUT", uri, body, cookie, sso);
        }

        /// <summary>
        /// Sends the body form-url-encoded; failures come back as message text, the same as
        /// HttpGet.
        /// </summary>
        public static string HttpPost(string uri, string body, CookieContainer cookie, string sso = null)
        {
            return InnerHttpPutPost("POST", uri, body, cookie, sso);
        }

        /// <summary>
        /// Same as HttpPost, except that the body is sent as application/json.
        /// </summary>
        public static string HttpPostJSON(string uri, string body, CookieContainer cookie, string sso = null)
        {
            return InnerHttpPutPost("POST", uri, body, cookie, sso, "application/json");
        }

        /// <summary>
        /// Worker for HttpPut, HttpPost and HttpPostJSON; contentType defaults to
        /// application/x-www-form-urlencoded.
        /// </summary>
        private static string InnerHttpPutPost(string method, string uri, string body, CookieContainer cookie, 
            string sso = null, string contentType = "application/x-www-form-urlencoded")
        {
            // ContentLength below is the UTF-8 byte count, so a non-ASCII character counts as more
            // than one byte. A null body throws here, before the try, so it is not turned into a
            // returned string.
            var requestBuff = new UTF8Encoding().GetBytes(body);
            var rtnData = string.Empty;
            try
            {
                var httpRequest = (HttpWebRequest) WebRequest.Create(uri);
                httpRequest.Method = method;
                httpRequest.ContentType = contentType;
                httpRequest.ContentLength = requestBuff.Length;
                httpRequest.CookieContainer = cookie;

                if (!string.IsNullOrEmpty(sso))
                {
                    // Headers.Set replaces any existing Authorization value rather than adding a
                    // second one.
                    httpRequest.Headers.Set("Authorization", "Bearer " + sso);
                }

                SetCertificateValidationCallback();

                // The body must be written before GetResponse is called, and the request stream is
                // closed before the response is requested.
                using (var stream = httpRequest.GetRequestStream())
                {
                    stream.Write(requestBuff, 0, requestBuff.Length);
                    stream.Close();
                }

                // The as-cast gives null for a non-HTTP response; in that case rtnData stays
                // empty.
                var response = httpRequest.GetResponse() as HttpWebResponse;
                if (response != null)
                {
                    // A null container leaves Cookies null, and the copy loop is then skipped.
                    response.Cookies = httpRequest.CookieContainer?.GetCookies(httpRequest.RequestUri);
                    if (response.Cookies != null)
                    {
                        foreach (Cookie respCookie in response.Cookies)
                        {
                            try
                            {
                                cookie.Add(respCookie);
                            }
                            catch (Exception e)
                            {
                                // Cookie errors are logged and skipped, and unlike the GET path
                                // the body is still read.
                                _logger.Error(e.Message);
                            }
                        }
                    }

                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            rtnData = new StreamReader(stream).ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // For an error status the server's own response body is read as well, so it can be
                // appended to the message.
                var webExMessage = string.Empty;
                if (webEx.Response != null)
                {
                    using (var errorStream = webEx.Response.GetResponseStream())
                    {
                        if (errorStream != null)
                        {
                            webExMessage = new StreamReader(errorStream).ReadToEnd();
                        }
                    }
                }

                if (webEx.InnerException == null || string.IsNullOrEmpty(webEx.InnerException.Message))
                {
                    rtnData = webEx.Message;
                }
                else
                {
                    rtnData = webEx.Message + " (" + webEx.InnerException.Message + ")";
                }

                if (!string.IsNullOrEmpty(webExMessage))
                {
                    // The result becomes the message, a pipe, then the server body; for example,
                    // "A (B)" and body "X" give "A (B)|X".
                    rtnData = rtnData + '|' + webExMessage;
                }

                _logger.ErrorFormat("WebException: {0}, InnerException: {1}, Message: {2}", NormalizeLineBreaks(webEx.Message), webEx.InnerException != null ? NormalizeLineBreaks(webEx.InnerException.Message) : "None", string.IsNullOrEmpty(webExMessage) ? "None" : NormalizeLineBreaks(webExMessage));
            }

            return rtnData;
        }

        /// <summary>
        /// outBytes receives the raw body for image responses or the UTF-8 bytes of the text
        /// otherwise, and null on a WebException; the returned string stays empty for images.
        /// </summary>
        public static string HttpPostReturnBytes(string uri, string body, CookieContainer cookie, out byte[] outBytes, string sso = null)
        {
            return InnerHttpPutPostReturnBytes("POST", uri, body, cookie, out outBytes, sso);
        }

        private static string InnerHttpPutPostReturnBytes(string method, string uri, string body, CookieContainer cookie, out byte[] outBytes, string sso = null)
        {
            var requestBuff = new UTF8Encoding().GetBytes(body);
            string rtnData = string.Empty;
            byte[] responseBytes = null;
            try
            {
                var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.Method = method;
                httpRequest.ContentType = "application/x-www-form-urlencoded";
                httpRequest.ContentLength = requestBuff.Length;
                httpRequest.CookieContainer = cookie;

                if (!string.IsNullOrEmpty(sso))
                {
                    httpRequest.Headers.Add("Authorization", "Bearer " + sso);
                }

                SetCertificateValidationCallback();

                using (var stream = httpRequest.GetRequestStream())
                {
                    stream.Write(requestBuff, 0, requestBuff.Length);
                    stream.Close();
                }

                var response = httpRequest.GetResponse() as HttpWebResponse;
                // Copies the container's cookies for this URI, which the loop adds back into that
                // same container; add failures are only logged.
                response.Cookies = httpRequest.CookieContainer.GetCookies(httpRequest.RequestUri);

                foreach (Cookie respCookie in response.Cookies)
                {
                    try
                    {
                        cookie.Add(respCookie);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("_HttpPutPostReturnBytes error", ex);
                    }
                }

                using (var stream = response.GetResponseStream())
                {
                    // A content type containing "image" in any case selects a binary read.
                    // Anything else is read as text, which also becomes the returned string.
                    if (response.ContentType.ToLower().Contains("image"))
                    {
                        using (BinaryReader br = new BinaryReader(stream))
                        {
                            var memStream = new MemoryStream();

                            // Reads in 1 KB chunks until ReadBytes returns an empty array at end
                            // of stream. A 2500-byte image arrives as 1024, 1024 and 452 bytes,
                            // then 0.
                            responseBytes = br.ReadBytes(1024);
                            while (responseBytes.Length != 0)
                            {
                                memStream.Write(responseBytes, 0, responseBytes.Length);
                                responseBytes = br.ReadBytes(1024);
                            }
                            memStream.Seek(0, SeekOrigin.Begin);
                            // Copies the collected bytes into one array sized to the total length.
                            responseBytes = new Byte[memStream.Length];
                            memStream.Read(responseBytes, 0, (int)memStream.Length);
                            memStream.Close();
                            memStream.Dispose();
                        }
                    }
                    else
                    {
                        rtnData = new StreamReader(stream).ReadToEnd();
                        // Text responses are read and re-encoded as UTF-8.
                        responseBytes = System.Text.Encoding.UTF8.GetBytes(rtnData);
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.InnerException == null || string.IsNullOrEmpty(webEx.InnerException.Message))
                {
                    rtnData = webEx.Message;
                }
                else
                {
                    rtnData = webEx.Message + " (" + webEx.InnerException.Message + ")";
                }

                _logger.ErrorFormat("WebException: {0}, InnerException: {1}", NormalizeLineBreaks(webEx.Message), webEx.InnerException != null ? NormalizeLineBreaks(webEx.InnerException.Message) : "None");
                webEx.Response?.Close();
            }

            outBytes = responseBytes;
            return rtnData;
        }

        /// <summary>
        /// Turns the literal two-character sequences backslash-r and backslash-n inside a message
        /// into Environment.NewLine; real control characters are left as they are. A message
        /// containing neither sequence is returned unchanged.
        /// </summary>
        private static string NormalizeLineBreaks(string message)
        {
            if (!message.Contains("\\r") && !message.Contains("\\n"))
            {
                return message;
            }

            // The combined backslash-r backslash-n pair is replaced first so that it yields one
            // newline instead of two.
            message = message.Replace(@"\r\n", Environment.NewLine);
            message = message.Replace(@"\r", Environment.NewLine);
            message = message.Replace(@"\n", Environment.NewLine);

            return message;
        }

        /// <summary>
        /// Same as HttpGet, but with the DELETE verb.
        /// </summary>
        public static string HttpDelete(string uri, CookieContainer cookie, string sso = null)
        {
            return InnerHttpGetDelete("DELETE", uri, cookie, sso);
        }

        /// <summary>
        /// Uploads file as a multipart/form-data POST with three parts: the file as "image",
        /// keepAspect as "on" or "off", and personId as "userId". The whole body is built in memory
        /// first so ContentLength can be set. The result is "OK" whenever no exception is thrown,
        /// and file or network exceptions are not caught here.
        /// </summary>
        public static string PostFileToRemoteUrl(string url, string file, string personId, bool keepAspect, CookieContainer cookie, string sso = null)
        {
            long length = 0;
            // The boundary is 27 dashes followed by the current tick count in hex. Each delimiter
            // written is CRLF, "--", the boundary, then CRLF; the closing one ends in "--" CRLF.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.ContentType = "multipart/form-data; Boundary=" + boundary;
            webRequest.Method = "POST";
            webRequest.KeepAlive = true;

            SetCertificateValidationCallback();

            webRequest.CookieContainer = cookie;
            if (!string.IsNullOrEmpty(sso))
            {
                webRequest.Headers.Add("Authorization", "Bearer " + sso);
            }

            // length counts every byte written to memStream and must equal its final size, because
            // it becomes ContentLength.
            Stream memStream = new MemoryStream();

            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            length += boundarybytes.Length;

            // The filename attribute carries file exactly as passed, including any directory part.
            string headerTemplate = "Content-Disposition: form-data; name=\"image\"; filename=\"" + file + "\"\r\n Content-Type: image/pjpeg\r\n\r\n";
            
            byte[] headerbytes = Encoding.UTF8.GetBytes(headerTemplate);
            memStream.Write(headerbytes, 0, headerbytes.Length);
            length += headerbytes.Length;

            // The file is copied into memStream in 1 KB reads, and each read adds its count to
            // length.
            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[1024];

            int bytesRead;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                memStream.Write(buffer, 0, bytesRead);
                length += bytesRead;
            }
            // This delimiter closes the image part and opens the keepAspect part.
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            length += boundarybytes.Length;

            fileStream.Close();

            headerTemplate = "Content-Disposition: form-data; name=\"keepAspect\"\r\n\r\n" + (keepAspect ? "on" : "off") + "\r\n";
            headerbytes = Encoding.UTF8.GetBytes(headerTemplate);
            memStream.Write(headerbytes, 0, headerbytes.Length);
            length += headerbytes.Length;
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            length += boundarybytes.Length;

            headerTemplate = "Content-Disposition: form-data; name=\"userId\"\r\n\r\n" + personId + "\r\n";
            headerbytes = Encoding.UTF8.GetBytes(headerTemplate);
            memStream.Write(headerbytes, 0, headerbytes.Length);
            length += headerbytes.Length;
            // The closing delimiter adds "--" after the boundary to mark the end of the multipart
            // body.
            byte[] closingbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            memStream.Write(closingbytes, 0, closingbytes.Length);
            length += closingbytes.Length;

            webRequest.ContentLength = length;
            WebResponse webResponse;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                // Rewinds memStream so the whole body can be copied out in one read.
                memStream.Position = 0;
                byte[] tempBuffer = new byte[memStream.Length];
                memStream.Read(tempBuffer, 0, tempBuffer.Length);
                memStream.Close();
                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                requestStream.Close();
            }

            webResponse = webRequest.GetResponse();
            using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
            {
                // The response body is read and discarded; only the absence of an exception
                // decides the result.
                sr.ReadToEnd();

                webResponse.Close();
                webRequest = null;
                webResponse = null;

            }
            return "OK";
}

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None, that is with no name
        /// mismatch, chain error or missing certificate.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
    }
}
