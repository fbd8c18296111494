/*
 * STAND-IN for the Windows smart card host, not a real PC/SC implementation.
 *
 * These machines have neither Windows' smart card service nor readers nor cards. This small
 * shared library lets the library's code run here: it exports, with the ABI that the C#
 * declarations marshal on Linux (DWORD = 32 bits, handles pointer-sized, strings as UTF-8), exactly
 * the Windows functions the project calls: WINSCARD.DLL's SCard* functions, kernel32's
 * WaitForSingleObject and FormatMessage, ntdll's RtlGetVersion and setupapi's device property
 * calls. FormatMessage words, in a short sentence of its own, the Windows codes that the library's
 * SCardFunctionReturnCodes holds (success, ERROR_NOT_SUPPORTED and the SCARD_E_, SCARD_F_ and
 * SCARD_W_ codes; not the library's own two) and returns 0 for any other code. The Makefile
 * builds it under each DLL's name as .NET looks for it here (libWINSCARD.DLL.so, ...).
 *
 * It answers from the plain reader file named by the environment variable WINSCARD_READERS, read
 * afresh on each call (readers.conf beside this file describes the format). The smart card service
 * counts as running while that file exists.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint32_t LONG;
typedef intptr_t HANDLE;

#define SCARD_S_SUCCESS 0x00000000
#define ERROR_NOT_SUPPORTED 0x00000032
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_INVALID_PARAMETER 0x80100004
#define SCARD_E_NO_MEMORY 0x80100006
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_PROTO_MISMATCH 0x8010000F
#define SCARD_E_READER_UNAVAILABLE 0x80100017
#define SCARD_E_NO_SERVICE 0x8010001D
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_UNRESPONSIVE_CARD 0x80100066
#define SCARD_W_REMOVED_CARD 0x80100069

#define SCARD_AUTOALLOCATE 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF
#define SCARD_ATTR_ATR_STRING 0x00090303

#define SCARD_STATE_IGNORE 0x0001
#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_UNKNOWN 0x0004
#define SCARD_STATE_EMPTY 0x0010
#define SCARD_STATE_PRESENT 0x0020
#define SCARD_STATE_MUTE 0x0200

#define WAIT_OBJECT_0 0x00000000
#define WAIT_TIMEOUT 0x00000102
#define WAIT_FAILED 0xFFFFFFFF

#define POLL_MS 50
#define TEXT_SZ 256
#define MAX_ATTRS 48
#define MAX_READERS 16
#define MAX_HANDLES 64
#define CONTEXT_BASE 0x1000
#define CARD_BASE 0x2000
#define STARTED_EVENT ((HANDLE)0x5CA7)

struct attr {
	DWORD id;
	DWORD len;
	unsigned char data[TEXT_SZ];
};

struct reader {
	char name[TEXT_SZ];
	DWORD type;
	char instance[TEXT_SZ];
	char description[TEXT_SZ];
	char hardware[2 * TEXT_SZ];	/* REG_MULTI_SZ: each ID ends in a NUL, the list in another */
	DWORD hardwareLen;
	unsigned char atr[36];
	DWORD atrLen;			/* 0: no card */
	DWORD protocol;
	int mute;
	struct attr attrs[MAX_ATTRS];
	int attrCount;
};

struct host {
	DWORD major, minor, build;
	unsigned char productType;	/* 1 workstation, 3 server */
	int readerCount;
	struct reader readers[MAX_READERS];
};

/* Open contexts, and connected cards with the reader each is in. */
static int contexts[MAX_HANDLES];
static char cards[MAX_HANDLES][TEXT_SZ];

static const char *reader_file(void)
{
	const char *path = getenv("WINSCARD_READERS");
	return path && *path ? path : NULL;
}

static int service_running(void)
{
	const char *path = reader_file();
	return path && access(path, R_OK) == 0;
}

static char *trim(char *s)
{
	char *end;

	while (*s == ' ' || *s == '\t')
		s++;
	end = s + strlen(s);
	while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
		*--end = '\0';
	return s;
}

static void copy_text(char *dst, const char *src)
{
	snprintf(dst, TEXT_SZ, "%s", src);
}

static DWORD parse_hex(const char *s, unsigned char *out, DWORD max)
{
	DWORD n = 0;
	unsigned int b;
	int used;

	while (n < max && sscanf(s, " %2x%n", &b, &used) == 1) {
		out[n++] = (unsigned char)b;
		s += used;
	}
	return n;
}

