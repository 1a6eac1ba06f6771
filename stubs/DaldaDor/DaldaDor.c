/*
 * Stand-in for DaldaDor.dll, the e-document reader vendor's library (it drives the reader and the
 * chip), and for the two WinScard.dll calls SeldeLor makes (SCardEstablishContext,
 * SCardListReaders, with 32-bit handles and lengths). SeldeLor.dll.config maps both names here.
 *
 * The simulated reader and card are the folder named by the environment variable
 * DALDADOR_CARD_DIR, one file each:
 *   Readers                the readers' names, one a line
 *   DG1 ... DG15, EF_SOD   the chip's files as read
 *   Name, Surname, DocNum, BirthDate (YYMMDD), ValidityDate (YYMMDD), ...: the text each getter
 *                          returns, named after it (getName reads Name), in UTF-8
 *   Photo, Categories, SelectAntenna: the bytes those getters return
 *   Finger1.header, Finger1.data, Finger2.header, ...: the biometric templates (also Iris, Face)
 * The card's content can be read only once BAC is established. Country names come from Debian's
 * iso-codes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_E_INVALID_HANDLE 0x80100003u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_INVALID_VALUE 0x80100011u
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu
#define HASH_NOT_VERIFIED 2
#define DG_READ_ERROR (-1)
/* passiveAuthentication's codes besides 0 */
#define PA_SOD_NOT_READ 1
#define PA_CERTIFICATE_MISSING 2
#define ISO_3166_FILE "/usr/share/iso-codes/json/iso_3166-1.json"

typedef struct { unsigned char *bytes; uint32_t length; } buffer;
typedef struct { buffer header, data; } biometric_template;

static uint32_t next_context = 1;
static int connected, bac;
static buffer dgs[16], ef_sod; /* the files read (or set), by DG number */
static biometric_template *templates[3];
static uint32_t template_counts[3];

static void clear(buffer *b)
{
    free(b->bytes);
    b->bytes = NULL;
    b->length = 0;
}

/* The whole file, NUL-terminated, or an empty buffer when it can't be read. */
static buffer read_whole(const char *path)
{
    buffer b = {NULL, 0};
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return b;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    b.bytes = malloc(size + 1);
    b.length = (uint32_t)fread(b.bytes, 1, size, f);
    b.bytes[b.length] = 0;
    fclose(f);
    return b;
}

static int file_exists(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (f) fclose(f);
    return f != NULL;
}

/* The file's path in the card folder, or NULL when there is no card folder. */
static const char *card_path(const char *name, char *path, size_t size)
{
    const char *dir = getenv("DALDADOR_CARD_DIR");
    if (!dir) return NULL;
    snprintf(path, size, "%s/%s", dir, name);
    return path;
}

/* The whole file in the card folder, or an empty buffer when the card lacks it. */
static buffer card_file(const char *name)
{
    char path[4096];
    return read_whole(card_path(name, path, sizeof path));
}

static int card_has(const char *name)
{
    char path[4096];
    return file_exists(card_path(name, path, sizeof path));
}

/* A text file's content, line ends at its end removed. */
static buffer card_text(const char *name)
{
    buffer b = card_file(name);
    while (b.length && (b.bytes[b.length - 1] == '\n' || b.bytes[b.length - 1] == '\r')) b.bytes[--b.length] = 0;
    return b;
}

/* Two-call pattern: with no buffer, the length; with one, the bytes. */
static void give_bytes(const buffer *b, unsigned char *out, uint32_t *length)
{
    if (out) memcpy(out, b->bytes, b->length < *length ? b->length : *length);
    *length = b->length;
}

