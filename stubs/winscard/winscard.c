/* Stand-in for the PC/SC library winscard, built into libwinscard.so: one contactless reader,
 * "OMNIKEY CardMan 5x21-CL 0". A tag lies on it while the file named by WINSCARD_TAG_FILE
 * (default: winscard.tag in the current folder) holds the tag's UID in hex. It answers the calls
 * of PCSCSmartCardReader, with Windows' types: LONG results, DWORD parameters. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_SMARTCARD ((int32_t)0x8010000C)
#define SCARD_PROTOCOL_T1 2

static const char reader[] = "OMNIKEY CardMan 5x21-CL 0";

/* Reads the tag's UID from the tag file; returns its length in bytes, 0 when no tag lies there. */
static int read_tag(unsigned char *uid, int size)
{
	const char *path = getenv("WINSCARD_TAG_FILE");
	FILE *file = fopen(path ? path : "winscard.tag", "r");
	int length = 0, ch, high = -1;
	if (!file)
		return 0;
	while ((ch = fgetc(file)) != EOF && length < size) {
		if (!isxdigit(ch))
			continue;
		int digit = isdigit(ch) ? ch - '0' : toupper(ch) - 'A' + 10;
		if (high < 0) {
			high = digit;
		} else {
			uid[length++] = (unsigned char)(high << 4 | digit);
			high = -1;
		}
	}
	fclose(file);
	return length;
}

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
	*context = 1;
	return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t context)
{
	return SCARD_S_SUCCESS;
}

/* The reader names as a multi-string: each name ends with a NUL, and one more NUL ends the list. */
int32_t SCardListReadersA(intptr_t context, const char *groups, char *readers, uint32_t *length)
{
	uint32_t needed = sizeof reader + 1;
	if (readers && *length < needed)
		return SCARD_E_INSUFFICIENT_BUFFER;
	if (readers) {
		memcpy(readers, reader, sizeof reader);
		readers[sizeof reader] = '\0';
	}
	*length = needed;
	return SCARD_S_SUCCESS;
}

int32_t SCardConnectA(intptr_t context, const char *name, uint32_t share, uint32_t protocols, intptr_t *card, uint32_t *protocol)
{
	unsigned char uid[16];
	if (strcmp(name, reader) != 0)
		return SCARD_E_UNKNOWN_READER;
	if (read_tag(uid, sizeof uid) == 0)
		return SCARD_E_NO_SMARTCARD;
	*card = 1;
	*protocol = SCARD_PROTOCOL_T1;
	return SCARD_S_SUCCESS;
}

/* Answers the GET DATA command FF CA 00 00 00 with the UID and 90 00; any other with 6D 00. */
int32_t SCardTransmit(intptr_t card, const void *send_pci, const unsigned char *send, uint32_t send_length,
		      void *recv_pci, unsigned char *recv, uint32_t *recv_length)
{
	static const unsigned char get_uid[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
	unsigned char uid[16];
	int length = read_tag(uid, sizeof uid);
	if (length == 0)
		return SCARD_E_NO_SMARTCARD;
	if (send_length != sizeof get_uid || memcmp(send, get_uid, sizeof get_uid) != 0) {
		recv[0] = 0x6D;
		recv[1] = 0x00;
		*recv_length = 2;
		return SCARD_S_SUCCESS;
	}
	if (*recv_length < (uint32_t)length + 2)
		return SCARD_E_INSUFFICIENT_BUFFER;
	memcpy(recv, uid, length);
	recv[length] = 0x90;
	recv[length + 1] = 0x00;
	*recv_length = length + 2;
	return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disposition)
{
	return SCARD_S_SUCCESS;
}
