/*
 * Stand-in for RTQAHighLevelAPI.dll, the QA document scanner's native library (the device and its
 * driver). It exports only the entry points that TORRADOR.Readers.QA calls, and every answer
 * follows from its inputs:
 * - the document types file given to RTQAHL_NBM_Initialise, one travel document type a line,
 *   each starting with its MRZ format (TD1, TD2 or TD3), e.g. "TD3 Passport";
 * - the document lying on the simulated scanner: the folder named by the environment variable
 *   RTQA_SCANNER_DOCUMENT, holding any of vis.bmp, ir.bmp, uv.bmp and codeline.txt (its MRZ,
 *   one codeline a line).
 * Callbacks are made on the calling thread. Image conversion is handed to ImageMagick's MagickWand.
 * The document's images reach the data callback as 24-bit PNG with a resolution set: the library
 * copies each image into a Bitmap with the decoded image's resolution, and libgdiplus (Mono's
 * System.Drawing) reads every BMP's resolution as 0, which that copy can't take, so a BMP would
 * arrive blank.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wand/MagickWand.h>

/* The numbering of TORRADOR.Readers.ErrorCode and of the FullPage enums. */
enum { NO_ERROR_OCCURRED, ERROR_STRING_BUFFER_TOO_SMALL, ERROR_FILE_NOT_FOUND, ERROR_NOT_INITIALISED,
       ERROR_NO_DOCUMENT, ERROR_INVALID_PARAMETER, ERROR_IMAGE_CONVERSION_FAILED, ERROR_CODE_COUNT };
enum { TRAVEL_DOC_TYPE_COUNT, TRAVEL_DOC_TYPE, IMAGE_VIS, IMAGE_IR, IMAGE_UV, MRZ_CODELINE_COUNT = 7,
       MRZ_CODELINE_CHAR_COUNT, MRZ_CODELINE_OCR_RESULTS, MRZ_CHECKDIGITS_VALIDATE, TEST_RESULT_COUNT,
       TEST_RESULT };
enum { DOCUMENT_PLACED, QA_COMPLETE };
enum { FORMAT_NONE, FORMAT_COUNT = 5 };

#define MAX_CODELINE_LENGTH 200
#define MAX_DATA_FIELD_LENGTH 1024

typedef void (*data_cb)(void *param, int type, int len, const void *data);
typedef void (*event_cb)(void *param, int type);
typedef void (*error_cb)(int code, const char *message);
typedef void (*progress_cb)(void *param, float percentage);

typedef struct { int32_t num; const void *data; } codeline_data;
typedef struct { int32_t doc_type; char name[MAX_DATA_FIELD_LENGTH]; } travel_doc_type;
typedef struct { int32_t num; char description[MAX_DATA_FIELD_LENGTH]; int32_t passed; } test_result;

static const char *messages[ERROR_CODE_COUNT] = {
    "No error occurred", "The string buffer is too small", "The file was not found",
    "The scanner is not initialised", "No document is on the scanner", "Invalid parameter",
    "The image could not be converted"};

static data_cb on_data;
static event_cb on_event;
static error_cb on_error;
static progress_cb on_progress;
static void *cb_param;
static int initialised;
static char **doc_types;
static int doc_type_count;
static FILE *log_file, *audit_file;

static void write_line(FILE *f, const char *format, ...)
{
    va_list args;
    if (!f) return;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fflush(f);
}

static int report(int code)
{
    write_line(log_file, "error %d: %s", code, messages[code]);
    if (on_error) on_error(code, messages[code]);
    return code;
}

static void data(int type, int len, const void *ptr) { if (on_data) on_data(cb_param, type, len, ptr); }
static void event(int type) { if (on_event) on_event(cb_param, type); }
static void progress(float pct) { if (on_progress) on_progress(cb_param, pct); }

