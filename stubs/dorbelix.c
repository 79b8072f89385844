/* Replaces dorbelix.dll, the native localisation library that DorbeLix wraps. It loads the
 * language files of the folders registered per app ID: UTF-8 text, one key=value a line, where
 * LanguageID, Author and Comment make the header and every other key is a string ID with its
 * text. It keeps the current language and looks up its strings. Every string it returns is a
 * malloc'd UTF-8 copy that DORBELIX_freeWideString frees. */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdio.h>
#include <string.h>
#include "utf16.h"

#define DORBELIX_FAILED -1
#define DORBELIX_OK 0
#define DORBELIX_INVALID_LANGUAGEID 20

typedef struct {
	char *languageID, *appID, *author, *comment;
} file_info;

typedef struct {
	char *key, *value;
} entry;

typedef struct {
	file_info info;
	entry *entries;
	int count;
} lang_file;

typedef struct {
	char *folder, *prefix, *appID;
} registration;

static registration *registrations;
static int registration_count;
static lang_file *files;
static int file_count;
static char *current;

static char *copy(const char *s)
{
	return s ? strdup(s) : NULL;
}

static void free_info(file_info *info)
{
	free(info->languageID);
	free(info->appID);
	free(info->author);
	free(info->comment);
}

static void free_file(lang_file *f)
{
	free_info(&f->info);
	for (int i = 0; i < f->count; i++) {
		free(f->entries[i].key);
		free(f->entries[i].value);
	}
	free(f->entries);
}

/* Adds the file at path to the loaded files, unless it has no LanguageID. */
static void load_file(const char *path, const char *appID)
{
	FILE *in = fopen(path, "r");
	if (!in)
		return;
	lang_file f = { 0 };
	char *line = NULL;
	size_t size = 0;
	while (getline(&line, &size, in) >= 0) {
		line[strcspn(line, "\r\n")] = 0;
		char *value = strchr(line, '=');
		if (!value)
			continue;
		*value++ = 0;
		char **header = !strcmp(line, "LanguageID") ? &f.info.languageID
			: !strcmp(line, "Author") ? &f.info.author
			: !strcmp(line, "Comment") ? &f.info.comment : NULL;
		if (header) {
			free(*header);
			*header = strdup(value);
			continue;
		}
		f.entries = realloc(f.entries, (f.count + 1) * sizeof *f.entries);
		f.entries[f.count++] = (entry){ strdup(line), strdup(value) };
	}
	free(line);
	fclose(in);
	if (!f.info.languageID) {
		free_file(&f);
		return;
	}
	f.info.appID = strdup(appID);
	files = realloc(files, (file_count + 1) * sizeof *files);
	files[file_count++] = f;
}

/* Loads the registered folder's files whose names start with its prefix, in file-name order. */
static int load_folder(const registration *r)
{
	struct dirent **names;
	int n = scandir(r->folder, &names, NULL, alphasort);
	if (n < 0)
		return DORBELIX_FAILED;
	for (int i = 0; i < n; i++) {
		if (!strncmp(names[i]->d_name, r->prefix, strlen(r->prefix))) {
			char *path;
			asprintf(&path, "%s/%s", r->folder, names[i]->d_name);
			load_file(path, r->appID);
			free(path);
		}
		free(names[i]);
	}
	free(names);
	return DORBELIX_OK;
}

/* The file at index among those of appID, or NULL. */
static lang_file *app_file(const uint16_t *appID, int index)
{
	char *app = utf8_from_utf16(appID);
	lang_file *found = NULL;
	for (int i = 0; i < file_count && !found; i++)
		if (!strcmp(files[i].info.appID, app) && index-- == 0)
			found = &files[i];
	free(app);
	return found;
}

int DORBELIX_add(const uint16_t *sLangFolder, const uint16_t *sLangFilePrefix, const uint16_t *sAppID)
{
	registration r = { utf8_from_utf16(sLangFolder), utf8_from_utf16(sLangFilePrefix), utf8_from_utf16(sAppID) };
	if (load_folder(&r) != DORBELIX_OK) {
		free(r.folder);
		free(r.prefix);
		free(r.appID);
		return DORBELIX_FAILED;
	}
	registrations = realloc(registrations, (registration_count + 1) * sizeof *registrations);
	registrations[registration_count++] = r;
	return DORBELIX_OK;
}

int DORBELIX_reload(void)
{
	for (int i = 0; i < file_count; i++)
		free_file(&files[i]);
	file_count = 0;
	for (int i = 0; i < registration_count; i++)
		load_folder(&registrations[i]);
	return DORBELIX_OK;
}

int DORBELIX_setCurrentLanguage(const uint16_t *sLanguageID)
{
	char *id = utf8_from_utf16(sLanguageID);
	for (int i = 0; i < file_count; i++) {
		if (!strcmp(files[i].info.languageID, id)) {
			free(current);
			current = id;
			return DORBELIX_OK;
		}
	}
	free(id);
	return DORBELIX_INVALID_LANGUAGEID;
}

char *DORBELIX_getCurrentLanguage(void)
{
	return strdup(current ? current : "");
}

int DORBELIX_getLanguageCount(const uint16_t *sAppID)
{
	char *app = utf8_from_utf16(sAppID);
	int n = 0;
	for (int i = 0; i < file_count; i++)
		n += !strcmp(files[i].info.appID, app);
	free(app);
	return n;
}

char *DORBELIX_getLanguage(const uint16_t *sAppID, int index)
{
	lang_file *f = app_file(sAppID, index);
	return f ? strdup(f->info.languageID) : NULL;
}

/* A handle with its own copies of the file's header, so that it outlives a reload. */
file_info *DORBELIX_getLanguageFile(const uint16_t *sAppID, int index)
{
	lang_file *f = app_file(sAppID, index);
	if (!f)
		return NULL;
	file_info *info = malloc(sizeof *info);
	*info = (file_info){ copy(f->info.languageID), copy(f->info.appID), copy(f->info.author), copy(f->info.comment) };
	return info;
}

char *DORBELIX_FILE_getLanguageID(file_info *instance)
{
	return instance ? copy(instance->languageID) : NULL;
}

char *DORBELIX_FILE_getAppID(file_info *instance)
{
	return instance ? copy(instance->appID) : NULL;
}

char *DORBELIX_FILE_getAuthor(file_info *instance)
{
	return instance ? copy(instance->author) : NULL;
}

char *DORBELIX_FILE_getComment(file_info *instance)
{
	return instance ? copy(instance->comment) : NULL;
}

void DORBELIX_freeEvmeNexFile(file_info *instance)
{
	if (instance)
		free_info(instance);
	free(instance);
}

/* The text of sID in the files of the current language, else a copy of sDefault. */
char *DORBELIX_getLocalString(const uint16_t *sID, const uint16_t *sDefault)
{
	char *id = utf8_from_utf16(sID), *text = NULL;
	for (int i = 0; current && i < file_count && !text; i++) {
		if (strcmp(files[i].info.languageID, current))
			continue;
		for (int j = 0; j < files[i].count && !text; j++)
			if (!strcmp(files[i].entries[j].key, id))
				text = strdup(files[i].entries[j].value);
	}
	free(id);
	return text ? text : utf8_from_utf16(sDefault);
}

void DORBELIX_freeWideString(char *pString)
{
	free(pString);
}
