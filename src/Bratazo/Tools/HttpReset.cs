/*
 * Sends one GET request to the device as the sequence's reset step. The response body is never
 * read, and any exception is swallowed. Afterwards the request is aborted and the stream closed.
 */
using System;
using System.Net;
using System.IO;

namespace Bratazo.Tools
{
    class HttpReset : SequenceItem
    {
        private IHttpResetContext context;

        public HttpReset(IHttpResetContext context)
        {
            action = "reset device ...";
            error = "failed to reset device";
            this.context = context;
        }

        public override bool Execute()
        {
            HttpWebRequest webrequest = null;
            Stream stream = null;
            bool ok = true;
            Random r = new Random();
            // Random.Next excludes its upper bound, so i is a ten-digit value from 1000000000 to
            // 1999999999, placed in the z parameter.
            int i = r.Next(1000000000, 2000000000);

            try
            {
                string url = "http://" + context.Address + "/?x=F6C35101DA000100011A0000&z=" + i.ToString();
                webrequest = (HttpWebRequest)HttpWebRequest.Create(url);

                // Timeout is in milliseconds, so GetResponse gives up after five seconds.
                webrequest.Timeout = 5000;
                webrequest.Method = "GET";
                webrequest.MediaType = "HTTP/1.1";
                webrequest.ContentType = "text/xml";
                webrequest.UserAgent = "e64UpgradeTool";

                HttpWebResponse webresponse = (HttpWebResponse)webrequest.GetResponse();
                stream = webresponse.GetResponseStream();
                ok = true;
            }

            catch (Exception)
            {
            }

            if (webrequest != null)
                webrequest.Abort();

            if (stream != null)
                stream.Close();

            time = EstimatedTime();

            return ok;
        }
    }
}