static void parse_attr(struct reader *r, char *rest)
{
	struct attr *a;
	char *value;

	if (r->attrCount >= MAX_ATTRS)
		return;
	a = &r->attrs[r->attrCount++];
	a->id = (DWORD)strtoul(rest, &value, 0);
	value = trim(value);
	if (*value == '"') {
		/* a string, with its terminating NUL, as Windows returns it */
		char *close = strrchr(value + 1, '"');
		if (close)
			*close = '\0';
		copy_text((char *)a->data, value + 1);
		a->len = (DWORD)strlen((char *)a->data) + 1;
	} else {
		/* a number, as a little-endian DWORD */
		DWORD v = (DWORD)strtoul(value, NULL, 0);
		memcpy(a->data, &v, sizeof(v));
		a->len = sizeof(v);
	}
}

/* Reads the reader file; NULL when it is absent (the service is not running). */
static struct host *load(void)
{
	const char *path = reader_file();
	struct host *h;
	struct reader *r = NULL;
	char line[1024];
	FILE *f;

	if (!path || !(f = fopen(path, "r")))
		return NULL;

	h = calloc(1, sizeof(*h));
	h->major = 10;
	h->build = 19045;
	h->productType = 1;

	while (fgets(line, sizeof(line), f)) {
		char *key = trim(line), *rest;

		if (*key == '\0' || *key == '#')
			continue;
		rest = key + strcspn(key, " \t");
		if (*rest)
			*rest++ = '\0';
		rest = trim(rest);

		if (strcmp(key, "windows") == 0) {
			char kind[16] = "";
			sscanf(rest, "%u.%u.%u %15s", &h->major, &h->minor, &h->build, kind);
			h->productType = strcmp(kind, "server") == 0 ? 3 : 1;
		} else if (strcmp(key, "reader") == 0) {
			r = h->readerCount < MAX_READERS ? &h->readers[h->readerCount++] : NULL;
			if (r)
				copy_text(r->name, rest);
		} else if (!r) {
			continue;
		} else if (strcmp(key, "type") == 0) {
			r->type = (DWORD)strtoul(rest, NULL, 0);
		} else if (strcmp(key, "instance") == 0) {
			copy_text(r->instance, rest);
		} else if (strcmp(key, "description") == 0) {
			copy_text(r->description, rest);
		} else if (strcmp(key, "hardware") == 0) {
			size_t n = strlen(rest) + 1;
			if (r->hardwareLen + n < sizeof(r->hardware)) {
				memcpy(r->hardware + r->hardwareLen, rest, n);
				r->hardwareLen += (DWORD)n;
			}
		} else if (strcmp(key, "card") == 0) {
			r->atrLen = parse_hex(rest, r->atr, sizeof(r->atr));
		} else if (strcmp(key, "protocol") == 0) {
			r->protocol = (DWORD)strtoul(rest, NULL, 0);
		} else if (strcmp(key, "mute") == 0) {
			r->mute = 1;
		} else if (strcmp(key, "attr") == 0) {
			parse_attr(r, rest);
		}
	}
	fclose(f);
	return h;
}

static struct reader *find_reader(struct host *h, const char *name)
{
	for (int i = 0; name && i < h->readerCount; i++)
		if (strcmp(h->readers[i].name, name) == 0)
			return &h->readers[i];
	return NULL;
}

/* Hands data to the caller the Windows way: SCARD_AUTOALLOCATE (the buffer argument then receives
 * a pointer that SCardFreeMemory frees), a length query (NULL buffer), or a fixed-length buffer. */
static LONG give(void *out, DWORD *len, const void *data, DWORD n)
{
	if (!len)
		return SCARD_E_INVALID_PARAMETER;
	if (*len == SCARD_AUTOALLOCATE) {
		void *p;
		if (!out)
			return SCARD_E_INVALID_PARAMETER;
		p = malloc(n ? n : 1);
		memcpy(p, data, n);
		*(void **)out = p;
	} else if (out) {
		if (*len < n) {
			*len = n;
			return SCARD_E_INSUFFICIENT_BUFFER;
		}
		memcpy(out, data, n);
	}
	*len = n;
	return SCARD_S_SUCCESS;
}

static int context_open(HANDLE h)
{
	return h >= CONTEXT_BASE && h < CONTEXT_BASE + MAX_HANDLES && contexts[h - CONTEXT_BASE];
}

static const char *card_reader(HANDLE h)
{
	if (h < CARD_BASE || h >= CARD_BASE + MAX_HANDLES || !cards[h - CARD_BASE][0])
		return NULL;
	return cards[h - CARD_BASE];
}

static long long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* ---- WINSCARD.DLL ---- */