/* Two-call pattern for text: UTF-8 in, UTF-16 out, the length counting the terminator. */
static void give_text(const char *utf8, uint16_t *out, uint32_t *length)
{
    const unsigned char *s = (const unsigned char *)(utf8 ? utf8 : "");
    uint16_t *units = malloc((strlen((const char *)s) + 1) * sizeof(uint16_t));
    uint32_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            units[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            units[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else
            units[n++] = (uint16_t)c;
    }
    units[n++] = 0;
    if (out) memcpy(out, units, (n < *length ? n : *length) * sizeof(uint16_t));
    *length = n;
    free(units);
}

/* ICAO 9303 check digit of the text: weights 7, 3, 1; A-Z count 10-35, '<' 0. */
static char check_digit(const char *s, size_t len)
{
    static const int weights[3] = {7, 3, 1};
    int sum = 0;
    for (size_t i = 0; i < len; i++) {
        char c = s[i];
        sum += (c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : 0) * weights[i % 3];
    }
    return (char)('0' + sum % 10);
}

void disconnect(void);

void init(void)
{
    disconnect();
}

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, uint32_t *context)
{
    if (scope > 2) return (int32_t)SCARD_E_INVALID_VALUE;
    *context = next_context++;
    return 0;
}

/* The readers' names as one multi-string (each name ends in NUL, the list in another). */
int32_t SCardListReaders(uint32_t context, const char *groups, char *readers, uint32_t *length)
{
    buffer names = card_text("Readers");
    char list[4096];
    uint32_t n = 0;
    if (context == 0 || context >= next_context) {
        clear(&names);
        return (int32_t)SCARD_E_INVALID_HANDLE;
    }
    for (char *line = names.bytes ? strtok((char *)names.bytes, "\r\n") : NULL; line && n + strlen(line) + 2 < sizeof list; line = strtok(NULL, "\r\n")) {
        memcpy(list + n, line, strlen(line) + 1);
        n += (uint32_t)strlen(line) + 1;
    }
    clear(&names);
    if (n == 0) return (int32_t)SCARD_E_NO_READERS_AVAILABLE;
    list[n++] = 0;
    if (readers && *length < n) return (int32_t)SCARD_E_INSUFFICIENT_BUFFER;
    if (readers) memcpy(readers, list, n);
    *length = n;
    return 0;
}

int32_t connect(const char *reader_name)
{
    buffer names = card_text("Readers");
    int found = 0;
    disconnect();
    for (char *line = names.bytes ? strtok((char *)names.bytes, "\r\n") : NULL; line && !found; line = strtok(NULL, "\r\n"))
        found = reader_name && strcmp(line, reader_name) == 0;
    clear(&names);
    connected = found;
    return found ? 0 : (int32_t)SCARD_E_UNKNOWN_READER;
}

void disconnect(void)
{
    connected = bac = 0;
    for (int i = 0; i < 16; i++) clear(&dgs[i]);
    clear(&ef_sod);
}

/* The MRZ information must be the card's document number (padded to 9 with '<'), birth date and
 * expiry date, each followed by its check digit. */
uint8_t establishBAC(const char *mrz_infos)
{
    buffer num = card_text("DocNum"), birth = card_text("BirthDate"), expiry = card_text("ValidityDate");
    char expected[64] = "", field[32];
    if (num.bytes && birth.bytes && expiry.bytes) {
        snprintf(field, sizeof field, "%-9s", (char *)num.bytes);
        for (char *c = field; *c; c++) if (*c == ' ') *c = '<';
        snprintf(expected, sizeof expected, "%s%c%s%c%s%c", field, check_digit(field, strlen(field)),
                 (char *)birth.bytes, check_digit((char *)birth.bytes, birth.length),
                 (char *)expiry.bytes, check_digit((char *)expiry.bytes, expiry.length));
    }
    clear(&num);
    clear(&birth);
    clear(&expiry);
    bac = connected && *expected && mrz_infos && strcmp(mrz_infos, expected) == 0;
    return (uint8_t)bac;
}

static int32_t read_dg(int number)
{
    char name[8];
    snprintf(name, sizeof name, "DG%d", number);
    if (!bac) return DG_READ_ERROR;
    buffer b = card_file(name);
    if (!b.bytes) return DG_READ_ERROR;
    clear(&dgs[number]);
    dgs[number] = b;
    return HASH_NOT_VERIFIED;
}

