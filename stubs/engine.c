/*
 * Stand-in for the download engine BratetoDownloaderNC_R.dll, which can't be had here.
 * It exports only the GridDown_* entry points that GridDownload calls, does the transfers for
 * real with libcurl (http(s) and file:// URLs) on threads of its own, and reports them through
 * the one callback. Built as libBratetoDownloaderNC_R.dll.so, the name .NET looks for on Linux.
 * There are no peers and no report server here: the upload flag, the download type and the
 * report domain and port are kept and not used.
 */
#define _GNU_SOURCE
#include <curl/curl.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

typedef unsigned long long u64;
typedef long long i64;

/* Numbering as in define.cs: each list counts up from 0x200. */
enum { OK = 0x200, ERROR_URL, ERROR_DIR, ERROR_STARTED, ERROR_STOPED, FAIL, ALREADY_INITIALIZED, ERROR_UNPLUGED, ERROR_INVALIDFILESIZE, ERROR_DOWNLOADPATH };
enum { MSG_NULL = 0x200, JOB_INITIALIZE, JOB_PROGRESS, JOB_FILE_COMPLETE, JOB_COMPLETE, JOB_ERROR, ENGINE_UPDATE_INIT, ENGINE_UPDATE_PROGRESS, ENGINE_UPDATE_COMPLETE, ENGINE_UPDATE_FAIL,
	DATA_DOWNLOAD_COMPLETE, DATA_DOWNLOAD_FAIL, RESUME, FILESIZECHECK_COMPLETE, FILESIZECHECK_FAIL, ENGINE_DIRCREATE_FAIL, DOWNLOAD_DIRCREATE_FAIL, DATA_DOWNLOAD_PROGRESS };
enum { ERR_NONE = 0x200, DISKFULL, TAGFILEDOWNLOADFAIL, NETWORK_UNPLUGED, NETWORK_RECOVERY, DOWNLOAD_FAIL };
enum { FIREWALL_NOTSET, FIREWALL_BLOCK, FIREWALL_ALLOW, FIREWALL_ERROR };
#define MULTI_URL_ACTIVE 0x10

/* The structs of define.cs, field for field. The update's INITIALIZE struct is the start of its PROGRESS one. */
typedef struct { char FileURL[1024]; u64 FileSize, ReceivedSize; } ST_UPDATE;
typedef struct { unsigned FileCount; u64 TotalSize; } ST_JOB_INITIALIZE;
typedef struct {
	u64 FileTotalSize, FileRecvSize;
	int TotalFileCount, CompleteFileCount, SpeedBytePerSec;
	u64 ProgressSec, RemainSec;
	int Percent, CurrentFileIndex;
	u64 CurrentFileSize, CurrentFileCompleteSize, CurrentFileReceiveSpeed, CurrentFileRemainderSec;
	int CurrentFilePercent;
	char CurrentFileName[66];
} ST_JOB_PROGRESSEX;
typedef struct { int TotalFileCount, CompleteFileCount; char FileInfo[1024]; } ST_JOB_FILE_COMPLETE;
typedef struct { int TotalFileCount, SuccessCount, FailCount; } ST_JOB_COMPLETE;
typedef struct { int ErrorType; char *DetailInfo; } ST_JOB_ERROR_DLL;
typedef struct { void *Buffer; u64 TotalSize; } ST_DOWNLOAD_DATA_DLL;
typedef struct { u64 TotalSize, ReceivedSize; } ST_DOWNLOAD_DATA_PROGRESS;
typedef struct { int type; char detail[2048]; } job_error;

typedef void (*grid_callback)(int msg, int job, int user_data);

/* A thread of the engine's: run is what the caller sees, stop cuts the work and its messages. */
typedef struct { pthread_t thread; int joinable; volatile int run, stop; } worker;

typedef struct source { char *url; int type; struct source *next; } source;
typedef struct file { char *dir, *name; i64 size; int type; source *sources; struct file *next; } file;
typedef struct job {
	int handle, ask, answer, apply_all, upload, index, completed, failed;
	char *nation, *account;
	file *files, *current;
	int file_count;
	i64 total, done_bytes, fetched;
	struct timeval started, file_started;
	worker w;
	struct job *next;
} job;

