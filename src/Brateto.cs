/*
 * Wraps a native download engine behind static methods and static events: each public method of
 * GridDownload forwards its arguments to a matching P/Invoke entry point in GridDownloadDll and
 * returns the engine's result code unchanged. Initailize must run first, because it hands the
 * engine OnGridCallback, the single callback through which the engine's notifications arrive. That
 * callback switches on the message code and pulls the message's payload with a second getter call.
 * It converts unmanaged buffers into managed strings or arrays and raises the matching static
 * event. Job methods share an integer handle that CreateJob produces and every later job call
 * passes back.
 */
using System;
using System.Runtime.InteropServices;

namespace Brateto
{
	/// <summary>
	/// All members are static, so the process holds one engine registration and one set of
	/// subscribers, shared by every caller.
	/// </summary>
	public class GridDownload
	{
		#region Delegate

		/// <summary>
		/// Payload delegates take their struct by ref, so handlers receive the callback's local
		/// struct without another copy; changes a handler makes to it are not passed back to the
		/// engine.
		/// </summary>
		public delegate void EngineUpdateInitializedDelegate(ref ST_GDX_ENGINE_UPDATE_INITIALIZE a_Data);
		public delegate void EngineUpdateProgressDelegate(ref ST_GDX_ENGINE_UPDATE_PROGRESS a_Data);
		public delegate void EngineUpdateCompletedDelegate();
		public delegate void EngineUpdateCreateDirFailedDelegate();
		public delegate void EngineUpdateFailedDelegate();

		/// <summary>
		/// Job delegates receive the engine's job handle first, so one handler can serve several
		/// jobs made by CreateJob.
		/// </summary>
		public delegate void JobInitializedDelegate(int a_hJob, ref ST_GDX_JOB_INITIALIZE a_Data);
		public delegate void JobProgressDelegate(int a_hJob, ref ST_GDX_JOB_PROGRESSEX a_Data);
		public delegate void JobCompletedDelegate(int a_hJob, ref ST_GDX_JOB_COMPLETE a_Data);
		public delegate void JobFileCompletedDelegate(int a_hJob, ref ST_GDX_JOB_FILE_COMPLETE a_Data);
		public delegate void JobErrorDelegate(int a_hJob, ref ST_GDX_JOB_ERROR a_Data);
		public delegate void JobRequestResumeDelegate(int a_hJob);

		public delegate void DataDownloadCompletedDelegate(ref ST_GDX_DOWNLOAD_DATA a_Data);
		public delegate void DataDownloadFailedDelegate();
		public delegate void DataDownloadProgressDelegate(ref ST_GDX_DOWNLOAD_DATA_PROGRESS a_Data);

		public delegate void FileSizeCheckCompletedDelegate(long a_TotalSize);
		public delegate void FileSizeCheckFailedDelegate();

		public delegate void CreateDirFailedDelegate();
		#endregion

		#region Event

		/// <summary>
		/// Events start with no subscribers. A message whose event has no handler is dropped, and
		/// for the payload messages the engine's getter is not called at all.
		/// </summary>
		public static event EngineUpdateInitializedDelegate OnEngineUpdateInitialized = null;
		public static event EngineUpdateProgressDelegate OnEngineUpdateProgress = null;
		public static event EngineUpdateCompletedDelegate OnEngineUpdateCompleted = null;
		public static event EngineUpdateCreateDirFailedDelegate OnEngineUpdateCreateDirFailed = null;
		public static event EngineUpdateFailedDelegate OnEngineUpdateFailed = null;

		public static event JobInitializedDelegate OnJobInitialized = null;
		public static event JobProgressDelegate OnJobProgress = null;
		public static event JobCompletedDelegate OnJobCompleted = null;
		public static event JobFileCompletedDelegate OnJobFileCompleted = null;
		public static event JobErrorDelegate OnJobError = null;
		/// <summary>
		/// Unlike the other events, OnJobRequestResume has a fallback: with no subscriber, the
		/// RESUME case resumes the job itself.
		/// </summary>
		public static event JobRequestResumeDelegate OnJobRequestResume = null;

		public static event DataDownloadCompletedDelegate OnDataDownloadCompleted = null;
		public static event DataDownloadFailedDelegate OnDataDownloadFailed = null;
		public static event DataDownloadProgressDelegate OnDataDownloadProgress = null;

