/*
 * Stand-in for the commercial SQL-over-MongoDB ODBC driver, which is not served: a unixODBC
 * driver that, at each statement and catalog call, reads the database's collections through
 * libmongoc into an in-memory SQLite database (a table per collection, a child table
 * <collection>_<field> per array field) and runs the connector's SQL there.
 * With LOCALMETADATAFILE=<file> the tables and columns come from that map file instead:
 *   { "<catalog>": { "<table>": { "<column>": "VARCHAR|INTEGER|BIGINT|DOUBLE|BIT|TIMESTAMP" } } }
 * Build: gcc -shared -fPIC -Wl,-Bsymbolic-functions driver.c $(pkg-config --cflags --libs libmongoc-1.0) -lsqlite3
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sqlite3.h>
#include <mongoc/mongoc.h>
#include <sql.h>
#include <sqlext.h>
#include <sqlucode.h>

enum { T_NONE, T_TEXT, T_INT, T_BIGINT, T_DOUBLE, T_BIT, T_TS };
static const char *type_names[] = { "VARCHAR", "VARCHAR", "INTEGER", "BIGINT", "DOUBLE", "BIT", "TIMESTAMP" };

typedef struct { char state[6]; char message[512]; int present; } diag_t;

typedef struct { diag_t diag; } env_t;

typedef struct {
    diag_t diag;
    mongoc_client_t *client;
    char db[256];
    char metafile[1024];
    int sampling;
    int strlen;
} dbc_t;

typedef struct {
    diag_t diag;
    dbc_t *dbc;
    sqlite3 *sq;
    sqlite3_stmt *st;
    const short *types; /* fixed result types of a catalog call, else NULL */
    int has_row;
    int ended;          /* the rows ran out: no more until executed again */
    int col;            /* column of the last SQLGetData */
    size_t offset;      /* bytes of that column already handed out */
    int done;
} stmt_t;

/* ---------- diagnostics and text ---------- */

static SQLRETURN fail(diag_t *d, const char *state, const char *message)
{
    snprintf(d->state, sizeof d->state, "%s", state);
    snprintf(d->message, sizeof d->message, "%s", message);
    d->present = 1;
    return strcmp(state, "01004") == 0 ? SQL_SUCCESS_WITH_INFO : SQL_ERROR;
}

/* UTF-16 (length in characters, or SQL_NTS) to a new UTF-8 string */
static char *from_w(const SQLWCHAR *w, SQLINTEGER len)
{
    if (!w) return NULL;
    if (len == SQL_NTS) for (len = 0; w[len]; len++);
    char *out = malloc(len * 3 + 1), *p = out;
    for (SQLINTEGER i = 0; i < len; i++) {
        unsigned int c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to new UTF-16; *units gets its length in characters */
static SQLWCHAR *to_w(const char *s, size_t *units)
{
    size_t n = strlen(s), k = 0;
    SQLWCHAR *w = malloc((n + 1) * 2 * sizeof(SQLWCHAR));
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned int c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; w[k++] = 0xD800 + (c >> 10); w[k++] = 0xDC00 + (c & 0x3FF); }
        else w[k++] = c;
    }
    w[k] = 0;
    *units = k;
    return w;
}

/* Copies a UTF-8 string out as UTF-16; len and *out_len in bytes or characters (chars != 0) */
static SQLRETURN put_w(diag_t *d, const char *s, SQLPOINTER buf, SQLINTEGER len, void *out_len, int small, int chars)
{
    size_t units;
    SQLWCHAR *w = to_w(s ? s : "", &units);
    size_t unit = chars ? 1 : sizeof(SQLWCHAR);
    size_t room = len > 0 ? (size_t)len / unit : 0;
    if (out_len) { if (small) *(SQLSMALLINT *)out_len = units * unit; else *(SQLINTEGER *)out_len = units * unit; }
    SQLRETURN rc = SQL_SUCCESS;
    if (buf && room > 0) {
        size_t copy = units < room ? units : room - 1;
        memcpy(buf, w, copy * sizeof(SQLWCHAR));
        ((SQLWCHAR *)buf)[copy] = 0;
        if (copy < units) rc = fail(d, "01004", "String data, right truncated");
    }
    free(w);
    return rc;
}

/* ---------- loading MongoDB into SQLite ---------- */

typedef struct { char *name; int type; } col_t;
typedef struct { char *name; char *field; col_t *cols; int ncols; int scalar; } table_t;
typedef struct { table_t *items; int count; } tables_t;

static int merge(int a, int b)
{
    if (a == T_NONE || a == b) return b;
    if (b == T_NONE) return a;
    if ((a == T_INT && b == T_BIGINT) || (a == T_BIGINT && b == T_INT)) return T_BIGINT;
    if ((a == T_INT || a == T_BIGINT || a == T_DOUBLE) && (b == T_INT || b == T_BIGINT || b == T_DOUBLE)) return T_DOUBLE;
    return T_TEXT;
}

static int type_of(bson_type_t t)
{
    switch (t) {
    case BSON_TYPE_INT32: return T_INT;
    case BSON_TYPE_INT64: return T_BIGINT;
    case BSON_TYPE_DOUBLE: return T_DOUBLE;
    case BSON_TYPE_BOOL: return T_BIT;
    case BSON_TYPE_DATE_TIME: return T_TS;
    case BSON_TYPE_NULL: case BSON_TYPE_UNDEFINED: return T_NONE;
    default: return T_TEXT;
    }
}

