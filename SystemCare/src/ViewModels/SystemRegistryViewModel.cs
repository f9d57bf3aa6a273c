/*
 * Finds stale registry entries of three kinds and lists them as RegistryEntry rows: shared-DLL
 * values whose file is missing, extension keys under HKCR or the current user's FileExts that show
 * no sign of use, and Compatibility Assistant paths to missing files. UpdateRegistry clears and
 * refills the one shared collection, and both getStatus and the check command run it. Checking an
 * entry's box raises PropertyChanged into propChangedHandler, which recomputes FixRegistryEnabled.
 * RunFixRegistry maps each checked entry's HomePath tag to a root hive, deletes the key or value,
 * and drops the entry from the list.
 */
using Microsoft.Win32;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using System.IO;
using System.Windows;

namespace SystemCare.ViewModels
{
    public class SystemRegistryViewModel : ViewModelBase
    {
		// Registry Base Keys
		const string HkeyUsers = "HKUS";
		const string HKeyLocalMachine = "HKLM";
		const string HKeyClassesRoot = "HKCR";
		const string HKeyCurrentUser = "HKCU";

		private ObservableCollection<RegistryEntry> _registryData;
		public ObservableCollection<RegistryEntry> RegistryData
		{
			get { return _registryData; }
			set
			{
				_registryData = value;
				OnPropertyChanged("RegistryData");
			}
		}

		private bool _checkAllRegistry;
		public bool CheckAllRegistry
		{
			get { return _checkAllRegistry; }
			set
			{
				// Setting the field first and then every entry's FixRegistry fires
				// propChangedHandler once per entry, so FixRegistryEnabled follows the new value.
				_checkAllRegistry = value;
				SetAllRegistry(value);
				OnPropertyChanged("CheckAllRegistry");
			}
		}

		private ICommand _runCheckRegistryCommand;
		private ICommand _runFixRegistryCommand;
		private bool _fixRegistryEnabled;

        /// <summary>
        /// Runs a full scan, which replaces whatever the list held before, and reports the
        /// resulting count, e.g. 7 entries gives "Há 7 registros que podem ser corrigidos.".
        /// </summary>
        public DiagnoseItem getStatus()
        {
            DiagnoseItem retorno = new DiagnoseItem();
            retorno.Name = "Registro do Sistema";
            retorno.Origin = EDiagOrigin.Registry;
            UpdateRegistry();
            if (_registryData.Count == 0)
            {
                retorno.Details = "Não há registros a serem corrigidos no sistema";
                retorno.Action = "Nenhuma";
            }
            else
            {
                retorno.Details = "Há " + _registryData.Count.ToString() + " registros que podem ser corrigidos.";
                retorno.Action = "Verificar / Corrigir";
            }
            return retorno;
        }

        private void SetAllRegistry(bool chbValue)
		{
			foreach (RegistryEntry reg in _registryData)
			{
				reg.FixRegistry = chbValue;
			}
		}

		public SystemRegistryViewModel()
		{
			// Created here so getStatus, SetAllRegistry and the scans never meet a null
			// collection.
			_registryData = new ObservableCollection<RegistryEntry>();
		}

		private void UpdateRegistry()
		{
			// The three scans below only append, so clearing first keeps a rescan from duplicating
			// entries; their order sets the order of rows in the list.
			RegistryData.Clear();
			CheckMissingDLLs();
			CheckFileExtensions();
			CheckInvalidProgPath();
		}

		// Registry Tasks
		private void RunCheckRegistry()
		{
			UpdateRegistry();
			if (_registryData.Count == 0)
				MessageBox.Show("Não há registros a serem corrigidos no sistema");
		}