		public static event FileSizeCheckCompletedDelegate OnFileSizeCheckCompleted = null;
		public static event FileSizeCheckFailedDelegate OnFileSizeCheckFailed = null;
		public static event CreateDirFailedDelegate OnCreateDirFailed = null;



		#endregion

		/// <summary>
		/// Held in a static field so the delegate stays reachable for the life of the class. The
		/// engine keeps only the function pointer marshalled from it, and a collected delegate
		/// would leave that pointer dangling.
		/// </summary>
		static GridDownloadDll.GridCallback gridcallback = new GridDownloadDll.GridCallback(OnGridCallback);

		/// <summary>
		/// Passes zero for the window handle and the user data, and true for a_bRunEngineAdmin.
		/// This call registers gridcallback, so it must come before any call that expects
		/// notifications.
		/// </summary>
		public static eGDX_RESULT Initailize()
		{
			return GridDownloadDll.Initialize(0, gridcallback, 0, true);
		}

		public static eGDX_RESULT Finalize()
		{
			return GridDownloadDll.Finalize();
		}

		public static eGDX_RESULT SetConfig(string a_ConfigName)
		{
			return GridDownloadDll.SetConfig(a_ConfigName);
		}

		public static eGDX_FIREWALL_STATE GetFireWallState()
		{
			return GridDownloadDll.GetFireWallState();
		}

		public static eGDX_RESULT CheckExecutableEnvironment(bool a_bAllowUAC)
		{
			return GridDownloadDll.CheckExecutableEnvironment(a_bAllowUAC);
		}

		public static eGDX_RESULT SetSDKInfo(int a_nLocalPort, string a_ReportDomain, int a_nReportPort, string a_UpdateXML, string a_EngineName)
		{
			return GridDownloadDll.SetSDKInfo(a_nLocalPort, a_ReportDomain, a_nReportPort, a_UpdateXML, a_EngineName);
		}

		/// <summary>
		/// a_hJob is zeroed first because an out parameter must be assigned before it can be passed
		/// by ref. If the engine returns without writing a handle, the caller sees 0.
		/// </summary>
		public static eGDX_RESULT CreateJob(out int a_hJob, string a_NationCode, string a_AccountName)
		{
			a_hJob = 0;

			return GridDownloadDll.CreateJob(ref a_hJob, a_NationCode, a_AccountName);
		}

		public static eGDX_RESULT DestroyJob(int a_hJob)
		{
			return GridDownloadDll.DestroyJob(a_hJob);
		}

		public static eGDX_RESULT SetResumeAsk(int a_hJob)
		{
			return GridDownloadDll.SetResumeAsk(a_hJob);
		}

		public static eGDX_RESULT SetResume(int a_hJob, bool a_bResume, bool a_bApplyAllFile)
		{
			return GridDownloadDll.SetResume(a_hJob, a_bResume, a_bApplyAllFile);
		}

		/// <summary>
		/// The defaults (a file size of -1, UNKNOWN download type and SPARE URL type) go to the
		/// engine as is; the wrapper gives them no meaning of its own.
		/// </summary>
		public static eGDX_RESULT AddFile(int a_hJob, string a_URL, string a_Dir, string a_FileName, long a_FileSize = -1, eGDX_DOWNLOAD_TYPE a_eDownloadType = eGDX_DOWNLOAD_TYPE.UNKNOWN, eGDX_MULTI_URL_TYPE a_eMultiURLType = eGDX_MULTI_URL_TYPE.SPARE)
		{
			return GridDownloadDll.AddFile(a_hJob, a_URL, a_Dir, a_FileName, a_FileSize, a_eDownloadType, a_eMultiURLType);
		}

		public static eGDX_RESULT StartJob(int a_hJob, bool a_bUseUpload)
		{
			return GridDownloadDll.StartJob(a_hJob, a_bUseUpload);
		}

		public static eGDX_RESULT StopStop(int a_hJob)
		{
			return GridDownloadDll.StopJob(a_hJob);
		}

		public static eGDX_RESULT DeleteFiles(int a_hJob, bool a_bDeleteCompleted)
		{
			return GridDownloadDll.DeleteFiles(a_hJob, a_bDeleteCompleted);
		}

