/*
 * Stand-in for WireGuard's Windows tunnel service library (tunnel.dll), which this machine does
 * not have. Built as a Linux shared library named tunnel.dll. WireGuardTunnelService reads the
 * WireGuard config at the UTF-16 path it is given, reports its interface and each peer, and
 * returns false for a missing or malformed config (no [Interface] with a PrivateKey). It brings
 * no tunnel up.
 */
#include <stdio.h>
#include <string.h>
#include <ctype.h>
#include <uchar.h>

/* UTF-16 to UTF-8, for characters of the Basic Multilingual Plane. */
static void to_utf8(const char16_t *in, char *out, size_t size)
{
	size_t n = 0;
	for (; *in && n + 4 < size; in++) {
		unsigned c = *in;
		if (c < 0x80) {
			out[n++] = (char)c;
		} else if (c < 0x800) {
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

static char *trim(char *s)
{
	char *end;
	while (isspace((unsigned char)*s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = 0;
	return s;
}

/* Splits "Key = Value" in place; returns 0 when the line has no '='. */
static int key_value(char *line, char **key, char **value)
{
	char *eq = strchr(line, '=');
	if (!eq)
		return 0;
	*eq = 0;
	*key = trim(line);
	*value = trim(eq + 1);
	return 1;
}

int WireGuardTunnelService(const char16_t *configFile)
{
	char path[4096], buf[1024], address[256] = "", endpoint[256] = "";
	char *line, *key, *value;
	int section = 0; /* 1: [Interface], 2: [Peer] */
	int has_interface = 0, has_key = 0, peers = 0;
	FILE *f;

	if (!configFile)
		return 0;
	to_utf8(configFile, path, sizeof path);
	f = fopen(path, "r");
	if (!f) {
		printf("tunnel: cannot open config %s\n", path);
		return 0;
	}
	while (fgets(buf, sizeof buf, f)) {
		line = trim(buf);
		if (*line == '#' || *line == 0)
			continue;
		if (*line == '[') {
			if (section == 2)
				printf("tunnel: peer %s\n", *endpoint ? endpoint : "(no endpoint)");
			*endpoint = 0;
			if (strcasecmp(line, "[Interface]") == 0) {
				section = 1;
				has_interface = 1;
			} else if (strcasecmp(line, "[Peer]") == 0) {
				section = 2;
				peers++;
			} else {
				section = 0;
			}
			continue;
		}
		if (!key_value(line, &key, &value))
			continue;
		if (section == 1 && strcasecmp(key, "PrivateKey") == 0 && *value)
			has_key = 1;
		else if (section == 1 && strcasecmp(key, "Address") == 0)
			snprintf(address, sizeof address, "%s", value);
		else if (section == 2 && strcasecmp(key, "Endpoint") == 0)
			snprintf(endpoint, sizeof endpoint, "%s", value);
	}
	fclose(f);
	if (section == 2)
		printf("tunnel: peer %s\n", *endpoint ? endpoint : "(no endpoint)");
	if (!has_interface || !has_key) {
		printf("tunnel: malformed config %s: no [Interface] with a PrivateKey\n", path);
		fflush(stdout);
		return 0;
	}
	printf("tunnel: interface %s with %d peer(s)\n", *address ? address : "(no address)", peers);
	fflush(stdout);
	return 1;
}
