/*
 * Declares the enums and structs shared with the native engine: result codes, callback message
 * codes, error kinds, and the payload structs its getters fill. Enum values and struct field order
 * cross the interop boundary as is, so they must keep their numbering and layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Brateto
{
	/// <summary>
	/// Result codes start at 0x200 and count up by one, so OK is 0x200 and ERROR_URL is 0x201.
	/// Callers must compare against OK rather than zero, and inserting a member shifts every later
	/// value.
	/// </summary>
	public enum eGDX_RESULT
	{
		OK = (0x200),
		ERROR_URL,
		ERROR_DIR,
		ERROR_STARTED,
		ERROR_STOPED,
		FAIL,
		ALREADY_INITIALIZED,
		ERROR_UNPLUGED,
		ERROR_INVALIDFILESIZE,
		ERROR_DOWNLOADPATH
	}

	/// <summary>
	/// Message codes also start at 0x200, so JOB_ERROR, the sixth member, is 0x205. OnGridCallback
	/// switches on these values.
	/// </summary>
	public enum eGDX_CALLBACK_MSG
	{
		NULL = 0x200,
		JOB_INITIALIZE,
		JOB_PROGRESS,
		JOB_FILE_COMPLETE,
		JOB_COMPLETE,
		JOB_ERROR,
		ENGINE_UPDATE_INIT,
		ENGINE_UPDATE_PROGRESS,
		ENGINE_UPDATE_COMPLETE,
		ENGINE_UPDATE_FAIL,
		DATA_DOWNLOAD_COMPLETE,
		DATA_DOWNLOAD_FAIL,
		RESUME,
		FILESIZECHECK_COMPLETE,
		FILESIZECHECK_FAIL,
		ENGINE_DIRCREATE_FAIL,
		DOWNLOAD_DIRCREATE_FAIL,
		DATA_DOWNLOAD_PROGRESS,
	}

	public enum eGDX_ERROR_MSG
	{
		NONE = 0x200,
		DISKFULL,
		TAGFILEDOWNLOADFAIL,
		NETWORK_UNPLUGED,
		NETWORK_RECOVERY,
		DOWNLOAD_FAIL,
		DOWNLOAD_RECOVERY
	}

	public enum eGDX_FIREWALL_STATE
	{
		NOTSET = 0,
		BLOCK,
		ALLOW,
		ERROR
	}

	public enum eGDX_DOWNLOAD_TYPE
	{
		UNKNOWN = 0,
		GRID,
		SERVER
	}

	public enum eGDX_MULTI_URL_TYPE
	{
		SPARE = 0,
		ACTIVE = 0x10,
	}

	/// <summary>
	/// ByValTStr with SizeConst 1024 marshals FileURL as a fixed 1024-byte inline ANSI buffer, so
	/// at most 1023 characters fit before the terminator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct ST_GDX_ENGINE_UPDATE_INITIALIZE
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string FileURL;

		public ulong FileSize;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct ST_GDX_ENGINE_UPDATE_PROGRESS
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string FileURL;

		public ulong FileSize;
		public ulong ReceivedSize;
	}

	public struct ST_GDX_JOB_INITIALIZE
	{
		public uint FileCount;
		public ulong TotalSize;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct ST_GDX_JOB_PROGRESSEX
	{
		public ulong FileTotalSize;
		public ulong FileRecvSize;
		public int TotalFileCount;
		public int CompleteFileCount;
		public int SpeedBytePerSec;
		public ulong ProgressSec;
		public ulong RemainSec;
		public int Percent;
		public int CurrentFileIndex;
		public ulong CurrentFileSize;
		public ulong CurrentFileCompleteSize;
		public ulong CurrentFileReceiveSpeed;
		public ulong CurrentFileRemainderSec;
		public int CurrentFilePercent;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 66)]
		public string CurrentFileName;
	}

	public struct ST_GDX_JOB_FILE_COMPLETE
	{
		public int TotalFileCount;
		public int CompleteFileCount;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string FileInfo;
	}

	public struct ST_GDX_JOB_COMPLETE
	{
		public int TotalFileCount;
		public int SuccessCount;
		public int FailCount;
	}

	/// <summary>
	/// This is the form the engine sees. DetailInfo points to a buffer the caller allocates and
	/// frees, and ST_GDX_JOB_ERROR carries the decoded string that handlers receive.
	/// </summary>
	public struct ST_GDX_JOB_ERROR_DLL
	{
		public eGDX_ERROR_MSG ErrorType;
		public IntPtr DetailInfo;
	}

	public struct ST_GDX_JOB_ERROR
	{
		public eGDX_ERROR_MSG ErrorType;
		public string DetailInfo;
	}

	/// <summary>
	/// Buffer points to caller-allocated memory of TotalSize bytes, and ST_GDX_DOWNLOAD_DATA holds
	/// the managed copy.
	/// </summary>
	public struct ST_GDX_DOWNLOAD_DATA_DLL
	{
		public IntPtr Buffer;
		public ulong TotalSize;
	}
	
	public struct ST_GDX_DOWNLOAD_DATA
	{
		public byte[] Buffer;
		public ulong TotalSize;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct ST_GDX_DOWNLOAD_DATA_PROGRESS
	{
		public ulong TotalSize;
		public ulong ReceivedSize;
	}
}