/* One transfer: into fp from the offset, or into memory; progress is told each time the count grows. */
typedef struct xfer {
	const char *url;
	FILE *fp;
	i64 from, size, last;
	char *mem;
	size_t len;
	volatile int *stop;
	void (*progress)(struct xfer *x, i64 total, i64 now);
	void *ctx;
	char err[CURL_ERROR_SIZE];
} xfer;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t answered = PTHREAD_COND_INITIALIZER;
static grid_callback callback;
static int user_data, initialized, last_handle, local_port, report_port, check_count;
static char config_name[256], report_domain[256], update_url[1024], engine_name[256];
static char **checks;
static job *jobs;
static worker size_worker, data_worker, update_worker;

/* The message being delivered on this thread, which the GridDown_Get...Data calls answer with. */
static __thread int cur_msg, cur_job;
static __thread const void *cur_data;

#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

static void deliver(int msg, int handle, const void *data)
{
	LOCK;
	grid_callback cb = callback;
	int ud = user_data;
	UNLOCK;
	cur_msg = msg, cur_job = handle, cur_data = data;
	if (cb)
		cb(msg, handle, ud);
	cur_msg = 0, cur_data = 0;
}

static void post(worker *w, int msg, int handle, const void *data)
{
	if (!w->stop)
		deliver(msg, handle, data);
}

static int take(int msg, int handle, void *out, size_t len)
{
	if (cur_msg != msg || cur_job != handle || !out)
		return FAIL;
	memcpy(out, cur_data, len);
	return OK;
}

/* Joins the worker's last thread, unless that is the calling one (a stop from inside its own callback). */
static void reap(worker *w)
{
	if (w->joinable && !pthread_equal(w->thread, pthread_self()))
		pthread_join(w->thread, 0), w->joinable = 0;
}

static void launch(worker *w, void *(*fn)(void *), void *arg)
{
	reap(w);
	w->stop = 0;
	w->joinable = !pthread_create(&w->thread, 0, fn, arg);
}

static int halt(worker *w)
{
	LOCK;
	int r = w->run ? OK : ERROR_STOPED;
	w->stop = 1, w->run = 0;
	pthread_cond_broadcast(&answered);
	UNLOCK;
	reap(w);
	return r;
}

/* Ends a run that was not stopped, so that its last message can start the next one. */
static void finish(worker *w)
{
	LOCK;
	if (!w->stop)
		w->run = 0;
	UNLOCK;
}

static char *copy(const char *s)
{
	return strdup(s ? s : "");
}

static size_t on_write(char *data, size_t size, size_t count, void *arg)
{
	xfer *x = arg;
	size *= count;
	if (x->fp)
		return fwrite(data, 1, size, x->fp);
	char *mem = realloc(x->mem, x->len + size + 1);
	if (!mem)
		return 0;
	memcpy(mem + x->len, data, size);
	x->mem = mem, x->len += size;
	return size;
}

static int on_progress(void *arg, curl_off_t total, curl_off_t now, curl_off_t up_total, curl_off_t up_now)
{
	xfer *x = arg;
	if (!*x->stop && x->progress && now != x->last)
		x->last = now, x->progress(x, total, now);
	return *x->stop;
}