LONG SCardEstablishContext(DWORD scope, void *reserved1, void *reserved2, HANDLE *context)
{
	if (!context)
		return SCARD_E_INVALID_PARAMETER;
	if (!service_running())
		return SCARD_E_NO_SERVICE;
	for (int i = 0; i < MAX_HANDLES; i++) {
		if (!contexts[i]) {
			contexts[i] = 1;
			*context = CONTEXT_BASE + i;
			return SCARD_S_SUCCESS;
		}
	}
	return SCARD_E_NO_SERVICE;
}

LONG SCardReleaseContext(HANDLE context)
{
	if (!context_open(context))
		return SCARD_E_INVALID_HANDLE;
	contexts[context - CONTEXT_BASE] = 0;
	return SCARD_S_SUCCESS;
}

LONG SCardIsValidContext(HANDLE context)
{
	if (!context_open(context))
		return SCARD_E_INVALID_HANDLE;
	return service_running() ? SCARD_S_SUCCESS : SCARD_E_NO_SERVICE;
}

LONG SCardListReaders(HANDLE context, const char *groups, char *readers, DWORD *len)
{
	struct host *h = load();
	char list[MAX_READERS * TEXT_SZ + 1];
	DWORD n = 0;
	LONG rc;

	if (!h)
		return SCARD_E_NO_SERVICE;
	for (int i = 0; i < h->readerCount; i++) {
		size_t l = strlen(h->readers[i].name) + 1;
		memcpy(list + n, h->readers[i].name, l);
		n += (DWORD)l;
	}
	list[n++] = '\0';
	rc = h->readerCount ? give(readers, len, list, n) : SCARD_E_NO_READERS_AVAILABLE;
	free(h);
	return rc;
}

LONG SCardFreeMemory(HANDLE context, void *memory)
{
	free(memory);
	return SCARD_S_SUCCESS;
}

LONG SCardConnect(HANDLE context, const char *name, DWORD shareMode, DWORD preferredProtocols,
	HANDLE *card, DWORD *activeProtocol)
{
	struct host *h;
	struct reader *r;
	LONG rc = SCARD_E_NO_MEMORY;

	if (!context_open(context))
		return SCARD_E_INVALID_HANDLE;
	if (!(h = load()))
		return SCARD_E_NO_SERVICE;
	if (!(r = find_reader(h, name)))
		rc = SCARD_E_UNKNOWN_READER;
	else if (!r->atrLen)
		rc = SCARD_W_REMOVED_CARD;
	else if (r->mute)
		rc = SCARD_W_UNRESPONSIVE_CARD;
	else if (!(r->protocol & preferredProtocols))
		rc = SCARD_E_PROTO_MISMATCH;
	else {
		for (int i = 0; i < MAX_HANDLES; i++) {
			if (!cards[i][0]) {
				copy_text(cards[i], name);
				*card = CARD_BASE + i;
				*activeProtocol = r->protocol;
				rc = SCARD_S_SUCCESS;
				break;
			}
		}
	}
	free(h);
	return rc;
}

LONG SCardDisconnect(HANDLE card, DWORD disposition)
{
	if (!card_reader(card))
		return SCARD_E_INVALID_HANDLE;
	cards[card - CARD_BASE][0] = '\0';
	return SCARD_S_SUCCESS;
}

/* The Windows SCARD_READERSTATEA. */
struct reader_state {
	const char *reader;
	void *userData;
	DWORD currentState;
	DWORD eventState;
	DWORD atrLen;
	unsigned char atr[36];
};

/* Reports at once for a reader whose current state is unaware (0); otherwise polls the reader
 * file until some reader's state differs from its current state or the timeout passes. */
LONG SCardGetStatusChange(HANDLE context, DWORD timeout, struct reader_state *states, DWORD count)
{
	long long start = now_ms();

	if (!context_open(context))
		return SCARD_E_INVALID_HANDLE;
	for (;;) {
		struct host *h = load();
		int changed = 0;

		if (!h)
			return SCARD_E_NO_SERVICE;
		for (DWORD i = 0; i < count; i++) {
			struct reader *r = find_reader(h, states[i].reader);
			DWORD state;

			if (states[i].currentState & SCARD_STATE_IGNORE)
				continue;
			if (!r)
				state = SCARD_STATE_UNKNOWN;
			else if (!r->atrLen)
				state = SCARD_STATE_EMPTY;
			else
				state = SCARD_STATE_PRESENT | (r->mute ? SCARD_STATE_MUTE : 0);
			states[i].atrLen = r ? r->atrLen : 0;
			if (r)
				memcpy(states[i].atr, r->atr, r->atrLen);
			if ((states[i].currentState & ~SCARD_STATE_CHANGED) != state) {
				state |= SCARD_STATE_CHANGED;
				changed = 1;
			}
			states[i].eventState = state;
		}
		free(h);
		if (changed)
			return SCARD_S_SUCCESS;
		if (timeout != INFINITE && now_ms() - start >= timeout)
			return SCARD_E_TIMEOUT;
		usleep(POLL_MS * 1000);
	}
}

