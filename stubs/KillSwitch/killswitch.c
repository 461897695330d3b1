/*
 * Stand-in for KillSwitch.dll, which adds and removes Windows Filtering Platform (WFP) filters;
 * this machine has no WFP. Built as a Linux shared library named KillSwitch.dll. Each Permit or
 * Block call adds a filter named DravirioKillSwitch and returns its new id; Delete removes one.
 * The filters are kept in filters.xml in the working directory, in the shape that
 * "netsh wfp show filters" writes, so KillSwitch.Disable finds them there. Nothing is filtered.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FILTERS_FILE "filters.xml"
#define MAX_FILTERS 4096

static char *items[MAX_FILTERS];
static int item_count;

static int filter_id(const char *item)
{
	const char *id = strstr(item, "<filterId>");
	return id ? atoi(id + strlen("<filterId>")) : -1;
}

/* Reads the <item> lines of filters.xml; a missing file holds none. */
static void load(void)
{
	char line[1024];
	FILE *f = fopen(FILTERS_FILE, "r");
	item_count = 0;
	if (!f)
		return;
	while (fgets(line, sizeof line, f) && item_count < MAX_FILTERS)
		if (strstr(line, "<item>"))
			items[item_count++] = strdup(line);
	fclose(f);
}

static void save_and_free(void)
{
	int i;
	FILE *f = fopen(FILTERS_FILE, "w");
	if (f) {
		fputs("<?xml version=\"1.0\"?>\n<wfpdiag>\n<filters>\n", f);
		for (i = 0; i < item_count; i++)
			fputs(items[i], f);
		fputs("</filters>\n</wfpdiag>\n", f);
		fclose(f);
	}
	for (i = 0; i < item_count; i++)
		free(items[i]);
	item_count = 0;
}

static int add_filter(const char *description)
{
	char item[1024];
	int i, id = 0;
	load();
	for (i = 0; i < item_count; i++)
		if (filter_id(items[i]) > id)
			id = filter_id(items[i]);
	id++;
	snprintf(item, sizeof item,
		 "<item><displayData><name>DravirioKillSwitch</name><description>%s</description></displayData><filterId>%d</filterId></item>\n",
		 description, id);
	if (item_count < MAX_FILTERS)
		items[item_count++] = strdup(item);
	save_and_free();
	return id;
}

static void format_ip(char *out, size_t size, unsigned int ip)
{
	snprintf(out, size, "%u.%u.%u.%u", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
}

int PermitDhcp(void)
{
	return add_filter("Permit DHCP");
}

int PermitIpRange(int ip, int mask)
{
	char description[128], address[16], netmask[16];
	format_ip(address, sizeof address, (unsigned int)ip);
	format_ip(netmask, sizeof netmask, (unsigned int)mask);
	snprintf(description, sizeof description, "Permit %s/%s", address, netmask);
	return add_filter(description);
}

int PermitInterface(int index)
{
	char description[64];
	snprintf(description, sizeof description, "Permit interface %d", index);
	return add_filter(description);
}

int Block(void)
{
	return add_filter("Block all");
}

void Delete(int filterId)
{
	int i, kept = 0;
	load();
	for (i = 0; i < item_count; i++) {
		if (filter_id(items[i]) == filterId)
			free(items[i]);
		else
			items[kept++] = items[i];
	}
	item_count = kept;
	save_and_free();
}