/* Fetches x->url (with head_only, only its size, into x->size); an HTTP answer of 400 or above fails. */
static CURLcode transfer(xfer *x, int head_only)
{
	CURL *c = curl_easy_init();
	curl_off_t size = -1;
	x->err[0] = 0, x->last = -1;
	curl_easy_setopt(c, CURLOPT_URL, x->url);
	curl_easy_setopt(c, CURLOPT_FAILONERROR, 1L);
	curl_easy_setopt(c, CURLOPT_FOLLOWLOCATION, 1L);
	curl_easy_setopt(c, CURLOPT_NOSIGNAL, 1L);
	curl_easy_setopt(c, CURLOPT_NOBODY, (long)head_only);
	curl_easy_setopt(c, CURLOPT_RESUME_FROM_LARGE, (curl_off_t)x->from);
	curl_easy_setopt(c, CURLOPT_WRITEFUNCTION, on_write);
	curl_easy_setopt(c, CURLOPT_WRITEDATA, x);
	curl_easy_setopt(c, CURLOPT_NOPROGRESS, 0L);
	curl_easy_setopt(c, CURLOPT_XFERINFOFUNCTION, on_progress);
	curl_easy_setopt(c, CURLOPT_XFERINFODATA, x);
	curl_easy_setopt(c, CURLOPT_ERRORBUFFER, x->err);
	CURLcode r = curl_easy_perform(c);
	curl_easy_getinfo(c, head_only ? CURLINFO_CONTENT_LENGTH_DOWNLOAD_T : CURLINFO_SIZE_DOWNLOAD_T, &size);
	x->size = r ? -1 : size;
	if (r && !x->err[0])
		snprintf(x->err, sizeof x->err, "%s", curl_easy_strerror(r));
	curl_easy_cleanup(c);
	return r;
}

static i64 size_of(const char *url, volatile int *stop)
{
	xfer x = { .url = url, .stop = stop };
	transfer(&x, 1);
	return x.size;
}

/* Creates the folder with its parents; 0 when it stands. */
static int make_dirs(const char *path)
{
	char *p = copy(path);
	struct stat st;
	for (char *s = p + 1; *s; s++)
		if (*s == '/')
			*s = 0, mkdir(p, 0777), *s = '/';
	mkdir(p, 0777);
	free(p);
	return stat(path, &st) || !S_ISDIR(st.st_mode);
}

/* Where the job with that handle is linked in the list (a null link when there is none). */
static job **slot(int handle)
{
	job **p = &jobs;
	while (*p && (*p)->handle != handle)
		p = &(*p)->next;
	return p;
}

static job *find(int handle)
{
	return *slot(handle);
}

static double since(struct timeval *t)
{
	struct timeval now;
	gettimeofday(&now, 0);
	return now.tv_sec - t->tv_sec + (now.tv_usec - t->tv_usec) / 1e6;
}

static void job_progress(xfer *x, i64 total, i64 now)
{
	job *j = x->ctx;
	ST_JOB_PROGRESSEX p = { 0 };
	double job_secs = since(&j->started), file_secs = since(&j->file_started);
	i64 got = x->from + now, size = total > 0 ? x->from + total : j->current->size;
	if (size < got)
		size = got;
	p.FileRecvSize = j->done_bytes + got;
	p.FileTotalSize = j->total > (i64)p.FileRecvSize ? (u64)j->total : p.FileRecvSize;
	p.TotalFileCount = j->file_count;
	p.CompleteFileCount = j->completed;
	p.SpeedBytePerSec = job_secs > 0 ? (j->fetched + now) / job_secs : 0;
	p.ProgressSec = job_secs;
	p.RemainSec = p.SpeedBytePerSec ? (p.FileTotalSize - p.FileRecvSize) / p.SpeedBytePerSec : 0;
	p.Percent = p.FileTotalSize ? p.FileRecvSize * 100 / p.FileTotalSize : 100;
	p.CurrentFileIndex = j->index;
	p.CurrentFileSize = size;
	p.CurrentFileCompleteSize = got;
	p.CurrentFileReceiveSpeed = file_secs > 0 ? now / file_secs : 0;
	p.CurrentFileRemainderSec = p.CurrentFileReceiveSpeed ? (size - got) / p.CurrentFileReceiveSpeed : 0;
	p.CurrentFilePercent = size ? got * 100 / size : 100;
	snprintf(p.CurrentFileName, sizeof p.CurrentFileName, "%s", j->current->name);
	post(&j->w, JOB_PROGRESS, j->handle, &p);
}

/* Whether to carry on from an existing .part: asked through RESUME when the job was given SetResumeAsk. */
static int ask_resume(job *j)
{
	LOCK;
	if (j->ask && j->apply_all < 0) {
		j->answer = -1;
		UNLOCK;
		post(&j->w, RESUME, j->handle, 0);
		LOCK;
		while (j->answer < 0 && !j->w.stop)
			pthread_cond_wait(&answered, &mu);
	}
	int resume = !j->ask || (j->apply_all < 0 ? j->answer : j->apply_all);
	UNLOCK;
	return resume;
}

