/*
 * Shared by the Windows tool stand-ins (netsh.c, msiexec.c, scwcmd.c): the host state folder and its JSON files.
 * The state folder is WINDOWS_HOST_STATE, else the WindowsHost folder beside the tool (the program folder).
 * A JSON document is read into a tree of nodes, changed and written back whole (through a temporary file and a
 * rename, as the .NET stand-ins write theirs). Object member names compare case-insensitively.
 */
#include <ctype.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

enum { J_NULL, J_FALSE, J_TRUE, J_NUMBER, J_STRING, J_ARRAY, J_OBJECT };

typedef struct json {
    int type;
    char *key;          /* member name inside an object */
    char *text;         /* string value or number text */
    struct json *child; /* first element or member */
    struct json *next;
} json;

static inline void state_path(char *path, size_t size, const char *name)
{
    const char *state = getenv("WINDOWS_HOST_STATE");
    if (state != NULL && state[0] != 0) {
        snprintf(path, size, "%s/%s", state, name);
        return;
    }
    char exe[PATH_MAX - 64];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = 0;
    char *slash = strrchr(exe, '/');
    if (slash != NULL)
        *slash = 0;
    snprintf(path, size, "%s/WindowsHost/%s", exe, name);
}

static inline json *json_new(int type, const char *text)
{
    json *node = calloc(1, sizeof *node);
    node->type = type;
    node->text = text == NULL ? NULL : strdup(text);
    return node;
}

static inline void json_free(json *node)
{
    while (node != NULL) {
        json *next = node->next;
        json_free(node->child);
        free(node->key);
        free(node->text);
        free(node);
        node = next;
    }
}

static inline void skip_space(const char **p)
{
    while (isspace((unsigned char)**p))
        (*p)++;
}

/* A JSON string at *p (past its quote), unescaped as UTF-8. */
static inline char *parse_string(const char **p)
{
    size_t size = 16, length = 0;
    char *out = malloc(size);
    (*p)++;
    while (**p != 0 && **p != '"') {
        char c = *(*p)++;
        unsigned code = 0;
        if (c == '\\') {
            c = *(*p)++;
            switch (c) {
            case 'n': c = '\n'; break;
            case 't': c = '\t'; break;
            case 'r': c = '\r'; break;
            case 'b': c = '\b'; break;
            case 'f': c = '\f'; break;
            case 'u':
                sscanf(*p, "%4x", &code);
                *p += 4;
                break;
            }
        }
        if (length + 4 >= size)
            out = realloc(out, size *= 2);
        if (code == 0) {
            out[length++] = c;
        } else if (code < 0x80) {
            out[length++] = (char)code;
        } else if (code < 0x800) {
            out[length++] = (char)(0xC0 | (code >> 6));
            out[length++] = (char)(0x80 | (code & 0x3F));
        } else {
            out[length++] = (char)(0xE0 | (code >> 12));
            out[length++] = (char)(0x80 | ((code >> 6) & 0x3F));
            out[length++] = (char)(0x80 | (code & 0x3F));
        }
    }
    if (**p == '"')
        (*p)++;
    out[length] = 0;
    return out;
}

static inline json *parse_value(const char **p)
{
    skip_space(p);
    json *node;
    if (**p == '{' || **p == '[') {
        char close = **p == '{' ? '}' : ']';
        node = json_new(close == '}' ? J_OBJECT : J_ARRAY, NULL);
        json **tail = &node->child;
        (*p)++;
        for (;;) {
            skip_space(p);
            if (**p == close || **p == 0)
                break;
            char *key = NULL;
            if (close == '}') {
                key = parse_string(p);
                skip_space(p);
                if (**p == ':')
                    (*p)++;
            }
            *tail = parse_value(p);
            (*tail)->key = key;
            tail = &(*tail)->next;
            skip_space(p);
            if (**p == ',')
                (*p)++;
        }
        if (**p != 0)
            (*p)++;
    } else if (**p == '"') {
        char *text = parse_string(p);
        node = json_new(J_STRING, text);
        free(text);
    } else if (strncmp(*p, "true", 4) == 0) {
        node = json_new(J_TRUE, NULL);
        *p += 4;
    } else if (strncmp(*p, "false", 5) == 0) {
        node = json_new(J_FALSE, NULL);
        *p += 5;
    } else if (strncmp(*p, "null", 4) == 0) {
        node = json_new(J_NULL, NULL);
        *p += 4;
    } else {
        const char *start = *p;
        while (**p != 0 && strchr("+-0123456789.eE", **p) != NULL)
            (*p)++;
        char number[64];
        snprintf(number, sizeof number, "%.*s", (int)(*p - start), start);
        node = json_new(J_NUMBER, number);
    }
    return node;
}

