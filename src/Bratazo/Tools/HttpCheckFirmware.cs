/*
 * Queries a device over HTTP for its firmware version and, if enabled, its manufacturer. It hands
 * each raw response body to the context to parse and returns the context's CheckVersion verdict as
 * the step's result. Each enabled query is a GET to the context's Address with a 5-second timeout,
 * read in full as UTF-8. Any exception, whether from either query or from parsing, clears the
 * version by passing null, and the context is still asked for a verdict, so a failure is decided
 * by the context and never thrown to the caller.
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
	class HttpCheckFirmware : SequenceItem
	{
		IHttpCheckFirmwareContext context;

		public HttpCheckFirmware(IHttpCheckFirmwareContext context)
		{
			action = "check version ...";
			error = "failed to check version/manufacturer";
			this.context = context;
		}

		public override bool Execute()
		{
			bool success = false;
			string uri;
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			Stream receiveStream = null;
			StreamReader reader = null;
                                    
			try
			{
				// The version query runs before the manufacturer query. When both flags are off,
				// no request is made and the result comes only from CheckVersion.
				if (context.VersionCheckEnabled)
				{
					uri = "http://" + context.Address + "/?x=FCC352014100010001&z=88";
					request = (HttpWebRequest)WebRequest.Create(uri);
					request.Timeout = 5000;
					request.Method = "GET";
					request.MediaType = "HTTP/1.1";
					request.ContentType = "text/xml";
					request.UserAgent = "UpgradeTool";
					response = (HttpWebResponse)request.GetResponse();
					receiveStream = response.GetResponseStream();
					reader = new StreamReader(receiveStream, Encoding.UTF8);		
					string responseString = reader.ReadToEnd();
                
					context.VersionFromString(responseString);
                
					request.Abort();
					receiveStream.Close();
                
					// Nulling these after a successful read stops the cleanup after the try block
					// from aborting or closing them a second time. The reader is not nulled, so it
					// is closed there.
					request = null;
					receiveStream = null;
				}
            
				if (context.ManufacturerCheckEnabled)
				{
					uri = "http://" + context.Address + "/?x=FCC352010C00010001&z=88";
					request = (HttpWebRequest)WebRequest.Create(uri);
					request.Timeout = 5000;
					request.Method = "GET";
					request.MediaType = "HTTP/1.1";
					request.ContentType = "text/xml";
					request.UserAgent = "UpgradeTool";
					response = (HttpWebResponse)request.GetResponse();
					receiveStream = response.GetResponseStream();
					reader = new StreamReader(receiveStream, Encoding.UTF8);		
					string responseString = reader.ReadToEnd();

					context.ManufacturerFromString(responseString);
				
					request.Abort();
					receiveStream.Close();
				
					request = null;
					receiveStream = null;
				}
            
				success = context.CheckVersion();
			}
			catch(Exception exception)
			{
				// Passing null tells the context that no version was read, and CheckVersion is
				// then asked for a verdict anyway.
				context.VersionFromString(null);
				success = context.CheckVersion();
                context.Log("Check Version failed");
                context.Log(exception.Message);
			}
			
			// time is set on both the success and the failure path, before the remaining handles
			// are released.
			time = EstimatedTime();
			if(request != null) request.Abort();
			if(receiveStream != null) receiveStream.Close();
			if(reader != null) reader.Close();
			return success;
		}
	}
}
