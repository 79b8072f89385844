/* A plain stand-in for bssmart.dll, the native disc-burning library that BurningStudioSmart
 * wraps. A burner is a device and is not rebuilt: here a drive is a folder named in the setting
 * BSSMART_DRIVES (a ':'-separated list of folders), its disc is what the folder holds, and
 * burning copies the added files into it. Each context has its own state. Every string it returns
 * is a malloc'd UTF-8 copy that bssmart_FreeString frees. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include "utf16.h"

/* The values of BurningStudioSmart.State, Result, Disc and ProgressType. */
enum { WAIT_FILES_FOLDERS = 0, BURN = 1, ENUM_DRIVES = 2, SELECT_DRIVE = 3, ABORTED = 4, ERROR = 254, DONE = 255 };
enum { OK, NO_FILES_OR_FOLDERS, NO_DRIVES_ENUMERATED, NO_DRIVE_OR_DISC, NO_DRIVE, DISC_NOT_EMPTY, DISC_TOO_SMALL };
enum { DISC_NONE = 0, DISC_DVD = 1 };
enum { PROGRESS_UNKNOWN = 0, PROGRESS_WRITE = 2 };

/* The workflow's four steps in their order, then the state that follows the last. */
#define STEP_COUNT 4
static const int steps[STEP_COUNT + 1] = { WAIT_FILES_FOLDERS, ENUM_DRIVES, SELECT_DRIVE, BURN, DONE };

/* BurningStudioSmart.StateInfo, field for field. */
typedef struct {
	int nSize, nState, nPercent, nStepCount, nCurrentStep, nDiscInDrive, nProject;
	double fCurrentWriteSpeed, fCurrentReadSpeed, fWriteSpeed;
	int64_t nDiscCapacity, nDiscFree;
	int nSecondsElapsed, nSecondsRemaining, nStatus, nProgressType;
} state_info;

typedef struct {
	char *disc_path, *source;
	int64_t size;
} file_entry;

typedef struct {
	char *name, *path, *uri;
} drive;

typedef struct {
	file_entry *files;
	int file_count;
	char **folders;
	int folder_count;
	drive *drives;
	int drive_count;
	char *drive_uri, *error;
	int state, status, written, burning;
} context;

static void free_drives(context *c)
{
	for (int i = 0; i < c->drive_count; i++) {
		free(c->drives[i].name);
		free(c->drives[i].path);
		free(c->drives[i].uri);
	}
	free(c->drives);
	c->drives = NULL;
	c->drive_count = 0;
}

/* Makes every folder that BSSMART_DRIVES names and that exists a drive. */
static void enum_drives(context *c)
{
	free_drives(c);
	const char *setting = getenv("BSSMART_DRIVES");
	char *list = strdup(setting ? setting : ""), *rest;
	for (char *folder = strtok_r(list, ":", &rest); folder; folder = strtok_r(NULL, ":", &rest)) {
		struct stat st;
		if (stat(folder, &st) || !S_ISDIR(st.st_mode))
			continue;
		char *last = strdup(folder);
		drive d = { strdup(basename(last)), strdup(folder), NULL };
		free(last);
		asprintf(&d.uri, "file://%s", folder);
		c->drives = realloc(c->drives, (c->drive_count + 1) * sizeof *c->drives);
		c->drives[c->drive_count++] = d;
	}
	free(list);
}

/* The enumerated drive that SetCurrentDriveURI named, or NULL. */
static drive *chosen_drive(context *c)
{
	for (int i = 0; c->drive_uri && i < c->drive_count; i++)
		if (!strcmp(c->drives[i].uri, c->drive_uri))
			return &c->drives[i];
	return NULL;
}

static void disc_space(const drive *d, int64_t *capacity, int64_t *available)
{
	struct statvfs fs;
	if (statvfs(d->path, &fs))
		return;
	*capacity = (int64_t)fs.f_blocks * fs.f_frsize;
	*available = (int64_t)fs.f_bavail * fs.f_frsize;
}