static inline void write_string(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s != 0; s++) {
        if (*s == '"' || *s == '\\')
            fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20)
            fprintf(f, "\\u%04x", (unsigned char)*s);
        else
            fputc(*s, f);
    }
    fputc('"', f);
}

static inline void write_value(FILE *f, const json *node, int indent)
{
    switch (node->type) {
    case J_NULL: fputs("null", f); break;
    case J_FALSE: fputs("false", f); break;
    case J_TRUE: fputs("true", f); break;
    case J_NUMBER: fputs(node->text, f); break;
    case J_STRING: write_string(f, node->text); break;
    default:
        fputc(node->type == J_OBJECT ? '{' : '[', f);
        for (const json *item = node->child; item != NULL; item = item->next) {
            fprintf(f, "\n%*s", indent + 2, "");
            if (node->type == J_OBJECT) {
                write_string(f, item->key);
                fputs(": ", f);
            }
            write_value(f, item, indent + 2);
            if (item->next != NULL)
                fputc(',', f);
        }
        fprintf(f, "\n%*s%c", indent, "", node->type == J_OBJECT ? '}' : ']');
    }
}

/* The document of a file, or NULL when it can't be read. */
static inline json *json_read(const char *path)
{
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = calloc(1, (size_t)size + 1);
    size_t got = fread(text, 1, (size_t)size, f);
    text[got] = 0;
    fclose(f);
    const char *p = text;
    if (strncmp(p, "\xEF\xBB\xBF", 3) == 0)
        p += 3;
    json *document = parse_value(&p);
    free(text);
    return document;
}

/* The document of a state file (an empty array when there is none). */
static inline json *json_load(const char *name)
{
    char path[PATH_MAX];
    state_path(path, sizeof path, name);
    json *document = json_read(path);
    return document != NULL ? document : json_new(J_ARRAY, NULL);
}

static inline int json_save(const char *name, const json *document)
{
    char path[PATH_MAX], temp[PATH_MAX + 16];
    state_path(path, sizeof path, name);
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(temp, "w");
    if (f == NULL)
        return -1;
    write_value(f, document, 0);
    fputc('\n', f);
    fclose(f);
    return rename(temp, path);
}

static inline json *json_get(const json *object, const char *key)
{
    for (json *item = object == NULL ? NULL : object->child; item != NULL; item = item->next)
        if (item->key != NULL && strcasecmp(item->key, key) == 0)
            return item;
    return NULL;
}

static inline const char *json_text(const json *object, const char *key)
{
    json *value = json_get(object, key);
    return value != NULL && (value->type == J_STRING || value->type == J_NUMBER) ? value->text : NULL;
}

/* Sets the member key of object to value (which the object then owns). */
static inline void json_set(json *object, const char *key, json *value)
{
    json **slot = &object->child;
    while (*slot != NULL && strcasecmp((*slot)->key, key) != 0)
        slot = &(*slot)->next;
    value->key = strdup(key);
    if (*slot != NULL) {
        value->next = (*slot)->next;
        (*slot)->next = NULL;
        json_free(*slot);
    }
    *slot = value;
}

static inline void json_append(json *array, json *value)
{
    json **slot = &array->child;
    while (*slot != NULL)
        slot = &(*slot)->next;
    *slot = value;
}

/* Removes (and frees) the item from its parent. */
static inline void json_remove(json *parent, json *item)
{
    for (json **slot = &parent->child; *slot != NULL; slot = &(*slot)->next) {
        if (*slot == item) {
            *slot = item->next;
            item->next = NULL;
            json_free(item);
            return;
        }
    }
}

/* The object of an array whose member key has the text value (case-insensitively). */
static inline json *json_find(const json *array, const char *key, const char *value)
{
    for (json *item = array->child; item != NULL; item = item->next) {
        const char *text = json_text(item, key);
        if (text != NULL && strcasecmp(text, value) == 0)
            return item;
    }
    return NULL;
}
