/*
 * Asks the device over HTTP for its firmware version and returns whatever the context's
 * CheckVersion decides. On success, the response body is read as UTF-8 text and handed to
 * VersionFromString before CheckVersion is called. A failed request still reaches CheckVersion,
 * with the version marked unreadable. In both cases the request and streams are released
 * afterwards.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace Bratazo.Tools
{
    class HttpCheckFirmwareVersion : SequenceItem
    {
        private IHttpCheckFirmwareVersionContext context;

        public HttpCheckFirmwareVersion(IHttpCheckFirmwareVersionContext context)
        {
            action = "check version ...";
            error = "failed to check version";
            this.context = context;
        }

        public override bool Execute()
        {
            bool ok = false;
            HttpWebRequest webrequest = null;
            Stream stream = null;
            StreamReader stdreader = null;

            try
            {
                string url = "http://" + context.Address + "/?x=FCC352014100010001&z=88";
                webrequest = (HttpWebRequest)HttpWebRequest.Create(url);

                webrequest.Timeout = 5000;
                webrequest.Method = "GET";
                webrequest.MediaType = "HTTP/1.1";
                webrequest.ContentType = "text/xml";
                webrequest.UserAgent = "e64UpgradeTool";

                HttpWebResponse webresponse = (HttpWebResponse)webrequest.GetResponse();
                stream = webresponse.GetResponseStream();

                stdreader = new StreamReader(stream, Encoding.UTF8);
                string text = stdreader.ReadToEnd();

                context.VersionFromString(text);
                ok = context.CheckVersion();
            }

            catch (Exception exception)
            {
                // Null marks the version unreadable, but CheckVersion is still asked, so the
                // outcome is left to the context rather than forced to false.
                context.VersionFromString(null);

                ok = context.CheckVersion();

                context.Log("Check Version failed");
                context.Log(exception.Message);
            }


            // Time is set on both paths, so the progress bar advances even after a failed request.
            time = EstimatedTime();

            if (webrequest != null)
                webrequest.Abort();

            if (stream != null)
                stream.Close();

            if (stdreader != null)
                stdreader.Close();

            return ok;
        }
    }
}