static void add_col(table_t *t, const char *name, int type)
{
    for (int i = 0; i < t->ncols; i++)
        if (strcmp(t->cols[i].name, name) == 0) { t->cols[i].type = merge(t->cols[i].type, type); return; }
    t->cols = realloc(t->cols, (t->ncols + 1) * sizeof(col_t));
    t->cols[t->ncols].name = strdup(name);
    t->cols[t->ncols++].type = type;
}

static table_t *find_table(tables_t *ts, const char *name)
{
    for (int i = 0; i < ts->count; i++) if (strcmp(ts->items[i].name, name) == 0) return &ts->items[i];
    ts->items = realloc(ts->items, (ts->count + 1) * sizeof(table_t));
    table_t *t = &ts->items[ts->count++];
    memset(t, 0, sizeof *t);
    t->name = strdup(name);
    return t;
}

static char *quote(const char *name)
{
    char *q = malloc(strlen(name) * 2 + 3), *p = q;
    *p++ = '"';
    for (; *name; name++) { if (*name == '"') *p++ = '"'; *p++ = *name; }
    *p++ = '"'; *p = 0;
    return q;
}

static void create_table(sqlite3 *sq, table_t *t)
{
    size_t size = strlen(t->name) * 2 + 64;
    for (int i = 0; i < t->ncols; i++) size += strlen(t->cols[i].name) * 2 + 16;
    char *sql = malloc(size), *q = quote(t->name);
    sprintf(sql, "CREATE TABLE %s (", q);
    free(q);
    for (int i = 0; i < t->ncols; i++) {
        q = quote(t->cols[i].name);
        sprintf(sql + strlen(sql), "%s%s %s", i ? ", " : "", q, type_names[t->cols[i].type]);
        free(q);
    }
    strcat(sql, ")");
    sqlite3_exec(sq, sql, NULL, NULL, NULL);
    free(sql);
}

static void bind_value(sqlite3_stmt *st, int index, const bson_iter_t *it, int type)
{
    bson_type_t bt = bson_iter_type(it);
    char text[64];
    switch (bt) {
    case BSON_TYPE_NULL: case BSON_TYPE_UNDEFINED: sqlite3_bind_null(st, index); return;
    case BSON_TYPE_OID: bson_oid_to_string(bson_iter_oid(it), text); sqlite3_bind_text(st, index, text, -1, SQLITE_TRANSIENT); return;
    case BSON_TYPE_UTF8: sqlite3_bind_text(st, index, bson_iter_utf8(it, NULL), -1, SQLITE_TRANSIENT); return;
    case BSON_TYPE_INT32: case BSON_TYPE_INT64: case BSON_TYPE_BOOL:
        if (type == T_TEXT) { snprintf(text, sizeof text, bt == BSON_TYPE_BOOL ? (bson_iter_as_bool(it) ? "true" : "false") : "%lld", (long long)bson_iter_as_int64(it)); sqlite3_bind_text(st, index, text, -1, SQLITE_TRANSIENT); }
        else sqlite3_bind_int64(st, index, bson_iter_as_int64(it));
        return;
    case BSON_TYPE_DOUBLE:
        if (type == T_TEXT) { snprintf(text, sizeof text, "%.17g", bson_iter_double(it)); sqlite3_bind_text(st, index, text, -1, SQLITE_TRANSIENT); }
        else sqlite3_bind_double(st, index, bson_iter_double(it));
        return;
    case BSON_TYPE_DATE_TIME: {
        int64_t ms = bson_iter_date_time(it);
        time_t secs = (time_t)(ms / 1000);
        struct tm tm;
        gmtime_r(&secs, &tm);
        snprintf(text, sizeof text, "%04d-%02d-%02d %02d:%02d:%02d.%03d", tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, (int)(ms % 1000));
        sqlite3_bind_text(st, index, text, -1, SQLITE_TRANSIENT);
        return;
    }
    case BSON_TYPE_DOCUMENT: case BSON_TYPE_ARRAY: {
        const uint8_t *data; uint32_t len; bson_t sub;
        if (bt == BSON_TYPE_DOCUMENT) bson_iter_document(it, &len, &data); else bson_iter_array(it, &len, &data);
        bson_init_static(&sub, data, len);
        char *json = bt == BSON_TYPE_DOCUMENT ? bson_as_relaxed_extended_json(&sub, NULL) : bson_array_as_json(&sub, NULL);
        sqlite3_bind_text(st, index, json, -1, SQLITE_TRANSIENT);
        bson_free(json);
        return;
    }
    default: {
        bson_t wrap = BSON_INITIALIZER;
        bson_append_iter(&wrap, "v", 1, it);
        char *json = bson_as_relaxed_extended_json(&wrap, NULL);
        sqlite3_bind_text(st, index, json, -1, SQLITE_TRANSIENT);
        bson_free(json);
        bson_destroy(&wrap);
    }
    }
}

static sqlite3_stmt *insert_stmt(sqlite3 *sq, table_t *t)
{
    size_t size = strlen(t->name) * 2 + 64 + t->ncols * 3;
    char *sql = malloc(size), *q = quote(t->name);
    sprintf(sql, "INSERT INTO %s VALUES (", q);
    free(q);
    for (int i = 0; i < t->ncols; i++) strcat(sql, i ? ",?" : "?");
    strcat(sql, ")");
    sqlite3_stmt *st = NULL;
    sqlite3_prepare_v2(sq, sql, -1, &st, NULL);
    free(sql);
    return st;
}