/* The card's ATR for SCARD_ATTR_ATR_STRING, otherwise the reader file's attr lines; an attribute
 * the reader lacks answers ERROR_NOT_SUPPORTED. */
LONG SCardGetAttrib(HANDLE card, DWORD id, unsigned char *attr, DWORD *len)
{
	const char *name = card_reader(card);
	struct host *h;
	struct reader *r;
	LONG rc = ERROR_NOT_SUPPORTED;

	if (!name)
		return SCARD_E_INVALID_HANDLE;
	if (!(h = load()))
		return SCARD_E_NO_SERVICE;
	if (!(r = find_reader(h, name)) || !r->atrLen)
		rc = SCARD_W_REMOVED_CARD;
	else if (id == SCARD_ATTR_ATR_STRING)
		rc = give(attr, len, r->atr, r->atrLen);
	else {
		for (int i = 0; i < r->attrCount; i++) {
			if (r->attrs[i].id == id) {
				rc = give(attr, len, r->attrs[i].data, r->attrs[i].len);
				break;
			}
		}
	}
	free(h);
	return rc;
}

LONG SCardGetDeviceTypeId(HANDLE context, const char *name, DWORD *type)
{
	struct host *h = load();
	struct reader *r;
	LONG rc = SCARD_E_UNKNOWN_READER;

	if (!h)
		return SCARD_E_NO_SERVICE;
	if ((r = find_reader(h, name))) {
		*type = r->type;
		rc = SCARD_S_SUCCESS;
	}
	free(h);
	return rc;
}

/* A reader without an instance line answers SCARD_E_READER_UNAVAILABLE. */
LONG SCardGetReaderDeviceInstanceId(HANDLE context, const char *name, char *instance, DWORD *len)
{
	struct host *h = load();
	struct reader *r;
	LONG rc = SCARD_E_UNKNOWN_READER;

	if (!h)
		return SCARD_E_NO_SERVICE;
	if ((r = find_reader(h, name)))
		rc = r->instance[0] ? give(instance, len, r->instance, (DWORD)strlen(r->instance) + 1)
			: SCARD_E_READER_UNAVAILABLE;
	free(h);
	return rc;
}

HANDLE SCardAccessStartedEvent(void)
{
	return STARTED_EVENT;
}

void SCardReleaseStartedEvent(void)
{
}

/* ---- kernel32.dll: the started event is signalled while the reader file exists ---- */

DWORD WaitForSingleObject(HANDLE object, DWORD milliseconds)
{
	long long start = now_ms();

	if (object != STARTED_EVENT)
		return WAIT_FAILED;
	while (!service_running()) {
		if (milliseconds != INFINITE && now_ms() - start >= milliseconds)
			return WAIT_TIMEOUT;
		usleep(POLL_MS * 1000);
	}
	return WAIT_OBJECT_0;
}

/* ---- kernel32.dll: the system's message for a code, ending in a line end as Windows' do ---- */

static const struct message {
	DWORD code;
	const char *text;
} messages[] = {
	{ SCARD_S_SUCCESS, "The operation succeeded." },
	{ ERROR_NOT_SUPPORTED, "The request is not supported." },
	{ 0x80100001, "An internal consistency check of the smart card service failed." },
	{ 0x80100002, "The action was cancelled by a cancel request." },
	{ SCARD_E_INVALID_HANDLE, "The handle given is not valid." },
	{ SCARD_E_INVALID_PARAMETER, "One or more of the parameters given could not be accepted." },
	{ 0x80100007, "An internal wait of the smart card service took too long." },
	{ SCARD_E_INSUFFICIENT_BUFFER, "The buffer given for the returned data is too small." },
	{ SCARD_E_UNKNOWN_READER, "The reader named is not known." },
	{ SCARD_E_TIMEOUT, "The timeout given ran out before the wait ended." },
	{ 0x8010000D, "The smart card named is not known." },
	{ SCARD_E_PROTO_MISMATCH, "The card does not support the protocol requested." },
	{ 0x80100011, "One or more of the values given could not be read as valid." },
	{ 0x80100012, "The system cancelled the action, for example on logging off or shutting down." },
	{ 0x80100014, "An error of unknown cause occurred." },
	{ 0x80100015, "The ATR taken from the registry is not a valid ATR." },
	{ SCARD_E_READER_UNAVAILABLE, "The reader cannot be used at the moment." },
	{ 0x8010001A, "The reader's driver does not meet the smart card service's needs." },
	{ SCARD_E_NO_SERVICE, "The smart card service is not running." },
	{ 0x8010001E, "The smart card service has stopped." },
	{ 0x8010001F, "The smart card service met an unexpected error." },
	{ 0x80100022, "The card does not support the feature requested." },
	{ SCARD_E_NO_READERS_AVAILABLE, "No smart card reader is available." },
	{ SCARD_W_UNRESPONSIVE_CARD, "The card does not answer a reset." },
	{ SCARD_W_REMOVED_CARD, "The card has been removed, so it can no longer be talked to." },
};

