/*
 * Finds the programs set to start with Windows and shows them in a WPF view where each can be
 * deactivated, reactivated or removed. Sources are the per-user and machine Run registry keys and
 * the per-user and all-users Startup folders. getSysInitProgInfo runs in the constructor and again
 * in getStatus; it merges each scan into the "initprograms" collection through DataProvider, then
 * makes the visible collection match the stored one. Deactivating keeps the stored row with
 * IsActive false while deleting the registry value or moving the Startup file into a data folder,
 * which is what later lets activation restore it. SelectedProgram decides which of the three
 * action buttons are enabled.
 */
using SystemCare.DataAccess;
using Microsoft.Win32;
using SystemCare.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SystemCare.ViewModels
{
    public class SystemInitViewModel : ViewModelBase
    {
        #region Attributes

        /// <summary>
        /// Every DataProvider call in this class uses this collection; stored and scanned entries
        /// are matched by the pair of Name and Path.
        /// </summary>
        const string dbCollectionName = "initprograms";
        /// <summary>
        /// Deactivated Startup-folder files are moved into this subfolder of Const.DataPath, and
        /// RunActivateInit looks for them there by file name.
        /// </summary>
        const string initFolderName = "InitDeactivatedFiles";

        /// <summary>
        /// Entries shown in the view; getSysInitProgInfo changes this collection in place, so
        /// ObservableCollection's own notifications update the view.
        /// </summary>
        private ObservableCollection<Program> _initializationData;
        /// <summary>
        /// Entries that were new or re-enabled at a scan; they are added only when the stored
        /// collection already existed, and nothing in this class removes them.
        /// </summary>
        public List<Program> NewInitPrograms;
        public ObservableCollection<Program> InitializationData
        {
            get
            {
                return _initializationData;
            }
            set
            {
                _initializationData = value;
                OnPropertyChanged("InitializationData");
            }
        }

        private Program __selectedProgram;
        public Program SelectedProgram
        {
            get
            {
                return __selectedProgram;
            }
            set
            {
                // Recomputes the three button flags. Example: an active program gives Deactivate
                // on, Activate off and Remove on; null turns all three off.
                __selectedProgram = value;
                if (__selectedProgram != null)
                {
                    IsDeactivateButtonEnabled = __selectedProgram.IsActive;
                    IsActivateButtonEnabled = !__selectedProgram.IsActive;
                    IsRemoveButtonEnabled = true;
                }
                else
                {
                    IsDeactivateButtonEnabled = false;
                    IsActivateButtonEnabled = false;
                    IsRemoveButtonEnabled = false;
                }
                // The flag properties raise no notification of their own, so this setter raises
                // it; the command methods assign SelectedProgram to itself to run this code.
                OnPropertyChanged("IsDeactivateButtonEnabled");
                OnPropertyChanged("IsActivateButtonEnabled");
                OnPropertyChanged("IsRemoveButtonEnabled");
            }
        }

        public bool IsDeactivateButtonEnabled { get; set; }
        public bool IsActivateButtonEnabled { get; set; }
        public bool IsRemoveButtonEnabled { get; set; }

        private ICommand _RunDeactivateCommand;
        private ICommand _RunActivateCommand;
        private ICommand _RunRemoveCommand;

        #endregion

        #region Constructor

        /// <summary>
        /// Both collections must exist before the first scan, because getSysInitProgInfo adds to
        /// them.
        /// </summary>
        public SystemInitViewModel()
        {
            _initializationData = new ObservableCollection<Program>();
            NewInitPrograms = new List<Program>();

            getSysInitProgInfo();
        }

        #endregion

        /// <summary>
        /// Rescans and builds a summary for the diagnosis list. Example: 3 active and 2 deactivated
        /// entries give "Há 3 programas iniciando com o Windows." with Action "Verificar"; 0 active
        /// gives Action "Nenhuma".
        /// </summary>
        public DiagnoseItem getStatus()
        {
            // Disabled entries kept in the collection do not start with Windows, so only active
            // ones are counted.
            DiagnoseItem returnInfo = new DiagnoseItem() { Name = "Inicialização do Sistema", Origin = EDiagOrigin.Initialization };
            // Rescanning first makes the count reflect the current registry and folders rather
            // than the state at construction.
            getSysInitProgInfo();
            int activeCount = _initializationData.Count(p => p.IsActive);

            if (activeCount == 0)
            {
                returnInfo.Details = "Não há programas iniciando com o Windows.";
                returnInfo.Action = "Nenhuma";
            }
            else
            {
                returnInfo.Details = "Há " + activeCount + " programas iniciando com o Windows.";
                returnInfo.Action = "Verificar";
            }
            
            return returnInfo;
        }

        /// <summary>
        /// Matching everywhere below is an exact, case-sensitive comparison of both Name and Path,
        /// so an entry whose command line changed counts as a different program.
        /// </summary>
        public void getSysInitProgInfo()
        {
            //Get the initialization programs
            List<Program> firstRegSearch = getUserRegInit();
            // Every helper returns a list, possibly empty, so AddRange needs no null check.
            firstRegSearch.AddRange(getLocalMachineRegInit());
            firstRegSearch.AddRange(getStartMenuInit());

            // Read before any insert: when the collection does not exist yet, every scanned entry
            // is stored without being reported in NewInitPrograms.
            bool isDbCollectionNew = !DataProvider.DbCollectionExists(dbCollectionName);

            // Snapshot taken before this loop; rows inserted during the loop are not in it.
            IEnumerable<Program> loadItems = loadDB();

            //Check if a program was reenabled by user and update the list
            foreach (Program program in firstRegSearch)
            {
                bool progFound = false;
                foreach (Program progItem in loadItems)
                {
                    if (program.Name == progItem.Name && program.Path == progItem.Path)
                    {
                        progFound = true;
                        // Stored as inactive but present in the scan means it was put back outside
                        // this tool, so it is marked active again and reported.
                        if (!progItem.IsActive)
                        {
                            progItem.IsActive = true;
                            if (!isDbCollectionNew)
                            {
                                NewInitPrograms.Add(progItem);
                            }
                        }
                        // Editor and TypeLabel are taken from the fresh scan, and the row is saved
                        // on every match even when nothing changed.
                        progItem.Editor = program.Editor;
                        progItem.TypeLabel = program.TypeLabel;
                        DataProvider.UpdateDbCollection<Program>(dbCollectionName, progItem);
                    }
                }
                //Include New Programs
                if (!progFound)
                {
                    DataProvider.InsertDbCollection<Program>(dbCollectionName, program);
                    if (!isDbCollectionNew)
                    {
                        NewInitPrograms.Add(program);
                    }
                }
            }

            //Check if a program was deleted from registry
            {
                // Reloaded so rows inserted in the loop above take part in the check.
                IEnumerable<Program> loadDBItems = loadDB();
                foreach (Program progDB in loadDBItems)
                {
                    bool progFound = false;
                    foreach (Program progRegs in firstRegSearch)
                    {
                        if (progRegs.Name == progDB.Name && progRegs.Path == progDB.Path)
                        {
                            progFound = true;
                        }
                    }
                    // Only active rows are deleted: a deactivated entry is absent from the
                    // registry or folder because deactivation removed it, and its row must stay so
                    // it can be reactivated.
                    if (!progFound && progDB.IsActive)
                    {
                        DataProvider.DeleteDbCollection<Program>(dbCollectionName, progDB.Id);
                    }
                }

                // Reloaded after the deletions; from here the stored list decides what the view
                // shows.
                loadDBItems = loadDB();
                //Add db programs missing from the observable collection, remove programs not in the db list
                foreach (Program program in loadDBItems)
                {
                    bool progExists = false;
                    foreach (Program regProg in _initializationData)
                    {
                        if (regProg.Name == program.Name && regProg.Path == program.Path)
                        {
                            progExists = true;
                        };
                    }
                    // Only stored rows the view lacks are added; Program objects already in the
                    // view are kept rather than replaced by the newly loaded ones.
                    if (!progExists)
                    {
                        _initializationData.Add(program);
                        program.IsActive = program.IsActive;
                    }
                }
                // Walks backwards so Remove does not shift the items not yet visited.
                for (int index = _initializationData.Count - 1; index >= 0; index--)
                {
                    Program regProg = _initializationData[index];
                    bool progExists = false;
                    foreach (Program progItem in loadDBItems)
                    {
                        if (regProg.Name == progItem.Name && regProg.Path == progItem.Path)
                        {
                            progExists = true;
                        }
                    }
                    if (!progExists)
                    {
                        _initializationData.Remove(regProg);
                    }
                }
            }
        }

        #region SaveData

        /// <summary>
        /// Each call reads the stored collection again, which is why getSysInitProgInfo calls it
        /// several times.
        /// </summary>
        private IEnumerable<Program> loadDB()
        {
            return DataProvider.getDbCollectionList<Program>(dbCollectionName);
        }

        #endregion

        #region Registry

        /// <summary>
        /// Walks every subkey of HKEY_USERS and reads both Run paths under each; RegistryPath is
        /// stored relative to HKEY_USERS, which is how the action methods reopen it through
        /// Registry.Users. An exception shows a message box and the loop goes on with the next Run
        /// path.
        /// </summary>
        private List<Program> getUserRegInit()
        {
            List<Program> programList = null;
            List<string> RegistryKeys = new List<string>();
            RegistryKeys.Add("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            RegistryKeys.Add(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run");
            foreach (string RegistryKey in RegistryKeys)
            {
                try
                {
                    using (RegistryKey allusersKey = Registry.Users.OpenSubKey(@"\", false))
                    {
                        // If the root cannot be opened the method returns at once with an empty
                        // list, skipping the second Run path.
                        if (allusersKey == null)
                            return new List<Program>();
                        foreach (string user in allusersKey.GetSubKeyNames())
                        {
                            string pathUserKey = user + @"\" + RegistryKey;
                            using (RegistryKey startupKey = allusersKey.OpenSubKey(pathUserKey, false))
                            {
                                if (startupKey != null)
                                {
                                    // The list is created from the first Run key found, and later
                                    // keys are appended to it.
                                    if (programList == null)
                                    {
                                        programList = getProgramValues(startupKey, pathUserKey, "HKCU");
                                    }
                                    else
                                    {
                                        programList.AddRange(getProgramValues(startupKey, pathUserKey, "HKCU"));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error in Initialization Registry Search" + ex.ToString());
                }
            }

            // An empty list, not null, when no Run key holds a value.
            return programList ?? new List<Program>();
        }

        /// <summary>
        /// Reads both Run paths under HKEY_LOCAL_MACHINE; RegistryPath is the key path relative to
        /// that hive, tagged "HKLM". An error on one path shows a message box and the other path is
        /// still read.
        /// </summary>
        private List<Program> getLocalMachineRegInit()
        {
            List<Program> programList = null;
            List<string> RegistryKeys = new List<string>();
            RegistryKeys.Add(@"Software\Microsoft\Windows\CurrentVersion\Run");
            RegistryKeys.Add(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run");
            foreach (string RegistryKey in RegistryKeys)
            {
                try
                {
                    using (RegistryKey startupKey = Registry.LocalMachine.OpenSubKey(RegistryKey, false))
                    {
                        if (startupKey != null)
                        {
                            if (programList == null)
                            {
                                programList = getProgramValues(startupKey, RegistryKey, "HKLM");
                            }
                            else
                            {
                                programList.AddRange(getProgramValues(startupKey, RegistryKey, "HKLM"));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error in Initialization Registry Search" + ex.ToString());
                }
            }

            // An empty list, not null, when no Run key holds a value.
            return programList ?? new List<Program>();
        }

        #endregion

        #region Start Menu

        /// <summary>
        /// Each file in the two Startup folders except desktop.ini becomes an active entry tagged
        /// "SMIL". Name is the file name and RegistryPath the folder, which the action methods join
        /// back into the file's location.
        /// </summary>
        private List<Program> getStartMenuInit()
        {
            List<Program> programList = new List<Program>();
            List<string> StartMenuPaths = new List<string>();

            StartMenuPaths.Add(Environment.GetEnvironmentVariable("APPDATA") + @"\Microsoft\Windows\Start Menu\Programs\Startup\");
            StartMenuPaths.Add(Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + @"\Microsoft\Windows\Start Menu\Programs\Startup\");

            foreach (string StartMenuPath in StartMenuPaths)
            {
                if (Directory.Exists(StartMenuPath))
                {
                    DirectoryInfo dir = new DirectoryInfo(StartMenuPath);
                    foreach (FileInfo fi in dir.GetFiles())
                    {
                        if (fi.Name != "desktop.ini")
                        {
                            string targetFile = fi.FullName;
                            // For a shortcut, Path becomes the target; if resolving throws, Path
                            // stays the .lnk file's own path, and an unparsable item gives an
                            // empty Path.
                            if (fi.Extension == ".lnk")
                            {
                                try
                                {
                                    targetFile = GetShortcutTargetFile(fi.FullName);
                                }
                                catch { }
                            }
                            string companyName = getCompanyName(targetFile);
                            programList.Add(new Program()
                            {
                                IsActive = true,
                                Name = fi.Name,
                                Editor = companyName,
                                Path = targetFile,
                                RegistryBaseKey = "SMIL",
                                RegistryPath = fi.DirectoryName
                            });
                        }
                    }
                }
            }

            return programList;
        }

        #endregion

        #region Aux Functions

        /// <summary>
        /// Each value in the key becomes an active entry. Name is the value name, and Path is the
        /// stored command line as text; values whose text is empty are skipped.
        /// </summary>
        private List<Program> getProgramValues(RegistryKey key, string keyPath, string baseKey)
        {
            List<Program> prog = new List<Program>();
            foreach (string name in key.GetValueNames())
            {
                string exePath = key.GetValue(name).ToString();
                if (exePath != "")
                {
                    string companyName = getCompanyName(exePath);
                    prog.Add(new Program()
                    {
                        IsActive = true,
                        Name = name,
                        Editor = companyName,
                        Path = exePath,
                        RegistryBaseKey = baseKey,
                        RegistryPath = keyPath
                    });
                }
            }
            return prog;
        }

        /// <summary>
        /// Reads the company name from the file's version resource. A command line starting with a
        /// quote is cut to the text inside the first pair of quotes. Example: "\"C:\App\a.exe\"
        /// /min" gives C:\App\a.exe. An unquoted path followed by arguments fails File.Exists and
        /// yields "".
        /// </summary>
        private string getCompanyName(string exeFilePath)
        {
            string companyName = "";
            string filePath = exeFilePath;

            if (exeFilePath.Length > 0)
            {
                if (exeFilePath[0] == '"')
                {
                    int pos = exeFilePath.IndexOf('"', 1);
                    // Requires at least one character between the quotes; otherwise the whole
                    // string is checked as a path.
                    if (pos > 1)
                    {
                        filePath = exeFilePath.Substring(1, pos - 1);
                    }
                }
            }

            if (File.Exists(filePath))
            {
                FileVersionInfo fileinfo = FileVersionInfo.GetVersionInfo(filePath);
                companyName = fileinfo.CompanyName;
            }
            return companyName;
        }

        #endregion

        #region ActionCommands

        /// <summary>
        /// The command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public ICommand RunDeactivateCommand
        {
            get
            {
                return _RunDeactivateCommand ??
                      (_RunDeactivateCommand = new RelayCommand(o =>
                      {
                          RunDeactivateInit();
                      }));
            }
        }

        /// <summary>
        /// There is no null check here; the Deactivate button is enabled only while a program is
        /// selected. The stored row is saved as inactive first, then the entry is taken off the
        /// system according to RegistryBaseKey.
        /// </summary>
        private void RunDeactivateInit()
        {
            SelectedProgram.IsActive = false;
            DataProvider.UpdateDbCollection<Program>(dbCollectionName, SelectedProgram);

            switch (SelectedProgram.RegistryBaseKey)
            {
                case "HKLM":
                    // Opened writable; if the key is gone, the value is not deleted but the row
                    // stays saved as inactive.
                    using (RegistryKey writeKeyLM = Registry.LocalMachine.OpenSubKey(SelectedProgram.RegistryPath, true))
                    {
                        if (writeKeyLM != null)
                        {
                            writeKeyLM.DeleteValue(SelectedProgram.Name);
                        }
                    }
                    break;

                case "HKCU":
                    using (RegistryKey writeKeyUser = Registry.Users.OpenSubKey(SelectedProgram.RegistryPath, true))
                    {
                        if (writeKeyUser != null)
                        {
                            writeKeyUser.DeleteValue(SelectedProgram.Name);
                        }
                    }
                    break;
                case "SMIL":
                    // The Startup file's location is rebuilt from the folder and file name stored
                    // during the scan.
                    string initFilePath = SelectedProgram.RegistryPath + "\\" + SelectedProgram.Name;
                    if (File.Exists(initFilePath))
                    {
                        // Both folders are created if needed, because File.Move does not create
                        // the destination directory.
                        if (!Directory.Exists(Const.DataPath))
                        {
                            Directory.CreateDirectory(Const.DataPath);
                        }
                        if (!Directory.Exists(Const.DataPath + initFolderName))
                        {
                            Directory.CreateDirectory(Const.DataPath + initFolderName);
                        }
                        // The destination is the initFolderName subfolder plus the file name, the
                        // same location RunActivateInit looks in.
                        File.Move(initFilePath, Const.DataPath + @"InitDeactivatedFiles\" + SelectedProgram.Name);
                    }
                    break;
                default:
                    break;
            }
            
            //Trick to refresh buttons
            SelectedProgram = SelectedProgram;
        }

        public ICommand RunActivateCommand
        {
            get
            {
                return _RunActivateCommand ??
                      (_RunActivateCommand = new RelayCommand(o =>
                      {
                          RunActivateInit();
                      }));
            }
        }

        /// <summary>
        /// Restores a deactivated entry. For registry entries, the value named Name is written back
        /// with Path, the command line recorded at the scan. For Startup entries, the file is moved
        /// back from the data folder to its original folder.
        /// </summary>
        private void RunActivateInit()
        {
            SelectedProgram.IsActive = true;
            DataProvider.UpdateDbCollection<Program>(dbCollectionName, SelectedProgram);

            switch (SelectedProgram.RegistryBaseKey)
            {
                case "HKLM":
                    using (RegistryKey writeKeyLM = Registry.LocalMachine.OpenSubKey(SelectedProgram.RegistryPath, true))
                    {
                        if (writeKeyLM != null)
                        {
                            // SetValue creates the value again, using the text captured by
                            // getProgramValues as its data.
                            writeKeyLM.SetValue(SelectedProgram.Name, SelectedProgram.Path);
                        }
                    }
                    break;

                case "HKCU":
                    using (RegistryKey writeKeyUser = Registry.Users.OpenSubKey(SelectedProgram.RegistryPath, true))
                    {
                        if (writeKeyUser != null)
                        {
                            writeKeyUser.SetValue(SelectedProgram.Name, SelectedProgram.Path);
                        }
                    }
                    break;
                case "SMIL":
                    string initFilePath = SelectedProgram.RegistryPath + "\\" + SelectedProgram.Name;
                    // If the saved file is not in the data folder, the entry cannot be restored,
                    // so the user is told and the row goes back to inactive.
                    if (File.Exists(Const.DataPath + @"InitDeactivatedFiles\" + SelectedProgram.Name))
                    {
                        File.Move(Const.DataPath + @"InitDeactivatedFiles\" + SelectedProgram.Name, initFilePath);
                    }
                    else
                    {
                        MessageBox.Show("Arquivo " + SelectedProgram.Name + " não foi encontrado na base de dados do System Care. Não é possível ativar o item");
                        // The row was already saved as active above, so it is saved back as inactive.
                        SelectedProgram.IsActive = false;
                        DataProvider.UpdateDbCollection<Program>(dbCollectionName, SelectedProgram);
                    }
                    break;
                default:
                    break;
            }
            //Trick to refresh buttons
            SelectedProgram = SelectedProgram;
        }

        public ICommand RunRemoveCommand
        {
            get
            {
                return _RunRemoveCommand ??
                      (_RunRemoveCommand = new RelayCommand(o =>
                      {
                          RunRemoveInit();
                      }));
            }
        }

        /// <summary>
        /// The stored row is always deleted. The system entry is removed only while the program is
        /// active, because deactivation already removed a deactivated one.
        /// </summary>
        private void RunRemoveInit()
        {
            if (SelectedProgram == null)
            {
                return;
            }

            DataProvider.DeleteDbCollection<Program>(dbCollectionName, SelectedProgram.Id);

            if (SelectedProgram.IsActive)
            {
                switch (SelectedProgram.RegistryBaseKey)
                {
                    case "HKLM":
                        using (RegistryKey writeKeyLM = Registry.LocalMachine.OpenSubKey(SelectedProgram.RegistryPath, true))
                        {
                            if (writeKeyLM != null)
                            {
                                writeKeyLM.DeleteValue(SelectedProgram.Name);
                            }
                        }
                        break;

                    case "HKCU":
                        using (RegistryKey writeKeyUser = Registry.Users.OpenSubKey(SelectedProgram.RegistryPath, true))
                        {
                            if (writeKeyUser != null)
                            {
                                writeKeyUser.DeleteValue(SelectedProgram.Name);
                            }
                        }
                        break;
                    case "SMIL":
                        string initFilePath = SelectedProgram.RegistryPath + "\\" + SelectedProgram.Name;
                        if (File.Exists(initFilePath))
                        {
                            // Deleted outright, unlike deactivation, which moves the file aside.
                            File.Delete(initFilePath);
                        }
                        break;
                    default:
                        break;
                }
            }
            // Removing it from the view keeps the list in step without a rescan.
            InitializationData.Remove(SelectedProgram);
        }

        #endregion

        #region Aux Functions

        /// <summary>
        /// Resolves a shortcut through the Shell32 COM objects: it opens the folder's namespace,
        /// parses the file name and reads the link's Path. It returns "" when the item is not
        /// found; exceptions reach the caller, which catches them.
        /// </summary>
        private string GetShortcutTargetFile(string shortcutFilename)
        {
            string pathOnly = Path.GetDirectoryName(shortcutFilename);
            string filenameOnly = Path.GetFileName(shortcutFilename);

            Shell32.Shell shell = new Shell32.Shell();
            Shell32.Folder folder = shell.NameSpace(pathOnly);
            Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);
            if (folderItem != null)
            {
                Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
                return link.Path;
            }

            return "";
        }

        #endregion
    }

    /// <summary>
    /// One startup entry; the same object is stored through DataProvider and bound to a row in the
    /// view.
    /// </summary>
    public class Program : ViewModelBase
    {
        /// <summary>
        /// Key of the stored row; remove and delete operations pass it to DataProvider.
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }
        public string Path { get; set; }
        public string RegistryPath { get; set; }
        private string _registryBaseKey;
        /// <summary>
        /// "HKLM", "HKCU" or "SMIL" selects where the action methods find the entry, and also sets
        /// TypeLabel. Any other value gives an empty label.
        /// </summary>
        public string RegistryBaseKey 
        {
            get
            {
                return _registryBaseKey;
            }
            set
            {
                _registryBaseKey = value;
                switch (_registryBaseKey)
                {
                    case "HKCU":
                    case "HKLM":
                        TypeLabel = "Registry";
                        break;
                    case "SMIL":
                        TypeLabel = "Menu Iniciar";
                        break;
                    default:
                        TypeLabel = "";
                        break;
                }
                OnPropertyChanged("TypeLabel");
            }
        }

        private bool __isActive;
        /// <summary>
        /// Setting it also updates the label and font shown in the row: false gives "Não" with a
        /// light font, true gives "Sim" with normal weight.
        /// </summary>
        public bool IsActive 
        {
            get
            {
                return __isActive;
            }
            set
            {
                __isActive = value;
                if (__isActive)
                {
                    ActiveLabel = "Sim";
                    ProgramFont = FontWeights.Normal;
                }
                else
                {
                    ActiveLabel = "Não";
                    ProgramFont = FontWeights.Light;
                }
                OnPropertyChanged("ActiveLabel");
                OnPropertyChanged("ProgramFont");
            }
        }
        public string ActiveLabel { get; set; }
        public string TypeLabel { get; set; }
        public string Editor { get; set; }
        public FontWeight ProgramFont { get; set; }
    }
}