/* The document an iterator holds, read in place */
static void sub_document(const bson_iter_t *it, bson_t *sub)
{
    const uint8_t *data;
    uint32_t len;
    bson_iter_document(it, &len, &data);
    bson_init_static(sub, data, len);
}

/* Infers the columns of one document: arrays become child tables */
static void infer(tables_t *ts, int index, const bson_t *doc)
{
    bson_iter_t it;
    bson_iter_init(&it, doc);
    while (bson_iter_next(&it)) {
        const char *key = bson_iter_key(&it);
        table_t *t = &ts->items[index]; /* find_table may move the tables */
        if (t->field || !BSON_ITER_HOLDS_ARRAY(&it)) { add_col(t, key, type_of(bson_iter_type(&it))); continue; }
        char *name = malloc(strlen(t->name) + strlen(key) + 2);
        sprintf(name, "%s_%s", t->name, key);
        table_t *child = find_table(ts, name);
        int child_index = child - ts->items;
        free(name);
        if (!child->field) { child->field = strdup(key); add_col(child, "_id", T_TEXT); }
        bson_iter_t items;
        bson_iter_recurse(&it, &items);
        while (bson_iter_next(&items)) {
            if (BSON_ITER_HOLDS_DOCUMENT(&items)) {
                bson_t sub;
                sub_document(&items, &sub);
                infer(ts, child_index, &sub);
                child = &ts->items[child_index];
            } else {
                child->scalar = 1;
                add_col(child, "value", type_of(bson_iter_type(&items)));
            }
        }
    }
}

static void insert_row(sqlite3_stmt *st, table_t *t, const bson_t *doc, const bson_iter_t *scalar, const bson_iter_t *parent_id)
{
    if (!st) return; /* a table whose name differs only in case from one already created */
    sqlite3_reset(st);
    sqlite3_clear_bindings(st);
    for (int i = 0; i < t->ncols; i++) {
        bson_iter_t it;
        if (parent_id && i == 0) bind_value(st, 1, parent_id, T_TEXT);
        else if (scalar && strcmp(t->cols[i].name, "value") == 0) bind_value(st, i + 1, scalar, t->cols[i].type);
        else if (doc && bson_iter_init_find(&it, doc, t->cols[i].name)) bind_value(st, i + 1, &it, t->cols[i].type);
    }
    sqlite3_step(st);
}

static void load_collection(dbc_t *d, sqlite3 *sq, const char *name)
{
    mongoc_collection_t *coll = mongoc_client_get_collection(d->client, d->db, name);
    bson_t filter = BSON_INITIALIZER;
    mongoc_cursor_t *cursor = mongoc_collection_find_with_opts(coll, &filter, NULL, NULL);
    const bson_t *doc;
    bson_t **docs = NULL;
    int count = 0;
    while (mongoc_cursor_next(cursor, &doc)) {
        docs = realloc(docs, (count + 1) * sizeof(bson_t *));
        docs[count++] = bson_copy(doc);
    }
    mongoc_cursor_destroy(cursor);
    mongoc_collection_destroy(coll);

    tables_t ts = { 0 };
    add_col(find_table(&ts, name), "_id", T_TEXT); /* an empty collection still has _id */
    for (int i = 0; i < count && (d->sampling <= 0 || i < d->sampling); i++) infer(&ts, 0, docs[i]);
    for (int k = 0; k < ts.count; k++) {
        table_t *t = &ts.items[k];
        for (int i = 0; i < t->ncols; i++) if (t->cols[i].type == T_NONE) t->cols[i].type = T_TEXT;
        create_table(sq, t);
    }

    sqlite3_exec(sq, "BEGIN", NULL, NULL, NULL);
    for (int k = 0; k < ts.count; k++) {
        table_t *t = &ts.items[k];
        sqlite3_stmt *st = insert_stmt(sq, t);
        for (int i = 0; i < count; i++) {
            bson_iter_t id, arr, items;
            int has_id = bson_iter_init_find(&id, docs[i], "_id");
            if (k == 0) { insert_row(st, t, docs[i], NULL, NULL); continue; }
            if (!bson_iter_init_find(&arr, docs[i], t->field) || !BSON_ITER_HOLDS_ARRAY(&arr)) continue;
            bson_iter_recurse(&arr, &items);
            while (bson_iter_next(&items)) {
                if (BSON_ITER_HOLDS_DOCUMENT(&items)) {
                    bson_t sub;
                    sub_document(&items, &sub);
                    insert_row(st, t, &sub, NULL, has_id ? &id : NULL);
                } else {
                    insert_row(st, t, NULL, &items, has_id ? &id : NULL);
                }
            }
        }
        sqlite3_finalize(st);
        for (int i = 0; i < t->ncols; i++) free(t->cols[i].name);
        free(t->cols); free(t->name); free(t->field);
    }
    sqlite3_exec(sq, "COMMIT", NULL, NULL, NULL);
    free(ts.items);
    for (int i = 0; i < count; i++) bson_destroy(docs[i]);
    free(docs);
}