/* The text as UTF-8 into buffer (size in chars), with its length; 0 for an unknown code or a short buffer. */
DWORD FormatMessage(DWORD flags, const void *source, DWORD id, DWORD language, char *buffer, DWORD size,
	void *arguments)
{
	size_t i;
	int len;

	for (i = 0; i < sizeof(messages) / sizeof(messages[0]); i++) {
		if (messages[i].code != id)
			continue;
		len = snprintf(buffer, size, "%s\r\n", messages[i].text);
		return len < 0 || (DWORD)len >= size ? 0 : (DWORD)len;
	}
	return 0;
}

/* ---- ntdll.dll: Windows' version and product type from the reader file ---- */

struct os_version_info {
	DWORD size, major, minor, build, platformId;
	uint16_t csdVersion[128];
	uint16_t servicePackMajor, servicePackMinor, suiteMask;
	unsigned char productType, reserved;
};

LONG RtlGetVersion(struct os_version_info *info)
{
	struct host *h = load();

	info->major = h ? h->major : 10;
	info->minor = h ? h->minor : 0;
	info->build = h ? h->build : 19045;
	info->productType = h ? h->productType : 1;
	info->platformId = 2;
	free(h);
	return 0;
}

/* ---- setupapi.dll: a device known by its instance ID, with its description and hardware IDs ---- */

struct device_info_set {
	char instance[TEXT_SZ];
};

struct sp_devinfo_data {
	DWORD size;
	unsigned char classGuid[16];
	DWORD devInst;
	uintptr_t reserved;
};

void *SetupDiCreateDeviceInfoList(void *classGuid, void *parent)
{
	return calloc(1, sizeof(struct device_info_set));
}

static struct reader *find_device(struct host *h, const char *instance)
{
	for (int i = 0; instance && i < h->readerCount; i++)
		if (h->readers[i].instance[0] && strcasecmp(h->readers[i].instance, instance) == 0)
			return &h->readers[i];
	return NULL;
}

int SetupDiOpenDeviceInfo(struct device_info_set *set, const char *instance, void *parent, DWORD flags,
	struct sp_devinfo_data *data)
{
	struct host *h = load();
	struct reader *r = h ? find_device(h, instance) : NULL;

	if (r) {
		copy_text(set->instance, instance);
		data->devInst = (DWORD)(r - h->readers) + 1;
	}
	free(h);
	return r != NULL;
}

int SetupDiGetDeviceRegistryProperty(struct device_info_set *set, struct sp_devinfo_data *data, DWORD property,
	DWORD *regType, unsigned char *buffer, DWORD size, DWORD *required)
{
	struct host *h = load();
	struct reader *r = h ? find_device(h, set->instance) : NULL;
	const void *value = NULL;
	DWORD n = 0;
	int ok = 0;

	if (r && property == 0 && r->description[0]) {	/* SPDRP_DEVICEDESC, REG_SZ */
		*regType = 1;
		value = r->description;
		n = (DWORD)strlen(r->description) + 1;
	} else if (r && property == 1 && r->hardwareLen) {	/* SPDRP_HARDWAREID, REG_MULTI_SZ */
		*regType = 7;
		value = r->hardware;
		n = r->hardwareLen + 1;
	}
	if (value) {
		if (required)
			*required = n;
		if (buffer && size >= n) {
			memcpy(buffer, value, n);
			ok = 1;
		}
	}
	free(h);
	return ok;
}

int SetupDiDestroyDeviceInfoList(struct device_info_set *set)
{
	free(set);
	return 1;
}
