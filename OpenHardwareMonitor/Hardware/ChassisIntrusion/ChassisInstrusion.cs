/*
 * Publishes one boolean sensor whose value is set from bit 0 of a byte read from I/O port 0x406.
 * The constructor creates and activates the sensor, and each Update call rereads the port through
 * Ring0 and overwrites the value.
 */
using System;

namespace OpenHardwareMonitor.Hardware.ChassisIntrusion
{
    internal sealed class ChassisInstrusion : Hardware
    {
        private Sensor[] chassisIntrusion; 

        public ChassisInstrusion(ISettings settings) : base("Chassis Intrusion", new Identifier("telnolin1"), settings)
        {
            this.chassisIntrusion = new Sensor[1];
            this.chassisIntrusion[0] = new Sensor("Chassis Instrusion", 0, SensorType.Boolean, this, settings);

            ActivateSensor(this.chassisIntrusion[0]);
        }

        public override void Update()
        {
            byte currentStatus = Ring0.ReadIoPort(0x406u);

            // Only the lowest bit decides the value: a read of 0x03 gives 1, and 0x02 gives 0.
            if ((currentStatus & 0x01) != 0)
            {
                this.chassisIntrusion[0].Value = 1f;
            }
            else
            {
                this.chassisIntrusion[0].Value = 0f;
            }
        }

        public override HardwareType HardwareType
        {
            get
            {
                // Grouped with the SuperIO hardware type, not a type of its own.
                return HardwareType.SuperIO;
            }
        }
    }
}