static int check_drive(context *c)
{
	drive *d = chosen_drive(c);
	if (!d)
		return NO_DRIVE;
	DIR *dir = opendir(d->path);
	if (!dir)
		return NO_DRIVE_OR_DISC;
	int empty = 1;
	for (struct dirent *e; empty && (e = readdir(dir));)
		empty = !strcmp(e->d_name, ".") || !strcmp(e->d_name, "..");
	closedir(dir);
	if (!empty)
		return DISC_NOT_EMPTY;
	int64_t needed = 0, capacity = 0, available = 0;
	for (int i = 0; i < c->file_count; i++)
		needed += c->files[i].size;
	disc_space(d, &capacity, &available);
	return needed > available ? DISC_TOO_SMALL : OK;
}

/* Makes each folder along path, and path itself when whole is set. */
static void make_folders(char *path, int whole)
{
	for (char *p = path + 1; *p; p++) {
		if (*p == '/') {
			*p = 0;
			mkdir(path, 0777);
			*p = '/';
		}
	}
	if (whole)
		mkdir(path, 0777);
}

static int copy_file(const char *from, const char *to)
{
	FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
	char buffer[65536];
	size_t n;
	int ok = out != NULL;
	while (ok && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
		ok = fwrite(buffer, 1, n, out) == n;
	ok = ok && !ferror(in);
	if (out && fclose(out))
		ok = 0;
	if (in)
		fclose(in);
	return ok;
}

/* Writes the folders and files to the chosen drive; gives 0 and sets the error when a copy
 * fails. */
static int burn(context *c)
{
	drive *d = chosen_drive(c);
	char *path;
	c->burning = 1;
	c->written = 0;
	for (int i = 0; i < c->folder_count; i++) {
		asprintf(&path, "%s/%s", d->path, c->folders[i]);
		make_folders(path, 1);
		free(path);
	}
	for (int i = 0; i < c->file_count; i++) {
		file_entry *f = &c->files[i];
		asprintf(&path, "%s/%s", d->path, f->disc_path);
		make_folders(path, 0);
		int ok = copy_file(f->source, path);
		free(path);
		if (!ok) {
			free(c->error);
			asprintf(&c->error, "Could not write %s from %s: %s", f->disc_path, f->source, strerror(errno));
			return 0;
		}
		c->written++;
	}
	return 1;
}

/* The index of state in steps, or -1. */
static int step_index(int state)
{
	for (int i = 0; i <= STEP_COUNT; i++)
		if (steps[i] == state)
			return i;
	return -1;
}

/* Records the step's result and moves on to next when it is OK. */
static int step(context *c, int result, int next)
{
	c->status = result;
	if (result == OK)
		c->state = next;
	return result;
}

context *bssmart_CreateContextObject(void)
{
	context *c = calloc(1, sizeof *c);
	enum_drives(c);
	return c;
}

void bssmart_RemoveFilesAndFolders(context *c)
{
	for (int i = 0; i < c->file_count; i++) {
		free(c->files[i].disc_path);
		free(c->files[i].source);
	}
	for (int i = 0; i < c->folder_count; i++)
		free(c->folders[i]);
	free(c->files);
	free(c->folders);
	c->files = NULL;
	c->folders = NULL;
	c->file_count = c->folder_count = 0;
}

void *bssmart_FreeObject(context *c)
{
	bssmart_RemoveFilesAndFolders(c);
	free_drives(c);
	free(c->drive_uri);
	free(c->error);
	free(c);
	return NULL;
}

int bssmart_AddFile(context *c, const uint16_t *sFile, int64_t nSize, const uint16_t *sSourceFile)
{
	char *disc_path = utf8_from_utf16(sFile), *source = utf8_from_utf16(sSourceFile);
	struct stat st;
	if (!disc_path || !*disc_path || !source || stat(source, &st) || !S_ISREG(st.st_mode)) {
		free(disc_path);
		free(source);
		return 0;
	}
	c->files = realloc(c->files, (c->file_count + 1) * sizeof *c->files);
	c->files[c->file_count++] = (file_entry){ disc_path, source, nSize };
	return 1;
}

int bssmart_AddFolder(context *c, const uint16_t *sFolder)
{
	char *disc_path = utf8_from_utf16(sFolder);
	if (!disc_path || !*disc_path) {
		free(disc_path);
		return 0;
	}
	c->folders = realloc(c->folders, (c->folder_count + 1) * sizeof *c->folders);
	c->folders[c->folder_count++] = disc_path;
	return 1;
}

int bssmart_GetFileCount(context *c)
{
	return c->file_count;
}

int bssmart_GetFolderCount(context *c)
{
	return c->folder_count;
}

char *bssmart_GetFile(context *c, int index)
{
	return index >= 0 && index < c->file_count ? strdup(c->files[index].disc_path) : NULL;
}

char *bssmart_GetFolder(context *c, int index)
{
	return index >= 0 && index < c->folder_count ? strdup(c->folders[index]) : NULL;
}

void bssmart_FreeString(char *p)
{
	free(p);
}

int bssmart_GetState(context *c)
{
	return c->state;
}

int bssmart_GetStateInfo(context *c, state_info *info)
{
	drive *d = chosen_drive(c);
	struct stat st;
	int i = step_index(c->state);
	if (info->nSize != sizeof *info)
		return 0;
	memset(info, 0, sizeof *info);
	info->nSize = sizeof *info;
	info->nState = c->state;
	info->nPercent = c->file_count ? 100 * c->written / c->file_count : c->state == DONE ? 100 : 0;
	info->nStepCount = STEP_COUNT;
	info->nCurrentStep = i < 0 ? 0 : i < STEP_COUNT ? i + 1 : STEP_COUNT;
	info->nDiscInDrive = d && !stat(d->path, &st) ? DISC_DVD : DISC_NONE;
	if (d)
		disc_space(d, &info->nDiscCapacity, &info->nDiscFree);
	info->nStatus = c->status;
	info->nProgressType = c->burning ? PROGRESS_WRITE : PROGRESS_UNKNOWN;
	return 1;
}

void bssmart_EnumDrives(context *c)
{
	enum_drives(c);
}

int bssmart_GetDriveCount(context *c)
{
	return c->drive_count;
}

static drive *drive_at(context *c, int index)
{
	return index >= 0 && index < c->drive_count ? &c->drives[index] : NULL;
}

char *bssmart_GetDriveName(context *c, int nIndex)
{
	drive *d = drive_at(c, nIndex);
	return d ? strdup(d->name) : NULL;
}

char *bssmart_GetDriveURI(context *c, int nIndex)
{
	drive *d = drive_at(c, nIndex);
	return d ? strdup(d->uri) : NULL;
}

char *bssmart_GetDrivePath(context *c, int nIndex)
{
	drive *d = drive_at(c, nIndex);
	return d ? strdup(d->path) : NULL;
}

char *bssmart_GetError(context *c)
{
	return strdup(c->error ? c->error : "");
}

int bssmart_WorkNextStep(context *c)
{
	switch (c->state) {
	case WAIT_FILES_FOLDERS:
		return step(c, c->file_count + c->folder_count ? OK : NO_FILES_OR_FOLDERS, ENUM_DRIVES);
	case ENUM_DRIVES:
		enum_drives(c);
		return step(c, c->drive_count ? OK : NO_DRIVES_ENUMERATED, SELECT_DRIVE);
	case SELECT_DRIVE:
		return step(c, check_drive(c), BURN);
	case BURN:
		if (!chosen_drive(c))
			return step(c, NO_DRIVE, BURN);
		return step(c, OK, burn(c) ? DONE : ERROR);
	default: /* Done, Error and Aborted have no next step. */
		return OK;
	}
}

int bssmart_WorkPrevStep(context *c)
{
	int i = step_index(c->state);
	if (i > 0)
		c->state = steps[i - 1];
	return OK;
}

int bssmart_WorkAbortStep(context *c)
{
	c->state = ABORTED;
	return OK;
}

/* Runs the steps until one fails or the workflow ends. */
int bssmart_Work(context *c)
{
	int result;
	do
		result = bssmart_WorkNextStep(c);
	while (result == OK && c->state != DONE && c->state != ERROR && c->state != ABORTED);
	return result;
}

void bssmart_SetCurrentDriveURI(context *c, const uint16_t *sURI)
{
	free(c->drive_uri);
	c->drive_uri = utf8_from_utf16(sURI);
}
