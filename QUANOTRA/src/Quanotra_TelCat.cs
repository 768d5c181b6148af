/*
 * Builds two buffered stream-device control codes, functions 0x100 and 0x101, and event data
 * holding a line number and a phone number.
 */
using System;

namespace QUANOTRA
{
    public static class TELCAT_IOCTL
    {
        public static readonly uint READ_DATA = Device.CTL_CODE(FILE_DEVICE.FILE_STREAM, 0x100, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
        public static readonly uint GET_RCV_PACKET_LEN = Device.CTL_CODE(FILE_DEVICE.FILE_STREAM, 0x101, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
    }

    public class TelCatEventArgs : EventArgs
    {
        public byte line;
        public string PhoneNumber;
    }
}
