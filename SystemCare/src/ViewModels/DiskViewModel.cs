/*
 * Reads the machine's drives through DriveInfo and exposes them for binding: a list of drive names
 * for selection, per-drive records, details of the selected drive, totals over all drives and pie
 * chart slices. GetDriveInfo runs from the constructor and from RunUpdateDrives. It rebuilds the
 * name list only when CheckDriveChanges reports a difference, then reassigns the selected index.
 * The index setter calls UpdateDiskInfo, which fills the detail, total and chart properties.
 * DriveList is rebuilt on every call, and getMainUnitStatus reads it to rate free space on the C
 * drive. Drives whose properties throw while being read are skipped by empty catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management; 
using System.IO; 
using SystemCare.Common;
using System.Windows.Input;

namespace SystemCare.ViewModels
{
    public class DiskViewModel : ViewModelBase
    {
        private ObservableCollection<string> __driveNamesList;
        private ObservableCollection<Drive> __driveList;
        private int __driveSelectedIndex;
        private ObservableCollection<KeyValuePair<string, int>> __chartData;
        private string __diskCapacity;
        private string __diskFreeSpace;
        private string __diskFormat;
        private string __totalDiskCapacity;
        private string __totalUsedDisk;
        private ICommand _RunUpdateDrives;

        public ObservableCollection<string> DriveNamesList
        {
            get { return __driveNamesList; }
            set
            {
                __driveNamesList = value;
                OnPropertyChanged("DriveNamesList");
            }
        }
        public ObservableCollection<Drive> DriveList
        {
            get { return __driveList; }
            set
            {
                __driveList = value;
                OnPropertyChanged("DriveList");
            }
        }
        /// <summary>
        /// The index must point into DriveNamesList. A negative value, such as -1 when nothing is
        /// selected, only stores and notifies. Any other value also reloads that drive's details.
        /// </summary>
        public int DriveSelectedIndex
        {
            get { return __driveSelectedIndex; }
            set
            {
                __driveSelectedIndex = value;
                OnPropertyChanged("DriveSelectedIndex");
                if (value >= 0)
                   UpdateDiskInfo(DriveNamesList[__driveSelectedIndex]);
            }
        }
        public ObservableCollection<KeyValuePair<string, int>> ChartData
        {
            get { return __chartData; }
            set
            {
                __chartData = value;
                OnPropertyChanged("ChartData");
            }
        }
        public string DiskCapacity
        {
            get { return __diskCapacity; }
            set
            {
                __diskCapacity = value;
                OnPropertyChanged("DiskCapacity");
            }
        }
        public string DiskFreeSpace
        {
            get { return __diskFreeSpace; }
            set
            {
                __diskFreeSpace = value;
                OnPropertyChanged("DiskFreeSpace");
            }
        }
        public string DiskFormat
        {
            get { return __diskFormat; }
            set
            {
                __diskFormat = value;
                OnPropertyChanged("DiskFormat");
            }
        }
        public string TotalDiskCapacity
        {
            get { return __totalDiskCapacity; }
            set
            {
                __totalDiskCapacity = value;
                OnPropertyChanged("TotalDiskCapacity");
            }
        }
        public string TotalUsedDisk
        {
            get { return __totalUsedDisk; }
            set
            {
                __totalUsedDisk = value;
                OnPropertyChanged("TotalUsedDisk");
            }
        }

        public ICommand RunUpdateDrives
        {
            get
            {
                if (_RunUpdateDrives == null)
                    _RunUpdateDrives = new RelayCommand(o => GetDriveInfo(), null);
                return _RunUpdateDrives;
            }
        }

        public DiskViewModel()
        {
            DriveNamesList = new ObservableCollection<string>();
            ChartData = new ObservableCollection<KeyValuePair<string, int>>();
            DriveList = new ObservableCollection<Drive>();
            GetDriveInfo();
        }

        /// <summary>
        /// When no drive name starts with C, the default details and "Nenhuma" are returned.
        /// Thresholds for FreeSizePerc: 15 or less gives "Liberar", 16 to 30 gives "Monitorar",
        /// above 30 gives "Nenhuma". For example, 20 is above 15 but not above 30, so the result is
        /// "Monitorar". If several drives start with C, the last one in DriveList sets the result.
        /// </summary>
        public DiagnoseItem getMainUnitStatus()
        {
            DiagnoseItem ret =new DiagnoseItem { Name = "Uso de Disco" , Origin=EDiagOrigin.Disk};

            ret.Details = "Não foi possível identificar a sua unidade principal de disco";
            ret.Action = "Nenhuma";

            foreach (Drive d in DriveList)
            {
                // Compares only the first character of the root name, for example "C:\".
                if (d.Name[0] == 'C' || d.Name[0] == 'c')
                {
                    ret.Details = "Há " + SystemCare.Common.Utils.getSizeText(d.FreeSize) + " livres na unidade principal (";
                    ret.Details += d.FreeSizePerc.ToString() + "%), de um total de " + SystemCare.Common.Utils.getSizeText(d.TotalSize);
                    ret.Action = "Liberar";

                    if (d.FreeSizePerc> 15)
                    {
                        ret.Action = "Monitorar";
                    }
                    if (d.FreeSizePerc > 30)
                    {
                        ret.Action = "Nenhuma";
                    }

                }
            }

            return ret;
        }
        public void GetDriveInfo()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            // When nothing has changed, the existing name list is kept as it is.
            if (CheckDriveChanges(drives))
            {
                DriveNamesList.Clear();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        // DriveInfo.TotalSize throws for a drive that is not ready. The catch
                        // leaves such a drive out of the list.
                        if (drive.TotalSize > 0)
                            DriveNamesList.Add(drive.Name);
                    }
                    catch { }
                }
            }
            // An index past a shortened list (a drive was removed) falls back to the first drive.
            if (DriveSelectedIndex < 0 || DriveSelectedIndex >= DriveNamesList.Count)
            {
                if (DriveNamesList.Count > 0) DriveSelectedIndex = 0;
            }
            else DriveSelectedIndex = __driveSelectedIndex;

            // Unlike the name list, DriveList is cleared and refilled on every call.
            UpdateAllDrives(drives);

        }

        private void UpdateAllDrives(DriveInfo[] drives)
        {
            DriveList.Clear();
            foreach (DriveInfo drive in drives)
            {
                try
                {
                    if (drive.TotalSize > 0)
                    {
                        Drive d = new Drive();
                        d.Name = drive.Name;
                        d.FreeSize = drive.AvailableFreeSpace;
                        d.TotalSize =drive.TotalSize;
                        d.Unit = "MB";
                        d.Format = drive.DriveFormat;
                        // The division is done on longs, so the fraction is truncated before the
                        // value is stored as a float. For example, 299 bytes free of 1000 gives
                        // 29900 / 1000 = 29.
                        d.FreeSizePerc = (d.FreeSize * 100)/d.TotalSize;
                        DriveList.Add(d);
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns true when a ready drive's name is absent from DriveNamesList or a listed name no
        /// longer exists or is no longer ready; comparison is exact and case-sensitive.
        /// </summary>
        private Boolean CheckDriveChanges(DriveInfo[] drives)
        {
            // Each of the two scans stops at the first difference it finds.
            bool hasChanged = false;

            //Check for new drives
            foreach (DriveInfo drive in drives)
            {
                // A drive that is not ready is never listed, so it is not looked for.
                bool found = !drive.IsReady;
                foreach (String driveName in DriveNamesList)
                {
                    if (drive.Name == driveName)
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    hasChanged = true;
                    break;
                }
            }

            //Check for removed drives
            foreach (String driveName in DriveNamesList)
            {
                // A listed name counts as removed when its drive is missing or is no longer ready.
                bool found = false;
                foreach (DriveInfo drive in drives)
                {
                    if (drive.Name == driveName && drive.IsReady)
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    hasChanged = true;
                    break;
                }
            }
            return hasChanged;
        }

        /// <summary>
        /// Makes one pass over all drives. Each readable drive adds to the machine-wide totals, and
        /// the drive whose name equals DriveName also fills the detail and chart properties. The
        /// totals use AvailableFreeSpace, which respects per-user quotas. The details use
        /// TotalFreeSpace, which does not.
        /// </summary>
        private void UpdateDiskInfo(string DriveName)
        {
            long totalSize = 0;
            long usedSize = 0;
            int numOfDrives = 0;

            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                try
                {
                    totalSize += drive.TotalSize;
                    usedSize += (drive.TotalSize - drive.AvailableFreeSpace);
                    numOfDrives++;
                }
                catch { }
                // If reading the selected drive fails, its details become "-" and the chart gets
                // (1, 0), which shows a single slice of 100% used.
                if (drive.Name == DriveName)
                {
                    try
                    {
                        DiskCapacity = SystemCare.Common.Utils.getSizeText(drive.TotalSize);
                        DiskFreeSpace = SystemCare.Common.Utils.getSizeText(drive.TotalFreeSpace);

                        // Dividing by 1048576 (2^20) turns bytes into MiB so the values fit in an
                        // int. For example, 500 GiB becomes 512000.
                        LoadPieChartData((int)((drive.TotalSize - drive.TotalFreeSpace) / 1048576), (int)(drive.TotalFreeSpace / 1048576));
                        DiskFormat = drive.DriveFormat;

                    }
                    catch
                    {
                        DiskCapacity = "-";
                        DiskFreeSpace = "-";
                        DiskFormat = "-";
                        LoadPieChartData(1, 0);

                    }
                }
            }
           TotalDiskCapacity = SystemCare.Common.Utils.getSizeText(totalSize);
            // The "0.#" format keeps at most one decimal and drops a trailing zero. For example,
            // 150 GiB used of 400 GiB gives "37.5%", and exactly half gives "50%". The decimal
            // separator follows the current culture.
            TotalUsedDisk = SystemCare.Common.Utils.getSizeText(usedSize)+ " (" + ((float)usedSize/(float)totalSize*100).ToString("0.#")+"%)";

        }

        /// <summary>
        /// A snapshot of one ready drive, taken in UpdateAllDrives. Sizes are in bytes, and
        /// FreeSizePerc holds a whole percentage.
        /// </summary>
        public class Drive : ViewModelBase
        {

            public string Name { get; set; }
            public long TotalSize { get; set; }
            public long FreeSize { get; set; }
            public string Unit { get; set; }
            public string Format { get; set; }
            public float FreeSizePerc { get; set; }
        }

        /// <summary>
        /// Slice values are in MiB. Only the used share is rounded, and the free share is 100 minus
        /// it, so the two labels always add up to 100. For example, used 300 and free 700 give 30%
        /// and 70%. Math.Round uses banker's rounding here, so a share of exactly 12.5 becomes 12.
        /// </summary>
        private void LoadPieChartData(int usedSpace, int freeSpace)
        {
            
            int pUsed = (int)Math.Round((float)(usedSpace*100) / (float)(usedSpace+freeSpace), 0);
            int pFree = 100 - pUsed;
            ChartData.Clear();
            ChartData.Add(new KeyValuePair<string, int>("Disco Livre (" + pFree.ToString() + "%)", freeSpace));
            ChartData.Add(new KeyValuePair<string, int>("Disco Utilizado (" + pUsed.ToString()   + "%)", usedSpace));

        }

    }
}
