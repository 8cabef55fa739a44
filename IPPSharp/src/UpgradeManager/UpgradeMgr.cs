/*
 * Keeps the client and two third-party packages up to date on a timer. Start subscribes TimeEvent
 * to the timer and runs a first check at once. Each check runs doTheWork on a BackgroundWorker:
 * doGhostScript and doSumatraPDF each fetch a JSON version file, download and unzip a newer build
 * if there is one, and record paths and version in the registry through doUpdateRegistry. The
 * worker then checks the client's own version, downloads the zip and verifies a checksum. Its
 * completion handler hands the file to doWindows, which unpacks over the program directory, and
 * then restarts the UI and the service. The running flag is shared between TimeEvent and the
 * completion handler.
 */
using System;
using System.Threading;
using System.IO;
using System.Timers;
using Newtonsoft.Json;
using System.Net;
using System.Windows.Forms;
using SimpleLog;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using InstallerUtils;
using Decompression;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalneRen;
using NetworkUtils;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;

namespace UpgradeManager
{
	public class UpgradeMgr
	{
		/// <summary>
		/// Shape of the client version JSON; only version and md5Zip decide what happens, and md5
		/// is only logged.
		/// </summary>
		class versionInfo
		{
			public string version { get; set; }
			public string md5 { get; set; }
			public string md5Zip { get; set; }
			public string name { get; set; }
		}

		/// <summary>
		/// Shape of a third-party version JSON, where Winx86 and Winx64 hold the download URL for
		/// each build.
		/// </summary>
		class ThirdPartyVersionInfo
		{
			public string version { get; set; }
			public string Winx86 { get; set; }
			public string Winx64 { get; set; }

		}

		/// <summary>
		/// Set by TimeEvent before a check and cleared by the completion handler, so timer ticks
		/// that arrive while a check is still running are skipped.
		/// </summary>
		bool running = false;
		/// <summary>
		/// Interval comes from DefaultValues.UpgradeManagerRetry in milliseconds, and Elapsed keeps
		/// firing until Stop.
		/// </summary>
		System.Timers.Timer upgradeTimer = new System.Timers.Timer();
		/// <summary>
		/// Called with an empty string after a client upgrade; a false return is only logged as no
		/// active UI, and when it is null no client upgrade is installed.
		/// </summary>
		Func<string, bool> restartUI;

		public UpgradeMgr(Func<string ,bool> _restartUI)
		{
			restartUI = _restartUI;
		}