/* The map file: the catalog's tables, created empty with their declared column types */
static SQLRETURN load_map(dbc_t *d, diag_t *diag, sqlite3 *sq)
{
    bson_error_t error;
    bson_json_reader_t *reader = bson_json_reader_new_from_file(d->metafile, &error);
    if (!reader) return fail(diag, "HY000", error.message);
    bson_t map = BSON_INITIALIZER;
    int rc = bson_json_reader_read(reader, &map, &error);
    bson_json_reader_destroy(reader);
    if (rc <= 0) { bson_destroy(&map); return fail(diag, "HY000", "Cannot read the map file"); }
    bson_iter_t catalog, tables, cols;
    if (bson_iter_init_find(&catalog, &map, d->db) && BSON_ITER_HOLDS_DOCUMENT(&catalog) && bson_iter_recurse(&catalog, &tables)) {
        while (bson_iter_next(&tables)) {
            table_t t = { 0 };
            t.name = (char *)bson_iter_key(&tables);
            bson_iter_recurse(&tables, &cols);
            while (bson_iter_next(&cols)) {
                int type = T_TEXT;
                for (int k = 1; k < 7; k++) if (BSON_ITER_HOLDS_UTF8(&cols) && strcasecmp(bson_iter_utf8(&cols, NULL), type_names[k]) == 0) type = k;
                add_col(&t, bson_iter_key(&cols), type);
            }
            create_table(sq, &t);
            for (int i = 0; i < t.ncols; i++) free(t.cols[i].name);
            free(t.cols);
        }
    }
    bson_destroy(&map);
    return SQL_SUCCESS;
}

/* A fresh snapshot of the database for one statement */
static SQLRETURN snapshot(stmt_t *s)
{
    if (s->st) { sqlite3_finalize(s->st); s->st = NULL; }
    if (s->sq) sqlite3_close(s->sq);
    sqlite3_open(":memory:", &s->sq);
    s->types = NULL;
    s->has_row = 0;
    dbc_t *d = s->dbc;
    if (d->metafile[0]) return load_map(d, &s->diag, s->sq);

    bson_error_t error;
    mongoc_database_t *database = mongoc_client_get_database(d->client, d->db);
    char **names = mongoc_database_get_collection_names_with_opts(database, NULL, &error);
    mongoc_database_destroy(database);
    if (!names) return fail(&s->diag, "08S01", error.message);
    for (char **name = names; *name; name++) load_collection(d, s->sq, *name);
    bson_strfreev(names);
    return SQL_SUCCESS;
}

/* Turns a leading "select top N" into "select ... LIMIT N" */
static char *translate(const char *sql)
{
    const char *p = sql;
    while (isspace((unsigned char)*p)) p++;
    char *out = malloc(strlen(sql) + 32);
    long top;
    int used = 0;
    if (strncasecmp(p, "select", 6) == 0 && isspace((unsigned char)p[6])) {
        const char *q = p + 6;
        while (isspace((unsigned char)*q)) q++;
        if (strncasecmp(q, "top", 3) == 0 && isspace((unsigned char)q[3]) && sscanf(q + 3, " %ld%n", &top, &used) == 1) {
            sprintf(out, "select %s LIMIT %ld", q + 3 + used, top);
            return out;
        }
    }
    strcpy(out, sql);
    return out;
}

static SQLRETURN prepare(stmt_t *s, const char *sql)
{
    SQLRETURN rc = snapshot(s);
    if (rc != SQL_SUCCESS) return rc;
    char *text = translate(sql);
    int res = sqlite3_prepare_v2(s->sq, text, -1, &s->st, NULL);
    free(text);
    if (res != SQLITE_OK) return fail(&s->diag, "42000", sqlite3_errmsg(s->sq));
    return SQL_SUCCESS;
}

/* ---------- result description ---------- */

static short sql_type_of(const char *decl)
{
    if (!decl) return SQL_WVARCHAR;
    if (strcasecmp(decl, "INTEGER") == 0) return SQL_INTEGER;
    if (strcasecmp(decl, "BIGINT") == 0) return SQL_BIGINT;
    if (strcasecmp(decl, "DOUBLE") == 0) return SQL_DOUBLE;
    if (strcasecmp(decl, "BIT") == 0) return SQL_BIT;
    if (strcasecmp(decl, "TIMESTAMP") == 0) return SQL_TYPE_TIMESTAMP;
    return SQL_WVARCHAR;
}

static short column_type(stmt_t *s, int col)
{
    return s->types ? s->types[col] : sql_type_of(sqlite3_column_decltype(s->st, col));
}

static SQLLEN column_size(stmt_t *s, short type)
{
    switch (type) {
    case SQL_INTEGER: return 10;
    case SQL_BIGINT: return 19;
    case SQL_DOUBLE: return 15;
    case SQL_BIT: return 1;
    case SQL_SMALLINT: return 5;
    case SQL_TYPE_TIMESTAMP: return 23;
    default: return s->dbc->strlen > 0 ? s->dbc->strlen : 255;
    }
}

/* ---------- handles ---------- */

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
    switch (type) {
    case SQL_HANDLE_ENV: mongoc_init(); *output = calloc(1, sizeof(env_t)); return SQL_SUCCESS;
    case SQL_HANDLE_DBC: *output = calloc(1, sizeof(dbc_t)); return SQL_SUCCESS;
    case SQL_HANDLE_STMT: {
        stmt_t *s = calloc(1, sizeof(stmt_t));
        s->dbc = input;
        *output = s;
        return SQL_SUCCESS;
    }
    default: return SQL_ERROR;
    }
}