		private void CheckMissingDLLs()
		{
			var registryKeys = new List<string>();
			registryKeys.Add(@"Software\Microsoft\Windows\CurrentVersion\SharedDlls");

			foreach (string keyPath in registryKeys)
			{
				try
				{
					// Opened read-only; a missing key is skipped, and an exception is shown in a
					// message box before the loop moves on to the next path.
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false))
					{
						if (key != null)
						{
							checkMissingRegFiles(key, keyPath, HKeyLocalMachine);
						}
					}
				}
				catch (System.Exception e)
				{
					MessageBox.Show("Error in Initialization Registry Search" + e.ToString());
				}
			}
		}

		private void checkMissingRegFiles(RegistryKey key, string keyPath, string baseKey)
		{
			// SharedDlls value names are file paths; File.Exists also returns false for malformed
			// or inaccessible paths, so those are listed too. isKey is false, so a fix deletes
			// just the value.
			foreach (string regFile in key.GetValueNames())
			{
				if (!File.Exists(regFile))
				{
					_registryData.Add(new RegistryEntry(propChangedHandler) { Problem = "DLL compartilhada não encontrada", Value = regFile, Path = keyPath, HomePath = baseKey, isKey = false });
				}
			}
		}

		private bool CheckStandardProgram(RegistryKey ClassBaseKey, RegistryKey ExtBaseKey, string ExtKeyName)
		{
			// True means no sign of use was found. A default value naming an existing class, any
			// named value, or any subkey besides OpenWithProgIds and OpenWithList makes it false.
			bool IsRegOk = true;
			using (RegistryKey extKey = ExtBaseKey.OpenSubKey(ExtKeyName, false))
			{
				foreach (string extKeyNames in extKey.GetValueNames())
				{
					if (extKeyNames == "")
					{
						string subKeyName = extKey.GetValue(extKeyNames).ToString();
						// An empty default value points at nothing, so it does not count as use.
						if (subKeyName == "")
						{
							IsRegOk = true;
						}
						else
						{
							using (RegistryKey tstKey = ClassBaseKey.OpenSubKey(subKeyName, false))
							{
								if (tstKey != null)
								{
									IsRegOk = false;
									break;
								}
							}
						}
					}
					else
					{
						IsRegOk = false;
						break;
					}
				}
				foreach (string subKeyNames in extKey.GetSubKeyNames())
				{
					if (subKeyNames != "OpenWithProgIds" && subKeyNames != "OpenWithList")
					{
						IsRegOk = false;
						break;
					}
				}
			}
			return IsRegOk;
		}

		private bool CheckOtherProgs(RegistryKey ClassBaseKey, RegistryKey ExtBaseKey, string subKeyName)
		{
			// True unless a ProgId under OpenWithProgIds exists as a class key, or OpenWithList
			// has any named value. For ProgIds the value name is the ProgId, while for the default
			// value the data is.
			bool IsRegOk = true;
			using (RegistryKey tmpKey = ExtBaseKey.OpenSubKey(subKeyName + @"\OpenWithProgIds", false))
			{
				if (tmpKey != null)
				{
					string progName;
					foreach (string keyName in tmpKey.GetValueNames()) // read only;
					{
						if (keyName != "")
							progName = keyName;
						else
							progName = tmpKey.GetValue(keyName).ToString();
						if (progName != "")
						{
							using (RegistryKey chkKey = ClassBaseKey.OpenSubKey(progName, false))
							{
								if (chkKey != null)
								{
									IsRegOk = false;
								}
							}
						}
					}
				}
			}
			// OpenWithList is consulted only when no ProgId was found.
			if (IsRegOk)
			{
				using (RegistryKey tmpKey = ExtBaseKey.OpenSubKey(subKeyName + @"\OpenWithList", false))
				{
					if (tmpKey != null)
					{
						foreach (string keyName in tmpKey.GetValueNames()) // read only;
						{
							if (keyName != "")
							{
								IsRegOk = false;
								break;
							}
						}
					}
				}
			}
			return IsRegOk;
		}

		private void CheckExtRegKey(RegistryKey ClassBaseKey, RegistryKey ExtBaseKey, string keyHome, string keyPath)
		{
			// ClassBaseKey is always the HKCR root, so class lookups for FileExts extensions also
			// resolve there. Only subkeys starting with '.' count as extensions, and both checks
			// must pass before an entry is added.
			foreach (string subKeyName in ExtBaseKey.GetSubKeyNames())
			{
				if (subKeyName[0] == '.')
				{
					if (CheckStandardProgram(ClassBaseKey, ExtBaseKey, subKeyName))
					{
						if (CheckOtherProgs(ClassBaseKey, ExtBaseKey, subKeyName))
						{
							// isKey is true here, so a fix removes the whole extension subtree.
							_registryData.Add(new RegistryEntry(propChangedHandler)
							{
								Problem = "Extensão de Arquivo não Usada",
								Value = subKeyName,
								Path = keyPath,
								HomePath = keyHome,
								isKey = true
							});
						}
					}
				}
			}
		}

		private void CheckInvalidProgPath()
		{
			try
			{
				using (RegistryKey regKeyAppRoot = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store"))
				{
					if (regKeyAppRoot != null)
					{
						foreach (string regFileName in regKeyAppRoot.GetValueNames())
						{
							if (regFileName != "")
							{
								// Only value names shaped like a drive path qualify:
								// "C:\Apps\x.exe" has ':' at index 1 and '\' at index 2, while a
								// UNC name such as "\\srv\share" fails at index 1 and is ignored.
								if (regFileName[1] == ':')
								{
									if (regFileName[2] == '\\')
									{
										if (!File.Exists(regFileName))
										{
											_registryData.Add(new RegistryEntry(propChangedHandler) { Problem = "Caminho de Programa Inválido", Value = regFileName, Path = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", HomePath = HKeyCurrentUser, isKey = false });
										}
									}
								}
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				MessageBox.Show("Error in Initialization Registry Search" + e.ToString());
			}
		}

		private void CheckFileExtensions()
		{
			try
			{
				// The empty path opens the HKCR root itself, so HKCR entries keep Path "" and the
				// fix later deletes directly under that root.
				string RegKeyPath = "";
				using (RegistryKey regKeyClassRoot = Registry.ClassesRoot.OpenSubKey(RegKeyPath))
				{
					if (regKeyClassRoot != null)
					{
						CheckExtRegKey(regKeyClassRoot, regKeyClassRoot, HKeyClassesRoot, RegKeyPath);
						RegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
						using (RegistryKey RegKeyAppRoot = Registry.CurrentUser.OpenSubKey(RegKeyPath))
						{
							if (RegKeyAppRoot != null)
							{
								CheckExtRegKey(regKeyClassRoot, RegKeyAppRoot, HKeyCurrentUser, RegKeyPath);
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				MessageBox.Show("Error in Initialization Registry Search" + e.ToString());
			}
		}

		public void RunFixRegistry()
		{
			// Iterates backward because checked items are removed inside the loop; a forward index
			// would skip the item after each removal.
			for (int regIndex = _registryData.Count - 1; regIndex >= 0; regIndex--)
			{
				RegistryEntry thisItem = _registryData[regIndex];
				if (thisItem.FixRegistry)
				{
					RegistryKey regBase = null;
					switch (thisItem.HomePath)
					{
						case HKeyClassesRoot:
							using (regBase = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(thisItem.Path, true))
							{
								if (regBase != null)
									RemoveRegistry(regBase, thisItem.isKey, thisItem.Value);
							}
							break;
						case HKeyCurrentUser:
							using (regBase = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(thisItem.Path, true))
							{
								if (regBase != null)
									RemoveRegistry(regBase, thisItem.isKey, thisItem.Value);
							}
							break;
						case HKeyLocalMachine:
							using (regBase = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(thisItem.Path, true))
							{
								if (regBase != null)
									RemoveRegistry(regBase, thisItem.isKey, thisItem.Value);
							}
							break;
						case HkeyUsers:
							using (regBase = Microsoft.Win32.Registry.Users.OpenSubKey(thisItem.Path, true))
							{
								if (regBase != null)
									RemoveRegistry(regBase, thisItem.isKey, thisItem.Value);
							}
							break;
						default:
							break;
					}
					// The entry leaves the list whether or not the key opened or the tag matched a
					// hive.
					_registryData.Remove(thisItem);
				}
			}
			FixRegistryEnabled = false;
			// Resets the header checkbox; through its setter this also clears the remaining
			// entries' boxes.
			CheckAllRegistry = false;
		}

		private void RemoveRegistry(RegistryKey BaseKey, bool IsKey, string SubValue)
		{
			if (IsKey)
			{
				// DeleteSubKeyTree removes the key and everything beneath it.
				BaseKey.DeleteSubKeyTree(SubValue);
			}
			else
			{
				BaseKey.DeleteValue(SubValue);
			}
		}

		public ICommand RunCheckRegistryCommand
		{
			get
			{
				if (_runCheckRegistryCommand == null)
				{
					// Built on first access and then reused, so bindings always get the same
					// command instance.
					_runCheckRegistryCommand = new RelayCommand(o => { RunCheckRegistry(); });
				}
				return _runCheckRegistryCommand;
			}
		}

		public ICommand RunFixRegistryCommand
		{
			get
			{
				if (_runFixRegistryCommand == null)
				{
					_runFixRegistryCommand = new RelayCommand(o => { RunFixRegistry(); });
				}
				return _runFixRegistryCommand;
			}
		}

		public bool FixRegistryEnabled
		{
			get { return _fixRegistryEnabled; }
			set
			{
				_fixRegistryEnabled = value;
				OnPropertyChanged("FixRegistryEnabled");
			}
		}

		private void propChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "FixRegistry")
			{
				bool value = false;
				// FixRegistryEnabled ends true if at least one entry is checked, and false for an
				// empty list.
				foreach (RegistryEntry regItem in _registryData)
				{
					if (regItem.FixRegistry)
						value = true;
				}
				FixRegistryEnabled = value;
			}
		}
		// End of services
	}

	// Registry Class
	public class RegistryEntry : ViewModelBase
	{
		private bool _fixRegistry;
		public RegistryEntry(PropertyChangedEventHandler propChangeEventHandler)
		{
			// Subscribing the owner here is what routes each checkbox change to the view model's
			// handler.
			PropertyChanged += propChangeEventHandler;
		}

		public bool FixRegistry
		{
			get { return _fixRegistry; }
			set
			{
				_fixRegistry = value;
				OnPropertyChanged("FixRegistry");
			}
		}
		public string Problem { get; set; }
		public string Value { get; set; }
		public string Path { get; set; }
		public string HomePath { get; set; }
		public string RegFullPath
		{
			// Joins tag and path, e.g. "HKCU" and "Software\...\FileExts" give
			// "HKCU\Software\...\FileExts"; an HKCR extension with Path "" gives "HKCR\". The
			// setter discards assignments.
			get { return HomePath + @"\" + Path; }
			set { }
		}
		public bool isKey { get; set; }
		// End of registry class
	}
}