/* Downloads one file to Dir/FileName.part, trying its ACTIVE sources and then its SPARE ones, and renames it when whole. */
static void get_file(job *j, file *f)
{
	char *path, *part;
	struct stat st;
	xfer x = { .url = f->sources->url, .stop = &j->w.stop, .progress = job_progress, .ctx = j };
	int ok = 0, resume;
	if (make_dirs(f->dir)) {
		j->failed++;
		post(&j->w, DOWNLOAD_DIRCREATE_FAIL, j->handle, 0);
		return;
	}
	asprintf(&path, "%s/%s", f->dir, f->name);
	asprintf(&part, "%s.part", path);
	resume = stat(part, &st) == 0 && ask_resume(j);
	x.from = resume ? st.st_size : 0;
	j->current = f;
	gettimeofday(&j->file_started, 0);
	if (!(x.fp = fopen(part, resume ? "ab" : "wb")))
		snprintf(x.err, sizeof x.err, "%s: cannot be written", part);
	for (int pass = 0; pass < 2 && x.fp && !ok && !j->w.stop; pass++)
		for (source *s = f->sources; s && !ok && !j->w.stop; s = s->next)
			if ((s->type == MULTI_URL_ACTIVE) != pass) {
				x.url = s->url;
				fflush(x.fp), ftruncate(fileno(x.fp), x.from);
				CURLcode r = transfer(&x, 0);
				if (r == CURLE_RANGE_ERROR) /* the server can't resume: start over */
					x.from = 0, ftruncate(fileno(x.fp), 0), r = transfer(&x, 0);
				ok = !r;
			}
	if (x.fp)
		fclose(x.fp);
	if (j->w.stop)
		; /* stopped: the .part stays, and no message follows */
	else if (ok && !rename(part, path)) {
		j->fetched += x.size;
		f->size = x.from + x.size;
		job_progress(&x, 0, x.size);
		j->done_bytes += f->size;
		ST_JOB_FILE_COMPLETE d = { j->file_count, ++j->completed };
		snprintf(d.FileInfo, sizeof d.FileInfo, "%s", path);
		post(&j->w, JOB_FILE_COMPLETE, j->handle, &d);
	} else {
		job_error e = { DOWNLOAD_FAIL };
		snprintf(e.detail, sizeof e.detail, "%s: %s", x.url, x.err);
		j->failed++;
		post(&j->w, JOB_ERROR, j->handle, &e);
	}
	free(path);
	free(part);
}

static void *run_job(void *arg)
{
	job *j = arg;
	ST_JOB_INITIALIZE init = { j->file_count, 0 };
	gettimeofday(&j->started, 0);
	j->completed = j->failed = j->index = 0, j->done_bytes = j->fetched = 0;
	for (file *f = j->files; f; f = f->next) {
		for (source *s = f->sources; s && f->size < 0; s = s->next)
			f->size = size_of(s->url, &j->w.stop);
		init.TotalSize += f->size > 0 ? f->size : 0;
	}
	j->total = init.TotalSize;
	post(&j->w, JOB_INITIALIZE, j->handle, &init);
	for (file *f = j->files; f && !j->w.stop; f = f->next, j->index++)
		get_file(j, f);
	ST_JOB_COMPLETE done = { j->file_count, j->completed, j->failed };
	finish(&j->w);
	post(&j->w, JOB_COMPLETE, j->handle, &done);
	return 0;
}

/* Stands in for the engine's self-update: fetches SetSDKInfo's update URL into the engine's folder. */
static void update_progress(xfer *x, i64 total, i64 now)
{
	ST_UPDATE *u = x->ctx;
	u->ReceivedSize = now;
	post(&update_worker, ENGINE_UPDATE_PROGRESS, 0, u);
}

