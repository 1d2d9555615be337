/*
 * Stand-in for the VR runtime's native library openvr_api (a renderer and a tracking device, not
 * rebuilt here): only the shared bridge entry points the plugin calls. The text file
 * hand-frames.txt in the current folder (the game's root) stands for the tracker: one frame a line,
 * the 6 header ints (present flag, sequence, tick, state, left hand, right hand) then up to 269
 * floats, missing values 0. What the plugin sends to the runtime is printed, one line a call.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HEADER_INTS 6
#define FRAME_FLOATS 269
#define SMART_FLOATS (7 + 64 * 4)
#define MAX_LIGHTS 8
#define LIGHT_FLOATS 14

/* framesPublished, framesRead, anchorsFromMemory, anchorsFromFile, lightsFromMemory,
   lightsFromFile, lightsRejected, readerActive */
static int stats[8];

int TT_GetSharedBridgeVersion(void) { return 1; }

/* Hands out the newest frame: the file's last frame line. */
int TT_ReadHandFrame(int *header, int headerCount, float *data, int dataCount)
{
	char *line = NULL, *last = NULL, *p, *end;
	size_t size = 0;
	int lines = 0, i;
	FILE *file;

	if (headerCount != HEADER_INTS || dataCount != FRAME_FLOATS) return -1;
	file = fopen("hand-frames.txt", "r");
	if (!file) return 0;
	while (getline(&line, &size, file) > 0)
	{
		if (strspn(line, " \t\r\n") == strlen(line)) continue;
		lines++;
		free(last);
		last = strdup(line);
	}
	free(line);
	fclose(file);
	stats[0] = lines;
	if (!last) return 0;
	p = last;
	for (i = 0; i < HEADER_INTS; i++, p = end) header[i] = (int)strtol(p, &end, 10);
	for (i = 0; i < FRAME_FLOATS; i++, p = end) data[i] = strtof(p, &end);
	free(last);
	stats[1]++;
	stats[7] = 1;
	return 1;
}

int TT_SetContactAnchors(unsigned int sourceTick, int leftContact, float leftX, float leftY, float leftZ,
                         int rightContact, float rightX, float rightY, float rightZ)
{
	printf("openvr_api: anchors tick=%u left=%d (%g, %g, %g) right=%d (%g, %g, %g)\n", sourceTick,
	       leftContact, leftX, leftY, leftZ, rightContact, rightX, rightY, rightZ);
	fflush(stdout);
	stats[2]++;
	return 1;
}

int TT_SetSceneLights(unsigned int tick, int active, float ambientR, float ambientG, float ambientB,
                      const float *lights, int lightCount)
{
	int i, j;

	if (lightCount < 0 || lightCount > MAX_LIGHTS) { stats[6]++; return 0; }
	printf("openvr_api: lights tick=%u active=%d ambient=(%g, %g, %g) count=%d", tick, active,
	       ambientR, ambientG, ambientB, lightCount);
	for (i = 0; i < lightCount; i++)
	{
		printf(" [");
		for (j = 0; j < LIGHT_FLOATS; j++) printf(j ? " %g" : "%g", lights[i * LIGHT_FLOATS + j]);
		printf("]");
	}
	printf("\n");
	fflush(stdout);
	stats[4]++;
	return 1;
}

int TT_SetSmartOcclusionContacts(unsigned int tick, int revision, const float *contacts, int count)
{
	int i;
	const float *v;

	if (count != SMART_FLOATS) return 0;
	printf("openvr_api: smart tick=%u revision=%d head=(%g, %g, %g) rot=(%g, %g, %g, %g)", tick, revision,
	       contacts[0], contacts[1], contacts[2], contacts[3], contacts[4], contacts[5], contacts[6]);
	for (i = 0; i < 64; i++)
	{
		v = contacts + 7 + i * 4;
		if (v[0] != 0 || v[1] != 0 || v[2] != 0 || v[3] != 0) printf(" %d:(%g, %g, %g, %g)", i, v[0], v[1], v[2], v[3]);
	}
	printf("\n");
	fflush(stdout);
	return 1;
}

int TT_GetSharedBridgeStats(int *values, int count)
{
	int n = count < 8 ? count : 8;

	if (n < 0) n = 0;
	memcpy(values, stats, n * sizeof(int));
	return n;
}
