/*
 * Plays tone sequences on the buzzer device. Buzzer opens the device for writing. SoundOut hands a
 * ushort array to SoundCmd.Make, which packs each group of four values into an eight-byte record
 * in the shared playbuf, and the whole buffer is then written in one call. Nothing is sent unless
 * Open succeeded.
 */
using System;

namespace QUANOTRA
{
    public static class Buzzer
    {
        private static Device BuzDrv = new Device("BUZ1:", WINAPI.GENERIC_WRITE);
        /// <summary>
        /// Holds the result of the last Open; SoundOut and Close leave the device alone while it is
        /// false.
        /// </summary>
        private static bool IsOpen = false;
        public static bool Open()
        {
            IsOpen = BuzDrv.Open();
            return IsOpen;
        }
        public static void Close()
        {
            if (IsOpen)
                BuzDrv.Close();
            IsOpen = false;
        }

        public static void SoundOut(UInt16[] buf)
        {
            if (IsOpen)
            {
                SoundCmd.Make(buf);
                BuzDrv.Write(SoundCmd.playbuf, SoundCmd.playbuf.Length);
            }
        }
    }

    public static class SoundCmd
    {
        /// <summary>
        /// These hold the record being copied: Put fills them from the input, and Get writes them
        /// out two bytes each at offsets 0, 2, 4 and 6.
        /// </summary>
        static ushort times;
        static ushort freq;
        static ushort onTime;
        static ushort offTime;
        /// <summary>
        /// Rebuilt by each Make call; Buzzer writes its full length to the device.
        /// </summary>
        public static byte[] playbuf = null;
        private static void Put(ushort[] buf, int idx)
        {
            times = buf[idx];
            freq = buf[idx + 1];
            onTime = buf[idx + 2];
            offTime = buf[idx + 3];
        }
        private static void Get(byte[] buf, int idx)
        {
            CovTool.UInt16ToByte(times, buf, idx);
            CovTool.UInt16ToByte(freq, buf, idx + 2);
            CovTool.UInt16ToByte(onTime, buf, idx + 4);
            CovTool.UInt16ToByte(offTime, buf, idx + 6);
        }
        public static void Make(UInt16[] sound)
        {
            // With fewer than four values playbuf is empty, and nothing is played.
            int data_def = sound.Length / 4;
            // Values past the last full group of four are dropped: ten values give data_def 2 and
            // a 16-byte buffer, and the last two values are ignored.
            playbuf = new byte[data_def * (4 * 2)];
            if (data_def > 0)
            {
                for (int i = 0; i < data_def; i++)
                {
                    Put(sound, i * 4);
                    Get(playbuf, i * 8);
                }
            }
        }
    }
}