static void free_lines(char **lines, int count)
{
    for (int i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

/* The file's non-empty lines, line ends removed; -1 when it can't be read. */
static int read_lines(const char *path, char ***lines)
{
    FILE *f = path ? fopen(path, "r") : NULL;
    char *line = NULL;
    size_t size = 0;
    int count = 0;
    if (!f) return -1;
    *lines = NULL;
    while (getline(&line, &size, f) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        *lines = realloc(*lines, (count + 1) * sizeof(char *));
        (*lines)[count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return count;
}

static unsigned char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    unsigned char *bytes;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    rewind(f);
    bytes = malloc(*len > 0 ? *len : 1);
    *len = (long)fread(bytes, 1, *len, f);
    fclose(f);
    return bytes;
}

/* ICAO 9303 check digit: weights 7, 3, 1; digits count as themselves, A-Z as 10-35, '<' as 0. */
static int char_value(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
    return 0;
}

static int digit_holds(const char *field, size_t len, char digit)
{
    static const int weights[3] = {7, 3, 1};
    int sum = 0;
    for (size_t i = 0; i < len; i++) sum += char_value(field[i]) * weights[i % 3];
    return (digit == '<' ? 0 : digit - '0') == sum % 10 && (digit == '<' || (digit >= '0' && digit <= '9'));
}

/* "TD1", "TD2" or "TD3" from the codelines' count and lengths; NULL for any other shape. */
static const char *mrz_format(char **lines, int count)
{
    size_t len = count > 0 ? strlen(lines[0]) : 0;
    for (int i = 1; i < count; i++)
        if (strlen(lines[i]) != len) return NULL;
    if (count == 3 && len == 30) return "TD1";
    if (count == 2 && len == 36) return "TD2";
    if (count == 2 && len == 44) return "TD3";
    return NULL;
}

/* The document number, birth date, expiry date (TD3: personal number) and composite check digits. */
static int check_digits_hold(char **l, int count)
{
    const char *format = mrz_format(l, count);
    char composite[64];
    if (!format) return 0;
    if (format[2] == '1') {
        snprintf(composite, sizeof composite, "%.25s%.7s%.7s%.11s", l[0] + 5, l[1], l[1] + 8, l[1] + 18);
        return digit_holds(l[0] + 5, 9, l[0][14]) && digit_holds(l[1], 6, l[1][6]) &&
               digit_holds(l[1] + 8, 6, l[1][14]) && digit_holds(composite, strlen(composite), l[1][29]);
    }
    const char *b = l[1];
    int td3 = format[2] == '3', last = td3 ? 43 : 35;
    snprintf(composite, sizeof composite, "%.10s%.7s%.*s", b, b + 13, last - 21, b + 21);
    return digit_holds(b, 9, b[9]) && digit_holds(b + 13, 6, b[19]) && digit_holds(b + 21, 6, b[27]) &&
           (!td3 || digit_holds(b + 28, 14, b[42])) && digit_holds(composite, strlen(composite), b[last]);
}

int RTQAHL_EnableLogging(char enabled, int level, int mask, const char *filename)
{
    if (log_file) fclose(log_file);
    log_file = NULL;
    if (!enabled) return NO_ERROR_OCCURRED;
    if (!filename) return report(ERROR_INVALID_PARAMETER);
    if (!(log_file = fopen(filename, "a"))) return report(ERROR_FILE_NOT_FOUND);
    write_line(log_file, "logging on, level %d, mask 0x%x", level, (unsigned)mask);
    return NO_ERROR_OCCURRED;
}

int RTQAHL_EnableAuditLogging(char enabled, const char *filename)
{
    if (audit_file) fclose(audit_file);
    audit_file = NULL;
    if (!enabled) return NO_ERROR_OCCURRED;
    if (!filename) return report(ERROR_INVALID_PARAMETER);
    if (!(audit_file = fopen(filename, "a"))) return report(ERROR_FILE_NOT_FOUND);
    write_line(audit_file, "audit logging on");
    return NO_ERROR_OCCURRED;
}

/* *length holds the room for text on entry (the terminator comes on top) and the text's length on
 * return. */
int RTQAHL_GetErrorMessage(int code, char *text, int *length)
{
    if (code < 0 || code >= ERROR_CODE_COUNT || !length) return ERROR_INVALID_PARAMETER;
    int needed = (int)strlen(messages[code]);
    if (!text || *length < needed) {
        *length = needed;
        return ERROR_STRING_BUFFER_TOO_SMALL;
    }
    memcpy(text, messages[code], needed + 1);
    *length = needed;
    return NO_ERROR_OCCURRED;
}

/* The image converted by MagickWand to the named format, 24-bit without alpha, with a resolution
 * (72 dpi where the image has none); NULL when it can't be read or written. */
static unsigned char *convert_image(const unsigned char *in, size_t in_len, const char *format, size_t *size)
{
    unsigned char *blob = NULL;
    double x = 0, y = 0;
    MagickWandGenesis();
    MagickWand *wand = NewMagickWand();
    if (MagickReadImageBlob(wand, in, in_len) && MagickGetImageResolution(wand, &x, &y) &&
        (x > 0 && y > 0 ? MagickTrue : MagickSetImageUnits(wand, PixelsPerInchResolution) &&
                                       MagickSetImageResolution(wand, 72, 72)) &&
        MagickSetImageAlphaChannel(wand, DeactivateAlphaChannel) && MagickSetImageType(wand, TrueColorType) &&
        MagickSetImageFormat(wand, format))
        blob = MagickGetImageBlob(wand, size);
    DestroyMagickWand(wand);
    return blob;
}

int RTQAHL_ImageConvertFormat(int format, const unsigned char *in, int in_len, unsigned char *out, int *out_len)
{
    static const char *names[FORMAT_COUNT] = {NULL, "BMP3", "JPEG", "PNG24", "TIFF"};
    unsigned char *blob = NULL;
    size_t size = in_len;
    int code = NO_ERROR_OCCURRED;
    if (format < 0 || format >= FORMAT_COUNT || !in || in_len <= 0 || !out_len) return report(ERROR_INVALID_PARAMETER);
    if (format != FORMAT_NONE && !(blob = convert_image(in, in_len, names[format], &size)))
        return report(ERROR_IMAGE_CONVERSION_FAILED);
    if (out && *out_len < (int)size)
        code = ERROR_STRING_BUFFER_TOO_SMALL;
    else if (out)
        memcpy(out, blob ? blob : in, size);
    *out_len = (int)size;
    if (blob) MagickRelinquishMemory(blob);
    return code;
}

/* Replaces the callbacks and forgets the document types read before. */
static void keep_callbacks(data_cb data_callback, event_cb event_callback, error_cb error_callback,
                           progress_cb progress_callback, void *param)
{
    on_data = data_callback;
    on_event = event_callback;
    on_error = error_callback;
    on_progress = progress_callback;
    cb_param = param;
    if (doc_types) free_lines(doc_types, doc_type_count);
    doc_types = NULL;
    doc_type_count = 0;
}

int RTQAHL_NBM_Initialise(const char *doc_types_file, data_cb data_callback, event_cb event_callback,
                          error_cb error_callback, progress_cb progress_callback, void *param)
{
    keep_callbacks(data_callback, event_callback, error_callback, progress_callback, param);
    doc_type_count = read_lines(doc_types_file, &doc_types);
    initialised = doc_type_count >= 0;
    write_line(log_file, "NBM_Initialise %s: %d document types", doc_types_file ? doc_types_file : "(null)", doc_type_count);
    if (!initialised) {
        doc_type_count = 0;
        return report(ERROR_FILE_NOT_FOUND);
    }
    return NO_ERROR_OCCURRED;
}

int RTQAHL_NBM_RequestTravelDocList(void)
{
    travel_doc_type type;
    if (!initialised) return report(ERROR_NOT_INITIALISED);
    write_line(log_file, "NBM_RequestTravelDocList");
    data(TRAVEL_DOC_TYPE_COUNT, sizeof(int32_t), &doc_type_count);
    for (int i = 0; i < doc_type_count; i++) {
        memset(&type, 0, sizeof type);
        type.doc_type = i;
        snprintf(type.name, sizeof type.name, "%s", doc_types[i]);
        data(TRAVEL_DOC_TYPE, sizeof type, &type);
    }
    return NO_ERROR_OCCURRED;
}

int RTQAHL_NBM_QADocumentsPlacedOnScanner(int doc_type)
{
    static const char *images[3] = {"vis.bmp", "ir.bmp", "uv.bmp"};
    const char *folder = getenv("RTQA_SCANNER_DOCUMENT");
    char path[4096];
    char **lines = NULL;
    int count, found = 0;
    if (!initialised) return report(ERROR_NOT_INITIALISED);
    if (doc_type < 0 || doc_type >= doc_type_count) return report(ERROR_INVALID_PARAMETER);
    write_line(log_file, "NBM_QADocumentsPlacedOnScanner %s", doc_types[doc_type]);

    snprintf(path, sizeof path, "%s/codeline.txt", folder ? folder : "");
    count = folder ? read_lines(path, &lines) : -1;
    unsigned char *image_bytes[3];
    size_t image_len[3];
    for (int i = 0; i < 3; i++) {
        long len;
        snprintf(path, sizeof path, "%s/%s", folder ? folder : "", images[i]);
        unsigned char *bmp = folder ? read_file(path, &len) : NULL;
        found |= bmp != NULL;
        image_bytes[i] = bmp ? convert_image(bmp, len, "PNG24", &image_len[i]) : NULL;
        free(bmp);
    }
    if (count < 0 && !found) return report(ERROR_NO_DOCUMENT);
    if (count < 0) count = 0;

    event(DOCUMENT_PLACED);
    progress(0);
    for (int i = 0; i < 3; i++) {
        if (!image_bytes[i]) continue;
        data(IMAGE_VIS + i, (int)image_len[i], image_bytes[i]);
        MagickRelinquishMemory(image_bytes[i]);
    }
    progress(50);

    data(MRZ_CODELINE_COUNT, sizeof(int32_t), &count);
    for (int i = 0; i < count; i++) {
        int32_t chars = (int32_t)strlen(lines[i]);
        uint16_t ocr[MAX_CODELINE_LENGTH] = {0};
        for (int c = 0; c < chars && c < MAX_CODELINE_LENGTH; c++) ocr[c] = (unsigned char)lines[i][c];
        codeline_data value = {i + 1, &chars};
        data(MRZ_CODELINE_CHAR_COUNT, sizeof value, &value);
        value.data = ocr;
        data(MRZ_CODELINE_OCR_RESULTS, sizeof value, &value);
    }
    unsigned char holds = check_digits_hold(lines, count);
    data(MRZ_CHECKDIGITS_VALIDATE, 1, &holds);
    progress(75);

    const char *format = mrz_format(lines, count);
    const char *name = doc_types[doc_type];
    int fits = format && strncmp(name, format, 3) == 0 && (name[3] == 0 || name[3] == ' ');
    int32_t results = 1;
    test_result result = {1, "", holds && fits};
    snprintf(result.description, sizeof result.description, "%s: MRZ check digits %s, MRZ format %s",
             name, holds ? "hold" : "fail", format ? format : "unknown");
    data(TEST_RESULT_COUNT, sizeof results, &results);
    data(TEST_RESULT, sizeof result, &result);
    write_line(audit_file, "QA %s: %s", result.description, result.passed ? "PASSED" : "FAILED");
    progress(100);
    event(QA_COMPLETE);
    if (lines) free_lines(lines, count);
    return NO_ERROR_OCCURRED;
}

int RTQAHL_NBM_SetDocumentQAResult(int pass)
{
    if (!initialised) return report(ERROR_NOT_INITIALISED);
    write_line(log_file, "NBM_SetDocumentQAResult %d", pass);
    write_line(audit_file, "operator verdict: %s", pass ? "PASS" : "FAIL");
    return NO_ERROR_OCCURRED;
}

int RTQAHL_Terminate(void)
{
    write_line(log_file, "Terminate");
    keep_callbacks(NULL, NULL, NULL, NULL, NULL);
    initialised = 0;
    RTQAHL_EnableLogging(0, 0, 0, NULL);
    RTQAHL_EnableAuditLogging(0, NULL);
    return NO_ERROR_OCCURRED;
}
