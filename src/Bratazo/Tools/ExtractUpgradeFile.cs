/*
 * Unpacks the selected upgrade archive into the upload folder so a later step can send its files.
 * The folder is created, or emptied of its files, and then every part of the archive, opened
 * through System.IO.Packaging, is copied out under its part name. Any failure is logged with its
 * exception message and the step returns false.
 */
using System;
using System.IO;
using System.IO.Packaging;

namespace Bratazo.Tools
{
    class ExtractUpgradeFile : SequenceItem
    {
		IExtractUpgradeFileContext context;

        public ExtractUpgradeFile (IExtractUpgradeFileContext context)
        {
			action = "extract upgrade file";
			error = "failed to extract upgrade file";
			this.context = context;
        }

		public override bool Execute()
		{
			bool ok = false;

			// One 4 KB buffer is reused for every part.
			byte[] buffer = new byte[0x1000];
			try
			{
				DirectoryInfo folder = new DirectoryInfo(context.UploadPath);
				if (!folder.Exists)
				{
					folder.Create();
				}
				else
				{
					// clean up temporary folder

					foreach (FileInfo finfo in folder.GetFiles())
						finfo.Delete();
				}

				using (Package package = Package.Open(context.UpgradeFile, FileMode.Open))
				{
					foreach (PackagePart part in package.GetParts())
					{
						// A part URI such as "/fw.bin" loses its leading slash, so it is written
						// to UploadPath\fw.bin.
						string outfile = context.UploadPath + "\\" + part.Uri.OriginalString.Substring(1);
						using (FileStream outstream = File.Open(outfile, FileMode.Create))
						using (Stream instream = part.GetStream())
						{
							int n;
							while ((n = instream.Read(buffer, 0, 0x1000)) > 0)
								outstream.Write(buffer, 0, n);
						}
					}
				}

				ok = true;

				time = EstimatedTime();
			}

			catch (Exception exception)
			{
				context.Log("ExtractUpgradeFile failed");
				context.Log(exception.Message);
			}

			return ok;
		}
	}
}
