/*
 * Reads a device's firmware version over HTTP and asks the context whether it matches, trying the
 * request up to three times. Each attempt is a GET to the context's Address with a 5-second
 * timeout. The UTF-8 body goes to VersionFromString, and VerifyVersion gives the result.
 * Exceptions are swallowed and count as a failed attempt, and the request, stream and reader are
 * released and nulled after every pass.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceModel;

namespace Bratazo.Tools
{
	internal class HttpVerifyFirmwareVersion : SequenceItem
	{
		IHttpVerifyFirmwareVersionContext context;

		public HttpVerifyFirmwareVersion(IHttpVerifyFirmwareVersionContext context)
		{
			action = "verify version ...";
			error = "failed to verify version";
			this.context = context;
		}

		public override bool Execute()
		{
			HttpWebRequest request = null;
			Stream receiveStream = null;
			StreamReader reader = null;
			bool success = false;
			bool responseRead = false;
			int Retry = 0;

			// The loop ends after the first response that is read and verified, or after three
			// failed attempts: Retry takes the values 0, 1 and 2, and 3 stops it.
			while((Retry < 3) && (!(responseRead)) )
			{		
				try
				{
					string uri = "http://" + context.Address + "/?x=FCC352014100010001&z=88";

					request = (HttpWebRequest)WebRequest.Create(uri);
					request.Timeout = 5000;
					request.Method = "GET";
					request.MediaType = "HTTP/1.1";
					request.ContentType = "text/xml";
					request.UserAgent = "e64UpgradeTool";

					HttpWebResponse response = (HttpWebResponse)request.GetResponse();
					receiveStream = response.GetResponseStream();
					reader = new StreamReader(receiveStream, Encoding.UTF8);		
					string responseString = reader.ReadToEnd();
					reader.Close();
				
					context.VersionFromString(responseString);
					success = context.VerifyVersion();
					// This is set only after parsing and verification both return, so an exception
					// in either leads to a retry. A false VerifyVersion still ends the loop.
					responseRead = true;
				}
				catch(Exception)
				{
				}

				if (request != null)
				{
					request.Abort();
					request = null;
				}

				if (receiveStream != null)
				{
					receiveStream.Close();
					receiveStream = null;
				}

				if (reader != null)
				{
					reader.Close();
					reader = null;
				}
								
				if(!(responseRead))
				{
					Retry++;					
				}
			}
																					
			// After three failures the version is cleared with null, and VerifyVersion decides the
			// result anyway.
			if(!(responseRead))
			{
				context.VersionFromString(null);
				success = context.VerifyVersion();
			}
				
			time = EstimatedTime();
			return success;
		}
	}
}
