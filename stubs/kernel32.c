/*
 * Stand-in for Windows' kernel32.dll under Mono on Linux (built as libkernel32.so): only the two
 * ini calls that edkoko.Cfg makes, GetPrivateProfileString and WritePrivateProfileString, on a
 * real ini file of "[section]" and "key=value" lines (UTF-8 on disk). Mono passes the strings of
 * CharSet.Unicode as UTF-16.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t wchar16;

static size_t wlen(const wchar16 *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

static char *convert(const char *to, const char *from, const char *in, size_t inlen, size_t *outlen)
{
	iconv_t cd = iconv_open(to, from);
	size_t size = inlen * 2 + 4, left = size;
	char *out = calloc(1, size), *p = out, *src = (char *)in;
	iconv(cd, &src, &inlen, &p, &left);
	iconv_close(cd);
	*outlen = size - left;
	return out;
}

static char *to_utf8(const wchar16 *s)
{
	size_t n;
	return s ? convert("UTF-8", "UTF-16LE", (const char *)s, wlen(s) * 2, &n) : NULL;
}

static char *trim(char *s)
{
	char *e = s + strlen(s);
	while (isspace((unsigned char)*s))
		s++;
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

/* Reads the file into lines; returns the count. */
static int read_lines(const char *path, char ***lines)
{
	FILE *f = fopen(path, "r");
	char buf[4096];
	int n = 0;
	*lines = NULL;
	if (!f)
		return 0;
	while (fgets(buf, sizeof buf, f)) {
		buf[strcspn(buf, "\r\n")] = 0;
		*lines = realloc(*lines, sizeof(char *) * (n + 1));
		(*lines)[n++] = strdup(buf);
	}
	fclose(f);
	return n;
}

static void free_lines(char **lines, int n)
{
	while (n > 0)
		free(lines[--n]);
	free(lines);
}

/* Is the line the header of the section? */
static int is_section(const char *line, const char *section)
{
	char *copy = strdup(line), *s = trim(copy), *e = s + strlen(s);
	int result = *s == '[' && e > s + 1 && e[-1] == ']';
	if (result) {
		e[-1] = 0;
		result = section ? strcasecmp(trim(s + 1), section) == 0 : 1;
	}
	free(copy);
	return result;
}

/* The value of the line when it holds the key, else NULL; free it. */
static char *key_value(const char *line, const char *key)
{
	char *copy = strdup(line), *eq = strchr(copy, '='), *result = NULL;
	if (eq) {
		*eq = 0;
		if (strcasecmp(trim(copy), key) == 0)
			result = strdup(trim(eq + 1));
	}
	free(copy);
	return result;
}

/* Line index of the key in the section, or -1; *end gets the line after the section's last entry, or -1. */
static int find_key(char **lines, int n, const char *section, const char *key, int *end)
{
	int in = 0, i;
	*end = -1;
	for (i = 0; i < n; i++) {
		char *value;
		if (is_section(lines[i], NULL)) {
			if (in)
				return -1;
			in = is_section(lines[i], section);
			if (in)
				*end = i + 1;
			continue;
		}
		if (!in)
			continue;
		if (lines[i][strspn(lines[i], " \t")])
			*end = i + 1;
		if ((value = key_value(lines[i], key))) {
			free(value);
			return i;
		}
	}
	return -1;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
	wchar16 *ret, int size, const wchar16 *file)
{
	char *s = to_utf8(section), *k = to_utf8(key), *path = to_utf8(file), *value = NULL, **lines;
	int n = read_lines(path, &lines), end, i, count = 0;
	wchar16 *w = NULL;
	size_t bytes = 0;
	if (s && k && (i = find_key(lines, n, s, k, &end)) >= 0)
		value = key_value(lines[i], k);
	if (value) {
		w = (wchar16 *)convert("UTF-16LE", "UTF-8", value, strlen(value), &bytes);
	} else if (def) {
		bytes = wlen(def) * 2;
		w = malloc(bytes + 2);
		memcpy(w, def, bytes);
	}
	if (size > 0) {
		count = (int)(bytes / 2);
		if (count > size - 1)
			count = size - 1;
		if (w)
			memcpy(ret, w, count * 2);
		ret[count] = 0;
	}
	free(w);
	free(value);
	free_lines(lines, n);
	free(s);
	free(k);
	free(path);
	return count;
}

long WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *value,
	const wchar16 *file)
{
	char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value), *path = to_utf8(file), **lines;
	int n = read_lines(path, &lines), end, at, i;
	long result = 0;
	FILE *f;
	if (s && k && v && (f = fopen(path, "w"))) {
		at = find_key(lines, n, s, k, &end);
		for (i = 0; i < n; i++) {
			if (i == end && at < 0)
				fprintf(f, "%s=%s\n", k, v);
			if (i == at)
				fprintf(f, "%s=%s\n", k, v);
			else
				fprintf(f, "%s\n", lines[i]);
		}
		if (end < 0)
			fprintf(f, "[%s]\n%s=%s\n", s, k, v);
		else if (end == n && at < 0)
			fprintf(f, "%s=%s\n", k, v);
		result = fclose(f) == 0;
	}
	free_lines(lines, n);
	free(s);
	free(k);
	free(v);
	free(path);
	return result;
}
