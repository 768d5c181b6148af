/*
 * Wraps a Windows CE stream device in a Device object, calling CreateFile, DeviceIoControl,
 * ReadFile, WriteFile and CloseHandle in coredll.dll through P/Invoke. Open must come before
 * IOControl, Read or Write, which all use the stored handle. isOpen records whether that handle is
 * live, so Close releases it once. WINAPI holds the CreateFile constants and the invalid handle
 * value that the open result is checked against.
 */
namespace Demo
{
 using System;
 using System.Windows.Forms;
 using System.Drawing.Design;

 using System.Runtime.InteropServices;
 using System.Resources;

/// <summary>
 /// WinCE上常用的Windows API
 /// </summary>
 public static class WINAPI {
  /// <summary>
  /// CreateFile的创建方式：打开已存在
  /// </summary>
  public const uint OPEN_EXISTING = 3;
  /// <summary>
  /// CreateFile的访问方式：读
  /// </summary>
  public const uint GENERIC_READ = 0x80000000;
  /// <summary>
  /// CreateFile的访问方式，写
  /// </summary>
  public const uint GENERIC_WRITE = 0x40000000;
  /// <summary>
  /// 无效句柄
  /// </summary>
  public const int INVALID_HANDLE_VALUE = -1;
 }

 public class Device
 {
  string DeviceName;
  IntPtr Handle;
  uint DeviceMode;

  [DllImport("coredll.dll")]
  public static extern bool WriteFile(
   IntPtr h_comm,
   byte[] text,
   int length,
   ref int length2,
   int overlap);

  [DllImport("coredll.dll")]
  public static extern bool ReadFile(
   IntPtr h_comm,
   byte[] text,
   int length,
   ref int length2,
   int overlap);

  [DllImport("coredll.dll")]
  public static extern bool DeviceIoControl(IntPtr h_comm,
   int code,
   byte[] inBuf,
   int InBufSize,
   byte[] outBuf,
   int outBufSize,
   ref int BytesReturned,
   int overlap);

  [DllImport("coredll.dll")]
  public static extern IntPtr CreateFile(
   string FileName, 
   uint DesiredAccess, 
   uint ShareMode, 
   uint SecurityAttributes, 
   uint CreationDisposition, 
   uint FlagsAndAttributes, 
   int hTemplateFile
   );

  [DllImport("coredll.dll")]
  public static extern bool CloseHandle(IntPtr h_comm);

  private bool isOpen =false;

  public Device(string name,uint mode)
  {
   DeviceName  = name;
   DeviceMode = mode;
  }

  public bool IOControl(int code,byte[] inbuf,int insize,byte[] obuf,int osize,ref int rsize)
  {
   rsize = 0;
   // rsize is reset first, so it reads 0 unless the driver reports returned bytes.
   return DeviceIoControl(Handle,code,inbuf,insize,obuf,osize,ref rsize,0);
  }

  public bool Open()
  {
   // Reopening releases the current handle first, so it is not lost when Handle is overwritten.
   if(isOpen == true)
   {
    Close();
   }
   // Share mode 0 asks for exclusive access, and OPEN_EXISTING fails rather than creating anything
   // when the device name is absent.
   Handle = CreateFile(DeviceName, DeviceMode, 0, 0, WINAPI.OPEN_EXISTING, 0, 0);
   if((int)Handle == WINAPI.INVALID_HANDLE_VALUE) 
   {
    isOpen = false;
   }
   else isOpen = true;
   return isOpen;
  }

  public bool Close()
  {
	  // A second Close, or one after a failed Open, does nothing: the old handle value may belong
	  // to another device by now.
	  if(!isOpen) return false;
	  isOpen = false;
	  return CloseHandle(Handle);
  }

  public bool Write(byte[] buf , int size)
  {
   int rsize = 0;
   return WriteFile(Handle,buf,size,ref rsize,0);
  }

  public int Read(byte[] buf,int size)
  {
   int rsize = 0;
   // The count ReadFile reported is returned, staying 0 when nothing was read.
   ReadFile(Handle,buf,size,ref rsize,0);
   return rsize;
  }
 }


}
