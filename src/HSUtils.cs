using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace HSUtils
{
	public enum CommonReturnCode
	{
		RT_OK = 0,
		RT_FAILED = 1,
	};

	/// <summary>
	/// SetupAPI device registry properties (SPDRP_*), with the Windows values.
	/// </summary>
	public enum HSSetupDiGetDeviceRegistryPropertyEnum : uint
	{
		SPDRP_DEVICEDESC = 0x00000000,
		SPDRP_HARDWAREID = 0x00000001,
	};

	public static class ConversionUtilities
	{
		/// <summary>
		/// Upper-case hex pairs joined by separator; null in gives null out.
		/// </summary>
		public static string ByteArrayToHexString(this byte[] bytes, string separator)
		{
			if (bytes == null)
				return null;

			return String.Join(separator, Array.ConvertAll(bytes, b => b.ToString("X2")));
		}

		/// <summary>
		/// The value in binary, padded with zeros to at least digits places.
		/// </summary>
		public static string IntegerToBinaryString(int value, int digits)
		{
			return Convert.ToString(value, 2).PadLeft(digits, '0');
		}
	}

	public static class Utilities
	{
		/// <summary>
		/// The first length bytes as hex, 16 a line; lines after the first start with indent.
		/// </summary>
		public static string DumpHex(byte[] bytes, int length, string indent)
		{
			StringBuilder builder = new StringBuilder();

			for (int i = 0; i < length; i++)
			{
				if (i > 0)
					builder.Append(i % 16 == 0 ? "\n" + indent : " ");
				builder.AppendFormat("{0:X2}", bytes[i]);
			}

			return builder.ToString();
		}

		/// <summary>
		/// The first length bytes, 16 a line: indent, the hex, then the printable ASCII ('.' for
		/// any other byte); every line ends with a newline.
		/// </summary>
		public static string DumpHexWithAscii(byte[] bytes, int length, string indent = "")
		{
			StringBuilder builder = new StringBuilder();

			for (int line = 0; line < length; line += 16)
			{
				int count = Math.Min(16, length - line);
				StringBuilder ascii = new StringBuilder();

				builder.Append(indent);
				for (int i = 0; i < 16; i++)
				{
					if (i < count)
					{
						byte b = bytes[line + i];
						builder.AppendFormat("{0:X2} ", b);
						ascii.Append(b >= 0x20 && b <= 0x7e ? (char)b : '.');
					}
					else
						builder.Append("   ");
				}
				builder.Append(' ').Append(ascii).Append('\n');
			}

			return builder.ToString();
		}

		public static string enumerationToString<T>(T value) where T : Enum
		{
			return value.ToString();
		}

		private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
		private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
		private const int MESSAGE_BUFFER_SZ = 1024;

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int FormatMessage(uint flags, IntPtr source, uint messageId, uint languageId,
			StringBuilder buffer, int size, IntPtr arguments);

		/// <summary>
		/// The system's message for a Win32 error code (FormatMessage), without its trailing line end;
		/// Win32Exception's text where the system has none.
		/// </summary>
		public static string GetLastErrorMessage(int errorCode)
		{
			StringBuilder message = new StringBuilder(MESSAGE_BUFFER_SZ);

			if (FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, (uint)errorCode, 0,
				message, message.Capacity, IntPtr.Zero) == 0)
				return new Win32Exception(errorCode).Message;

			return message.ToString().TrimEnd('\r', '\n');
		}
	}

	/// <summary>
	/// Windows version checks, asked of ntdll's RtlGetVersion (which, unlike GetVersionEx, is not
	/// subject to application compatibility shims).
	/// </summary>
	public static class HSOSVersionHelper
	{
		private const byte VER_NT_WORKSTATION = 1;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct OSVERSIONINFOEXW
		{
			public uint dwOSVersionInfoSize;
			public uint dwMajorVersion;
			public uint dwMinorVersion;
			public uint dwBuildNumber;
			public uint dwPlatformId;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string szCSDVersion;
			public ushort wServicePackMajor;
			public ushort wServicePackMinor;
			public ushort wSuiteMask;
			public byte wProductType;
			public byte wReserved;
		}

		[DllImport("ntdll.dll")]
		private static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);

		private static OSVERSIONINFOEXW GetVersion()
		{
			OSVERSIONINFOEXW info = new OSVERSIONINFOEXW();
			info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEXW));

			if (RtlGetVersion(ref info) != 0)
				throw new Win32Exception("RtlGetVersion failed");

			return info;
		}

		public static bool IsWindows8OrGreater()
		{
			OSVERSIONINFOEXW info = GetVersion();
			return info.dwMajorVersion > 6 || (info.dwMajorVersion == 6 && info.dwMinorVersion >= 2);
		}

		public static bool IsWindowsServer()
		{
			return GetVersion().wProductType != VER_NT_WORKSTATION;
		}

		public static bool IsWindow7OrLess()
		{
			OSVERSIONINFOEXW info = GetVersion();
			return info.dwMajorVersion < 6 || (info.dwMajorVersion == 6 && info.dwMinorVersion <= 1);
		}
	}

	/// <summary>
	/// Device properties from the Windows SetupAPI.
	/// </summary>
	public static class HSSetupAPI
	{
		private const uint REG_SZ = 1;
		private const uint REG_MULTI_SZ = 7;
		private const int PROPERTY_BUFFER_SZ = 4096;
		private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		// CharSet.Auto passes UTF-16 on Windows and UTF-8 elsewhere, and properties come back alike.
		private static readonly Encoding AutoEncoding = OperatingSystem.IsWindows() ? Encoding.Unicode : Encoding.UTF8;

		[StructLayout(LayoutKind.Sequential)]
		private struct SP_DEVINFO_DATA
		{
			public uint cbSize;
			public Guid ClassGuid;
			public uint DevInst;
			public IntPtr Reserved;
		}

		[DllImport("setupapi.dll", SetLastError = true)]
		private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwndParent);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool SetupDiOpenDeviceInfo(IntPtr deviceInfoSet, string deviceInstanceId,
			IntPtr hwndParent, uint openFlags, ref SP_DEVINFO_DATA deviceInfoData);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
			uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

		[DllImport("setupapi.dll", SetLastError = true)]
		private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		/// <summary>
		/// Opens the device by its instance ID and reads each HSSetupDiGetDeviceRegistryPropertyEnum
		/// property it has: REG_SZ as a string, REG_MULTI_SZ as a List&lt;string&gt;.
		/// </summary>
		public static CommonReturnCode GetPnPDevicePropertiesByDeviceID(string deviceID,
			out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties)
		{
			IntPtr devInfoSet = IntPtr.Zero;
			byte[] buffer = new byte[PROPERTY_BUFFER_SZ];

			properties = null;

			if (String.IsNullOrWhiteSpace(deviceID))
				return CommonReturnCode.RT_FAILED;

			try
			{
				devInfoSet = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
				if (devInfoSet == INVALID_HANDLE_VALUE)
					return CommonReturnCode.RT_FAILED;

				SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
				devInfo.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

				if (!SetupDiOpenDeviceInfo(devInfoSet, deviceID, IntPtr.Zero, 0, ref devInfo))
					return CommonReturnCode.RT_FAILED;

				properties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>();

				foreach (HSSetupDiGetDeviceRegistryPropertyEnum property in Enum.GetValues(typeof(HSSetupDiGetDeviceRegistryPropertyEnum)))
				{
					if (!SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfo, (uint)property, out uint regType,
						buffer, PROPERTY_BUFFER_SZ, out uint requiredSize))
						continue;

					string text = AutoEncoding.GetString(buffer, 0, (int)Math.Min(requiredSize, PROPERTY_BUFFER_SZ));

					if (regType == REG_SZ)
						properties[property] = text.TrimEnd('\0');
					else if (regType == REG_MULTI_SZ)
						properties[property] = new List<string>(text.Split('\0', StringSplitOptions.RemoveEmptyEntries));
				}
			}
			finally
			{
				if (devInfoSet != IntPtr.Zero && devInfoSet != INVALID_HANDLE_VALUE)
					SetupDiDestroyDeviceInfoList(devInfoSet);
			}

			return CommonReturnCode.RT_OK;
		}
	}
}
