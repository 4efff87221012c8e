/*
 * A static constructor subscribes to every GridDownload event once and files each payload under a
 * short name. Tests start work, then poll that log through Wait and All. Each instance clears the
 * log and initializes the engine in its constructor. Dispose finalizes the engine, clears the SDK
 * settings, drops the resume handler and hook, stops listeners and deletes the temp folder. The
 * engine, its events and the log are all static, so parallel test runs are turned off for the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static Brateto.eGDX_RESULT;
using static Brateto.GridDownload;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brateto.Tests
{
	/// <summary>
	/// Drives GridDownload as a caller does, over the stand-in engine; every event it raises is logged by name.
	/// </summary>
	public class GridDownloadTests : IDisposable
	{
		/// <summary>
		/// Event handlers may run on threads other than the test's, so every read and write of the
		/// log takes its lock.
		/// </summary>
		static readonly List<(string Name, object Data)> Log = new List<(string, object)>();
		/// <summary>
		/// A test can set this to act from inside a progress callback; Dispose clears it so later
		/// tests never call it.
		/// </summary>
		static Action<int> OnFirstBytes;
		readonly string Dir = Directory.CreateTempSubdirectory().FullName;
		readonly List<TcpListener> Listeners = new List<TcpListener>();
		/// <summary>
		/// Kept so Dispose can unsubscribe the same delegate; when a test never sets it, removing
		/// null changes nothing.
		/// </summary>
		JobRequestResumeDelegate Resume;

		static void Add(string a_Name, object a_Data)
		{
			lock (Log)
				Log.Add((a_Name, a_Data));
		}

		static object[] All(string a_Name)
		{
			lock (Log)
				return Log.Where(e => e.Name == a_Name).Select(e => e.Data).ToArray();
		}

		/// <summary>
		/// Polls for up to ten seconds and returns the first payload logged under the name, failing
		/// with a message such as "no complete" when none appears.
		/// </summary>
		static object Wait(string a_Name)
		{
			Assert.True(SpinWait.SpinUntil(() => All(a_Name).Length > 0, 10000), "no " + a_Name);
			return All(a_Name)[0];
		}

		static GridDownloadTests()
		{
			OnJobInitialized += (int h, ref ST_GDX_JOB_INITIALIZE d) => Add("init", d);
			OnJobProgress += (int h, ref ST_GDX_JOB_PROGRESSEX d) =>
			{
				Add("progress", d);
				// The hook runs on each report once the current file has received data, so a stop
				// issued there lands mid-transfer.
				if (d.CurrentFileCompleteSize > 0)
					OnFirstBytes?.Invoke(h);
			};
			OnJobFileCompleted += (int h, ref ST_GDX_JOB_FILE_COMPLETE d) => Add("file", d.FileInfo);
			OnJobCompleted += (int h, ref ST_GDX_JOB_COMPLETE d) => Add("complete", d);
			OnJobError += (int h, ref ST_GDX_JOB_ERROR d) => Add("error", d);
			OnCreateDirFailed += () => Add("dirfail", true);
			OnFileSizeCheckCompleted += a_TotalSize => Add("size", a_TotalSize);
			OnFileSizeCheckFailed += () => Add("sizefail", true);
			OnDataDownloadProgress += (ref ST_GDX_DOWNLOAD_DATA_PROGRESS d) => Add("dataprogress", d);
			OnDataDownloadCompleted += (ref ST_GDX_DOWNLOAD_DATA d) => Add("data", d.Buffer);
			OnDataDownloadFailed += () => Add("datafail", true);
			OnEngineUpdateInitialized += (ref ST_GDX_ENGINE_UPDATE_INITIALIZE d) => Add("updateinit", d);
			OnEngineUpdateProgress += (ref ST_GDX_ENGINE_UPDATE_PROGRESS d) => Add("updateprogress", d);
			OnEngineUpdateCompleted += () => Add("updated", true);
			OnEngineUpdateFailed += () => Add("updatefail", true);
			OnEngineUpdateCreateDirFailed += () => Add("enginedirfail", true);
		}

		public GridDownloadTests()
		{
			// The log is static, so entries left by earlier tests must go before this test reads
			// it.
			lock (Log)
				Log.Clear();
			Assert.Equal(OK, Initailize());
		}

		public void Dispose()
		{
			GridDownload.Finalize();
			// Resets the port and update settings so a value set by one test doesn't shape the
			// next Initailize.
			SetSDKInfo(0, "", 0, "", "");
			OnJobRequestResume -= Resume;
			OnFirstBytes = null;
			Listeners.ForEach(l => l.Stop());
			Directory.Delete(Dir, true);
		}

		string Source(string a_Name, string a_Text)
		{
			File.WriteAllText(Path.Combine(Dir, a_Name), a_Text);
			return new Uri(Path.Combine(Dir, a_Name)).AbsoluteUri;
		}

		/// <summary>
		/// A loopback HTTP source that writes the given answer to each request and then keeps the connection open.
		/// </summary>
		string Serve(string a_Answer)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Listeners.Add(listener);
			// A background thread doesn't hold the process open. The loop ends when Stop in
			// Dispose makes AcceptSocket throw. Accepted sockets are never closed.
			new Thread(() =>
			{
				try
				{
					while (true)
						listener.AcceptSocket().Send(Encoding.ASCII.GetBytes(a_Answer));
				}
				catch (SocketException) { }
			}) { IsBackground = true }.Start();
			return $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/file";
		}

		static int NewJob()
		{
			Assert.Equal(OK, CreateJob(out int hJob, "KR", "tester"));
			return hJob;
		}

		[Fact]
		public void EngineStartsOnceAndFinalizeForgetsItsJobs()
		{
			// After Finalize the old handle is refused and no job can be created until Initailize
			// runs again.
			int hJob = NewJob();
			Assert.Equal(ALREADY_INITIALIZED, Initailize());
			Assert.Equal(OK, GridDownload.Finalize());
			Assert.Equal(FAIL, AddFile(hJob, Source("a", "a"), Dir, "a.txt"));
			Assert.Equal(FAIL, CreateJob(out hJob, "KR", "tester"));
			Assert.Equal(OK, Initailize());
		}

		[Fact]
		public void FirewallStateTestsTheLocalPortGivenToSetSDKInfo()
		{
			Assert.Equal(OK, SetConfig("test"));
			Assert.Equal(eGDX_FIREWALL_STATE.NOTSET, GetFireWallState());
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The test expects BLOCK while something listens on the given port and ALLOW once it
			// stops; before any port is set the state is NOTSET.
			Assert.Equal(OK, SetSDKInfo(((IPEndPoint)listener.LocalEndpoint).Port, "report.invalid", 80, "", ""));
			Assert.Equal(eGDX_FIREWALL_STATE.BLOCK, GetFireWallState());
			listener.Stop();
			Assert.Equal(eGDX_FIREWALL_STATE.ALLOW, GetFireWallState());
		}

		[Fact]
		public void ExecutableEnvironmentNeedsAdminRightsOrUAC()
		{
			Assert.Equal(OK, CheckExecutableEnvironment(true));
			// With true the check is expected to pass anywhere; with false the result follows
			// whether the process is privileged.
			Assert.Equal(Environment.IsPrivilegedProcess ? OK : FAIL, CheckExecutableEnvironment(false));
		}

		[Fact]
		public void JobDownloadsEachFileIntoItsDirAndReportsIt()
		{
			// The two sources hold 5 and 100000 bytes, so the job totals 100005.
			string target = Path.Combine(Dir, "out", "sub"), big = new string('b', 100000);
			int hJob = NewJob();
			// An empty URL, folder or file name each fail with their own code, and the total of 2
			// below shows these calls add no file.
			Assert.Equal(ERROR_URL, AddFile(hJob, "", target, "a.txt"));
			Assert.Equal(ERROR_DIR, AddFile(hJob, Source("a", "first"), "", "a.txt"));
			Assert.Equal(ERROR_DOWNLOADPATH, AddFile(hJob, Source("a", "first"), target, ""));
			Assert.Equal(OK, AddFile(hJob, Source("a", "first"), target, "a.txt"));
			Assert.Equal(OK, AddFile(hJob, Source("b", big), target, "b.txt"));
			Assert.Equal(OK, StartJob(hJob, false));

			var done = (ST_GDX_JOB_COMPLETE)Wait("complete");
			Assert.Equal((2, 2, 0), (done.TotalFileCount, done.SuccessCount, done.FailCount));
			var init = (ST_GDX_JOB_INITIALIZE)All("init").Single();
			Assert.Equal((2u, 100005ul), (init.FileCount, init.TotalSize));
			var last = (ST_GDX_JOB_PROGRESSEX)All("progress").Last();
			// At the end both the job and the file stand at 100%, and CurrentFileIndex 1 names the
			// second file, so indexes start at 0.
			Assert.Equal((100005ul, 100005ul, 100, 1, 100000ul, 100, "b.txt"), (last.FileTotalSize, last.FileRecvSize, last.Percent, last.CurrentFileIndex, last.CurrentFileCompleteSize, last.CurrentFilePercent, last.CurrentFileName));
			Assert.Equal(new[] { Path.Combine(target, "a.txt"), Path.Combine(target, "b.txt") }, All("file"));
			Assert.Equal(big, File.ReadAllText(Path.Combine(target, "b.txt")));
			Assert.False(File.Exists(Path.Combine(target, "b.txt.part")));
		}

		[Fact]
		public void FailedFilesAreReportedAndTheJobGoesOn()
		{
			string missing = new Uri(Path.Combine(Dir, "missing")).AbsoluteUri;
			// A plain file named blocker makes any folder path below it impossible to create.
			File.WriteAllText(Path.Combine(Dir, "blocker"), "");
			int hJob = NewJob();
			// Four adds make three files. The two spared.txt entries count as one, saved from the
			// second URL after the missing first one fails. lost.txt fails, and nodir.txt fails
			// through the dirfail event, giving totals 3, 1, 2. Only one error event is expected,
			// though the missing URL appears twice.
			AddFile(hJob, missing, Dir, "spared.txt", -1, eGDX_DOWNLOAD_TYPE.UNKNOWN, eGDX_MULTI_URL_TYPE.ACTIVE);
			AddFile(hJob, Source("spare", "spare data"), Dir, "spared.txt");
			AddFile(hJob, missing, Dir, "lost.txt");
			AddFile(hJob, Source("spare", "spare data"), Path.Combine(Dir, "blocker", "sub"), "nodir.txt");
			Assert.Equal(OK, StartJob(hJob, false));

			var done = (ST_GDX_JOB_COMPLETE)Wait("complete");
			Assert.Equal((3, 1, 2), (done.TotalFileCount, done.SuccessCount, done.FailCount));
			Assert.Equal("spare data", File.ReadAllText(Path.Combine(Dir, "spared.txt")));
			var error = (ST_GDX_JOB_ERROR)All("error").Single();
			Assert.Equal(eGDX_ERROR_MSG.DOWNLOAD_FAIL, error.ErrorType);
			Assert.StartsWith(missing + ": Couldn't open file", error.DetailInfo);
			Assert.Single(All("dirfail"));
		}

		[Theory]
		[InlineData(1, "abcd456789")]
		[InlineData(0, "0123456789")]
		[InlineData(-1, "abcd456789")]
		public void PartFilesResumeOrStartOverAsAnsweredOnce(int a_Answer, string a_Expected)
		{
			// Each file already has a four-byte .part holding abcd, and the source has ten bytes.
			// Answer 1 resumes from offset 4, giving abcd456789. Answer 0 starts over, giving
			// 0123456789. With -1 no handler is subscribed, and the result matches resuming.
			int hJob = NewJob(), asked = 0;
			foreach (string name in new[] { "a", "b" })
			{
				File.WriteAllText(Path.Combine(Dir, name + ".part"), "abcd");
				AddFile(hJob, Source("source", "0123456789"), Dir, name);
			}
			if (a_Answer >= 0)
				OnJobRequestResume += Resume = h =>
				{
					asked++;
					SetResume(h, a_Answer == 1, true);
				};
			Assert.Equal(OK, SetResumeAsk(hJob));
			Assert.Equal(OK, StartJob(hJob, false));

			Wait("complete");
			Assert.Equal(a_Answer >= 0 ? 1 : 0, asked);
			Assert.Equal(a_Expected, File.ReadAllText(Path.Combine(Dir, "a")));
			Assert.Equal(a_Expected, File.ReadAllText(Path.Combine(Dir, "b")));
		}

		[Fact]
		public void StopFromTheJobsOwnCallbackCutsTheTransferAndKeepsThePart()
		{
			// The header promises 1000 bytes but only 100 follow and the connection stays open.
			// The transfer stalls after its first bytes, so the job is still running when the hook
			// fires.
			string url = Serve("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n" + new string('s', 100));
			int hJob = NewJob();
			AddFile(hJob, url, Dir, "slow.bin");
			OnFirstBytes = h =>
			{
				// While the job runs, starting it again, adding a file and deleting files all
				// return ERROR_STARTED.
				Add("running", new[] { StartJob(h, false), AddFile(h, url, Dir, "other.bin"), DeleteFiles(h, false) });
				Add("stop", StopStop(h));
			};
			Assert.Equal(OK, StartJob(hJob, false));

			Assert.Equal(OK, Wait("stop"));
			Assert.Equal(new[] { ERROR_STARTED, ERROR_STARTED, ERROR_STARTED }, Wait("running"));
			// A second stop reports ERROR_STOPED, no completion event follows, and the .part keeps
			// exactly the 100 bytes received.
			Assert.Equal(ERROR_STOPED, StopStop(hJob));
			Assert.Empty(All("complete"));
			Assert.Equal(100, new FileInfo(Path.Combine(Dir, "slow.bin.part")).Length);
		}

		[Fact]
		public void DeleteFilesRemovesPartsAndFinishedFilesOnlyWhenAsked()
		{
			string file = Path.Combine(Dir, "a.txt");
			int hJob = NewJob();
			AddFile(hJob, Source("a", "whole"), Dir, "a.txt");
			StartJob(hJob, false);
			Wait("complete");
			File.WriteAllText(file + ".part", "half");

			// false removes only the .part, true also removes the finished file, and an unknown
			// handle gives FAIL.
			Assert.Equal(OK, DeleteFiles(hJob, false));
			Assert.Equal((true, false), (File.Exists(file), File.Exists(file + ".part")));
			Assert.Equal(OK, DeleteFiles(hJob, true));
			Assert.False(File.Exists(file));
			Assert.Equal(FAIL, DeleteFiles(hJob + 1, true));
		}

		[Fact]
		public void SizeCheckSumsItsURLsOrFailsOnAMissingOne()
		{
			Assert.Equal(ERROR_URL, AddFileSizeCheck(""));
			// The two sources hold 5 and 3 bytes, so the size event carries 8.
			AddFileSizeCheck(Source("a", "12345"));
			AddFileSizeCheck(Source("b", "123"));
			Assert.Equal(OK, StartFileSizeCheck());
			Assert.Equal(8L, Wait("size"));

			AddFileSizeCheck(Source("a", "12345"));
			// One missing URL fails the whole check, and a further start with nothing newly added
			// returns FAIL.
			AddFileSizeCheck(new Uri(Path.Combine(Dir, "missing")).AbsoluteUri);
			Assert.Equal(OK, StartFileSizeCheck());
			Wait("sizefail");
			Assert.Equal(FAIL, StartFileSizeCheck());
		}

		[Fact]
		public void DataDownloadGivesTheSourcesBytesOrFails()
		{
			byte[] bytes = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
			File.WriteAllBytes(Path.Combine(Dir, "data"), bytes);
			Assert.Equal(ERROR_URL, StartDownloadData(""));
			Assert.Equal(OK, StartDownloadData(new Uri(Path.Combine(Dir, "data")).AbsoluteUri));

			Assert.Equal(bytes, Wait("data"));
			var progress = (ST_GDX_DOWNLOAD_DATA_PROGRESS)All("dataprogress").Last();
			Assert.Equal((300000ul, 300000ul), (progress.TotalSize, progress.ReceivedSize));
			// A 404 from the loopback source ends in the data-failed event.
			Assert.Equal(OK, StartDownloadData(Serve("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n")));
			Wait("datafail");
		}

		/// <summary>
		/// Restarts the engine with the given update URL and engine folder, since the update runs
		/// after Initailize. Then waits up to ten seconds for one of the three ending events and
		/// returns its name; Single fails if more than one was raised.
		/// </summary>
		string Update(string a_URL, string a_EngineName)
		{
			string[] ends = { "updated", "updatefail", "enginedirfail" };
			GridDownload.Finalize();
			lock (Log)
				Log.Clear();
			SetSDKInfo(0, "", 0, a_URL, a_EngineName);
			Assert.Equal(OK, Initailize());
			Assert.True(SpinWait.SpinUntil(() => ends.Any(e => All(e).Length > 0), 10000));
			return ends.Single(e => All(e).Length > 0);
		}

		[Fact]
		public void EngineUpdateSavesTheFileInTheEnginesFolderOrFails()
		{
			string data = new string('u', 50000), url = Source("engine.bin", data), engine = Path.Combine(Dir, "engine");
			Assert.Equal("updated", Update(url, engine));
			// The update lands in the engine folder under the source's file name, and the init
			// event reports its URL and 50000-byte size.
			Assert.Equal(data, File.ReadAllText(Path.Combine(engine, "engine.bin")));
			var init = (ST_GDX_ENGINE_UPDATE_INITIALIZE)All("updateinit").Single();
			Assert.Equal((url, 50000ul), (init.FileURL, init.FileSize));
			Assert.Equal(50000ul, ((ST_GDX_ENGINE_UPDATE_PROGRESS)All("updateprogress").Last()).ReceivedSize);

			Assert.Equal("updatefail", Update(url + ".missing", engine));
			File.WriteAllText(Path.Combine(Dir, "blocker"), "");
			// An engine folder below the blocker file can't be created, which raises the engine's
			// dirfail event.
			Assert.Equal("enginedirfail", Update(url, Path.Combine(Dir, "blocker", "engine")));
		}
	}
}
