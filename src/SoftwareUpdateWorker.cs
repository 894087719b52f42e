/*
 * Tracks whether a newer agent build exists by comparing a manifest fetched from an update
 * provider with two local copies: the manifest in the install folder and a copy saved after a
 * download. It moves through UpToDate, UpdateAvailable and UpdateDownloaded, and writes each state
 * to config. Callers run CheckForUpdate, then DownloadUpdate (only from UpdateAvailable), then
 * InstallUpdate (only from UpdateDownloaded). A failed download or install deletes the saved
 * manifest and falls back to UpdateAvailable. Manifest lines and version strings are cached in
 * fields that init clears before each check. While auto-checking is enabled and a handler is
 * subscribed, a threading timer raises UpdateCheckPeriodElapsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management;

namespace Valrolio
{
/// <summary>
/// Owns a System.Threading.Timer and an EventHandlerList, both released by Dispose. The timer
/// callback runs on a thread-pool thread, not on the thread that subscribed.
/// </summary>
public class SoftwareUpdateWorker : IDisposable
{
	#region Public Methods

	/// <summary>
	/// All paths are fixed here. The saved manifest copy goes under the application-data "update"
	/// folder and the installed manifest sits in the install folder; both use the manifest file
	/// name from config. init then loads the persisted state and last check time.
	/// </summary>
	public SoftwareUpdateWorker(
		string agentProductName,
		IConfig config,
		ISoftwareUpdateProvider updateProvider,
		IUtility utility,
		ISignatureVerifier signatureVerifier,
		IAuthenticodePolicyVerifier authenticodePolicyVerifier)
	{
		this.agentProductName = agentProductName;
		this.config = config;
		this.updateProvider = updateProvider;
		this.signatureVerifier = signatureVerifier;
		this.authenticodePolicyVerifier = authenticodePolicyVerifier;

		// Only stored here; the folder itself is created lazily by UpdateDownloadPath on first
		// use.
		this.updateDownloadPath = utility.AgentTempFolder;
		this.agentInstallPath = utility.AgentInstallFolder;
		this.manifestDownloadFolderPath = utility.GetApplicationDataFolder(updateFolderName);
		this.manifestFileName = config.GetValue<string>(ConfigKey.AgentManifest);
		this.manifestDownloadFilePath = Path.Combine(manifestDownloadFolderPath, manifestFileName);
		this.manifestInstallFilePath = Path.Combine(agentInstallPath, manifestFileName);

		init();
	}

	/// <summary>
	/// Persisted through the State setter, so it survives restarts and init reloads it.
	/// </summary>
	public enum UpdateState
	{
		UpToDate,
		UpdateAvailable,
		UpdateDownloaded
	}

	public enum EventTrigger
	{
		//Manual download by user
		Manual,
		//Raised by the periodic update check timer
		AutomaticUpdateCheck,
		//Automatic installation, which may run the installer silently
		AutomaticInstall,
	}

	public enum UpdateServerType
	{
		//Updates come from a server using the AWS S3 protocol
		AWS     = 0,
		//Updates come from a server using the HTTP protocol
		HTTP    = 1,
		//Updates come from a server using the HTTPS protocol
		HTTPS   = 2,
	}

	/// <summary>
	/// Custom accessors tie the timer to subscribers: the first handler added starts the timer (if
	/// auto-check is enabled), and removing the last handler stops it.
	/// </summary>
	public event EventHandler<SoftwareUpdateEventArgs> UpdateCheckPeriodElapsed
	{
		add
		{
			// Adding a second handler does not restart the timer, so the existing schedule is
			// kept.
			bool wasEmpty = (updateCheckPeriodElapsed == null);
			updateCheckPeriodElapsed += value;
			if (wasEmpty)
			{
				startUpdateCheckTimerIfEnabled();
			}
		}
		remove
		{
			updateCheckPeriodElapsed -= value;
			if (updateCheckPeriodElapsed == null)
			{
				stopUpdateCheckTimer();
			}
		}
	}

	/// <summary>
	/// Raised synchronously on the thread calling CheckForUpdate, with that call's trigger,
	/// whenever the outcome is UpdateAvailable or UpdateDownloaded.
	/// </summary>
	public event EventHandler<SoftwareUpdateEventArgs> UpdateAvailable;
	#endregion

	#region Public Properties

	public UpdateState State
	{
		get { return state; }
		// Writes through to config so that init can restore the state later.
		private set
		{
			state = value;
			config.SetValue(ConfigKey.AgentUpdateState, value);
		}
	}

	public DateTime? LastUpdateCheckTime
	{
		get { return lastUpdateCheckTime; }
		// Stored as a UTC round-trip ("o") string, which init parses back. Setting it also
		// reschedules the timer, so the next automatic check counts from this moment. value.Value
		// requires a non-null value.
		private set
		{
			lastUpdateCheckTime = value;
			config.SetValue(ConfigKey.LastUpdateTime, value.Value.ToUniversalTime().ToString("o"));
			startUpdateCheckTimerIfEnabled();
		}
	}

	/// <summary>
	/// The getter reads config every time. The setter starts or stops the timer only when the value
	/// actually changes, and starting still needs a subscribed handler.
	/// </summary>
	public bool PeriodicUpdateCheckEnabled
	{
		get { return config.GetValue<bool>(ConfigKey.EnableAutoUpdateCheck); }
		set
		{
			bool wasEnabled = PeriodicUpdateCheckEnabled;

			config.SetValue(ConfigKey.EnableAutoUpdateCheck, value);

			if (value)
			{
				if (!wasEnabled)
				{
					Log.Info("Automatic software update checking is enabled.");
					startUpdateCheckTimerIfEnabled();
				}
			}
			else if (wasEnabled)
			{
				Log.Info("Automatic software update checking is disabled.");
				stopUpdateCheckTimer();
			}
		}
	}

	/// <summary>
	/// Taken lazily from the BUILD_NUMBER line of the remote manifest through the non-throwing
	/// getter. If the fetch fails or the key is missing, it stays empty or null and is retried on
	/// the next get.
	/// </summary>
	public string UpdateVersion
	{
		get
		{
			if (string.IsNullOrEmpty(updateVersion) && UpdateManifestLines != null)
			{
				updateVersion = findNamedValue(UpdateManifestLines, manifestBuildNumberKey);
			}
			return updateVersion;
		}
	}

	/// <summary>
	/// Same lazy lookup as UpdateVersion, but against the installed manifest on disk.
	/// </summary>
	public string CurrentVersion
	{
		get
		{
			if (string.IsNullOrEmpty(currentVersion) && InstalledManifestLines != null)
			{
				currentVersion = findNamedValue(InstalledManifestLines, manifestBuildNumberKey);
			}
			return currentVersion;
		}
	}

	/// <summary>
	/// Downloads the release-notes file named in config into the temp folder once and caches its
	/// full path. It returns an empty string when no file is configured, when the download reports
	/// failure, or when it throws. Because the cache stays empty after a failure, the next get
	/// tries again.
	/// </summary>
	public string UpdateReleaseNotesPath
	{
		get
		{
			if (string.IsNullOrEmpty(updateReleaseNotesPath))
			{
				// Replaces a possible null, so the exception path returns an empty string rather
				// than null.
				updateReleaseNotesPath = "";

				string releaseNotesFileName = config.GetValue<string>(ConfigKey.AgentReleaseNotes);

				if (string.IsNullOrEmpty(releaseNotesFileName))
				{
					return "";
				}

				try
				{
					if (!updateProvider.DownloadFileTo(releaseNotesFileName, UpdateDownloadPath))
					{
						return "";
					}
					updateReleaseNotesPath = Path.Combine(UpdateDownloadPath, releaseNotesFileName);
				}
				catch (Exception e)
				{
					Log.Info("Unable to download release notes due to an exception: " + e.Message);
				}
			}

			return updateReleaseNotesPath;
		}
	}

	/// <summary>
	/// Starts from scratch via init, stamps the check time, then decides. No remote manifest gives
	/// UpToDate. No readable installed manifest gives UpdateAvailable. A remote manifest identical
	/// to the installed one gives UpToDate, and so does a different one whose build is superseded.
	/// Otherwise it compares against the saved download manifest: identical gives UpdateDownloaded,
	/// while missing or different gives UpdateAvailable. Every outcome other than UpToDate raises
	/// UpdateAvailable. Any failure surfaces as SoftwareUpdateCheckException.
	/// </summary>
	public void CheckForUpdate(EventTrigger trigger)
	{
		init();

		Log.Info("Checking for software updates.");

		// Set before the fetch, so even a failing check counts as a check for the timer schedule.
		LastUpdateCheckTime = DateTime.Now;

		try
		{
			// Uses the throwing getter so that provider errors become SoftwareUpdateCheckException
			// instead of being read as "no update".
			if (UpdateManifestLines_Throws == null)
			{
				State = UpdateState.UpToDate;
				Log.Debug("No software update retrieved from update site; reporting software up-to-date.");
				return;
			}

			if (!File.Exists(manifestInstallFilePath) || InstalledManifestLines == null)
			{
				State = UpdateState.UpdateAvailable;
				Log.Debug("No manifest file found at " + manifestInstallFilePath + "; reporting software update available.");
				invokeUpdateAvailableEvent(trigger);
				return;
			}

			// Exact line-by-line comparison; any textual difference counts as a different build.
			if (UpdateManifestLines_Throws.SequenceEqual(InstalledManifestLines))
			{
				// same as installed version

				State = UpdateState.UpToDate;

				Log.Info("Software is up-to-date.");
			}
			else
			{
				// different to installed version
				// Check build number before inferring whether update version is newer

				if (SoftwareUpdateUtility.UpdateVersionIsSuperseded(CurrentVersion, UpdateVersion))
				{
					//Update version is not newer
					State = UpdateState.UpToDate;
					Log.Info("Software newer than update (" + CurrentVersion + " vs " + UpdateVersion + ")");
				}
				else if (!File.Exists(manifestDownloadFilePath))
				{
					// No manifest found in the download folder
	
					State = UpdateState.UpdateAvailable;
	
					Log.Info("An update is available to download and install.");
	
					invokeUpdateAvailableEvent(trigger);
				}
				else
				{
					// update manifest differs to installed
					// downloaded version also differs to installed version
					// Must check whether update manifest is newer than downloaded manifest
	
					string[] downloadedManifest = File.ReadAllLines(manifestDownloadFilePath);
	
					// The manifest is written only after the installer has downloaded, so an equal
					// saved copy means this exact build has already been downloaded.
					if (UpdateManifestLines_Throws.SequenceEqual(downloadedManifest))
					{
						// Update installer has already been downloaded

						State = UpdateState.UpdateDownloaded;

						Log.Info("A previously downloaded software update is available to install at " +
								 UpdateDownloadPath);

						invokeUpdateAvailableEvent(trigger);
					}
					else
					{
						// Downloaded manifest is out of date.  Download of update should be done
	
						State = UpdateState.UpdateAvailable;
	
						Log.Info("Another software update is available to download and install.");
	
						invokeUpdateAvailableEvent(trigger);
					}
				}	
			}
		}
		catch (SoftwareUpdateCheckException)
		{
			// Already the expected type, so it is rethrown without wrapping.
			throw;
		}
		catch (Exception e)
		{
			throw new SoftwareUpdateCheckException("Exception while downloading software update: " + e.Message, e);
		}
	}

	/// <summary>
	/// Reads INSTALLER_NAME from the remote manifest and downloads that file into the temp folder.
	/// Only then does it write the manifest into the update folder, so a saved manifest marks a
	/// finished download. Any failure calls resetUpdateAvailable before throwing
	/// SoftwareUpdateDownloadException.
	/// </summary>
	public bool DownloadUpdate(EventTrigger trigger)
	{
		Log.Info("Downloading software update.");

		if (State != UpdateState.UpdateAvailable)
		{
			throw new SoftwareUpdateDownloadException("Must check for update before downloading.");
		}

		try
		{
			if (UpdateManifestLines_Throws == null)
			{
				throw new SoftwareUpdateDownloadException("Previously downloaded software update manifest file has " +
														  "been deleted and is no longer available from update site.");
			}

			// Kept in a field so that a later InstallUpdate on this instance does not need to
			// reread the saved manifest.
			installerName = findNamedValue(UpdateManifestLines_Throws, manifestInstallerNameKey);
			if (installerName == null)
			{
				throw new SoftwareUpdateDownloadException("Installer name not found in software update manifest file.");
			}

			if (!updateProvider.DownloadFileTo(installerName, UpdateDownloadPath))
			{
				throw new SoftwareUpdateDownloadException("Software update installer " + installerName +
														  " did not download successfully.");
			}

			// "DOWNLOAD" of manifest file is done only after all software update files have been verified
			// as successfully downloaded

			if (!Directory.Exists(manifestDownloadFolderPath))
			{
				Directory.CreateDirectory(manifestDownloadFolderPath);
			}

			// write out manifest file only after all other downloads have succeeded
			File.WriteAllLines(manifestDownloadFilePath, UpdateManifestLines_Throws.ToArray());

			Log.Info("Software update installer " + installerName + " downloaded to " + UpdateDownloadPath);

			State = UpdateState.UpdateDownloaded;

			return true;
		}
		catch (SoftwareUpdateDownloadException)
		{
			resetUpdateAvailable();
			throw;
		}
		catch (Exception e)
		{
			resetUpdateAvailable();
			throw new SoftwareUpdateDownloadException("Exception while downloading software update: " + e.Message, e);
		}
	}

	/// <summary>
	/// Requires UpdateDownloaded. Silent mode applies only to AutomaticInstall with
	/// EnableSilentInstall set in config. The verified installer is started and waited on, and a
	/// non-zero exit code fails the install. Success sets UpToDate. Any exception resets the state
	/// to UpdateAvailable, deletes the saved manifest, and is rethrown as
	/// SoftwareUpdateInstallException.
	/// </summary>
	internal bool InstallUpdate(EventTrigger trigger)
	{
		Log.Info("Installing software update.");

		if (State != UpdateState.UpdateDownloaded)
		{
			throw new SoftwareUpdateInstallException("Software update installer has not been downloaded.");
		}

		try
		{
			bool runningSilently = (trigger == EventTrigger.AutomaticInstall) &&
								   config.GetValue<bool>(ConfigKey.EnableSilentInstall);

			string installerPath = verifyInstaller();

			ProcessStartInfo startInfo = createProcessStartInfo(runningSilently, installerPath);

			using (Process installerProcess = Process.Start(startInfo))
			{
				// Blocks the calling thread until the installer exits.
				installerProcess.WaitForExit();

				if (installerProcess.ExitCode != 0)
				{
					string errMsg = "Install failed with return code " + Convert.ToString(installerProcess.ExitCode)
									+ " cmdline:" + installerPath;
					Log.Error(errMsg);
					throw new SoftwareUpdateInstallException(errMsg);
				}
			}

			// Not re-derived from the installed manifest here; the next CheckForUpdate recomputes
			// the real state.
			State = UpdateState.UpToDate;

			return true;
		}
		catch (Exception e)
		{
			resetUpdateAvailable();

			if (e is SoftwareUpdateInstallException)
			{
				throw;
			}
			throw new SoftwareUpdateInstallException("Exception while installing software update: " + e.Message, e);
		}
	}
	#endregion

	#region Private and Protected Members

	#region Start / Cancel / Dispose

	private const string updateFolderName = "update";
	/// <summary>
	/// findNamedValue looks these keys up in manifest lines of the form "KEY = value".
	/// </summary>
	private const string manifestInstallerNameKey = "INSTALLER_NAME";
	private const string manifestBuildNumberKey = "BUILD_NUMBER";
	private const string manifestReleaseNotesKey = "RELEASE_NOTES";

	private bool disposed = false;

	private EventHandlerList eventHandlers = new EventHandlerList();
	private readonly string updateDownloadPath;
	private readonly string agentInstallPath;
	private readonly string manifestFileName;
	private readonly string manifestDownloadFolderPath;
	private readonly string manifestDownloadFilePath;
	private readonly string manifestInstallFilePath;

	private string installerName;
	private Timer periodicUpdateCheckTimer;
	private string agentProductName;
	private IConfig config;
	private ISoftwareUpdateProvider updateProvider;
	private ISignatureVerifier signatureVerifier;
	private IAuthenticodePolicyVerifier authenticodePolicyVerifier;
	private EventHandler<SoftwareUpdateEventArgs> updateCheckPeriodElapsed;

	/// <summary>
	/// Caches for the manifests and versions; init clears them before each check.
	/// </summary>
	private string[] installedManifestLines;
	private List<string> updateManifestLines;
	private string updateVersion = "";
	private string currentVersion = "";
	private string updateReleaseNotesPath = "";

	/// <summary>
	/// Set once the temp folder is known to exist, so the directory check runs only once per
	/// instance.
	/// </summary>
	private bool updateDownloadPathExists;

	private UpdateState state;
	private DateTime? lastUpdateCheckTime;

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);    
	}

	/// <summary>
	/// Repeated calls do nothing. Disposing the timer stops further periodic callbacks.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposed)
		{
			return;
		}
			
		if (disposing)
		{
			// free other managed objects that implement IDisposable only
			if (periodicUpdateCheckTimer != null)
			{
				periodicUpdateCheckTimer.Dispose();
				periodicUpdateCheckTimer = null;
			}

			if (eventHandlers != null)
			{
				eventHandlers.Dispose();
				eventHandlers = null;
			}
		}

		disposed = true;
	}
		
	private void init()
	{
		// Reset cached manifest content and version information.
		// If a subsequent check for update fails, CheckForUpdate() exits early, so values
		// from a previous check must not remain in these members.

		installedManifestLines = null;
		updateManifestLines = null;
		updateVersion = "";
		currentVersion = "";
		updateReleaseNotesPath = "";

		// If the stored time cannot be parsed, the error is logged and the in-memory
		// lastUpdateCheckTime keeps its previous value.
		string lastUpdateTime = config.GetValue<string>(ConfigKey.LastUpdateTime);
		if (!string.IsNullOrEmpty(lastUpdateTime))
		{
			DateTime dt;

			if (DateTime.TryParseExact(lastUpdateTime,
									   "o",
									   CultureInfo.InvariantCulture,
									   DateTimeStyles.None,
									   out dt))
			{
				lastUpdateCheckTime = dt;
				Log.Info("Last check for software update: " + lastUpdateCheckTime.Value.ToString());
			}
			else
			{
				Log.Error("Unable to parse last software update check time: " + lastUpdateTime);
			}
		}

		// Assigns the field rather than the State setter, so loading does not write the value back
		// to config.
		state = config.GetValue<UpdateState>(ConfigKey.AgentUpdateState);
		Log.Info("Software state: " + state.ToString());
	}
		#endregion

	#region Private Properties

	/// <summary>
	/// Reads the file from disk once and caches it. A read error is logged and returns null; since
	/// null is not cached, the next access tries again.
	/// </summary>
	private string[] InstalledManifestLines
	{
		get
		{
			if (installedManifestLines == null)
			{
				try
				{
					installedManifestLines = File.ReadAllLines(manifestInstallFilePath);
				}
				catch (Exception e)
				{
					Log.Error("Exception while trying to read " + manifestInstallFilePath + ": " + e.Message);
					if (e.StackTrace != null)
					{
						Log.Debug(Environment.NewLine + e.StackTrace);
					}
				}
			}
			return installedManifestLines;
		}
	}

	// UpdateManifestLines returns null if the manifest cannot be retrieved,
	// while UpdateManifestLines_Throws lets the exception propagate to the caller.

	private List<string> UpdateManifestLines
	{
		get
		{
			try
			{
				return UpdateManifestLines_Throws;
			}
			catch
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Caches only a non-null provider result. A null result (nothing published) makes every access
	/// call the provider again.
	/// </summary>
	private List<string> UpdateManifestLines_Throws
	{
		get
		{
			if (updateManifestLines == null)
			{
				Log.Debug("Retrieving manifest from update provider.");
				updateManifestLines = updateProvider.GetUpdateFileLines(manifestFileName);
			}
			return updateManifestLines;
		}
	}

	/// <summary>
	/// Creates the temp folder on first access, so the download and install steps can always write
	/// into it.
	/// </summary>
	private string UpdateDownloadPath
	{
		get
		{
			if (!updateDownloadPathExists)
			{
				if (!Directory.Exists(updateDownloadPath))
				{
					Directory.CreateDirectory(updateDownloadPath);
				}
				updateDownloadPathExists = true;
			}

			return updateDownloadPath;
		}
	}
	#endregion

	#region Private Methods

	/// <summary>
	/// With UseShellExecute false and CreateNoWindow true, the installer is started directly
	/// without a console window. "/S" is added only when running silently.
	/// </summary>
	private static ProcessStartInfo createProcessStartInfo(bool runInstallerSilently, string installerPath)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo
		{
			CreateNoWindow  = true,
			ErrorDialog     = true,
			UseShellExecute = false,
			FileName        = installerPath,
		};

		if (runInstallerSilently)
		{
			startInfo.Arguments = "/S";
		}

		Log.Info("Invoking software update installer " + installerPath);
		if (!string.IsNullOrEmpty(startInfo.Arguments))
		{
			Log.Info(" with arguments: " + startInfo.Arguments);
		}
		return startInfo;
	}

	/// <summary>
	/// When this instance did not perform the download, installerName is null and is read from the
	/// saved manifest instead. The file must exist, then pass the signature verifier, then the
	/// Authenticode policy verifier, in that order. Each failure throws
	/// SoftwareUpdateInstallException.
	/// </summary>
	private string verifyInstaller()
	{
		if (installerName == null)
		{
			List<string> installerLines = File.ReadAllLines(manifestDownloadFilePath).ToList();

			installerName = findNamedValue(installerLines, manifestInstallerNameKey);
			if (installerName == null)
			{
				throw new SoftwareUpdateInstallException("Software update installer name not found in software update manifest file.");
			}
		}

		string installerPath = Path.Combine(UpdateDownloadPath, installerName);

		if (!File.Exists(installerPath))
		{
			throw new SoftwareUpdateInstallException("Software update installer " + installerName +
			                                         " not found at " + UpdateDownloadPath);
		}
		if (!signatureVerifier.IsValid(installerPath))
		{
			throw new SoftwareUpdateInstallException("Software update installer " + installerName +
			                                         " digital signature cannot be verified.");
		}
		if (!authenticodePolicyVerifier.IsValid(installerPath))
		{
			throw new SoftwareUpdateInstallException("Software update installer " + installerName +
			                                         " is corrupt or has been tampered with.");
		}

		return installerPath;
	}

	/// <summary>
	/// Drops the cached remote manifest so the next access fetches it again. Deleting the saved
	/// manifest stops CheckForUpdate from reporting UpdateDownloaded for this installer.
	/// </summary>
	private void resetUpdateAvailable()
	{
		// reset updateManifestLines
		updateManifestLines = null;

		if (File.Exists(manifestDownloadFilePath))
		{
			File.Delete(manifestDownloadFilePath);
		}

		State = UpdateState.UpdateAvailable;
	}

	/// <summary>
	/// Returns the text after "=" on the first line that matches the key, with whitespace before
	/// the value skipped. For example, "BUILD_NUMBER = 1.2.3" gives "1.2.3". Returns null for a
	/// null source, a null key, or no match.
	/// </summary>
	private string findNamedValue(IEnumerable<string> source, string key)
	{
		if (source == null || key == null)
		{
			return null;
		}

		foreach (string s in source)
		{
			Match m = Regex.Match(s, key + @"\s*=\s*(.+)");
			if (m.Success)
			{
				return m.Groups[1].Value;
			}
		}

		return null;
	}

	/// <summary>
	/// Always replaces any existing timer, and creates none when auto-check is off or no handler is
	/// subscribed. The first tick comes one period after the last check, but never sooner than one
	/// minute; with no recorded check it comes in one minute. For example, with a 60-minute period
	/// and a last check 45 minutes ago, the first tick is in 15 minutes and then every 60. If the
	/// last check was 90 minutes ago, the first tick is in 1 minute.
	/// </summary>
	private void startUpdateCheckTimerIfEnabled()
	{
		stopUpdateCheckTimer();

		bool enabled = config.GetValue<bool>(ConfigKey.EnableAutoUpdateCheck);

		EventHandler<SoftwareUpdateEventArgs> updateCheckElapsed = updateCheckPeriodElapsed;

		if (!enabled || updateCheckElapsed == null)
		{
			return;
		}

		int updateCheckPeriodMinutes = config.GetValue<int>(ConfigKey.UpdateCheckPeriodMinutes);

		// A configured period of 0 gives TimeSpan.Zero, which makes the timer fire only once.
		TimeSpan updateCheckPeriodTimeSpan = new TimeSpan(0, updateCheckPeriodMinutes, 0);

		// Prevent after sleep occurences of immediate update check due to last update check set further back in future than current time
		if (DateTime.Now < lastUpdateCheckTime)
		{
			lastUpdateCheckTime = null;
		}

		TimeSpan nextTimeSpan;
		if (!lastUpdateCheckTime.HasValue)
		{
			nextTimeSpan = new TimeSpan(0, 1, 0);
		}
		else
		{
			nextTimeSpan = lastUpdateCheckTime.Value.Add(updateCheckPeriodTimeSpan).Subtract(DateTime.Now);
			if (nextTimeSpan.TotalMinutes < 1)
			{
				nextTimeSpan = new TimeSpan(0, 1, 0);
			}
		}

		Log.Debug("Next automatic update check will be in about " +
					Math.Round(nextTimeSpan.TotalMinutes) + " minute(s).");

		periodicUpdateCheckTimer = new Timer(periodicCheckForUpdate, null, nextTimeSpan, updateCheckPeriodTimeSpan);
	}

	private void stopUpdateCheckTimer()
	{
		if (periodicUpdateCheckTimer != null)
		{
			Log.Debug("Automatic update check timer cancelled.");
			periodicUpdateCheckTimer.Dispose();
			periodicUpdateCheckTimer = null;
		}
	}

	/// <summary>
	/// Copies the delegate to a local so that an unsubscribe between the null check and the call
	/// cannot null it. It raises the event with AutomaticUpdateCheck and does not run a check
	/// itself.
	/// </summary>
	private void periodicCheckForUpdate(object arg)
	{
		EventHandler<SoftwareUpdateEventArgs> eventTarget = updateCheckPeriodElapsed;

		if (eventTarget != null)
		{
			eventTarget(this, new SoftwareUpdateEventArgs(EventTrigger.AutomaticUpdateCheck));
		}
	}

	/// <summary>
	/// Same local-copy pattern; handlers run on the thread that called CheckForUpdate.
	/// </summary>
	private void invokeUpdateAvailableEvent(EventTrigger trigger)
	{
		EventHandler<SoftwareUpdateEventArgs> eventTarget = UpdateAvailable;

		if (eventTarget != null)
		{
			eventTarget(this, new SoftwareUpdateEventArgs(trigger));
		}
	}
		#endregion

	#endregion
}
}
