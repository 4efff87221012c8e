/*
 * Initializes the engine, creates one job with a file per URL and starts it only after every event
 * handler is in place. The main thread then blocks on a ManualResetEventSlim that either the
 * job-complete handler or the Ctrl+C handler sets. It destroys the job and finalizes the engine on
 * both paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brateto;

// Downloads the given URLs into a folder as one job and prints what happens; Ctrl+C stops the job,
// and a later run carries on from the .part files it left.
if (args.Length < 2)
{
	Console.WriteLine("usage: Example FOLDER URL...");
	return 1;
}

var finished = new ManualResetEventSlim();
// Starts at -1 so the first report prints even at 0%; after that a line prints only when the
// percent changes.
int shownPercent = -1;
GridDownload.OnJobProgress += (int a_hJob, ref ST_GDX_JOB_PROGRESSEX a_Data) =>
{
	if (a_Data.Percent == shownPercent)
		return;
	shownPercent = a_Data.Percent;
	Console.WriteLine($"{a_Data.Percent,3}%  {a_Data.CurrentFileName}: {a_Data.CurrentFileCompleteSize} of {a_Data.CurrentFileSize} bytes, {a_Data.SpeedBytePerSec} B/s");
};
GridDownload.OnJobFileCompleted += (int a_hJob, ref ST_GDX_JOB_FILE_COMPLETE a_Data) => Console.WriteLine($"saved {a_Data.FileInfo} ({a_Data.CompleteFileCount} of {a_Data.TotalFileCount})");
GridDownload.OnJobError += (int a_hJob, ref ST_GDX_JOB_ERROR a_Data) => Console.WriteLine($"error {a_Data.ErrorType}: {a_Data.DetailInfo}");
GridDownload.OnCreateDirFailed += () => Console.WriteLine("error: the folder can't be created");
GridDownload.OnJobCompleted += (int a_hJob, ref ST_GDX_JOB_COMPLETE a_Data) =>
{
	Console.WriteLine($"job complete: {a_Data.SuccessCount} saved, {a_Data.FailCount} failed of {a_Data.TotalFileCount}");
	finished.Set();
};

Console.WriteLine($"start engine: {GridDownload.Initailize()}");
GridDownload.CreateJob(out int hJob, "", Environment.UserName);
foreach (string url in args.Skip(1))
	GridDownload.AddFile(hJob, url, Path.GetFullPath(args[0]), Path.GetFileName(new Uri(url).LocalPath));
Console.CancelKeyPress += (sender, e) =>
{
	// Cancelling the default termination keeps the process alive, so the wait returns and the
	// cleanup below still runs.
	e.Cancel = true;
	Console.WriteLine($"stop job: {GridDownload.StopStop(hJob)}");
	finished.Set();
};
eGDX_RESULT started = GridDownload.StartJob(hJob, false);
Console.WriteLine($"start job: {started}");
if (started == eGDX_RESULT.OK)
	finished.Wait();
GridDownload.DestroyJob(hJob);
Console.WriteLine($"stop engine: {GridDownload.Finalize()}");
return 0;
