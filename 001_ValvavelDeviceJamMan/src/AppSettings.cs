using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Windows;

using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// A singleton class for storing application-wide settings,
	/// persisted through the application's isolated storage settings.
	/// </summary>
	public class AppSettings
	{
		private const string TempSubfolderName = "JamManager";
		private const string WordListName = "common_word_list.txt";
		private const string LocalLibFileName = "Local.jammanlib";
		private const string LocalLibBackupFileName = LocalLibFileName + ".bak";

		// Actual values persisted through Isolated Storage
		private const string LastUpdateCheckDateKey = "NextUpdateCheckDate";
		private const string CreateUndoWhenDeletingKey = "CreateUndoWhenDeleting";
		private const string UpdateCheckIntervalDaysKey = "UpdateCheckIntervalDays";

		private const int _defaultUpdateCheckIntervalDays = 7;

		private static readonly AppSettings _instance = new AppSettings();
		public static AppSettings Instance
		{
			get { return _instance; }
		}

		private Dictionary<string, object> _tempSettings;

		/// <summary>
		/// Copies staged values into ApplicationSettings. The staged dictionary is kept, so later
		/// commits write those values again.
		/// </summary>
		public void CommitChanges()
		{
			if (_tempSettings == null)
				return; // no changes made, nothing to commit

			foreach (var kvp in TempSettings)
			{
				IsolatedStorageSettings.ApplicationSettings[kvp.Key] = kvp.Value;
			}
		}

		public string AppTempFolderPath
		{
			get
			{
				return Path.Combine(DesktopIntegrationManager.Instance.HostEndPoint.FileSystem.TempFolderPath, TempSubfolderName);
			}
		}

		/// <summary>
		/// Setters only stage a value. Getters read the stored value until CommitChanges runs.
		/// </summary>
		public bool CreateUndoWhenDeleting
		{
			get
			{
				return GetOrDefaultSetting(CreateUndoWhenDeletingKey, true);
			}
			set
			{
				TempSettings[CreateUndoWhenDeletingKey] = value;
			}
		}

		public int UpdateCheckIntervalDays
		{
			get
			{
				return GetOrDefaultSetting(UpdateCheckIntervalDaysKey, _defaultUpdateCheckIntervalDays);
			}
			set
			{
				TempSettings[UpdateCheckIntervalDaysKey] = value;
			}
		}

		public bool UsePrereleaseUpdates { get; set; }
		public bool IsUpdating { get; set; }

		/// <summary>
		/// Gets the next update check date.
		/// </summary>
		/// <param name="endPoint">The client application end point.</param>
		/// <returns>The next update check date, or DateTime.MaxValue if it lies beyond the range of dates.</returns>
		public DateTime GetNextUpdateCheckDate(EndPoint endPoint)
		{
			// This is a per-instance value (because it's tied to a dependency on a Greenglass host instance) in that there may be multiple hosts installed on a single machine, but possibly different servers, in which case they'd have unique instance numbers.
			var keyName = LastUpdateCheckDateKey + endPoint.InstanceID;

			var lastCheckDate = GetOrDefaultSetting(keyName, DateTime.MinValue);
			DateTime nextCheckDate;
			try
			{
				nextCheckDate = lastCheckDate.AddDays(UpdateCheckIntervalDays);
			}
			catch (ArgumentOutOfRangeException)
			{
				// Adding the interval went beyond the max date, so set the limit to max.
				nextCheckDate = DateTime.MaxValue;
			}
			return nextCheckDate;
		}

		/// <summary>
		/// Writes straight to ApplicationSettings, bypassing staging. The time is local.
		/// </summary>
		public void SetUpdateChecked(EndPoint endPoint)
		{
			var keyName = LastUpdateCheckDateKey + endPoint.InstanceID;

			IsolatedStorageSettings.ApplicationSettings[keyName] = DateTime.Now;
		}

		/// <summary>
		/// The extension is appended as given, so it should include its dot, e.g. ".wav". The
		/// folder is not created here.
		/// </summary>
		public string CreateLocalTempFileName(string extension)
		{
			string tempFolder = Path.Combine(DesktopIntegrationManager.Instance.HostEndPoint.FileSystem.TempFolderPath, TempSubfolderName);
			string fileName = Path.Combine(tempFolder, Guid.NewGuid().ToString() + extension);
			return fileName;
		}

		public string LocalLibFolderPath
		{
			get
			{
				var assembly = Assembly.GetExecutingAssembly();
				// Throws if the assembly lacks a company or product attribute. The result is the
				// app-data root, then company, then product.
				string companyName = ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
				string productName = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
				var di = DesktopIntegrationManager.Instance;
				var storageRoot = di.HostEndPoint.UserAppDataFolderPath;
				string folderPath = storageRoot + Path.DirectorySeparatorChar + companyName + Path.DirectorySeparatorChar + productName;
				return folderPath;
			}
		}

		public string LocalLibPhraseDataFolderPath
		{
			get
			{
				return LocalLibFolderPath + Path.DirectorySeparatorChar + "PhraseData";
			}
		}

		public string LocalLibFilePath
		{
			get
			{
				return LocalLibFolderPath + Path.DirectorySeparatorChar + LocalLibFileName;
			}
		}

		public string LocalLibBackupFilePath
		{
			get
			{
				// Gives the same name as LocalLibBackupFileName, "Local.jammanlib.bak".
				return LocalLibFilePath + ".bak";
			}
		}

		public void CreateTempFolder(Action successAction, Action<Exception> failureAction)
		{
			FileSystem fileSystem = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
			fileSystem.CreateFolderAsync(AppTempFolderPath, false, successAction,
				(ex) => failureAction(ex), Deployment.Current.Dispatcher);
		}

		public void DeleteTempFolder(Action successAction, Action<Exception> failureAction)
		{
			FileSystem fileSystem = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
			fileSystem.DeleteFolderAsync(Instance.AppTempFolderPath, true, successAction, 
				(ex) => failureAction(ex), Deployment.Current.Dispatcher);
		}

		/// <summary>
		/// A miss stores the default, so the first read persists it without a commit.
		/// </summary>
		private TSetting GetOrDefaultSetting<TSetting>(string keyName, TSetting defaultValue)
		{
			TSetting value;
			if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue<TSetting>(keyName, out value))
			{
				value = defaultValue;
				IsolatedStorageSettings.ApplicationSettings[keyName] = value;
			}

			return value;
		}

		private Dictionary<string, object> TempSettings
		{
			get
			{
				if (_tempSettings == null)
				{
					_tempSettings = new Dictionary<string, object>();
				}
				return _tempSettings;
			}
		}
	}
}