		/// <summary>
		/// File-size checks do not use a job handle. URLs are queued here, StartFileSizeCheck runs
		/// them, and the total arrives through OnFileSizeCheckCompleted.
		/// </summary>
		public static eGDX_RESULT AddFileSizeCheck(string a_URL)
		{
			return GridDownloadDll.AddFileSizeCheck(a_URL);
		}

		public static eGDX_RESULT StartFileSizeCheck()
		{
			return GridDownloadDll.StartFileSizeCheck();
		}

		public static eGDX_RESULT StopFileSizeCheck()
		{
			return GridDownloadDll.StopFileSizeCheck();
		}

		/// <summary>
		/// Takes only a URL. The received bytes come back in memory through OnDataDownloadCompleted
		/// as a managed array.
		/// </summary>
		public static eGDX_RESULT StartDownloadData(string a_URL)
		{
			return GridDownloadDll.StartDownloadData(a_URL);
		}

		public static eGDX_RESULT StopDownloadData()
		{
			return GridDownloadDll.StopDownloadData();
		}

		/// <summary>
		/// For each message the callback checks for a subscriber, fetches that message's payload
		/// from the engine and then raises the event. It returns early, with no event, when a fetch
		/// does not return OK. Message codes with no case, such as NULL, are ignored.
		/// </summary>
		static void OnGridCallback(eGDX_CALLBACK_MSG a_eMsg, int a_hGridJob, int a_pUserData)
		{
			switch (a_eMsg)
			{
				case eGDX_CALLBACK_MSG.ENGINE_UPDATE_INIT:
					if (OnEngineUpdateInitialized != null)
					{
						ST_GDX_ENGINE_UPDATE_INITIALIZE stData = new ST_GDX_ENGINE_UPDATE_INITIALIZE();
						// A failed fetch returns from the whole callback instead of raising the
						// event with an empty struct. Each payload case below follows the same
						// pattern.
						if (eGDX_RESULT.OK != GridDownloadDll.GetEngineUpdateInitializeData(ref stData))
							return;

						OnEngineUpdateInitialized?.Invoke(ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.ENGINE_UPDATE_PROGRESS:
					if (OnEngineUpdateProgress != null)
					{
						ST_GDX_ENGINE_UPDATE_PROGRESS stData = new ST_GDX_ENGINE_UPDATE_PROGRESS();
						if (eGDX_RESULT.OK != GridDownloadDll.GetEngineUpdateProgressData(ref stData))
							return;

						OnEngineUpdateProgress?.Invoke(ref stData);
					}
					break;
				// Completion and failure messages carry no payload, so their events are raised
				// directly.
				case eGDX_CALLBACK_MSG.ENGINE_UPDATE_COMPLETE:
					OnEngineUpdateCompleted?.Invoke();
					break;
				case eGDX_CALLBACK_MSG.ENGINE_UPDATE_FAIL:
					OnEngineUpdateFailed?.Invoke();
					break;
				case eGDX_CALLBACK_MSG.JOB_INITIALIZE:
					if (OnJobInitialized != null)
					{
						ST_GDX_JOB_INITIALIZE stData = new ST_GDX_JOB_INITIALIZE();
						if (eGDX_RESULT.OK != GridDownloadDll.GetJobInitializeData(a_hGridJob, ref stData))
							return;

						OnJobInitialized?.Invoke(a_hGridJob, ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.JOB_PROGRESS:
					if (OnJobProgress != null)
					{
						ST_GDX_JOB_PROGRESSEX stData = new ST_GDX_JOB_PROGRESSEX();
						if (eGDX_RESULT.OK != GridDownloadDll.GetJobProgressDataEx(a_hGridJob, ref stData))
							return;

						OnJobProgress?.Invoke(a_hGridJob, ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.JOB_FILE_COMPLETE:
					if (OnJobFileCompleted != null)
					{
						ST_GDX_JOB_FILE_COMPLETE stData = new ST_GDX_JOB_FILE_COMPLETE();
						if (eGDX_RESULT.OK != GridDownloadDll.GetJobFileCompleteData(a_hGridJob, ref stData))
							return;

						OnJobFileCompleted?.Invoke(a_hGridJob, ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.JOB_COMPLETE:
					if (OnJobCompleted != null)
					{
						ST_GDX_JOB_COMPLETE stData = new ST_GDX_JOB_COMPLETE();
						if (eGDX_RESULT.OK != GridDownloadDll.GetJobCompleteData(a_hGridJob, ref stData))
							return;

						OnJobCompleted?.Invoke(a_hGridJob, ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.JOB_ERROR:
					if (OnJobError != null)
					{
						ST_GDX_JOB_ERROR stData = new ST_GDX_JOB_ERROR();

						// The engine-side struct carries a raw pointer to a caller-supplied text
						// buffer, while the public struct carries the decoded string.
						ST_GDX_JOB_ERROR_DLL stDataDll = new ST_GDX_JOB_ERROR_DLL();

						int nErrorBufLen = 0;

						// The detail text is fetched only when the length query returns OK and
						// reports a positive size. For example, a length of 20 allocates and
						// zeroes 21 bytes.
						if (eGDX_RESULT.OK == GridDownloadDll.GetJobErrorDetailLen(a_hGridJob, ref nErrorBufLen) && 0 < nErrorBufLen)
						{
							stDataDll.DetailInfo = Marshal.AllocCoTaskMem(nErrorBufLen + 1);
							Marshal.Copy(new byte[nErrorBufLen + 1], 0, stDataDll.DetailInfo, nErrorBufLen + 1);
							GridDownloadDll.GetJobErrorData(a_hGridJob, ref stDataDll);

							// The text is read as a null-terminated ANSI string. The buffer is zeroed
							// with one byte past the reported length, so the text ends inside it even
							// when the engine writes no terminator, and a failed fetch reads as empty.
							stData.DetailInfo = Marshal.PtrToStringAnsi(stDataDll.DetailInfo);

							// The buffer is freed right after the string copy and before any
							// handler runs, so handlers never see the pointer.
							Marshal.FreeCoTaskMem(stDataDll.DetailInfo);
						}
						else
						{
							// With no detail text the getter is still called, with a null pointer,
							// because ErrorType comes from that same call.
							stDataDll.DetailInfo = IntPtr.Zero;
							GridDownloadDll.GetJobErrorData(a_hGridJob, ref stDataDll);

							stData.DetailInfo = string.Empty;
						}

						// ErrorType is copied on both paths. DetailInfo is never null: it is
						// either the decoded text or an empty string.
						stData.ErrorType = stDataDll.ErrorType;

						OnJobError?.Invoke(a_hGridJob, ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.RESUME:
					// The handler is copied to a local before the null check, so an unsubscribe
					// between the check and the call cannot cause a null call. Without a
					// subscriber, the job is resumed at once with both SetResume flags true.
					JobRequestResumeDelegate hRequestResume = OnJobRequestResume;
					if (hRequestResume != null)
						hRequestResume(a_hGridJob);
					else
						SetResume(a_hGridJob, true, true);
					break;
				case eGDX_CALLBACK_MSG.DATA_DOWNLOAD_COMPLETE:
					if (OnDataDownloadCompleted != null)
					{
						ST_GDX_DOWNLOAD_DATA_DLL stDllData = new ST_GDX_DOWNLOAD_DATA_DLL();

						// The length is written straight into the struct's TotalSize, which starts
						// at 0. A length the engine leaves unwritten therefore leads to an empty
						// array.
						GridDownloadDll.GetDownloadDataLen(ref stDllData.TotalSize);

						if (0 < stDllData.TotalSize)
						{
							// The unmanaged buffer is sized to the reported length, for example
							// 4096 bytes, and GetDownloadData fills it. On a non-OK result the
							// buffer is freed and the event is not raised.
							stDllData.Buffer = Marshal.AllocCoTaskMem((int)stDllData.TotalSize);
							if (eGDX_RESULT.OK != GridDownloadDll.GetDownloadData(ref stDllData))
							{
								Marshal.FreeCoTaskMem(stDllData.Buffer);
								return;
							}
						}

						ST_GDX_DOWNLOAD_DATA stData = new ST_GDX_DOWNLOAD_DATA();

						stData.TotalSize = stDllData.TotalSize;
						// When TotalSize is 0 nothing was allocated, so the copy is skipped and
						// the handler gets an empty array. Buffer is then IntPtr.Zero, which
						// FreeCoTaskMem ignores.
						stData.Buffer = new byte[stData.TotalSize];
						if (0 < stData.TotalSize)
							Marshal.Copy(stDllData.Buffer, stData.Buffer, 0, (int)stData.TotalSize);

						// Freed before the handler runs, so the handler owns only the managed
						// copy.
						Marshal.FreeCoTaskMem(stDllData.Buffer);

						OnDataDownloadCompleted?.Invoke(ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.DATA_DOWNLOAD_FAIL:
					OnDataDownloadFailed?.Invoke();
					break;
				case eGDX_CALLBACK_MSG.DATA_DOWNLOAD_PROGRESS:
					if (OnDataDownloadProgress != null)
					{
						ST_GDX_DOWNLOAD_DATA_PROGRESS stData = new ST_GDX_DOWNLOAD_DATA_PROGRESS();
						if (eGDX_RESULT.OK != GridDownloadDll.GetDownloadDataProgress(ref stData))
							return;

						// The handler is read once at the call, so one removed while the progress
						// data is being fetched is not invoked as null.
						OnDataDownloadProgress?.Invoke(ref stData);
					}
					break;
				case eGDX_CALLBACK_MSG.FILESIZECHECK_COMPLETE:
					if (OnFileSizeCheckCompleted != null)
					{
						// TotalSize starts at 0, and the handler receives 0 if the engine leaves
						// it unwritten.
						long TotalSize = 0;
						GridDownloadDll.GetCheckedFileTotalSize(ref TotalSize);

						OnFileSizeCheckCompleted?.Invoke(TotalSize);
					}
					break;
				case eGDX_CALLBACK_MSG.FILESIZECHECK_FAIL:
					OnFileSizeCheckFailed?.Invoke();
					break;
				// Directory failures are split: ENGINE_DIRCREATE_FAIL raises the engine-update
				// event, and DOWNLOAD_DIRCREATE_FAIL raises OnCreateDirFailed.
				case eGDX_CALLBACK_MSG.ENGINE_DIRCREATE_FAIL:
					OnEngineUpdateCreateDirFailed?.Invoke();
					break;
				case eGDX_CALLBACK_MSG.DOWNLOAD_DIRCREATE_FAIL:
					OnCreateDirFailed?.Invoke();
					break;
			}
		}
	}

	/// <summary>
	/// Each entry point is resolved by name from the library in dll_path when it is first called.
	/// Every import uses the Cdecl convention, and string parameters are marshalled as ANSI BSTRs.
	/// </summary>
	internal class GridDownloadDll
	{
		#region  Callback Delegate
		/// <summary>
		/// The engine calls back through the pointer marshalled from gridcallback, so this
		/// signature must match the native callback type.
		/// </summary>
		public delegate void GridCallback(eGDX_CALLBACK_MSG a_eMsg, int a_hGridJob, int a_pUserData);
		#endregion

		const string dll_path = "BratetoDownloaderNC_R.dll";

		#region API
		/// <summary>
		/// Each bool parameter here and below is marshalled as a 4-byte Win32 BOOL, the P/Invoke
		/// default for bool.
		/// </summary>
		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_InitializeEX")]
		public static extern eGDX_RESULT Initialize(int a_hWnd, [MarshalAs(UnmanagedType.FunctionPtr)] GridCallback a_pfnCallback, int a_pUserData, bool a_bRunEngineAdmin);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_Finalize")]
		public static extern eGDX_RESULT Finalize();

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_SetConfig")]
		public static extern eGDX_RESULT SetConfig([MarshalAs(UnmanagedType.AnsiBStr)] string a_szConfigName);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetFireWallState")]
		public static extern eGDX_FIREWALL_STATE GetFireWallState();

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_CheckExecutableEnvironment")]
		public static extern eGDX_RESULT CheckExecutableEnvironment(bool a_bAllowUAC);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_SetSDKInfo")]
		public static extern eGDX_RESULT SetSDKInfo(int a_nLocalPort, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szReportDomain, int a_nReportPort, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szUpdateXML, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szEngineName);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_CreateJobExV2")]
		public static extern eGDX_RESULT CreateJob(ref int a_hJob, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szNationCode, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szAccountName);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_DestroyJob")]
		public static extern eGDX_RESULT DestroyJob(int a_hJob);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_SetResumeAsk")]
		public static extern eGDX_RESULT SetResumeAsk(int a_hJob);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_SetResume")]
		public static extern eGDX_RESULT SetResume(int a_hJob, bool a_bResume, bool a_bApplyAllFile);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_AddFile")]
		public static extern eGDX_RESULT AddFile(int a_hJob, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szURL, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szDir, [MarshalAs(UnmanagedType.AnsiBStr)] string a_szFileName, long a_FileSize, eGDX_DOWNLOAD_TYPE a_eDownloadType, eGDX_MULTI_URL_TYPE a_eMultiURLType);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StartJob")]
		public static extern eGDX_RESULT StartJob(int a_hJob, bool a_bUseUpload);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StopJob")]
		public static extern eGDX_RESULT StopJob(int a_hJob);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_DeleteFiles")]
		public static extern eGDX_RESULT DeleteFiles(int a_hJob, bool a_bDeleteCompleted);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetRemainderSize")]
		public static extern eGDX_RESULT GetRemainderSize(int a_hJob, ref long a_nRemainderSize);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_AddFileSizeCheck")]
		public static extern eGDX_RESULT AddFileSizeCheck([MarshalAs(UnmanagedType.AnsiBStr)] string a_szURL);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StartFileSizeCheck")]
		public static extern eGDX_RESULT StartFileSizeCheck();

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StopFileSizeCheck")]
		public static extern eGDX_RESULT StopFileSizeCheck();

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StartDownloadData")]
		public static extern eGDX_RESULT StartDownloadData([MarshalAs(UnmanagedType.AnsiBStr)] string a_szURL);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_StopDownloadData")]
		public static extern eGDX_RESULT StopDownloadData();

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_CheckDiskSize")]
		public static extern eGDX_RESULT CheckDiskSize(char[]  a_szPath, long a_CheckSize);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetEngineUpdateInitializeData")]
		public static extern eGDX_RESULT GetEngineUpdateInitializeData(ref ST_GDX_ENGINE_UPDATE_INITIALIZE a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetEngineUpdateProgressData")]
		public static extern eGDX_RESULT GetEngineUpdateProgressData(ref ST_GDX_ENGINE_UPDATE_PROGRESS a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetInitializeData")]
		public static extern eGDX_RESULT GetJobInitializeData(int a_hJob, ref ST_GDX_JOB_INITIALIZE a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetProgressDataEx")]
		public static extern eGDX_RESULT GetJobProgressDataEx(int a_hJob, ref ST_GDX_JOB_PROGRESSEX a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetFileCompleteData")]
		public static extern eGDX_RESULT GetJobFileCompleteData(int a_hJob, ref ST_GDX_JOB_FILE_COMPLETE a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetJobCompleteData")]
		public static extern eGDX_RESULT GetJobCompleteData(int a_hJob, ref ST_GDX_JOB_COMPLETE a_pstData);

		/// <summary>
		/// Works with GetJobErrorData: the reported length decides how large a buffer to place in
		/// DetailInfo before the data is fetched.
		/// </summary>
		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetErrorDetailLen")]
		public static extern eGDX_RESULT GetJobErrorDetailLen(int a_hJob, ref int a_ErrorLen);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetErrorData")]
		public static extern eGDX_RESULT GetJobErrorData(int a_hJob, ref ST_GDX_JOB_ERROR_DLL a_pstData);

		/// <summary>
		/// Takes the length as ulong so the callback can pass ST_GDX_DOWNLOAD_DATA_DLL.TotalSize by
		/// ref directly.
		/// </summary>
		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetDownloadDataLen")]
		public static extern eGDX_RESULT GetDownloadDataLen(ref ulong a_pnLen);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetDownloadData")]
		public static extern eGDX_RESULT GetDownloadData(ref ST_GDX_DOWNLOAD_DATA_DLL a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetDownloadDataProgress")]
		public static extern eGDX_RESULT GetDownloadDataProgress(ref ST_GDX_DOWNLOAD_DATA_PROGRESS a_pstData);

		[DllImport(dll_path, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GridDown_GetCheckedFileTotalSize")]
		public static extern eGDX_RESULT GetCheckedFileTotalSize(ref long a_TotalSize);
		#endregion
	}
}
