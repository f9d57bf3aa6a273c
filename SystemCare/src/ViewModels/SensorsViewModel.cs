/*
 * Reads hardware sensors through OpenHardwareMonitor's Computer and exposes them as four
 * categories for binding: temperature, load, power and clock. The constructor opens the Computer
 * and builds the list once with getSensorList, which adds one Sensor entry for each matching
 * sensor of the CPU. After that, updateSensors refreshes the hardware and rewrites the Value
 * string of the entries already in the list. It matches a sensor to a category by type and to an
 * entry by name. A sensor with no entry built at start is never added later.
 */
using System;
using System.Management;
using System.Collections.ObjectModel;
using OpenHardwareMonitor.Hardware;
using System.ComponentModel;

namespace SystemCare.ViewModels
{
    public class SensorsViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by the constructor, getSensorList and updateSensors; HDD reading is turned off,
        /// and the other four hardware groups are turned on.
        /// </summary>
        Computer thisComputer;

        private ObservableCollection<Category> __sensorsList;
        public ObservableCollection<Category> SensorsList
        {
            get
            {
                return __sensorsList;
            }
            set
            {
                __sensorsList = value;
                OnPropertyChanged("SensorsList");
            }
        }

        public SensorsViewModel()
        {
            thisComputer = new Computer()
            {
                CPUEnabled = true,
                GPUEnabled = true,
                HDDEnabled = false,
                RAMEnabled = true,
                MainboardEnabled = true
            };

            // Must run before Hardware is read, which happens in getSensorList just below.
            thisComputer.Open();

            SensorsList = getSensorList();
        }

        public void updateSensors()
        {
            foreach (var hardware in thisComputer.Hardware)
            {
                // Refreshes the CPU, both GPU kinds and the mainboard. Their sensors only change
                // the screen when an entry with the same name exists in the matching category.
                if (hardware.HardwareType == HardwareType.CPU || hardware.HardwareType == HardwareType.GpuAti || hardware.HardwareType == HardwareType.GpuNvidia || hardware.HardwareType == HardwareType.Mainboard)
                {
                    hardware.Update();
                    // Sub-hardware is refreshed as well. Only the parent's own Sensors are read
                    // below.
                    foreach (IHardware subhardware in hardware.SubHardware) subhardware.Update();

                    foreach (var sensor in hardware.Sensors)
                    {
                        foreach (var item in SensorsList)
                        {
                            // Category.Type holds the SensorType cast to int, so this comparison
                            // selects the category that was built for that sensor kind.
                            if (item.Type == (int)sensor.SensorType)
                            {
                                foreach (var mem in item.Members)
                                {
                                    if (mem.Name == sensor.Name)
                                    {
                                        // A sensor that reports no value shows "-" until it has one.
                                        mem.Value = FormatValue(sensor.Value, "0.0", item.Unit);
                                        // Only the first entry with that name in the category is
                                        // updated.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A sensor's value in the given format with its unit, or "-" while it reports none.
        /// </summary>
        private static string FormatValue(float? value, string format, string unit)
        {
            // Uses the current culture's number format. For example, 45.26 with "0.0" and " °C"
            // gives "45.3 °C", and a clock of 3600.4 with "0" and " MHz" gives "3600 MHz".
            return value.HasValue ? value.Value.ToString(format) + unit : "-";
        }

        public ObservableCollection<Category> getSensorList()
        {
            ObservableCollection<Category> catList = new ObservableCollection<Category>();

            Category cat = new Category()
            {
                Name = "Temperatura",
                Type = (int)(SensorType.Temperature),
                Unit = " °C"
            };

            Category cat2 = new Category()
            {
                Name = "Processamento",
                Type = (int)(SensorType.Load),
                Unit = " %"
            };

            Category cat3 = new Category()
            {
                Name = "Clock",
                Type = (int)(SensorType.Clock),
                Unit = " MHz"
            };

            Category cat4 = new Category()
            {
                Name = "Consumo",
                Type = (int)(SensorType.Power),
                Unit = " W"
            };

            // If reading any sensor throws, the exception text is written to the Log. The members
            // added so far stay, and all four categories are still returned.
            try
            {
                foreach (var hardware in thisComputer.Hardware)
                {
                    if (hardware.HardwareType == HardwareType.CPU)
                    {
                        //ATUALIZA A TEMPERATURA DA CPU
                        hardware.Update();
                        foreach (IHardware subhardware in hardware.SubHardware) subhardware.Update();

                        foreach (var sensor in hardware.Sensors)
                        {
                            // A sensor with no value yet is still listed, showing "-", so
                            // updateSensors can fill it in later.
                            if (sensor.SensorType == SensorType.Temperature)
                                cat.Members.Add
                                    (new Sensor() { Name = sensor.Name, Value = FormatValue(sensor.Value, "0.0", cat.Unit) });

                            if (sensor.SensorType == SensorType.Power)
                                cat4.Members.Add(new Sensor() { Name = sensor.Name, Value = FormatValue(sensor.Value, "0.0", cat4.Unit) });

                            if (sensor.SensorType == SensorType.Load)
                                cat2.Members.Add
                                    (new Sensor() { Name = sensor.Name, Value = FormatValue(sensor.Value, "0.0", cat2.Unit) });

                            if (sensor.SensorType == SensorType.Clock)
                                cat3.Members.Add
                                    (new Sensor() { Name = sensor.Name, Value = FormatValue(sensor.Value, "0", cat3.Unit) });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log r = new Log();
                r.WriteEntry(ex.ToString());
            }

            // The list order is Temperature, Load, Power and Clock, which is the order the UI
            // receives, not the order the categories were created.
            catList.Add(cat);
            catList.Add(cat2);
            catList.Add(cat4);
            catList.Add(cat3);

            return catList;
        }

    }

    /// <summary>
    /// Plain grouping object with no change notification. Type is the int value of an
    /// OpenHardwareMonitor SensorType, and Unit is appended to each member's value text.
    /// </summary>
    public class Category 
    {
        public Category()
        {
            Members = new ObservableCollection<Sensor>();
        }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Unit { get; set; }
        public ObservableCollection<Sensor> Members { get; set; }
    }

    /// <summary>
    /// Only Value raises PropertyChanged, because updateSensors rewrites Value in place on existing
    /// entries while Name stays fixed.
    /// </summary>
    public class Sensor : ViewModelBase
    {
        private string __value;

        public string Name { get; set; }
        public string Value
        {
            get
            {
                return __value;
            }
            set
            {
                __value = value;
                OnPropertyChanged("Value");
            }
        }
    }

}