static SQLRETURN close_cursor(stmt_t *s)
{
    if (s->st) sqlite3_reset(s->st);
    s->has_row = 0;
    s->ended = 0;
    return SQL_SUCCESS;
}

static SQLRETURN free_stmt(stmt_t *s)
{
    if (s->st) sqlite3_finalize(s->st);
    if (s->sq) sqlite3_close(s->sq);
    free(s);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE handle)
{
    if (type == SQL_HANDLE_STMT) return free_stmt(handle);
    if (type == SQL_HANDLE_DBC && ((dbc_t *)handle)->client) mongoc_client_destroy(((dbc_t *)handle)->client);
    free(handle);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT handle, SQLUSMALLINT option)
{
    if (option == SQL_DROP) return free_stmt(handle);
    if (option == SQL_CLOSE) return close_cursor(handle);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLCloseCursor(SQLHSTMT handle) { return close_cursor(handle); }
SQLRETURN SQL_API SQLCancel(SQLHSTMT handle) { (void)handle; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l) { (void)h; (void)a; (void)v; (void)l; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetConnectAttrW(SQLHDBC h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l) { (void)h; (void)a; (void)v; (void)l; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetStmtAttrW(SQLHSTMT h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l) { (void)h; (void)a; (void)v; (void)l; return SQL_SUCCESS; }

SQLRETURN SQL_API SQLGetStmtAttrW(SQLHSTMT h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l, SQLINTEGER *o)
{
    (void)a; (void)v; (void)l; (void)o;
    return fail(&((stmt_t *)h)->diag, "HYC00", "Optional feature not implemented");
}

SQLRETURN SQL_API SQLGetConnectAttrW(SQLHDBC h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER len, SQLINTEGER *out)
{
    dbc_t *d = h;
    if (attr == SQL_ATTR_CURRENT_CATALOG) return put_w(&d->diag, d->db, value, len, out, 0, 0);
    if (value) *(SQLUINTEGER *)value = 0; /* SQL_CD_FALSE for the connection-dead check */
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDriverConnectW(SQLHDBC h, SQLHWND wnd, SQLWCHAR *in, SQLSMALLINT in_len, SQLWCHAR *out,
                                    SQLSMALLINT out_max, SQLSMALLINT *out_len, SQLUSMALLINT completion)
{
    (void)wnd; (void)completion;
    dbc_t *d = h;
    char *text = from_w(in, in_len), *saveptr = NULL, server[256] = "localhost";
    int port = 27017;
    d->strlen = 255;
    for (char *pair = strtok_r(text, ";", &saveptr); pair; pair = strtok_r(NULL, ";", &saveptr)) {
        char *eq = strchr(pair, '=');
        if (!eq) continue;
        *eq = 0;
        char *key = pair, *value = eq + 1;
        while (isspace((unsigned char)*key)) key++;
        if (strcasecmp(key, "Server") == 0) snprintf(server, sizeof server, "%s", value);
        else if (strcasecmp(key, "Database") == 0) snprintf(d->db, sizeof d->db, "%s", value);
        else if (strcasecmp(key, "Port") == 0) port = atoi(value);
        else if (strcasecmp(key, "SamplingLimit") == 0) d->sampling = atoi(value);
        else if (strcasecmp(key, "DEFAULTSTRINGCOLUMNLENGTH") == 0) d->strlen = atoi(value);
        else if (strcasecmp(key, "LOCALMETADATAFILE") == 0) snprintf(d->metafile, sizeof d->metafile, "%s", value);
    }
    free(text);
    put_w(&d->diag, "", out, out_max, out_len, 1, 1);
    if (d->metafile[0]) return SQL_SUCCESS;

    char uri[512];
    snprintf(uri, sizeof uri, "mongodb://%s:%d/?serverSelectionTimeoutMS=5000", server, port);
    d->client = mongoc_client_new(uri);
    bson_t ping = BSON_INITIALIZER, reply;
    bson_error_t error;
    BSON_APPEND_INT32(&ping, "ping", 1);
    int ok = d->client && mongoc_client_command_simple(d->client, "admin", &ping, NULL, &reply, &error);
    bson_destroy(&ping);
    bson_destroy(&reply);
    return ok ? SQL_SUCCESS : fail(&d->diag, "08001", d->client ? error.message : "Invalid server address");
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC h)
{
    dbc_t *d = h;
    if (d->client) mongoc_client_destroy(d->client);
    d->client = NULL;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetInfoW(SQLHDBC h, SQLUSMALLINT type, SQLPOINTER value, SQLSMALLINT len, SQLSMALLINT *out)
{
    dbc_t *d = h;
    const char *text = NULL;
    switch (type) {
    case SQL_DRIVER_NAME: text = "libmongosqlodbc.so"; break;
    case SQL_DRIVER_VER: text = "01.00.0000"; break;
    case SQL_DBMS_NAME: text = "MongoDB"; break;
    case SQL_DBMS_VER: text = "06.00.0000"; break;
    case SQL_DRIVER_ODBC_VER: text = "03.00"; break;
    case SQL_SERVER_NAME: text = "localhost"; break;
    case SQL_DATABASE_NAME: text = d->db; break;
    case SQL_IDENTIFIER_QUOTE_CHAR: text = "\""; break;
    case SQL_DATA_SOURCE_NAME: case SQL_USER_NAME: text = ""; break;
    }
    if (text) return put_w(&d->diag, text, value, len, out, 1, 0);
    if (value) *(SQLUINTEGER *)value = 0;
    if (out) *out = sizeof(SQLUINTEGER);
    return SQL_SUCCESS;
}

/* ---------- statements ---------- */

SQLRETURN SQL_API SQLPrepareW(SQLHSTMT h, SQLWCHAR *sql, SQLINTEGER len)
{
    char *text = from_w(sql, len);
    SQLRETURN rc = prepare(h, text);
    free(text);
    return rc;
}

SQLRETURN SQL_API SQLExecute(SQLHSTMT h)
{
    return close_cursor(h);
}

SQLRETURN SQL_API SQLExecDirectW(SQLHSTMT h, SQLWCHAR *sql, SQLINTEGER len)
{
    SQLRETURN rc = SQLPrepareW(h, sql, len);
    return rc == SQL_SUCCESS ? SQLExecute(h) : rc;
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT h, SQLSMALLINT *count)
{
    stmt_t *s = h;
    *count = s->st ? sqlite3_column_count(s->st) : 0;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLRowCount(SQLHSTMT h, SQLLEN *count) { (void)h; *count = -1; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLMoreResults(SQLHSTMT h) { (void)h; return SQL_NO_DATA; }

SQLRETURN SQL_API SQLFetch(SQLHSTMT h)
{
    stmt_t *s = h;
    s->col = -1;
    int rc = s->st && !s->ended ? sqlite3_step(s->st) : SQLITE_DONE;
    if (rc == SQLITE_ROW) { s->has_row = 1; return SQL_SUCCESS; }
    s->has_row = 0;
    if (rc == SQLITE_DONE) { s->ended = 1; return SQL_NO_DATA; }
    return fail(&s->diag, "HY000", sqlite3_errmsg(s->sq));
}

static SQLRETURN catalog(stmt_t *s, const char *sql, const short *types, const char *table)
{
    SQLRETURN rc = snapshot(s);
    if (rc != SQL_SUCCESS) return rc;
    if (sqlite3_prepare_v2(s->sq, sql, -1, &s->st, NULL) != SQLITE_OK) return fail(&s->diag, "HY000", sqlite3_errmsg(s->sq));
    sqlite3_bind_text(s->st, 1, s->dbc->db, -1, SQLITE_TRANSIENT);
    sqlite3_bind_int(s->st, 2, column_size(s, SQL_WVARCHAR));
    if (table) sqlite3_bind_text(s->st, 3, table, -1, SQLITE_TRANSIENT);
    s->types = types;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLTablesW(SQLHSTMT h, SQLWCHAR *cat, SQLSMALLINT cat_len, SQLWCHAR *schem, SQLSMALLINT schem_len,
                             SQLWCHAR *table, SQLSMALLINT table_len, SQLWCHAR *kinds, SQLSMALLINT kinds_len)
{
    (void)cat; (void)cat_len; (void)schem; (void)schem_len; (void)kinds; (void)kinds_len;
    static const short types[] = { SQL_WVARCHAR, SQL_WVARCHAR, SQL_WVARCHAR, SQL_WVARCHAR, SQL_WVARCHAR };
    char *name = from_w(table, table_len);
    SQLRETURN rc = catalog(h, "SELECT ?1 AS TABLE_CAT, NULL AS TABLE_SCHEM, name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE, NULL AS REMARKS "
                              "FROM sqlite_master WHERE type = 'table' AND (?3 IS NULL OR name LIKE ?3) ORDER BY name",
                           types, name);
    free(name);
    return rc;
}

SQLRETURN SQL_API SQLColumnsW(SQLHSTMT h, SQLWCHAR *cat, SQLSMALLINT cat_len, SQLWCHAR *schem, SQLSMALLINT schem_len,
                              SQLWCHAR *table, SQLSMALLINT table_len, SQLWCHAR *column, SQLSMALLINT column_len)
{
    (void)cat; (void)cat_len; (void)schem; (void)schem_len; (void)column; (void)column_len;
    static const short types[] = { SQL_WVARCHAR, SQL_WVARCHAR, SQL_WVARCHAR, SQL_WVARCHAR, SQL_SMALLINT, SQL_WVARCHAR,
                                   SQL_INTEGER, SQL_INTEGER, SQL_SMALLINT, SQL_SMALLINT, SQL_SMALLINT, SQL_WVARCHAR,
                                   SQL_WVARCHAR, SQL_SMALLINT, SQL_SMALLINT, SQL_INTEGER, SQL_INTEGER, SQL_WVARCHAR };
    char *name = from_w(table, table_len);
    SQLRETURN rc = catalog(h,
        "SELECT ?1 AS TABLE_CAT, NULL AS TABLE_SCHEM, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, "
        "CASE upper(p.type) WHEN 'INTEGER' THEN 4 WHEN 'BIGINT' THEN -5 WHEN 'DOUBLE' THEN 8 WHEN 'BIT' THEN -7 "
        "WHEN 'TIMESTAMP' THEN 93 ELSE -9 END AS DATA_TYPE, p.type AS TYPE_NAME, "
        "CASE upper(p.type) WHEN 'INTEGER' THEN 10 WHEN 'BIGINT' THEN 19 WHEN 'DOUBLE' THEN 15 WHEN 'BIT' THEN 1 "
        "WHEN 'TIMESTAMP' THEN 23 ELSE ?2 END AS COLUMN_SIZE, NULL AS BUFFER_LENGTH, "
        "CASE upper(p.type) WHEN 'TIMESTAMP' THEN 3 WHEN 'INTEGER' THEN 0 WHEN 'BIGINT' THEN 0 ELSE NULL END AS DECIMAL_DIGITS, "
        "10 AS NUM_PREC_RADIX, 1 AS NULLABLE, NULL AS REMARKS, NULL AS COLUMN_DEF, NULL AS SQL_DATA_TYPE, NULL AS SQL_DATETIME_SUB, "
        "NULL AS CHAR_OCTET_LENGTH, p.cid + 1 AS ORDINAL_POSITION, 'YES' AS IS_NULLABLE "
        "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND (?3 IS NULL OR m.name LIKE ?3) "
        "ORDER BY m.name, p.cid",
        types, name);
    free(name);
    return rc;
}

SQLRETURN SQL_API SQLColAttributeW(SQLHSTMT h, SQLUSMALLINT col, SQLUSMALLINT field, SQLPOINTER text, SQLSMALLINT len,
                                   SQLSMALLINT *out, SQLLEN *number)
{
    stmt_t *s = h;
    if (!s->st || col < 1 || col > sqlite3_column_count(s->st)) return fail(&s->diag, "07009", "Invalid descriptor index");
    int i = col - 1;
    short type = column_type(s, i);
    SQLLEN size = column_size(s, type), value = 0;
    switch (field) {
    case SQL_COLUMN_NAME: case SQL_DESC_NAME: case SQL_DESC_LABEL: case SQL_DESC_BASE_COLUMN_NAME:
        return put_w(&s->diag, sqlite3_column_name(s->st, i), text, len, out, 1, 0);
    case SQL_DESC_TYPE_NAME: case SQL_DESC_LOCAL_TYPE_NAME: {
        const char *decl = sqlite3_column_decltype(s->st, i);
        return put_w(&s->diag, decl ? decl : "VARCHAR", text, len, out, 1, 0);
    }
    case SQL_DESC_TABLE_NAME: case SQL_DESC_BASE_TABLE_NAME: {
        const char *table = sqlite3_column_table_name(s->st, i);
        return put_w(&s->diag, table ? table : "", text, len, out, 1, 0);
    }
    case SQL_DESC_CATALOG_NAME: return put_w(&s->diag, s->dbc->db, text, len, out, 1, 0);
    case SQL_DESC_SCHEMA_NAME: case SQL_DESC_LITERAL_PREFIX: case SQL_DESC_LITERAL_SUFFIX:
        return put_w(&s->diag, "", text, len, out, 1, 0);
    case SQL_COLUMN_TYPE: case SQL_DESC_TYPE: value = type; break;
    case SQL_DESC_OCTET_LENGTH: value = type == SQL_WVARCHAR ? size * 2 : size; break;
    case SQL_COLUMN_LENGTH: case SQL_DESC_LENGTH: case SQL_COLUMN_PRECISION: case SQL_DESC_PRECISION:
    case SQL_DESC_DISPLAY_SIZE: value = size; break;
    case SQL_COLUMN_SCALE: case SQL_DESC_SCALE: value = type == SQL_TYPE_TIMESTAMP ? 3 : 0; break;
    case SQL_COLUMN_NULLABLE: case SQL_DESC_NULLABLE: value = SQL_NULLABLE; break;
    case SQL_DESC_SEARCHABLE: value = SQL_PRED_SEARCHABLE; break;
    case SQL_DESC_NUM_PREC_RADIX: value = type == SQL_WVARCHAR ? 0 : 10; break;
    default: value = 0; break;
    }
    if (number) *number = value;
    return SQL_SUCCESS;
}

static SQLRETURN get_chunk(stmt_t *s, int col, const void *data, size_t total, size_t unit, SQLPOINTER buf, SQLLEN len, SQLLEN *ind)
{
    if (s->done) return SQL_NO_DATA;
    size_t rest = total - s->offset;
    size_t room = len > (SQLLEN)unit ? ((size_t)len - unit) / unit * unit : 0;
    if (unit == 1 && len > 0 && col < 0) room = (size_t)len; /* binary: no terminator */
    size_t copy = rest < room ? rest : room;
    if (buf) {
        memcpy(buf, (const char *)data + s->offset, copy);
        if (col >= 0 && len >= (SQLLEN)unit) memset((char *)buf + copy, 0, unit);
    }
    if (ind) *ind = rest;
    s->offset += copy;
    if (copy < rest) return fail(&s->diag, "01004", "String data, right truncated");
    s->done = 1;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetData(SQLHSTMT h, SQLUSMALLINT col, SQLSMALLINT ctype, SQLPOINTER buf, SQLLEN len, SQLLEN *ind)
{
    stmt_t *s = h;
    if (!s->has_row) return fail(&s->diag, "24000", "Invalid cursor state");
    int i = col - 1;
    if (i != s->col) { s->col = i; s->offset = 0; s->done = 0; }
    if (sqlite3_column_type(s->st, i) == SQLITE_NULL) {
        if (s->done) return SQL_NO_DATA;
        s->done = 1;
        if (ind) *ind = SQL_NULL_DATA;
        return SQL_SUCCESS;
    }
    if (ctype == SQL_C_DEFAULT) ctype = column_type(s, i) == SQL_WVARCHAR ? SQL_C_WCHAR : SQL_C_CHAR;
    switch (ctype) {
    case SQL_C_WCHAR: {
        size_t units;
        SQLWCHAR *w = to_w((const char *)sqlite3_column_text(s->st, i), &units);
        SQLRETURN rc = get_chunk(s, i, w, units * sizeof(SQLWCHAR), sizeof(SQLWCHAR), buf, len, ind);
        free(w);
        return rc;
    }
    case SQL_C_CHAR: {
        const char *t = (const char *)sqlite3_column_text(s->st, i);
        return get_chunk(s, i, t, strlen(t), 1, buf, len, ind);
    }
    case SQL_C_BINARY:
        return get_chunk(s, -1, sqlite3_column_blob(s->st, i), sqlite3_column_bytes(s->st, i), 1, buf, len, ind);
    }
    if (s->done) return SQL_NO_DATA;
    s->done = 1;
    sqlite3_int64 n = sqlite3_column_int64(s->st, i);
    SQLLEN size;
    switch (ctype) {
    case SQL_C_SLONG: case SQL_C_LONG: case SQL_C_ULONG: *(SQLINTEGER *)buf = (SQLINTEGER)n; size = 4; break;
    case SQL_C_SSHORT: case SQL_C_SHORT: case SQL_C_USHORT: *(SQLSMALLINT *)buf = (SQLSMALLINT)n; size = 2; break;
    case SQL_C_SBIGINT: case SQL_C_UBIGINT: *(SQLBIGINT *)buf = n; size = 8; break;
    case SQL_C_BIT: case SQL_C_TINYINT: case SQL_C_STINYINT: case SQL_C_UTINYINT: *(unsigned char *)buf = (unsigned char)n; size = 1; break;
    case SQL_C_DOUBLE: *(double *)buf = sqlite3_column_double(s->st, i); size = 8; break;
    case SQL_C_FLOAT: *(float *)buf = (float)sqlite3_column_double(s->st, i); size = 4; break;
    case SQL_C_TYPE_TIMESTAMP: case SQL_C_TIMESTAMP: case SQL_C_TYPE_DATE: case SQL_C_DATE: {
        int y = 0, mo = 1, d = 1, hh = 0, mi = 0, ss = 0, ms = 0;
        sscanf((const char *)sqlite3_column_text(s->st, i), "%d-%d-%d%*[ T]%d:%d:%d.%d", &y, &mo, &d, &hh, &mi, &ss, &ms);
        if (ctype == SQL_C_TYPE_DATE || ctype == SQL_C_DATE) {
            SQL_DATE_STRUCT *v = buf;
            v->year = y; v->month = mo; v->day = d;
            size = sizeof *v;
        } else {
            SQL_TIMESTAMP_STRUCT *v = buf;
            v->year = y; v->month = mo; v->day = d; v->hour = hh; v->minute = mi; v->second = ss; v->fraction = ms * 1000000;
            size = sizeof *v;
        }
        break;
    }
    default:
        s->done = 0;
        return fail(&s->diag, "HYC00", "Unsupported C type");
    }
    if (ind) *ind = size;
    return SQL_SUCCESS;
}

/* ---------- diagnostics ---------- */

static diag_t *diag_of(SQLSMALLINT type, SQLHANDLE h)
{
    switch (type) {
    case SQL_HANDLE_ENV: return &((env_t *)h)->diag;
    case SQL_HANDLE_DBC: return &((dbc_t *)h)->diag;
    case SQL_HANDLE_STMT: return &((stmt_t *)h)->diag;
    default: return NULL;
    }
}

SQLRETURN SQL_API SQLGetDiagRecW(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLWCHAR *state, SQLINTEGER *native,
                                 SQLWCHAR *message, SQLSMALLINT len, SQLSMALLINT *out)
{
    diag_t *d = diag_of(type, h);
    if (!d || !d->present || rec != 1) return SQL_NO_DATA;
    diag_t scratch;
    if (state) put_w(&scratch, d->state, state, 6, NULL, 1, 1);
    if (native) *native = 0;
    SQLRETURN rc = put_w(&scratch, d->message, message, len, out, 1, 1);
    return rc;
}

SQLRETURN SQL_API SQLGetDiagFieldW(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLSMALLINT field, SQLPOINTER value,
                                   SQLSMALLINT len, SQLSMALLINT *out)
{
    diag_t *d = diag_of(type, h), scratch;
    if (!d) return SQL_ERROR;
    if (field == SQL_DIAG_NUMBER) { *(SQLINTEGER *)value = d->present; return SQL_SUCCESS; }
    if (!d->present || rec != 1) return SQL_NO_DATA;
    switch (field) {
    case SQL_DIAG_SQLSTATE: return put_w(&scratch, d->state, value, len, out, 1, 0);
    case SQL_DIAG_MESSAGE_TEXT: return put_w(&scratch, d->message, value, len, out, 1, 0);
    case SQL_DIAG_NATIVE: *(SQLINTEGER *)value = 0; return SQL_SUCCESS;
    default: return SQL_NO_DATA;
    }
}