static void *run_update(void *arg)
{
	ST_UPDATE u = { 0 };
	xfer x = { .url = u.FileURL, .stop = &update_worker.stop, .progress = update_progress, .ctx = &u };
	char *path, *name;
	int msg = ENGINE_UPDATE_FAIL;
	snprintf(u.FileURL, sizeof u.FileURL, "%s", update_url);
	name = strrchr(u.FileURL, '/');
	asprintf(&path, "%s/%s", engine_name, name ? name + 1 : u.FileURL);
	if (make_dirs(engine_name))
		msg = ENGINE_DIRCREATE_FAIL;
	else if ((i64)(u.FileSize = size_of(u.FileURL, x.stop)) >= 0) {
		post(&update_worker, ENGINE_UPDATE_INIT, 0, &u);
		if ((x.fp = fopen(path, "wb"))) {
			if (!transfer(&x, 0))
				msg = ENGINE_UPDATE_COMPLETE;
			fclose(x.fp);
		}
		if (msg != ENGINE_UPDATE_COMPLETE)
			unlink(path);
	}
	free(path);
	finish(&update_worker);
	post(&update_worker, msg, 0, 0);
	return 0;
}

static void *run_size_check(void *arg)
{
	i64 total = 0, size = 0;
	for (int i = 0; i < check_count && size >= 0; i++)
		if ((size = size_of(checks[i], &size_worker.stop)) >= 0)
			total += size;
	LOCK;
	while (check_count)
		free(checks[--check_count]);
	UNLOCK;
	finish(&size_worker);
	post(&size_worker, size < 0 ? FILESIZECHECK_FAIL : FILESIZECHECK_COMPLETE, 0, &total);
	return 0;
}

static void data_progress(xfer *x, i64 total, i64 now)
{
	ST_DOWNLOAD_DATA_PROGRESS p = { total > 0 ? total : 0, now };
	post(&data_worker, DATA_DOWNLOAD_PROGRESS, 0, &p);
}

static void *run_data(void *url)
{
	xfer x = { .url = url, .stop = &data_worker.stop, .progress = data_progress };
	CURLcode r = transfer(&x, 0);
	ST_DOWNLOAD_DATA_DLL d = { x.mem, x.len };
	finish(&data_worker);
	post(&data_worker, r ? DATA_DOWNLOAD_FAIL : DATA_DOWNLOAD_COMPLETE, 0, &d);
	free(x.mem);
	free(url);
	return 0;
}

/* Stops the job's thread and frees it; the job is already out of the list. */
static void end_job(job *j)
{
	halt(&j->w);
	for (file *f = j->files, *next_file; f; f = next_file) {
		for (source *s = f->sources, *next; s; s = next)
			next = s->next, free(s->url), free(s);
		next_file = f->next;
		free(f->dir), free(f->name), free(f);
	}
	free(j->nation), free(j->account), free(j);
}

/* Window handle and admin rights have no meaning here. */
int GridDown_InitializeEX(int window, grid_callback cb, int data, int run_admin)
{
	LOCK;
	int r = initialized ? ALREADY_INITIALIZED : OK;
	if (r == OK) {
		curl_global_init(CURL_GLOBAL_ALL);
		initialized = 1, callback = cb, user_data = data;
		update_worker.run = update_url[0] && engine_name[0];
	}
	UNLOCK;
	if (r == OK && update_worker.run)
		launch(&update_worker, run_update, 0);
	return r;
}

int GridDown_Finalize(void)
{
	LOCK;
	job *j = jobs, *next;
	int r = initialized ? OK : FAIL;
	jobs = 0, initialized = 0;
	UNLOCK;
	halt(&size_worker), halt(&data_worker), halt(&update_worker);
	for (; j; j = next)
		next = j->next, end_job(j);
	LOCK;
	callback = 0;
	UNLOCK;
	return r;
}

int GridDown_SetConfig(const char *name)
{
	snprintf(config_name, sizeof config_name, "%s", name ? name : "");
	return OK;
}

int GridDown_SetSDKInfo(int port, const char *domain, int domain_port, const char *url, const char *engine)
{
	LOCK;
	local_port = port, report_port = domain_port;
	snprintf(report_domain, sizeof report_domain, "%s", domain ? domain : "");
	snprintf(update_url, sizeof update_url, "%s", url ? url : "");
	snprintf(engine_name, sizeof engine_name, "%s", engine ? engine : "");
	UNLOCK;
	return OK;
}