		/// <summary>
		/// Writes one string value under the CurrentVersion subkey of DefaultValues.RegPath in
		/// LocalMachine, creating the subkey when it cannot be opened for writing.
		/// </summary>
		private void doUpdateRegistry(string keyName, string value)
		{
			RegistryKey rKey = null;

			try
			{ 
				rKey = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "CurrentVersion", true);
				if (rKey == null)
				{
					rKey = PixRegistryAccess.Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "CurrentVersion");
				
					// If creation also fails, the value is logged as not written and the method
					// returns without an exception.
					if (rKey == null)
					{
						Log.Error("UpgradeManager: CurrentVersion: Not able to create directory");
						return;
					}
				}
				rKey.SetValue(keyName, (value));
				Log.Info("UpgradeManager: Registry: {0} = {1}", keyName, value);

			}
			finally
			{
				// The finally closes the key on every path, including when SetValue throws, and
				// the exception then reaches the caller.
				if (rKey != null)
				{
					rKey.Close();
				}
			}
		}

		/// <summary>
		/// Each failure before the move loop logs and returns with nothing installed, so the next
		/// timer cycle tries again from the start.
		/// </summary>
		private void doGhostScript()
		{
			Log.Info("UpgradeManager(gs): Checking version");


			byte[] json = null;
			string localfile = string.Empty;

			try
			{ 
				// download version file from server
				using (WebClient client = new WebClient())
				{
					try
					{
						json = client.DownloadData("https://assets.vendor.example/3rdpartysoftware/GhostScript/WindowsVersion.json");
					}
					catch (WebException e)
					{
						Log.Error("UpgradeManager(gs): Could not get version file from: {0}, error: {1}", "https://assets.vendor.example/3rdpartysoftware/GhostScript/WindowsVersion.json", e.Message);
						return;
					}
				}

				if (json == null || json.Length < 1)
				{
					return;
				}

				var versioninfo = JsonConvert.DeserializeObject<ThirdPartyVersionInfo>(Encoding.UTF8.GetString(json));

				// A missing registry value counts as 0.0.0, so any server version should compare
				// as newer on a first run.
				string currVersion = DefaultValues.doGetCVRegistry("gsVersion");
				if (string.IsNullOrEmpty(currVersion))
				{
					currVersion = "0.0.0";
				}

				Log.Info("UpgradeManager(gs): Current version: {0}, server version: {1}", currVersion, versioninfo.version);

				// Only a positive result of compareVersions(current, server) goes on to the
				// download; zero or negative ends the check.
				if (InstallerUtilities.compareVersions(currVersion, versioninfo.version) <= 0)
				{
					return;
				}

				string url = string.Empty;

				// Choose x86 or x64 build
				if (Win32Utils.Is64BitProcess)
				{
					url = versioninfo.Winx64;
				}
				else
				{
					url = versioninfo.Winx86;
				}


				// The installer is taken over https only, as the version file is
				if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					Log.Error("UpgradeManager(gs): Not an https download: {0}", url);
					return;
				}

				localfile = Path.Combine(DefaultValues.LogPath, Path.GetTempFileName());
				Log.Info("UpgradeManager(gs): New version found, downloading binary from: {0}", url);
				Log.Info("UpgradeManager(gs): New version found, downloading binary to: {0}", localfile);


				// download installer from server
				try
				{
					using (WebClient client = new WebClient())
					{
						client.DownloadFile(url, localfile);
					}
				}
				catch (WebException e)
				{
					Log.Error("UpgradeManager(gs): Could not get file. {0}", e.Message);
					return;
				}

				string tmpdir = ExtractToTemp(localfile);
				if (string.IsNullOrEmpty(tmpdir))
				{
					Log.Error("UpgradeManager(gs): Not able to unzip file");
					return;

				}

				string current = DefaultValues.doGetCVRegistry("ProgramDir");
				current = Path.Combine(current, "gs");
				Directory.CreateDirectory(current);

				Log.Debug("UpgradeManager(gs): Tmpdir: {0}, current:{1}", tmpdir, current);
				try
				{
					// Directory.GetFiles lists only the top level of the unzipped folder, so files
					// in subfolders are never moved.
					foreach (string file in Directory.GetFiles(tmpdir))
					{
						// Everyone gets read and execute on each file before it is moved into the
						// program folder.
						SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
						AddFileSecurity(file, everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);


						string basename = Path.GetFileName(file);

						// do not move / overwrite existing files
						string target = Path.Combine(current, basename);
						// An existing file is renamed aside by findUniqueName rather than
						// overwritten, so older builds pile up as numbered copies.
						if (File.Exists(target))
						{
							string newname = findUniqueName(target);
							var tmp = Path.Combine(current, newname);
							Log.Debug("UpgradeManager(gs): Move {0} to {1}", target, tmp);
							File.Move(target, tmp);
						}

						File.Move(file, target);

						// EndsWith is case-sensitive here, so a .DLL file goes to gsLib; with
						// several files of one kind, the last one moved wins the registry value.
						if (file.EndsWith(".dll"))
						{
							doUpdateRegistry("gsDLL", target);
						}
						else
						{
							doUpdateRegistry("gsLib", target);
						}
					}

					// gsVersion is written only after every file moved without an exception, so a
					// failed copy leaves the old version and the next cycle retries.
					doUpdateRegistry("gsVersion", versioninfo.version);
				}
				catch (Exception e)
				{
					Log.Error("UpgradeManager(gs): File copy Exception: {0}", e.Message);
				}
			}
			
			catch (Exception e)
			{
				Log.Error("UpgradeManager(gs): Exception: {0}", e.Message);
			}

		}
		/// <summary>
		/// Follows the same steps as doGhostScript, with its own version file, the sPDFVersion key
		/// and a sPdf subfolder.
		/// </summary>
		private void doSumatraPDF()
		{
			Log.Info("UpgradeManager(sp): Checking version");


			byte[] json = null;
			string localfile = string.Empty;

			try
			{
				// download version file from server
				using (WebClient client = new WebClient())
				{
					try
					{
						json = client.DownloadData("https://assets.vendor.example/3rdpartysoftware/SumatraPDF/WindowsVersion.json");
					}
					catch (WebException e)
					{
						Log.Error("UpgradeManager(sp): Could not get version file from: {0}, error: {1}", "https://assets.vendor.example/3rdpartysoftware/SumatraPDF/WindowsVersion.json", e.Message);
						return;
					}
				}

				if (json == null || json.Length < 1)
				{
					return;
				}

				var versioninfo = JsonConvert.DeserializeObject<ThirdPartyVersionInfo>(Encoding.UTF8.GetString(json));

				string currVersion = DefaultValues.doGetCVRegistry("sPDFVersion");
				if (string.IsNullOrEmpty(currVersion))
				{
					currVersion = "0.0.0";
				}

				Log.Info("UpgradeManager(sp): Current version: {0}, server version: {1}", currVersion, versioninfo.version);

				if (InstallerUtilities.compareVersions(currVersion, versioninfo.version) <= 0)
				{
					return;
				}

				string url = string.Empty;
				// Choose x86 or x64 build
				if (Win32Utils.Is64BitProcess)
				{
					url = versioninfo.Winx64;
				}
				else
				{
					url = versioninfo.Winx86;
				}


				// The installer is taken over https only, as the version file is
				if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					Log.Error("UpgradeManager(sp): Not an https download: {0}", url);
					return;
				}

				localfile = Path.Combine(DefaultValues.LogPath, Path.GetTempFileName());
				Log.Info("UpgradeManager(sp): New version found, downloading binary from: {0}", url);
				Log.Info("UpgradeManager(sp): New version found, downloading binary to: {0}", localfile);


				// download installer from server
				try
				{
					using (WebClient client = new WebClient())
					{
						client.DownloadFile(url, localfile);
					}
				}
				catch (WebException e)
				{
					Log.Error("UpgradeManager(sp): Could not get file. {0}", e.Message);
					return;
				}

				string tmpdir = ExtractToTemp(localfile);
				if (string.IsNullOrEmpty(tmpdir))
				{
					Log.Error("UpgradeManager(sp): Not able to unzip file");
					return;

				}

				string current = DefaultValues.doGetCVRegistry("ProgramDir");
				current = Path.Combine(current, "sPdf");
				Directory.CreateDirectory(current);

				Log.Debug("UpgradeManager(sp): Tmpdir: {0}, current:{1}", tmpdir, current);
				try
				{
					foreach (string file in Directory.GetFiles(tmpdir))
					{
						SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
						AddFileSecurity(file, everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);


						string basename = Path.GetFileName(file);

						// do not move / overwrite existing files
						string target = Path.Combine(current, basename);
						if (File.Exists(target))
						{
							string newname = findUniqueName(target);
							var tmp = Path.Combine(current, newname);
							Log.Debug("UpgradeManager(gs): Move {0} to {1}", target, tmp);
							File.Move(target, tmp);
						}

						File.Move(file, target);

						// Only a file ending in .exe is recorded as sPDFExe; other files are moved
						// but not registered.
						if (file.EndsWith(".exe"))
						{
							doUpdateRegistry("sPDFExe", target);
						}
					}

					doUpdateRegistry("sPDFVersion", versioninfo.version);
				}
				catch (Exception e)
				{
					Log.Error("UpgradeManager(sp): File copy Exception: {0}", e.Message);
				}
			}
			catch (Exception e)
			{
				Log.Error("UpgradeManager(sp): Exception: {0}", e.Message);
			}

		}


		/// <summary>
		/// Not cancellable and reports no progress. ver is captured by both delegates, so the
		/// completion handler can record the version that DoWork read.
		/// </summary>
		private void doTheWork()
		{
			Log.Info("UpgradeManager: Starting background worker ");

			BackgroundWorker bw = new BackgroundWorker();

			bw.WorkerReportsProgress = false;
			bw.WorkerSupportsCancellation = false;

			versionInfo ver = null;
			byte[] md5Sum = null;
			byte[] md5Sum1 = null;

			bw.DoWork += delegate(object sender, DoWorkEventArgs eventArgs)
			{
				byte[] json = null;
				string localfile = string.Empty;
				// Starts as empty so that any early return is read by the completion handler as
				// nothing to install.
				eventArgs.Result = string.Empty;
					
				try
				{
					
					// Both third-party checks run first, inside this worker, and handle their own
					// errors, so a failure there does not stop the client check.
					doGhostScript();
					doSumatraPDF();
					// download version file from server
					string url = string.Format(ZalneRen.DefaultValues.UpgradeURL, ZalneRen.DefaultValues.TenantID, "WindowsClientVersion.json");

					using (WebClient client = new WebClient())
					{
						try
						{
							json = client.DownloadData(url);
						}
						catch (WebException e)
						{
							Log.Error("UpgradeManager: Could not get version file from: {0}", url);
							Log.Error("UpgradeManager: Exception", e);
							return;
						}
					}

					if (json == null || json.Length < 1)
					{
						return;
					}

					ver = JsonConvert.DeserializeObject<versionInfo>(Encoding.UTF8.GetString(json));

					// The local version is the ProductVersion of the entry assembly file, not the
					// registry CurrentVersion value.
					Log.Info("UpgradeManager: Current version: {0}, server version: {1}", FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion, ver.version);

					if (InstallerUtilities.compareVersions(FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion, ver.version) <= 0)
					{
						return;
					}

					string tmpversion = string.Format("Windows_{0}", ver.version);
					// The same UpgradeURL format is filled with the tenant and a Windows_<version>
					// name, then the zip file name is appended to it.
					url = string.Format(ZalneRen.DefaultValues.UpgradeURL, ZalneRen.DefaultValues.TenantID, tmpversion);
				
					url += "/BelneZaWindows.zip";
					// A fixed file name, so each download overwrites the zip from the previous
					// cycle.
					localfile = Path.Combine(DefaultValues.LogPath, "BelneZaWindows.zip");
					Log.Info("UpgradeManager: New version found, downloading binary from: {0}", url);
					Log.Info("UpgradeManager: New version found, downloading binary to: {0}", localfile);


					// download installer from server
					try
					{
						using (WebClient client = new WebClient())
						{
							client.DownloadFile(url, localfile);
						}
					}
					catch (WebException e)
					{
						Log.Error("UpgradeManager: Could not get file from: {0}", url);
						Log.Error("UpgradeManager: Exception", e);
						return;
					}
					
					using (var md5 = MD5.Create())
					{
						// The expected value in md5Zip is not the plain MD5 of the zip: it is that
						// hash XORed byte for byte with the MD5 of the UTF-8 version string.
						md5Sum1 = md5.ComputeHash(Encoding.UTF8.GetBytes(ver.version));

						using (var stream = File.OpenRead(localfile))
						{
							md5Sum = md5.ComputeHash(stream);
						}
					}

					// Both hashes are 16 bytes, so every byte of the file hash is XORed and the
					// result gives 32 hex digits.
					for (int intCounter = 0 ; intCounter < Math.Min(md5Sum.Length, md5Sum1.Length); intCounter++) {
						md5Sum[intCounter] ^= md5Sum1[intCounter];
					}

					// X2 gives two uppercase digits per byte, for example byte 0x0a becomes 0A,
					// and Equals is an ordinal, case-sensitive compare, so md5Zip must be written
					// in uppercase.
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < md5Sum.Length; i++)
					{
						sb.Append(md5Sum[i].ToString("X2"));
					}
						
					if (!ver.md5Zip.Equals(sb.ToString()))
					{
						Log.Error("UpgradeManager: MD5 checksum error: Version: {0}, MD5: {1}", ver.version, ver.md5);
						return;
					}
				}
				catch (Exception e)
				{
					Log.Error("UpgradeManager: Exception: {0}", e.Message);
					return;
				}
				// Reached only when the checksum matched, so a non-empty Result always names a
				// verified zip.
				eventArgs.Result = localfile;
			};

			bw.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				// Reading Result rethrows an exception that escaped DoWork, but DoWork catches
				// Exception around its work, so this holds a path or an empty string.
				string result = (string)e.Result;

				if (string.IsNullOrEmpty(result))
				{
					Log.Debug("UpgradeManager: No file dowloaded, do nothing");
					running = false;
					return;
				}
				Process currentProc = Process.GetCurrentProcess();

				if (restartUI != null)
				{
					// CurrentVersion is written and the restarts are attempted only after every
					// file was moved into place.
					if (doWindows(result))
					{
						doUpdateRegistry("CurrentVersion", ver.version);
						Log.Info("UpgradeManager: Try restarting the UI.");
						if (!restartUI(string.Empty))
						{
							Log.Info("UpgradeManager: No active UI.");
						}
						// Runs whether or not a UI answered, and returns once the elevated command
						// starts, without waiting for it.
						restartService();
					}
					else
					{
						Log.Info("UpgradeManager: Not able to prepare Windows restart.");
					}
				}

				// Cleared after an install attempt of any outcome, so the next timer tick starts a
				// new check.
				running = false;
				return;
			};

			bw.RunWorkerAsync();
		}

	
		/// <summary>
		/// Blocks until the process exits; output and error are redirected, so the caller must read
		/// them from the returned Process.
		/// </summary>
		private Process startCmd(string cmd, string args)
		{
			Process p = new Process();
			p.StartInfo.FileName = cmd;
			p.StartInfo.Arguments = args;
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardError = true;
			p.StartInfo.RedirectStandardOutput = true;
			p.Start();

			p.WaitForExit();

			return p;
		}

		private void restartService()
		{
			// Stops the service, waits ten seconds without allowing a key press to skip the wait,
			// then starts it again.
			string batchcmd = "net stop DorbeDex\n" +
						 "timeout /T 10 /NOBREAK\n" +
						 "net start DorbeDex\n";

			// A fixed name in the temp folder, overwritten on each restart.
			string tmpBat = Path.Combine(Path.GetTempPath(), "temp.bat");

			using (var tmp = new StreamWriter(tmpBat))
			{
				tmp.WriteLine(batchcmd);
			}

			var cmd = "cmd";
			var args = string.Format("/C {0}", tmpBat);

			var info = new ProcessStartInfo(cmd, args);
			info.RedirectStandardOutput = false;
			// UseShellExecute must be true for the runas verb, which asks for elevation.
			info.UseShellExecute = true;
			info.CreateNoWindow = false;
			info.Verb = "runas";

			var proc = new Process();
			proc.StartInfo = info;

			Log.Debug("UpgradeManager: executing {0}", tmpBat);
			proc.Start();
		}
		/// <summary>
		/// Moves the unzipped client files next to the running executable, renaming existing ones
		/// aside; it returns false if unzipping fails or if any move throws, which can leave only
		/// part of the files in place.
		/// </summary>
		private bool doWindows(string zipFile)
		{
			string tmpdir = ExtractToTemp(zipFile);
			if (string.IsNullOrEmpty(tmpdir))
			{
				return false;
			}
			string current = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

			Log.Debug("UpgradeManager: Tmpdir: {0}, current:{1}", tmpdir, current);
			try
			{
				foreach (string file in Directory.GetFiles(tmpdir))
				{
					SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
					AddFileSecurity(file, everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);


					string basename = Path.GetFileName(file);

					// do not move / overwrite existing files
					if (File.Exists(Path.Combine(current, basename)))
					{
						string newname = findUniqueName(Path.Combine(current, basename));
						Log.Debug("UpgradeManager: Move {0} to {1}", Path.Combine(current, basename), Path.Combine(current, newname));
						File.Move(Path.Combine(current, basename), Path.Combine(current, newname));
					}

					File.Move(file, Path.Combine(current, basename));
				}
			}
			catch (Exception e)
			{
				Log.Error("UpgradeManager: Dowindows, exception: {0}", e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Swaps the extension for $$0, $$1 and so on until a free name is found: gsdll.dll becomes
		/// gsdll.$$0, or gsdll.$$1 if that exists. Because the extension is replaced, a.dll and
		/// a.exe draw on the same numbers.
		/// </summary>
		private string findUniqueName(string file)
		{
			string fnEntry = "$${0}";
			string newName = string.Empty;
			int i = 0;

			while (true)
			{
				newName = Path.ChangeExtension(file, string.Format(fnEntry, i));

				if ( ! File.Exists(newName))
					break;
				i++;
			}

			return newName;

		}

		/// <summary>
		/// adds an access rule to a file
		/// </summary>
		public void AddFileSecurity(string fileName, SecurityIdentifier secId, FileSystemRights rights, AccessControlType controlType)
		{
			// Adds the rule to the existing ACL read from the file and writes the whole ACL back,
			// so the rules already there are kept.
			var fSecurity = new FileInfo(fileName).GetAccessControl();

			fSecurity.AddAccessRule(new FileSystemAccessRule(secId, rights, controlType));

			new FileInfo(fileName).SetAccessControl(fSecurity);

		}

		/// <summary>
		/// unzips a file into a temporary directory 
		/// </summary>
		/// <param name="zipFile">string containing the path to the zipfile</param>
		/// <returns>returns a string containing the path to the temporary directory</returns>
		public static string ExtractToTemp(string zipFile, string tmpdir = null)
		{

			// A directory passed in by the caller is used as it is and is not created here;
			// otherwise a fresh random folder under the temp path is made.
			if (tmpdir == null)
			{
				tmpdir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				Directory.CreateDirectory(tmpdir);
			}

			// A failed decompress gives an empty string, which every caller treats as failure, and
			// the temp folder is left behind.
			if (true != Decompress.decompress(zipFile, tmpdir))
			{
				return string.Empty;
			}

			return tmpdir;
		}

		public void TimeEvent(Object source, ElapsedEventArgs e)
		{
			if (!running)
			{
				running = true;
				doTheWork();
			}
		}

		/// <summary>
		/// Runs the first check at once instead of waiting for the first interval to pass.
		/// </summary>
		public void Start()
		{
			Log.Info("Starting Upgrade Manager");
			upgradeTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
			upgradeTimer.Interval = DefaultValues.UpgradeManagerRetry;
			upgradeTimer.Start();

			doTheWork();
		}

		public void Stop()
		{
			Log.Info("Stopping Upgrade Manager");

			// Only stops the timer; a check already running carries on to the end, since the
			// worker cannot be cancelled.
			upgradeTimer.Stop();
		}
	}
}