int32_t readDG1(void) { return read_dg(1); }
int32_t readDG2(void) { return read_dg(2); }
int32_t readDG3(void) { return read_dg(3); }
int32_t readDG4(void) { return read_dg(4); }
int32_t readDG6(void) { return read_dg(6); }
int32_t readDG11(void) { return read_dg(11); }
int32_t readDG12(void) { return read_dg(12); }
int32_t readDG13(void) { return read_dg(13); }
int32_t readDG14(void) { return read_dg(14); }
int32_t readDG15(void) { return read_dg(15); }

uint8_t readEF_SOd(void)
{
    if (!bac) return 0;
    buffer b = card_file("EF_SOD");
    if (!b.bytes) return 0;
    clear(&ef_sod);
    ef_sod = b;
    return 1;
}

#define TEXT_GETTER(field) \
    void get##field(uint16_t *data, uint32_t *length) \
    { \
        buffer b = bac ? card_text(#field) : (buffer){NULL, 0}; \
        give_text((char *)b.bytes, data, length); \
        clear(&b); \
    }
TEXT_GETTER(Name) TEXT_GETTER(Surname) TEXT_GETTER(DocumentType) TEXT_GETTER(IssuingState)
TEXT_GETTER(DocNum) TEXT_GETTER(Nationality) TEXT_GETTER(BirthDate) TEXT_GETTER(Sex)
TEXT_GETTER(ValidityDate) TEXT_GETTER(OptionalData) TEXT_GETTER(PersonalNumber)
TEXT_GETTER(FullBirthDate) TEXT_GETTER(BirthPlace) TEXT_GETTER(Residence) TEXT_GETTER(PhoneNumber)
TEXT_GETTER(Profession) TEXT_GETTER(DeliveryDate) TEXT_GETTER(IssuingAuthority)
TEXT_GETTER(OptionalDetails) TEXT_GETTER(FamilyName) TEXT_GETTER(GivenNames) TEXT_GETTER(IssuingDate)
TEXT_GETTER(ExpiryDate) TEXT_GETTER(IssuingCountry) TEXT_GETTER(LicenceNumber)

#define BYTES_GETTER(field) \
    void get##field(unsigned char *data, uint32_t *length) \
    { \
        buffer b = bac ? card_file(#field) : (buffer){NULL, 0}; \
        give_bytes(&b, data, length); \
        clear(&b); \
    }
BYTES_GETTER(Photo) BYTES_GETTER(Categories) BYTES_GETTER(SelectAntenna)

void getDG1(unsigned char *data, uint32_t *length) { give_bytes(&dgs[1], data, length); }
void getDG2(unsigned char *data, uint32_t *length) { give_bytes(&dgs[2], data, length); }
void getDG3(unsigned char *data, uint32_t *length) { give_bytes(&dgs[3], data, length); }
void getDG11(unsigned char *data, uint32_t *length) { give_bytes(&dgs[11], data, length); }
void getDG12(unsigned char *data, uint32_t *length) { give_bytes(&dgs[12], data, length); }
void getDG13(unsigned char *data, uint32_t *length) { give_bytes(&dgs[13], data, length); }
void getEFSOd(unsigned char *data, uint32_t *length) { give_bytes(&ef_sod, data, length); }

static void set_dg(int number, const unsigned char *data, uint32_t length)
{
    clear(&dgs[number]);
    dgs[number].bytes = malloc(length ? length : 1);
    memcpy(dgs[number].bytes, data, length);
    dgs[number].length = length;
}

/* DG1's length is its own: the tag, then a BER length. */
void setDG1(const unsigned char *data)
{
    uint32_t length = data[1] < 0x80 ? 2u + data[1]
                    : data[1] == 0x81 ? 3u + data[2]
                    : 4u + ((uint32_t)data[2] << 8 | data[3]);
    set_dg(1, data, length);
}

void setDG2(const unsigned char *data, uint32_t length) { set_dg(2, data, length); }

int32_t passiveAuthenticationNoChain(void)
{
    return ef_sod.bytes ? 0 : PA_SOD_NOT_READ;
}

int32_t passiveAuthentication(const char *csca_file, const char *dsca_file)
{
    if (!ef_sod.bytes) return PA_SOD_NOT_READ;
    return file_exists(csca_file) && file_exists(dsca_file) ? 0 : PA_CERTIFICATE_MISSING;
}

uint8_t activeAuthentication(void) { return bac && card_has("DG15"); }
uint8_t chipAuthentication(void) { return bac && card_has("DG14"); }

uint8_t terminalAuthentication(const char *dv_file, const char *is_file, const char *ispk_file)
{
    return chipAuthentication() && file_exists(dv_file) && file_exists(is_file) && file_exists(ispk_file);
}

/* True when the last character is the check digit of the ones before it. */
uint8_t calculateChecksum(const char *data)
{
    size_t len = data ? strlen(data) : 0;
    return len > 0 && data[len - 1] == check_digit(data, len - 1);
}

/* The English name of an ISO 3166-1 alpha-3 code (3 ASCII bytes, no terminator); empty if unknown. */
void getCountryNameL(const unsigned char *code, uint16_t *data, uint32_t *length)
{
    char key[32], name[256] = "";
    buffer file = read_whole(ISO_3166_FILE);
    char *json = (char *)file.bytes;
    snprintf(key, sizeof key, "\"alpha_3\": \"%c%c%c\"", code[0], code[1], code[2]);
    char *entry = json ? strstr(json, key) : NULL;
    char *end = entry ? strchr(entry, '}') : NULL;
    char *value = entry ? strstr(entry, "\"name\": \"") : NULL;
    if (value && value < end) {
        value += strlen("\"name\": \"");
        size_t n = strcspn(value, "\"");
        snprintf(name, sizeof name, "%.*s", (int)(n < sizeof name ? n : sizeof name - 1), value);
    }
    clear(&file);
    give_text(name, data, length);
}

/* Loads Kind1.header/.data, Kind2... on the call that fills the array; the count on the other. */
static void get_templates(int kind, const char *prefix, biometric_template **out, uint32_t *count)
{
    char name[64];
    uint32_t n = 0;
    if (!out) {
        do snprintf(name, sizeof name, "%s%u.header", prefix, ++n);
        while (bac && card_has(name));
        *count = n - 1;
        return;
    }
    for (uint32_t i = 0; i < template_counts[kind]; i++) {
        clear(&templates[kind][i].header);
        clear(&templates[kind][i].data);
    }
    free(templates[kind]);
    templates[kind] = calloc(*count ? *count : 1, sizeof(biometric_template));
    for (n = 0; n < *count; n++) {
        snprintf(name, sizeof name, "%s%u.header", prefix, n + 1);
        if (!bac || !card_has(name)) break;
        templates[kind][n].header = card_file(name);
        snprintf(name, sizeof name, "%s%u.data", prefix, n + 1);
        templates[kind][n].data = card_file(name);
        out[n] = &templates[kind][n];
    }
    template_counts[kind] = *count = n;
}

void getFingersBiometricsTemplates(biometric_template **out, uint32_t *count) { get_templates(0, "Finger", out, count); }
void getIrisBiometricsTemplates(biometric_template **out, uint32_t *count) { get_templates(1, "Iris", out, count); }
void getFacialTemplates(biometric_template **out, uint32_t *count) { get_templates(2, "Face", out, count); }

/* biometricTemplate::getHeader and ::getData, the object first. */
void biometricTemplate_getHeader(biometric_template *self, unsigned char *header, uint32_t *length) { give_bytes(&self->header, header, length); }
void biometricTemplate_getData(biometric_template *self, unsigned char *data, uint32_t *length) { give_bytes(&self->data, data, length); }