int GridDown_GetFireWallState(void)
{
	struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(local_port) };
	if (!local_port)
		return FIREWALL_NOTSET;
	int s = socket(AF_INET, SOCK_STREAM, 0);
	if (s < 0)
		return FIREWALL_ERROR;
	int r = bind(s, (struct sockaddr *)&a, sizeof a) || listen(s, 1) ? FIREWALL_BLOCK : FIREWALL_ALLOW;
	close(s);
	return r;
}

int GridDown_CheckExecutableEnvironment(int allow_uac)
{
	return geteuid() == 0 || allow_uac ? OK : FAIL;
}

int GridDown_CreateJobExV2(int *handle, const char *nation, const char *account)
{
	LOCK;
	job *j = initialized ? calloc(1, sizeof *j) : 0;
	if (j) {
		j->handle = *handle = ++last_handle;
		j->nation = copy(nation), j->account = copy(account);
		j->next = jobs, jobs = j;
	}
	UNLOCK;
	return j ? OK : FAIL;
}

int GridDown_DestroyJob(int handle)
{
	LOCK;
	job **p = slot(handle), *j = *p;
	if (j)
		*p = j->next;
	UNLOCK;
	if (j)
		end_job(j);
	return j ? OK : FAIL;
}

int GridDown_SetResumeAsk(int handle)
{
	LOCK;
	job *j = find(handle);
	if (j)
		j->ask = 1;
	UNLOCK;
	return j ? OK : FAIL;
}

int GridDown_SetResume(int handle, int resume, int apply_all)
{
	LOCK;
	job *j = find(handle);
	if (j) {
		j->answer = !!resume;
		if (apply_all)
			j->apply_all = !!resume;
		pthread_cond_broadcast(&answered);
	}
	UNLOCK;
	return j ? OK : FAIL;
}

int GridDown_AddFile(int handle, const char *url, const char *dir, const char *name, i64 size, int download_type, int multi_url_type)
{
	if (!url || !*url)
		return ERROR_URL;
	if (!dir || !*dir)
		return ERROR_DIR;
	if (!name || !*name)
		return ERROR_DOWNLOADPATH;
	LOCK;
	job *j = find(handle);
	int r = !j ? FAIL : j->w.run ? ERROR_STARTED : OK;
	if (r == OK) {
		file **f = &j->files;
		source **s;
		while (*f && (strcmp((*f)->dir, dir) || strcmp((*f)->name, name)))
			f = &(*f)->next;
		if (!*f) {
			*f = calloc(1, sizeof **f);
			(*f)->dir = copy(dir), (*f)->name = copy(name), (*f)->size = size, (*f)->type = download_type;
			j->file_count++;
		}
		for (s = &(*f)->sources; *s; s = &(*s)->next)
			;
		*s = calloc(1, sizeof **s);
		(*s)->url = copy(url), (*s)->type = multi_url_type;
	}
	UNLOCK;
	return r;
}

int GridDown_StartJob(int handle, int use_upload)
{
	LOCK;
	job *j = find(handle);
	int r = !j || !j->files ? FAIL : j->w.run ? ERROR_STARTED : OK;
	if (r == OK)
		j->w.run = 1, j->upload = use_upload, j->apply_all = -1;
	UNLOCK;
	if (r == OK)
		launch(&j->w, run_job, j);
	return r;
}

int GridDown_StopJob(int handle)
{
	LOCK;
	job *j = find(handle);
	UNLOCK;
	return j ? halt(&j->w) : FAIL;
}

int GridDown_DeleteFiles(int handle, int delete_completed)
{
	LOCK;
	job *j = find(handle);
	int r = !j ? FAIL : j->w.run ? ERROR_STARTED : OK;
	for (file *f = r == OK ? j->files : 0; f; f = f->next) {
		char *part;
		asprintf(&part, "%s/%s.part", f->dir, f->name);
		unlink(part);
		if (delete_completed)
			part[strlen(part) - 5] = 0, unlink(part);
		free(part);
	}
	UNLOCK;
	return r;
}

