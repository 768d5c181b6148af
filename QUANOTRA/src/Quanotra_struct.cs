using System;
using System.Runtime.InteropServices;

namespace QUANOTRA
{
    /// <summary>
    /// Notes: When the AC line status and battery charge status are both Unknown(255), the system power status might be unknown.
    /// Refer to this link http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wcemgmt5/htm/cerefpoweratdeviceapis.asp
    /// Check http://msdn.microsoft.com/library/en-us/wcestarter40/html/cestmrxSystemPowerStatus.asp for more documents 
    /// for power management under Windows CE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SYSTEM_POWER_STATUS_EX
    {
        /// <summary>
        /// The AC power status
        /// </summary>
        public ACLineStatus ACLineStatus;   //0-offline 1-online 255-unknown 

        /// <summary>
        /// Indicates the battery’s charging status.
        /// </summary>
        public BatteryFlag BatteryFlag;     //1-high 2-low 4-critical 8-charging 128-noBattery 255-unknown 

        /// <summary>
        /// Specifies the percentage of full battery charge remaining. This member can be a value in the range 0 to 100, or 255 if status is unknown. 
        /// All other values are reserved.
        /// </summary>
        public byte BatteryLifePercent;     //power remain in percent
 
        /// <summary>
        /// Pack = 1 with explicit reserved fields keeps each byte aligned with the native struct
        /// layout.
        /// </summary>
        public byte Reserved1;
 
        /// <summary>
        /// Specifies the total number of seconds of battery life remaining, or “0xFFFFFFFF” if remaining seconds are unknown.
        /// </summary>
        public UInt32 BatteryLifeTime;      //power remain in seconds
 
        /// <summary>
        /// Specifies the total number of seconds of battery life when at full charge, or “0xFFFFFFFF” if full lifetime is unknown.
        /// </summary>
        public UInt32 BatteryFullLifeTime;  //power in seconds when fully charged
        public byte Reserved2;
 
        /// <summary>
        /// Specifies the backup battery’s charge status.
        /// </summary>
        public BatteryFlag BackupBatteryFlag;

        /// <summary>
        /// Specifies the percentage of full backup battery charge remaining. This member can be a value in the range 0 to 100, or 255 if status is unknown.
        /// </summary>
        public byte BackupBatteryLifePercent; 
 
        public byte Reserved3;
 
        /// <summary>
        /// Specifies the total number of seconds of backup battery life remaining, or “0xFFFFFFFF” if remaining seconds are unknown.
        /// </summary>
        public UInt32 BackupBatteryLifeTime;

        /// <summary>
        /// Specifies the total number of seconds of backup battery life when at full charge, or “0xFFFFFFFF” if full lifetime is unknown.
        /// </summary>
        public UInt32 BackupBatteryFullLifeTime;
        public UInt32 Reserved4;
        public UInt32 Reserved5;
        public UInt32 Reserved6;
        public UInt32 Reserved7;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SYSTEM_POWER_STATUS_EX2
    {
        /// <summary>
        /// Must come first and by value, so the extended battery fields follow the base layout.
        /// </summary>
        public SYSTEM_POWER_STATUS_EX SystemPowerState;
        public UInt32 BatteryVoltage;
        public UInt32 BatteryCurrent;
        public UInt32 BatteryAverageCurrent;
        public UInt32 BatteryAverageInterval;
        public UInt32 BatterymAHourConsumed;
        public UInt32 BatteryTemperature;
        public UInt32 BackupBatteryVoltage;
        /// <summary>
        /// The chemistry byte, the reserved byte and the ushort together fill one 4-byte slot
        /// before the reserved words.
        /// </summary>
        public BatteryChemistry BatteryChemistry;
        public Byte Reserved1;
        public UInt16 Reserved2;
        public UInt32 Reserved3;
        public UInt32 Reserved4;
        public UInt32 Reserved5;
        public UInt32 Reserved6;
    }
}
