/*
 * Finds the machine's physical disks through WMI, reads each disk's S.M.A.R.T. attribute and
 * threshold tables with DeviceIoControl, and shows the results as text attributes, alert messages
 * and diagnose items. The constructor loads attribute names from SmartAttribs.xml and earlier
 * readings from the stored "smart" collection, then runs hdSmartUpdate. That update runs in a
 * fixed order: getHDData rebuilds HardDrives and their drive letters, getSmartData opens each disk
 * and fills its SMART entry, and CheckSmartAttrib compares the new values with the stored ones,
 * saves them and sets each entry's alert type. getStatus later sums those alert types into one
 * diagnose item per disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml;
using LiteDB;
using SystemCare.COM;
using SystemCare.Common;
using SystemCare.DataAccess;
using SystemCare.Models;

namespace SystemCare.ViewModels
{
    /// <summary>
    /// View model behind the disk S.M.A.R.T. view. HardDrives, the stored readings and the alert
    /// list stay alive between calls to hdSmartUpdate, so each call updates them in place instead
    /// of starting over.
    /// </summary>
    public class DiskSmartViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the stored collection that holds the PreviousSmartAttribute records. It is used
        /// both to load the records in the constructor and to insert or update them in
        /// CheckSmartAttrib.
        /// </summary>
        const string dbCollectionName = "smart";
        private ObservableCollection<HardDrive> __hardDrives;
        /// <summary>
        /// Filled once in the constructor from SmartAttribs.xml and searched by ID for display
        /// names. If the file is missing the list stays empty and every attribute name comes out as
        /// an empty string.
        /// </summary>
        private List<SmartAttribDescription> AttribNameList = new List<SmartAttribDescription>();
        public ObservableCollection<HardDrive> HardDrives
        {
            get
            {
                return __hardDrives;
            }
            set 
            {
                __hardDrives = value;
                // Raises the change notification even when the same instance is assigned, which
                // hdSmartUpdate uses to refresh bindings.
                OnPropertyChanged("HardDrives");
            }
        }
        /// <summary>
        /// getSmartAttribute finds a disk's SMART entry by comparing each attribute's Name with
        /// this string.
        /// </summary>
        public const string smartTitle = "S.M.A.R.T.";
        /// <summary>
        /// Bit tested in the fCapabilities field returned by the SMART version query; if it is
        /// clear, ReadSMARTInfo treats the drive as unable to take SMART commands.
        /// </summary>
        public const int CAP_SMART_CMD = 4;
        /// <summary>
        /// ATA SMART commands must carry these two values in the cylinder low and high registers,
        /// so every command block built here sets both.
        /// </summary>
        public const byte SMART_CYL_LOW = 0x4F;
        public const byte SMART_CYL_HI = 0xC2;
        public const byte DRIVE_HEAD_REG = 0xA0;
        public const byte SMART_CMD = 0xB0;
        public const uint IDENTIFY_BUFFER_SIZE = 512;
        public const uint OUT_BUFFER_SIZE = 528;
        public const byte ID_CMD = 0xEC;
        /// <summary>
        /// Size of the data area asked for by both the attribute read and the threshold read;
        /// ReadSMARTAttributes also adds it to the size of the input allocation.
        /// </summary>
        public const uint READ_THRESHOLD_BUFFER_SIZE = 512;
        public const uint MAXDWORD = 0xffffffff;
        public const uint MAX_PATH = 260;
        public class SmartAttribDescription
        {
            public int ID { get; set; }
            public String Name { get; set; }
        }
        /// <summary>
        /// In-memory copy of the stored collection. It is loaded once and then appended to or
        /// updated by CheckSmartAttrib, so its records mirror what was saved.
        /// </summary>
        public List<PreviousSmartAttribute> prevSmartAttribList;
        /// <summary>
        /// Alert messages pile up across calls to hdSmartUpdate, because the class only ever
        /// appends to this list.
        /// </summary>
        public List<AlertValue> alertList;
        /// <summary>
        /// S.M.A.R.T. attribute number used for temperature. Entries with this number get their raw
        /// byte copied into raw, and getSmartData shows it in degrees.
        /// </summary>
        public const byte temp_index = 194;
        /// <summary>
        /// Stored reading for one attribute of one disk, keyed by HdSerialNumber together with
        /// Index. Value and Worse keep the normalized and worst values from the last run, and
        /// newAttrub is true only for records created in the current run.
        /// </summary>
        public class PreviousSmartAttribute
        {
            public int ID { get; set; }
            public string HdSerialNumber { get; set; }
            public int Index { get; set; }
            public int Value { get; set; }
            public int Worse { get; set; }
            public bool newAttrub { get; set; }
        }

        /// <summary>
        /// The lists have to be created before getPreviousAttribsDB and hdSmartUpdate run, since
        /// both of them add to these lists.
        /// </summary>
        public DiskSmartViewModel()
        {
            XmlDocument xDoc = new XmlDocument();
            // If the file is missing no names are loaded, but the rest of the constructor still
            // runs.
            if (File.Exists(Const.DataPath + "SmartAttribs.xml"))
            {
                xDoc.Load(Const.DataPath + "SmartAttribs.xml");
                foreach (XmlNode xEl in xDoc.SelectNodes("//Attrib"))
                {
                    String name = xEl.Attributes["Name"].Value;
                    String id = xEl.Attributes["id"].InnerText;
                    if (name != null && id != null)
                    {
                        // An id that is not a whole number makes int.Parse throw, and that
                        // exception leaves the constructor.
                        int nID = int.Parse(id);
                        AttribNameList.Add(new SmartAttribDescription()
                        {
                            Name = name,
                            ID = nID
                        });
                    }
                }
            }

            alertList = new List<AlertValue>();
            prevSmartAttribList = new List<PreviousSmartAttribute>();
            HardDrives = new ObservableCollection<HardDrive>();
            // Stored readings are loaded before the first update, so CheckSmartAttrib can compare
            // against the previous run rather than treat every attribute as new.
            getPreviousAttribsDB();
            hdSmartUpdate();
        }
        /// <summary>
        /// The order of these calls matters. getSmartData needs the disk index and LogDrives that
        /// getHDData fills, and CheckSmartAttrib reads the SmartInfo lists that getSmartData fills.
        /// </summary>
        public void hdSmartUpdate()
        {
            getHDData();
            getSmartData();
            CheckSmartAttrib();
            // Assigning the same collection again goes through the setter, which raises HardDrives
            // changed so bound views refresh.
            HardDrives = __hardDrives;
        }

        /// <summary>
        /// Runs once for each logical drive, not once per disk. A disk with two volumes is opened
        /// and read twice, and the second read updates the same entries in place.
        /// </summary>
        public void getSmartData()
        {
            int index;
            foreach (HardDrive hd in HardDrives)
            {
                foreach (string drive in hd.LogDrives)
                {
                    // Maps the drive letter to a number counted from C, so "C:" gives 0 and "E:"
                    // gives 2; A: and B: give negative numbers and are skipped. The SMART commands
                    // take the disk's physical number, not this one.
                    index = drive.ToUpper()[0] - 'C';
                    if (index >= 0)
                    {
                        // Builds a root path such as "C:\" with a trailing NUL character for the
                        // ANSI GetDriveTypeA call.
                        string drivePath = drive[0] + ":\\\0";
                        int driveType = SmartCom.GetDriveTypeA(drivePath);
                        // Only fixed and removable drive types go on to the SMART reads. Network,
                        // optical and other drive types are skipped.
                        if (driveType == SmartCom.DRIVE_FIXED
                            || driveType == SmartCom.DRIVE_REMOVABLE)
                        {
                            // The handle belongs to the calls that follow. ReadSMARTInfo or
                            // IsSmartEnabled closes it when they fail, and ReadSMARTAttributes
                            // closes it once its reads are done.
                            IntPtr handler = getHDHandle((byte)hd.index);
                            if (handler != SmartCom.InvalidHandle)
                            {
                                SmartInternalData SmartData = ReadSMARTInfo((byte)hd.index, handler);
                                if (IsSmartEnabled(SmartData))
                                {
                                    HDAttribute smartAttrib = ReadSMARTAttributes(SmartData, hd);
                                    if (smartAttrib != null)
                                    {
                                        foreach(ST_SMART_INFO info in smartAttrib.SmartInfo)
                                        {
                                            // Reusing the existing temperature line means repeated
                                            // updates rewrite one attribute instead of adding a
                                            // new one each time. For example, raw 38 gives
                                            // "Temperatura = 38°C".
                                            if (info.AttribIndex == temp_index)
                                            {
                                                bool isNew = false;
                                                HDAttribute attrib = findTemperatureAttrib(hd);
                                                if(attrib == null)
                                                {
                                                    isNew = true;
                                                    attrib = new HDAttribute();
                                                }
                    
                                                attrib.Name = "Temperatura = " + info.raw + "°C";
                                                if (isNew)
                                                {
                                                    hd.Attributes.Add(attrib);
                                                }

                                            }
                                        }
                                       
                                    }
                                }
                            }

                        }
                    }
                }

            }
        }
        /// <summary>
        /// Mark and sweep. Every known disk is first marked not seen, disks found again in WMI are
        /// marked seen, and the ones still unmarked are removed at the end.
        /// </summary>
        private void getHDData()
        {
            foreach (HardDrive hd in HardDrives)
            {
                hd.AlreadyValid = false;
            }
            HardDrive currentHD;
            // Queries Win32_DiskDrive on the local machine with no timeout, as a forward-only
            // enumeration.
            var scope = new ManagementScope(@"\\" + Environment.MachineName + "\\root\\CIMV2");
            var query = new SelectQuery("SELECT * FROM Win32_DiskDrive");
   
            var options = new System.Management.EnumerationOptions();
            options.Timeout = ManagementOptions.InfiniteTimeout;
            options.Rewindable = false;
            options.ReturnImmediately = true;
            var searcher = new ManagementObjectSearcher(scope, query, options);
            // Sorting by Index means new disks are added to HardDrives in physical drive order.
            foreach (ManagementObject objDisk in searcher.Get().Cast<ManagementObject>().OrderBy(obj => obj["Index"]))
            {
                currentHD = null;
                ulong size = 0;
                // When Size is missing or null the cast throws and size stays 0, so the disk is
                // skipped. A disk that was listed before is then removed by the sweep.
                try
                {
                    size = (UInt64)objDisk["Size"];
                }
                catch { }
                if (size != 0)
                {
                    string pnpDeviceID = objDisk["PNPDeviceID"].ToString();
                    //Check if if allready exists
                    foreach (HardDrive hd in HardDrives)
                    {
                        if (hd.PnpDeviceID == pnpDeviceID)
                        {
                            currentHD = hd;
                            currentHD.AlreadyValid = true;
                        }
                    }
                    //Create new
                    if (currentHD == null)
                    {
                        currentHD = CreateNewHD(objDisk);
                    }
                    // Drive letters are read again for both existing and new disks, so letter
                    // changes show up on every update.
                    GetLogicalDrives(currentHD, objDisk);
                }
            }

            //Remove Unused HD 
            for (int i = HardDrives.Count - 1; i >= 0; i--)
            {
                HardDrive hd = HardDrives[i];
                if (!hd.AlreadyValid)
                {
                    HardDrives.Remove(hd);
                }
            }
        }

        /// <summary>
        /// Adds three display attributes for model, size and serial number, then adds the disk to
        /// HardDrives itself. Callers must not add it a second time.
        /// </summary>
        private HardDrive CreateNewHD(ManagementObject objDisk)
        {
            HardDrive currentHD;
            //if new HD create it
            currentHD = new HardDrive();
            currentHD.Model = TrimString((string)objDisk["Caption"]);
            currentHD.SerialNumber = TrimString((string)objDisk["SerialNumber"]);
            currentHD.FirmwareRevision = TrimString((string)objDisk["FirmwareRevision"]);
            currentHD.PnpDeviceID = objDisk["PNPDeviceID"].ToString();
            currentHD.Size = (UInt64)objDisk["Size"];
            // WMI returns Index as an unsigned value. The same number later picks the
            // \\.\PHYSICALDRIVEn device.
            currentHD.index = (int)(UInt32)objDisk["Index"];
            currentHD.Name = "Disco " + currentHD.index;
            HDAttribute modelAttrib = new HDAttribute()
            {
                Name = "Modelo = " + currentHD.Model,
                type = EHdAttibType.Model
            };
            currentHD.Attributes.Add(modelAttrib);

            HDAttribute sizeAttrib = new HDAttribute()
            {
                type = EHdAttibType.Size
            };
            // Sizes above 1 GiB are shown in GB, smaller ones in MB. For example, 500107862016
            // bytes / 1073741824 = 465.76, shown as "Tamanho = 465.8 GB".
            if (currentHD.Size > 1024 * 1024 * 1024)
            {
                sizeAttrib.Name = "Tamanho = " + ((float)currentHD.Size / (1024 * 1024 * 1024)).ToString("0.#") + " GB";
            }
            else
            {
                sizeAttrib.Name = "Tamanho = " + ((float)currentHD.Size / (1024 * 1024)).ToString("0.#") + " MB";
            }

            currentHD.Attributes.Add(sizeAttrib);
            HDAttribute snAttrib = new HDAttribute()
            {
                Name = "Serial Number = " + currentHD.SerialNumber,
                type = EHdAttibType.SerialNumber
            };
            currentHD.Attributes.Add(snAttrib);
            HardDrives.Add(currentHD);


            return currentHD;
        }

        /// <summary>
        /// Takes two WMI association steps, disk to partitions and then partition to logical disks,
        /// to collect the drive letters on this disk. LogDrives is cleared first so the list
        /// matches the current layout.
        /// </summary>
        private void GetLogicalDrives(HardDrive hd, ManagementObject objDisk)
        {
            string sQuery = "Associators of {Win32_DiskDrive.DeviceID='" +
                            objDisk.Properties["DeviceID"].Value.ToString() + "'}" +
                            "where AssocClass=Win32_DiskDriveToDiskPartition";
            ManagementObjectSearcher mosPartition = new ManagementObjectSearcher(sQuery);
            mosPartition.Options.Timeout = ManagementOptions.InfiniteTimeout;
            hd.LogDrives.Clear();
            foreach (ManagementObject moPartition in mosPartition.Get())
            {
                String partQuery = "Associators of {Win32_DiskPartition.DeviceID='" +
                         moPartition.Properties["DeviceID"].Value.ToString() + "'} " +
                          "where AssocClass=Win32_LogicalDiskToPartition";
                ManagementObjectSearcher msoLogicalDrive = new ManagementObjectSearcher(partQuery);
                msoLogicalDrive.Options.Timeout = ManagementOptions.InfiniteTimeout;
                foreach (ManagementBaseObject baseObj in msoLogicalDrive.Get())
                {
                    string driveName = baseObj.Properties["Name"].Value.ToString();
                    if (driveName != "")
                    {
                        char driveLetter = driveName.ToUpper()[0];
                        // Letters A through Y are accepted. Z fails the strict less-than test.
                        if (driveLetter >= 'A' && driveLetter < 'Z')
                        {
                            hd.LogDrives.Add(driveName);
                        }
                    }
                }

            }
            // Reusing the existing Volumes attribute keeps repeated updates from adding one line
            // per refresh.
            HDAttribute storageAttrib = null;
            foreach (HDAttribute attrib in hd.Attributes)
            {
                if (attrib.type == EHdAttibType.Volumes)
                {
                    storageAttrib = attrib;
                }
            }
            if (storageAttrib == null)
            {
                storageAttrib = new HDAttribute()
                {
                    type = EHdAttibType.Volumes
                };
                hd.Attributes.Add(storageAttrib);
            }
            // For example, LogDrives {"C:", "D:"} gives "Unidades = C: D: " with a trailing space,
            // and an empty list gives just "Unidade = ".
            storageAttrib.Name = "Unidade = ";
            if (hd.LogDrives.Count > 1)
            {
                storageAttrib.Name = "Unidades = ";
            }
            foreach (string drvName in hd.LogDrives)
            {
                storageAttrib.Name += drvName + " ";
            }
        }

        /// <summary>
        /// For each disk that has a SMART entry, each nonzero attribute is matched to its stored
        /// record by serial number and attribute number. A matched record is checked for changes
        /// with alerts on, then overwritten and saved. An unmatched attribute gets a new record.
        /// Every attribute then gets its alert type from its current values alone.
        /// </summary>
        private void CheckSmartAttrib()
        {
            foreach (HardDrive hd in HardDrives)
            {
                HDAttribute smartAttrib = getSmartAttribute(hd, false);
                if (smartAttrib != null)
                {
                    foreach (ST_SMART_INFO info in smartAttrib.SmartInfo)
                    {

                        if (info.AttribIndex != 0)
                        {
                            bool found = false;
                            foreach (PreviousSmartAttribute attrib in prevSmartAttribList)
                            {
                                if (hd.SerialNumber == attrib.HdSerialNumber)
                                {
                                    if (info.AttribIndex == attrib.Index)
                                    {
                                        found = true;
                                        // The comparison has to happen before Value is overwritten
                                        // just below, or it would compare the reading with itself.
                                        CheckAttrib(info, attrib, true);
                                        attrib.Value = info.Value;
                                        attrib.Worse = info.Worst;
                                        attrib.newAttrub = false;
                                        DataProvider.UpdateDbCollection<PreviousSmartAttribute>(dbCollectionName, attrib);

                                        // Only the first stored record with the same serial number
                                        // and index is checked and updated.
                                        break;
                                    }
                                }
                            }

                            // A new record is only saved, with no alert. Change-based messages
                            // begin on the next run, once a previous value exists.
                            if (!found)
                            {
                                PreviousSmartAttribute newAttrib = new PreviousSmartAttribute();
                                newAttrib.Value = info.Value;
                                newAttrib.Index = info.AttribIndex;
                                newAttrib.HdSerialNumber = hd.SerialNumber;
                                newAttrib.newAttrub = true;
                                newAttrib.Worse = info.Worst;
                                DataProvider.InsertDbCollection<PreviousSmartAttribute>(dbCollectionName, newAttrib);
                                prevSmartAttribList.Add(newAttrib);

                            }
                            //Check Thresholds
                            info.alertType = CheckAttrib(info, null, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads every stored record for all disks, including disks no longer attached.
        /// </summary>
        private void getPreviousAttribsDB()
        {
            IEnumerable<PreviousSmartAttribute> storedAttribs = DataProvider.getDbCollectionList<PreviousSmartAttribute>(dbCollectionName);
            foreach (PreviousSmartAttribute attrib in storedAttribs)
            {
                prevSmartAttribList.Add(attrib);
            }
        }

        /// <summary>
        /// Threshold-type attributes are Critical when they fall below the vendor threshold.
        /// Counter-type attributes are Warning when their value has dropped to the worst recorded.
        /// Every other attribute stays OK. Messages go to alertList only when generateAlert is
        /// true.
        /// </summary>
        private ESmartAlertType CheckAttrib(ST_SMART_INFO smartInfo, PreviousSmartAttribute prevSmartInfo, bool generateAlert)
        {
            ESmartAlertType alert = ESmartAlertType.OK;
            switch ((ESmartAttribTypes)smartInfo.AttribIndex)
            {
                case ESmartAttribTypes.ReadErrorRate:
                case ESmartAttribTypes.SpinUpTime:
                case ESmartAttribTypes.ReallocatedSectorsCount:
                case ESmartAttribTypes.SpinRetryCount:
                    if (IsUnderThreshold(smartInfo, prevSmartInfo))
                    {
                        if (generateAlert)
                            generateThresholdsAlert(getAttributeName(smartInfo.AttribIndex));
                        alert = ESmartAlertType.Critical;
                    }

                    break;

                case ESmartAttribTypes.ReallocationEventCounter:
                case ESmartAttribTypes.CurrentPendingSector:
                case ESmartAttribTypes.UncorrectableSectorCount:
                    if (CompareValue(smartInfo, prevSmartInfo))
                    {
                        if (generateAlert)
                            generateCompareAlert(getAttributeName(smartInfo.AttribIndex), smartInfo.Value);
                        alert = ESmartAlertType.Warning;
                    }
                    break;

                case ESmartAttribTypes.CommandTimeout:
                    break;
                case ESmartAttribTypes.UltraDmaCRCError:
                    break;
                case ESmartAttribTypes.Temperature:
                    break;
                case ESmartAttribTypes.ReadErrorRate | ESmartAttribTypes.Temperature:
                    break;
                default:
                    break;
            }
            return alert;
        }

        /// <summary>
        /// Linear search with no early exit, so the last matching ID wins. Returns an empty string
        /// for IDs not in the XML list.
        /// </summary>
        private string getAttributeName(int attributeIndex)
        {
            string retvalue = "";
            foreach (SmartAttribDescription desc in AttribNameList)
            {
                if (desc.ID == attributeIndex)
                {
                    retvalue = desc.Name;
                }
            }


            return retvalue;
        }

        /// <summary>
        /// The threshold test applies only to a first reading (no previous record) or to a value
        /// lower than last time. For example, previous 100, now 90, threshold 97 gives true.
        /// Previous 90, now 90 gives false.
        /// </summary>
        private bool IsUnderThreshold(ST_SMART_INFO smartInfo, PreviousSmartAttribute prevSmartInfo)
        {
            bool alert = false;
            bool first = false;
            if (prevSmartInfo == null)
            {
                first = true;
            }
            else if (smartInfo.Value < prevSmartInfo.Value)
            {
                first = true;
            }

            if (first)
                if (smartInfo.Threshold > 0)
                    if (smartInfo.Value < smartInfo.Threshold)
                        alert = true;

            return alert;
        }

        /// <summary>
        /// Builds a Portuguese "critical, below the allowed limit" message with the attribute name.
        /// </summary>
        private void generateThresholdsAlert(string attribName)
        {
            AlertValue alert = new AlertValue();
            alert.strValue = "Crítico: Atributo \"" + attribName + "\" está abaixo do limite permitido.";
            alertList.Add(alert);
        }

        /// <summary>
        /// The message includes the current normalized value, not the raw counter.
        /// </summary>
        private void generateCompareAlert(string attribName, byte Value)
        {
            AlertValue alert = new AlertValue();
            alert.strValue = "Atributo \"" + attribName + "\" foi modificado, com o valor atual = " + Value;
            alertList.Add(alert);
        }

        /// <summary>
        /// Uses the same rule as IsUnderThreshold for when to test: a first reading or a lower
        /// value. The alert fires when the normalized value is under 100 and is at or below the
        /// worst value. For example, Value 98 with Worst 98 gives true, and Value 100 gives false.
        /// </summary>
        private bool CompareValue(ST_SMART_INFO smartInfo, PreviousSmartAttribute prevSmartInfo)
        {
            bool alert = false;
            bool first = false;
            if (prevSmartInfo == null)
            {
                first = true;
            }
            else if (smartInfo.Value < prevSmartInfo.Value)
            {
                first = true;
            }

            if (first)
                if (smartInfo.Value < 100)
                    if (smartInfo.Value <= smartInfo.Worst)
                        alert = true;
            return alert;
        }
        /// <summary>
        /// With createNew false this only looks the entry up, so disks that were never read return
        /// null. ReadSMARTAttributes passes true to create the entry on the first successful read.
        /// </summary>
        private HDAttribute getSmartAttribute(HardDrive hd, bool createNew)
        {
            HDAttribute smartAttrib = null;
            foreach (HDAttribute attrib in hd.Attributes)
            {
                if (attrib.Name == smartTitle)
                {
                    smartAttrib = attrib;
                    break;
                }
            }
            if (smartAttrib == null)
            {
                if (createNew)
                {
                    smartAttrib = new HDAttribute();
                    smartAttrib.includeSmartTitle();
                    hd.Attributes.Add(smartAttrib);
                }
            }
            return smartAttrib;
        }

        private HDAttribute findTemperatureAttrib(HardDrive hd)
        {
            HDAttribute retvalue = null;
            foreach (HDAttribute attrib in hd.Attributes)
            {
                // The length check keeps Substring(0, 11) in range and skips a Name that is only
                // the 11-letter prefix.
                if (attrib.Name.Length > 11)
                {
                    if (attrib.Name.Substring(0, 11) == "Temperatura")
                    {
                        retvalue = attrib;
                        break;
                    }
                }
            }
            return retvalue;
        }

        /// <summary>
        /// Builds one diagnose item per disk that has SMART entries. Wording and action depend on
        /// the warning and critical counts. For example, 2 warnings and 0 critical give "possui 2
        /// itens de alerta e 0 itens críticos" with action "Monitoramento / Backup". Any critical
        /// entry changes the action to "Substituição do HD".
        /// </summary>
        public List<DiagnoseItem> getStatus()
        {
            List<DiagnoseItem> retvalue = new List<DiagnoseItem>();
            // One counter for each alert type, indexed by the alert type's numeric value.
            int[] nAlertCount = new int[3];
            foreach (HardDrive hd in HardDrives)
            {
                // The counters are reset for each disk so the counts do not carry over from one
                // disk to the next.
                for (int i = 0; i < nAlertCount.Length; i++)
                {
                    nAlertCount[i] = 0;
                }
                int ItemsFound = 0;
                HDAttribute smart = getSmartAttribute(hd, false);
                if (smart != null)
                {
                    foreach (ST_SMART_INFO smartInfo in smart.SmartInfo)
                    {
                        nAlertCount[(int)smartInfo.alertType]++;
                        ItemsFound++;
                    }

                }

                // Disks with no SMART entries produce no diagnose item at all.
                if (ItemsFound > 0)
                {

                    DiagnoseItem diag = new DiagnoseItem()
                    {
                        Name = "S.M.A.R.T",
                        Origin = EDiagOrigin.Disk,
                    };

                    diag.Details = "O Disco " + hd.Model;
                    if (nAlertCount[(int)ESmartAlertType.Warning] == 0
                        && nAlertCount[(int)ESmartAlertType.Critical] == 0)
                    {
                        diag.Details += " não " + "apresenta alertas S.M.A.R.T.";
                        diag.Action = "Nenhuma";
                    }
                    else
                    {
                        diag.Details += " possui " + nAlertCount[(int)ESmartAlertType.Warning];
                        if (nAlertCount[(int)ESmartAlertType.Warning] == 1)
                        {
                            diag.Details += " item";
                        }
                        else
                        {
                            diag.Details += " itens";
                        }
                        diag.Details += " de alerta e ";

                        diag.Details += nAlertCount[(int)ESmartAlertType.Critical];
                        if (nAlertCount[(int)ESmartAlertType.Critical] == 1)
                        {
                            diag.Details += " item crítico";
                        }
                        else
                        {
                            diag.Details += " itens críticos";
                        }
                        if (nAlertCount[(int)ESmartAlertType.Critical] > 0)
                        {
                            diag.Action = "Substituição do HD";
                        }
                        else
                        {
                            diag.Action = "Monitoramento / Backup";
                        }
                    }

                    retvalue.Add(diag);
                }
            }

            return retvalue;

        }

        /// <summary>
        /// Opens the physical drive for read and write with read and write sharing. An open that
        /// fails returns SmartCom.InvalidHandle, which getSmartData checks before use.
        /// </summary>
        private IntPtr getHDHandle(byte DriveIndex)
        {

            IntPtr handler;
            String DevicePath = @"\\.\PHYSICALDRIVE" + DriveIndex;

            handler = SmartCom.CreateFile(DevicePath, EFileAccess.GenericRead | EFileAccess.GenericWrite, EFileShare.Read | EFileShare.Write,
                   IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Write_Through | EFileAttributes.NoBuffering
                   , IntPtr.Zero);
            return handler;
        }

        /// <summary>
        /// Sends the SMART get-version request and checks the capability bit. Returns null after
        /// closing the handle when the request fails or SMART commands are not supported. Otherwise
        /// returns a SmartInternalData holding the still-open handle and the drive number.
        /// </summary>
        private SmartInternalData ReadSMARTInfo(byte DriveIndex, IntPtr hDevice)
        {
            SmartInternalData SmartData = null;
            UInt32 cBytesReturned = 0;
            uint BlockSize = 600;
            IntPtr ptrBlock = Marshal.AllocHGlobal((int)BlockSize);


            bool bSucceeded = false;
            if (hDevice != SmartCom.InvalidHandle)
            {
                GETVERSIONINPARAMS vip = new GETVERSIONINPARAMS();
                IntPtr ptrvip = Marshal.AllocHGlobal(Marshal.SizeOf(vip));
                bSucceeded = SmartCom.DeviceIoControl(hDevice, EIOControlCode.DiskSmartGetVersion, IntPtr.Zero, 0, ptrvip,
                    (uint)Marshal.SizeOf(vip), out cBytesReturned, IntPtr.Zero);
                if (bSucceeded)
                {
                    vip = (GETVERSIONINPARAMS)Marshal.PtrToStructure(ptrvip, typeof(GETVERSIONINPARAMS));
                    // For example, fCapabilities 0x7 & 4 = 4, so the drive is supported; 0x3 & 4 =
                    // 0, so it is not.
                    if ((vip.fCapabilities & CAP_SMART_CMD) != CAP_SMART_CMD)
                    {
                        SmartCom.CloseHandle(hDevice);
                        Marshal.FreeHGlobal(ptrvip);
                        Marshal.FreeHGlobal(ptrBlock);
                        return SmartData;
                    }
                    else
                    {
                        SmartData = new SmartInternalData();
                        SmartData.handler = hDevice;

                        SmartData.VolumeIndex = DriveIndex;
                    }
                }
                else
                {
                    SmartCom.CloseHandle(hDevice);
                }

                Marshal.FreeHGlobal(ptrvip);
            }
            Marshal.FreeHGlobal(ptrBlock);
            return SmartData;
        }

        /// <summary>
        /// Sends the ENABLE SMART subcommand with no data buffer and returns whether the device
        /// call succeeded. Null input gives false, which covers ReadSMARTInfo returning null. On
        /// failure the handle is closed, so the caller must not use it again.
        /// </summary>
        private static Boolean IsSmartEnabled(SmartInternalData SmartData)
        {

            UInt32 cBytesReturned = 0;
            Boolean retvalue = false;
            if (SmartData == null)
            {
                return retvalue;
            }

            SENDCMDINPARAMS CmdParams = new SENDCMDINPARAMS();
            SENDCMDOUTPARAMS CmdOutputParams = new SENDCMDOUTPARAMS();
            CmdParams.cBufferSize = 0;
            CmdParams.bDriveNumber = SmartData.VolumeIndex;
            CmdParams.irDriveRegs.bFeaturesReg = ESmartSubCmd.EnableSmart;
            CmdParams.irDriveRegs.bSectorCountReg = 1;
            CmdParams.irDriveRegs.bSectorNumberReg = 1;
            CmdParams.irDriveRegs.bCylLowReg = SMART_CYL_LOW;
            CmdParams.irDriveRegs.bCylHighReg = SMART_CYL_HI;
            CmdParams.irDriveRegs.bDriveHeadReg = DRIVE_HEAD_REG;
            CmdParams.irDriveRegs.bCommandReg = SMART_CMD;

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(CmdParams));
            Marshal.StructureToPtr(CmdParams, ptr, true);
            IntPtr ptrCmdOutputParams = Marshal.AllocHGlobal(Marshal.SizeOf(CmdOutputParams));
            Marshal.StructureToPtr(CmdOutputParams, ptrCmdOutputParams, true);


            retvalue = SmartCom.DeviceIoControl(SmartData.handler, EIOControlCode.DiskSmartSendDriveCommand,
                ptr, (uint)Marshal.SizeOf(CmdParams),
                ptrCmdOutputParams, (uint)Marshal.SizeOf(CmdOutputParams),
                out cBytesReturned, IntPtr.Zero);
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(ptrCmdOutputParams);

            if (!retvalue)
            {
                SmartCom.CloseHandle(SmartData.handler);
            }

            return retvalue;
        }

        /// <summary>
        /// ATA identify strings store two characters per word with the bytes swapped. This swaps
        /// each pair back, so bytes 'T','S' become "ST". Unwritten characters stay NUL and are
        /// trimmed along with the spaces. cbData must not be more than MAX_PATH or the length of
        /// pString.
        /// </summary>
        private string ConvertString(ref byte[] pString, UInt32 cbData)
        {

            char[] szValue = new char[MAX_PATH];
            //        /* Swap adjacent bytes */

            for (int dwIndex = 0; dwIndex < cbData; dwIndex += 2)
            {
                szValue[dwIndex] = (char)pString[(dwIndex + 1)];
                szValue[dwIndex + 1] = (char)pString[(dwIndex)];
            }

            String strSzValue = new string(szValue);
            strSzValue = strSzValue.TrimStart(' ', '\0');
            strSzValue = strSzValue.TrimEnd(' ', '\0');
            return strSzValue;

        }


        /// <summary>
        /// Reads the attribute table and then the threshold table with two receive-data calls. The
        /// second call reuses the same input block with only the feature register changed. Returns
        /// the disk's SMART entry, or null when the first read fails. Closes the handle in every
        /// case.
        /// </summary>
        public HDAttribute ReadSMARTAttributes(SmartInternalData SmartData, HardDrive HD)
        {

            bool bRet = false;
            HDAttribute retvalue = null;


            SENDCMDINPARAMS vips = new SENDCMDINPARAMS();
            UInt32 cBytesReturned = 0;
            vips.cBufferSize = READ_THRESHOLD_BUFFER_SIZE;
            vips.bDriveNumber = SmartData.VolumeIndex;
            vips.irDriveRegs.bFeaturesReg = ESmartSubCmd.readAttribute;
            vips.irDriveRegs.bSectorCountReg = 1;
            vips.irDriveRegs.bSectorNumberReg = 1;
            vips.irDriveRegs.bCylLowReg = SMART_CYL_LOW;
            vips.irDriveRegs.bCylHighReg = SMART_CYL_HI;
            vips.irDriveRegs.bDriveHeadReg = DRIVE_HEAD_REG;
            vips.irDriveRegs.bCommandReg = SMART_CMD;
            // The input allocation has room for the command block plus the 512-byte data area,
            // although only the size of the command block is passed to the call.
            uint dwSize = (uint)(Marshal.SizeOf(vips) + READ_THRESHOLD_BUFFER_SIZE);
            IntPtr ptr = Marshal.AllocHGlobal((int)dwSize);
            Marshal.StructureToPtr(vips, ptr, true);

            ST_ATAOUTPARAM SmartReadInfo = new ST_ATAOUTPARAM();
            uint ReadInfoSize = (uint)Marshal.SizeOf(SmartReadInfo);
            IntPtr ReadInfoPtr = Marshal.AllocHGlobal((int)ReadInfoSize);


            bRet = SmartCom.DeviceIoControl(SmartData.handler, EIOControlCode.DiskSmartRcvDriveData,
                     ptr, (uint)Marshal.SizeOf(vips),
                     ReadInfoPtr, (uint)Marshal.SizeOf(SmartReadInfo),
                     out cBytesReturned, IntPtr.Zero);
            if (bRet)
            {
                retvalue = getSmartAttribute(HD, true);

                if (retvalue != null)
                {
                    SmartReadInfo = (ST_ATAOUTPARAM)Marshal.PtrToStructure(ReadInfoPtr, typeof(ST_ATAOUTPARAM));
                    ParseSmartAttributes(SmartReadInfo, retvalue);

                    vips.irDriveRegs.bFeaturesReg = ESmartSubCmd.readThresholds;
                    vips.cBufferSize = READ_THRESHOLD_BUFFER_SIZE;
                    Marshal.StructureToPtr(vips, ptr, true);
                    ST_ATAOUTPARAM SmartReadThresh = new ST_ATAOUTPARAM();
                    IntPtr ReadThreshPtr = Marshal.AllocHGlobal((int)ReadInfoSize);

                    bRet = SmartCom.DeviceIoControl(SmartData.handler, EIOControlCode.DiskSmartRcvDriveData,
                                             ptr, (uint)Marshal.SizeOf(vips),
                                             ReadThreshPtr, (uint)Marshal.SizeOf(SmartReadThresh),
                                             out cBytesReturned, IntPtr.Zero);
                    // If the threshold read fails, the attributes keep the threshold of 0 that
                    // ParseSmartAttributes set, which turns the threshold test off.
                    if (bRet)
                    {
                        SmartReadThresh = (ST_ATAOUTPARAM)Marshal.PtrToStructure(ReadThreshPtr, typeof(ST_ATAOUTPARAM));

                        ParseThresholdAttrib(SmartReadThresh, retvalue);
                    }
                    Marshal.FreeHGlobal(ReadThreshPtr);
                }
            }


            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(ReadInfoPtr);
            SmartCom.CloseHandle(SmartData.handler);

            return retvalue;
        }

        /// <summary>
        /// The data buffer holds a 2-byte revision followed by 30 entries of 12 bytes. In each
        /// entry, byte 0 is the attribute number, bytes 1-2 the status flags, byte 3 the current
        /// value, byte 4 the worst value and bytes 5 onward the raw data. For example, entry 3
        /// starts at offset 2 + 3 * 12 = 38.
        /// </summary>
        private unsafe void ParseSmartAttributes(ST_ATAOUTPARAM stAOPAttr, HDAttribute smartAttrib)
        {
            byte* pSMARTAttr;
            uint* pAttributeValue;
            ushort* status;
            byte index;

            fixed (byte* pointer = &stAOPAttr.bBuffer[0])
            {

                for (index = 0; index < 30; index++)
                {
                    pSMARTAttr = &pointer[2 + index * 12];
                    // The status flags are entry bytes 1 and 2.
                    status = (ushort*)(pSMARTAttr + 1);
                    // Reads four bytes starting at entry byte 5 as the raw value.
                    pAttributeValue = (uint*)(pSMARTAttr + 5);
                    // Clears entry bytes 7 through 11 before reading, so only raw bytes 5 and 6
                    // can affect the four-byte raw value read at byte 5.
                    for (int i = 2; i < 7; i++)
                    {
                        *(pSMARTAttr + 5 + i) = 0;
                    }

                    byte AttribIndex = *pSMARTAttr;
                    if (AttribIndex != 0)
                    {

                        // Only attribute numbers defined in ESmartAttribTypes are kept. Other
                        // numbers in the table are ignored.
                        foreach (ESmartAttribTypes eAttribType in Enum.GetValues(typeof(ESmartAttribTypes)))
                        {
                            int nType = (int)eAttribType;
                            if (AttribIndex == nType)
                            {
                                bool newST_SMART_INFO = true;
                                ST_SMART_INFO Info = null;
                                // An existing entry with the same number is updated in place, so
                                // repeated reads of the same disk do not add duplicates.
                                foreach (ST_SMART_INFO info in smartAttrib.SmartInfo)
                                {
                                    if (info.AttribIndex == AttribIndex)
                                    {
                                        Info = info;
                                        newST_SMART_INFO = false;
                                        break;
                                    }
                                }

                                if (Info == null)
                                {
                                    Info = new ST_SMART_INFO();
                                }
                                Info.AttribIndex = *pSMARTAttr;
                                Info.AttribIndexStr = Info.AttribIndex.ToString();
                                Info.Value = *(pSMARTAttr + 3);
                                Info.ValueStr = Info.Value.ToString();
                                Info.Worst = *(pSMARTAttr + 4);
                                Info.WorstStr = Info.Worst.ToString();
                                Info.Status = *status;
                                Info.AttribValue = *pAttributeValue;
                                // Reset here and filled in later by ParseThresholdAttrib, if the
                                // threshold table has a matching entry.
                                Info.Threshold = 0;
                                Info.ThresholdStr = Info.Threshold.ToString();

                                if (Info.AttribIndex == temp_index)
                                {
                                    // Only the lowest raw byte is kept as the temperature in
                                    // degrees.
                                    Info.raw = *(pSMARTAttr + 5);
                                }

                                foreach (SmartAttribDescription desc in AttribNameList)
                                {
                                    if (desc.ID == Info.AttribIndex)
                                    {
                                        Info.AttribName = desc.Name;
                                    }
                                }

                                if (newST_SMART_INFO)
                                {
                                    smartAttrib.SmartInfo.Add(Info);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 30 × 12-byte layout as the attribute table, where byte 0 is the attribute
        /// number and byte 1 the threshold. It updates only entries already parsed into SmartInfo,
        /// stopping at the first match.
        /// </summary>
        private unsafe void ParseThresholdAttrib(ST_ATAOUTPARAM stAOPThres, HDAttribute smartAttrib)
        {
            byte* pThresholdList;
            byte index;

            fixed (byte* pointer = &stAOPThres.bBuffer[0])
            {
                for (index = 0; index < 30; index++)
                {
                    pThresholdList = &pointer[2 + index * 12];
                    for (int i = 2; i < 7; i++)
                    {
                        //Reserved
                        *(pThresholdList + 5 + i) = 0;
                    }

                    if (*pThresholdList != 0)
                    {
                        foreach (ST_SMART_INFO info in smartAttrib.SmartInfo)
                        {
                            if (info.AttribIndex == *pThresholdList)
                            {
                                info.Threshold = *(pThresholdList + 1);
                                info.ThresholdStr = info.Threshold.ToString();
                                break;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Removes leading and trailing spaces and NUL characters from WMI strings. A null argument
        /// throws NullReferenceException.
        /// </summary>
        private string TrimString(string str)
        {
            str = str.TrimStart(' ', '\0');
            str = str.TrimEnd(' ', '\0');
            return str;
        }
    }
}