int GridDown_AddFileSizeCheck(const char *url)
{
	if (!url || !*url)
		return ERROR_URL;
	LOCK;
	int r = !initialized ? FAIL : size_worker.run ? ERROR_STARTED : OK;
	if (r == OK) {
		checks = realloc(checks, (check_count + 1) * sizeof *checks);
		checks[check_count++] = copy(url);
	}
	UNLOCK;
	return r;
}

int GridDown_StartFileSizeCheck(void)
{
	LOCK;
	int r = size_worker.run ? ERROR_STARTED : !initialized || !check_count ? FAIL : OK;
	size_worker.run |= r == OK;
	UNLOCK;
	if (r == OK)
		launch(&size_worker, run_size_check, 0);
	return r;
}

int GridDown_StopFileSizeCheck(void)
{
	return halt(&size_worker);
}

int GridDown_StartDownloadData(const char *url)
{
	if (!url || !*url)
		return ERROR_URL;
	LOCK;
	int r = !initialized ? FAIL : data_worker.run ? ERROR_STARTED : OK;
	data_worker.run |= r == OK;
	UNLOCK;
	if (r == OK)
		launch(&data_worker, run_data, copy(url));
	return r;
}

int GridDown_StopDownloadData(void)
{
	return halt(&data_worker);
}

int GridDown_GetEngineUpdateInitializeData(ST_UPDATE *out)
{
	return take(ENGINE_UPDATE_INIT, 0, out, offsetof(ST_UPDATE, ReceivedSize));
}

int GridDown_GetEngineUpdateProgressData(ST_UPDATE *out)
{
	return take(ENGINE_UPDATE_PROGRESS, 0, out, sizeof *out);
}

int GridDown_GetInitializeData(int handle, ST_JOB_INITIALIZE *out)
{
	return take(JOB_INITIALIZE, handle, out, sizeof *out);
}

int GridDown_GetProgressDataEx(int handle, ST_JOB_PROGRESSEX *out)
{
	return take(JOB_PROGRESS, handle, out, sizeof *out);
}

int GridDown_GetFileCompleteData(int handle, ST_JOB_FILE_COMPLETE *out)
{
	return take(JOB_FILE_COMPLETE, handle, out, sizeof *out);
}

int GridDown_GetJobCompleteData(int handle, ST_JOB_COMPLETE *out)
{
	return take(JOB_COMPLETE, handle, out, sizeof *out);
}

/* The detail's length counts its terminator. */
int GridDown_GetErrorDetailLen(int handle, int *len)
{
	job_error e;
	int r = take(JOB_ERROR, handle, &e, sizeof e);
	if (r == OK)
		*len = strlen(e.detail) + 1;
	return r;
}

int GridDown_GetErrorData(int handle, ST_JOB_ERROR_DLL *out)
{
	job_error e;
	int r = take(JOB_ERROR, handle, &e, sizeof e);
	if (r == OK)
		out->ErrorType = e.type;
	if (r == OK && out->DetailInfo)
		strcpy(out->DetailInfo, e.detail);
	return r;
}

int GridDown_GetDownloadDataLen(u64 *len)
{
	ST_DOWNLOAD_DATA_DLL d;
	int r = take(DATA_DOWNLOAD_COMPLETE, 0, &d, sizeof d);
	if (r == OK)
		*len = d.TotalSize;
	return r;
}

int GridDown_GetDownloadData(ST_DOWNLOAD_DATA_DLL *out)
{
	ST_DOWNLOAD_DATA_DLL d;
	int r = take(DATA_DOWNLOAD_COMPLETE, 0, &d, sizeof d);
	if (r == OK && out->Buffer && d.TotalSize)
		memcpy(out->Buffer, d.Buffer, d.TotalSize);
	return r;
}

int GridDown_GetDownloadDataProgress(ST_DOWNLOAD_DATA_PROGRESS *out)
{
	return take(DATA_DOWNLOAD_PROGRESS, 0, out, sizeof *out);
}

int GridDown_GetCheckedFileTotalSize(i64 *total)
{
	return take(FILESIZECHECK_COMPLETE, 0, total, sizeof *total);
}
