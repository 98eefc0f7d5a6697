/*
 * Declares the context interfaces through which sequence steps get their settings, such as
 * addresses, paths, a password and a wait time, and report back through Log. The HTTP ones pair a
 * FromString parser with a check method that returns the step's verdict.
 */
namespace Bratazo.Tools
{
	interface IUploadFilesContext
	{
		void Log(string logMessage);
		string UploadPath { get; }
		string Address { get; }
		string Password { get; }
	}

	interface IExtractUpgradeFileContext
	{
		void Log(string logMessage);
		string UpgradeFile { get; }
		string UpgradePath { get; }
		string UploadPath { get; }
	}

	/// <summary>
	/// HttpVerifyFirmwareVersion calls VersionFromString with null after three failed attempts,
	/// then still calls VerifyVersion.
	/// </summary>
	interface IHttpVerifyFirmwareVersionContext
	{
		void Log(string logMessage);
		void VersionFromString(string versionString);
		bool VerifyVersion();
		string Address { get; }
		byte[] Version { get; }
    }

	interface IHttpResetContext
	{
		void Log(string logMessage);
		void VersionFromString(string versionString);
		bool VerifyVersion();
		string Address { get; }
		byte[] Version { get; }
	}

	interface IHttpCheckFirmwareVersionContext
	{
		void Log(string logMessage);
		void VersionFromString(string versionString);
		bool CheckVersion();
		string Address { get; }
		byte[] Version { get; }
    }

	/// <summary>
	/// HttpCheckFirmware reads only the members enabled by the two flags, and it passes null to
	/// VersionFromString after any failed query.
	/// </summary>
	interface IHttpCheckFirmwareContext
	{
		void Log(string logMessage);
		bool VersionCheckEnabled { get; }
		void VersionFromString(string versionString);
		byte[] Version { get; }
		bool ManufacturerCheckEnabled { get; }
		void ManufacturerFromString(string manufacturerString);
		byte[] Manufacturer { get; }
		bool CheckVersion();
		string Address { get; }
	}

    interface IWaitRestartContext
    {
        void Log(string logMessage);
        int WaitTime { get; }
    }
}
