/*
 * Uploads every file in the upload folder to the device over FTP, using one passive, binary,
 * non-keep-alive request per file and logging in as ADMIN with the context's password. Any
 * exception stops the loop, is logged, and makes the step return false. The cleanup after the
 * catch then closes whatever streams, request and response were last opened.
 */
using System;
using System.Net;
using System.IO;


namespace Bratazo.Tools
{
 	class UploadFiles  : SequenceItem
	{
		private IUploadFilesContext context;

		public UploadFiles (IUploadFilesContext context)
		{
			action = "upload files ...";
			error = "failed to upload files";
			this.context = context;
		}

 		public override bool Execute ()
		{
            bool ok = false;
            DirectoryInfo folder = null;
            FtpWebRequest ftpRequest  = null;
            FtpWebResponse ftpResponse  = null;
			FtpStatusCode ftpStatusCode;
 			FileStream fileStream  = null;
			Stream requestStream  = null;
			
			try
			{
				folder = new DirectoryInfo (context.UploadPath);

				foreach (FileInfo file in folder.GetFiles () )
				{
					// Data is copied in chunks of 1476 bytes, from the file to the request stream.
					byte[] buffer = new byte [1476];
	
					string uri = "ftp://" + context.Address + "/" + file.Name;

					// Create a new FTP Web Request to the Device.
					ftpRequest = (FtpWebRequest)FtpWebRequest.Create(uri);
					ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
					ftpRequest.UsePassive = true;
					ftpRequest.UseBinary = true;
					ftpRequest.KeepAlive = false;
					ftpRequest.Credentials = new NetworkCredential("ADMIN", context.Password);

                    fileStream = file.OpenRead(); // Open the file to be transferred.
                    // Setting ContentLength from the file size lets the request declare the upload
                    // length before any data is written.
                    ftpRequest.ContentLength = fileStream.Length;
                    requestStream = ftpRequest.GetRequestStream(); // Get the object used to communicate with the server.
                    
					// The three fixed pauses add 9 seconds per file, so three files take at least
					// 27 seconds whatever their size.
					System.Threading.Thread.Sleep(3000);

					int n;

					while ((n = fileStream.Read(buffer, 0, 1476)) > 0)
						requestStream.Write(buffer, 0, n);

					System.Threading.Thread.Sleep(1000);

					requestStream.Close();
 					fileStream.Close();

					System.Threading.Thread.Sleep(5000);

					ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
					ftpStatusCode = ftpResponse.StatusCode;

                    ftpResponse.Close();
					ftpResponse = null;
				}

				ok = true;
			}

			catch (Exception exception)
			{
				context.Log("UploadFiles failed");
				context.Log(exception.Message);
			}

			if (fileStream != null)
				fileStream.Close ();

			if (requestStream != null)
				requestStream.Close();

			if (folder != null)
				folder = null;

			if (ftpRequest != null)
				ftpRequest.Abort();

			if (ftpResponse != null)
				ftpResponse.Close();

  			time = EstimatedTime ();
 
 			return ok;
		}
	}
}
