/*
 * Stand-in for flarec, the native storage library that Flare.Native and Flare.Ffi bind to. The
 * original is not in this repository; this small library takes its place. The build compiles it
 * with gcc into the output folder under the file name `Native\flarec.dll`, the name the bindings
 * import (on Linux the runtime loads that file name as it stands).
 *
 * What it does: a store is a folder holding one append-only log (store.log) of committed writes;
 * opening a store replays the log, so what was written is kept across restarts, and a lock on the
 * log keeps a second opener out. Entries are (collection, 128-bit key, value), kept in key order;
 * events written without a collection belong to "stream". An event put into stream or series with
 * the small half of its key cleared gets the store's next arrival sequence there, and the full key
 * goes back to the writer. It serves writes (put, remove, commit, abort), keyed reads over a range
 * in both orders, document collections (set, delete), index passes, range deletes and truncation,
 * cancellation tokens and the last-result message. A clustered store answers as a single node that
 * always gets leadership. Reads in arrival order, or in no stated order, come in key order.
 *
 * Each store holds one row in the collection sys_self, written to the log when the store is first
 * opened: a random 128-bit instance_id, and is_poisoned false (a healthy node, never poisoned).
 * sys_leader_state and sys_stream_size each answer one row for the store as a single node that
 * leads: instance_id, role ('leader'), is_up_to_date (true), the sync columns (null); total_bytes
 * (the size of the log). A query naming another column of them is refused.
 *
 * Query text: the original engine's query language is not rebuilt. Of it the stand-in answers the
 * forms the program sends to store and search events:
 *     select <columns> from <collection> [where <expression>] [order by id() [desc]] [limit <n>]
 *         [for <directives>]
 *         Columns are expressions (below), written back as JSON, or all count(*) (one row, the
 *         number of entries matched; no grouping). Entries are read in key order, backward with
 *         desc, within the query's bounds narrowed by the `id() <op> <n>` terms the where clause
 *         requires. Directives: bookmark(n) gives a row without a document (this() is null) after
 *         every n entries passed over; fixed_now, index, background, remote and no_cache leave the
 *         rows as they are (the where clause of a signal search holds the signal's filter).
 *     exec sp_create_document_collection('<name>'), sp_make_writable(), sp_lead(), sp_follow(null),
 *         sp_drain(): writes are kept at once, so a drain answers one row, true, and leaves the store
 *         read-only until it is made writable again; leading counts as a change of leader
 *     exec sp_reclaim_storage('<collection>', <start>, <end>, '<expression>', <index>): removes the
 *         collection's entries from start (inclusive) to end (exclusive), either of them null for no
 *         bound, that the expression (or, when it is null, every entry) matches; the index is left
 *         aside. One row: the end, as the text of its number (null without one)
 * Predicates (create, test with or without a key) take one expression.
 * Expressions, over the entry's JSON document: literals ('text' with '' for a quote, numbers,
 * true, false, null, arrays of literals); property names (`@` names included) looked up in the
 * document, `.name`, `[index]` and `['name']`; this(), id() (the key as one 128-bit number,
 * compared exactly), timestamp() and sequence() of it; `=`, `<>`, `<`, `<=`, `>`, `>=`, unary `-`,
 * and, or, not, parentheses; coalesce, isdefined, contains, startswith and endswith and their _ci
 * forms, eq_ci, ne_ci, member_ci, tolower, toupper, length, seq_id, undefined(), some and every with a
 * one-parameter lambda (how `in` and `[?]` come), and match with a pattern (how like with `_`
 * comes) of (?i), (?:...), |, ., classes, quantifiers and escaped characters. A missing property
 * is undefined: any comparison with it is undefined, `not` of it is true, coalesce passes over it
 * (and null), and a row matches only where the clause is true. Texts compare by their bytes, and
 * the _ci forms and (?i) ignore case by the characters' upper case.
 *
 * Any other text (grouping, having, distinct, other orderings, let, if, arithmetic, now() and the
 * other functions, other patterns), any index expression passed beside the query, and other
 * system tables and procedures are answered with a failing result and a plain message in
 * flare_last_result, never with rows that an unevaluated clause would have excluded. Index passes
 * keep no index. The diagnostics calls are accepted and do nothing.
 *
 * Two generations of bindings import this library and declare some entry points differently. A
 * store remembers which one opened it (the third argument of the open calls is a one-byte flag in
 * one and a pointer in the other), and the calls that differ read their arguments by that.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <locale.h>
#include <pthread.h>
#include <regex.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>
#include <wctype.h>

#define EXPORT __attribute__((visibility("default")))

enum
{
    FR_OK, FR_DONE, FR_BUFFER_TOO_SMALL, FR_OPERATION_CANCELED, FR_SYNTAX_ERROR, FR_VALIDATION_ERROR,
    FR_CAPACITY_ERROR, FR_EXHAUSTED_ERROR, FR_ARGUMENT_NULL, FR_INTERNAL_ERROR, FR_PANIC, FR_IO_ERROR,
    FR_ARGUMENT_OUT_OF_RANGE, FR_INVALID_OPERATION
};

typedef struct { uint32_t code, id; } flare_result;
typedef struct { uint64_t little, big; } flare_key;
typedef struct { uint8_t type; flare_key key; } flare_bound;
typedef struct { flare_bound lower, upper; const char *index_expression; size_t index_expression_len; } flare_range;
typedef struct
{
    flare_key now;
    const char *text;
    size_t text_len;
    flare_bound lower, upper;
    uint8_t ordering;
    const char *index_expression;
    size_t index_expression_len;
} flare_query;
typedef struct { flare_key last_read_key; uint64_t hit_count, miss_count; } flare_query_statistics;

enum { BOUND_UNBOUNDED, BOUND_INCLUSIVE, BOUND_EXCLUSIVE };
enum { ORDER_NONE, ORDER_FORWARD, ORDER_BACKWARD, ORDER_ARRIVAL };
enum { ABI_NATIVE, ABI_FFI };
enum { OP_PUT = 1, OP_REMOVE = 2, OP_COMMIT = 9 };

static const flare_result OK = { FR_OK, 0 };
static const flare_result DONE = { FR_DONE, 0 };
static const char STREAM[] = "stream";

/* The last failure on this thread, for flare_last_result. */
static _Thread_local flare_result last_result;
static _Thread_local char last_message[1024];
static uint32_t next_result_id;

static flare_result fail(uint32_t code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_message, sizeof last_message, format, args);
    va_end(args);
    last_result.code = code;
    last_result.id = __atomic_add_fetch(&next_result_id, 1, __ATOMIC_RELAXED);
    return last_result;
}

#define REQUIRE(p) do { if (!(p)) return fail(FR_ARGUMENT_NULL, "%s is null", #p); } while (0)

typedef struct
{
    char *collection;
    flare_key key;
    uint8_t *value;
    uint32_t value_len;
} entry;

typedef struct { uint8_t op; entry e; } operation;
typedef struct { operation *ops; size_t count, capacity; } batch;

typedef struct
{
    int abi;
    pthread_mutex_t lock;
    int log_fd;
    entry *entries; /* sorted by collection, then key */
    size_t count, capacity;
    int references; /* the store handle and each reader, writer, cursor, deleter and indexer on it */
    int read_only;
    uint64_t fence;
    int indexed_any; /* index passes have seen the stream up to indexed_through */
    flare_key indexed_through;
    uint64_t arrived; /* the last arrival sequence in an event's key */
} store;

typedef struct { volatile int canceled; } token;

static void store_hold(store *s)
{
    __atomic_add_fetch(&s->references, 1, __ATOMIC_SEQ_CST);
}

/* The store is freed, and its log unlocked, once its handle and everything begun on it have ended. */
static void store_release(store *s)
{
    if (__atomic_sub_fetch(&s->references, 1, __ATOMIC_SEQ_CST)) return;
    close(s->log_fd);
    for (size_t i = 0; i < s->count; i++)
    {
        free(s->entries[i].collection);
        free(s->entries[i].value);
    }
    free(s->entries);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

static int key_cmp(flare_key a, flare_key b)
{
    if (a.big != b.big) return a.big < b.big ? -1 : 1;
    if (a.little != b.little) return a.little < b.little ? -1 : 1;
    return 0;
}

static int entry_cmp(const char *collection, flare_key key, const entry *e)
{
    int c = strcmp(collection, e->collection);
    return c ? c : key_cmp(key, e->key);
}

/* The index of the first entry after (collection, key). */
static size_t upper_bound(const store *s, const char *collection, flare_key key)
{
    size_t lo = 0, hi = s->count;
    while (lo < hi)
    {
        size_t mid = (lo + hi) / 2;
        if (entry_cmp(collection, key, &s->entries[mid]) >= 0) lo = mid + 1; else hi = mid;
    }
    return lo;
}

/* The index of the first entry not less than (collection, key). */
static size_t lower_bound(const store *s, const char *collection, flare_key key)
{
    size_t lo = 0, hi = s->count;
    while (lo < hi)
    {
        size_t mid = (lo + hi) / 2;
        if (entry_cmp(collection, key, &s->entries[mid]) > 0) lo = mid + 1; else hi = mid;
    }
    return lo;
}

static char *copy_text(const char *text, size_t len)
{
    char *result = malloc(len + 1);
    if (len) memcpy(result, text, len);
    result[len] = 0;
    return result;
}

/* Events are written with the small half of their key cleared, and the store gives it the next
   arrival sequence. */
static int is_event_collection(const char *collection, size_t len)
{
    return (len == strlen(STREAM) && !memcmp(collection, STREAM, len)) || (len == 6 && !memcmp(collection, "series", 6));
}

static void arrived_at_least(store *s, uint64_t sequence)
{
    uint64_t seen = __atomic_load_n(&s->arrived, __ATOMIC_SEQ_CST);
    while (seen < sequence && !__atomic_compare_exchange_n(&s->arrived, &seen, sequence, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST))
        ;
}

static void apply(store *s, const operation *o)
{
    if (o->op == OP_PUT && is_event_collection(o->e.collection, strlen(o->e.collection))) arrived_at_least(s, o->e.key.little);
    size_t i = lower_bound(s, o->e.collection, o->e.key);
    int found = i < s->count && entry_cmp(o->e.collection, o->e.key, &s->entries[i]) == 0;
    if (o->op == OP_REMOVE)
    {
        if (!found) return;
        free(s->entries[i].collection);
        free(s->entries[i].value);
        memmove(&s->entries[i], &s->entries[i + 1], (s->count - i - 1) * sizeof(entry));
        s->count--;
        return;
    }
    entry e = o->e;
    e.collection = strdup(e.collection);
    e.value = malloc(e.value_len ? e.value_len : 1);
    memcpy(e.value, o->e.value, e.value_len);
    if (found)
    {
        free(s->entries[i].collection);
        free(s->entries[i].value);
        s->entries[i] = e;
        return;
    }
    if (s->count == s->capacity)
    {
        s->capacity = s->capacity ? s->capacity * 2 : 64;
        s->entries = realloc(s->entries, s->capacity * sizeof(entry));
    }
    memmove(&s->entries[i + 1], &s->entries[i], (s->count - i) * sizeof(entry));
    s->entries[i] = e;
    s->count++;
}

static void batch_add(batch *b, uint8_t op, const char *collection, size_t collection_len, flare_key key,
                      const void *value, size_t value_len)
{
    if (b->count == b->capacity)
    {
        b->capacity = b->capacity ? b->capacity * 2 : 16;
        b->ops = realloc(b->ops, b->capacity * sizeof(operation));
    }
    operation *o = &b->ops[b->count++];
    o->op = op;
    o->e.collection = copy_text(collection, collection_len);
    o->e.key = key;
    o->e.value_len = (uint32_t)value_len;
    o->e.value = malloc(value_len ? value_len : 1);
    if (value_len) memcpy(o->e.value, value, value_len);
}

static void batch_clear(batch *b)
{
    for (size_t i = 0; i < b->count; i++)
    {
        free(b->ops[i].e.collection);
        free(b->ops[i].e.value);
    }
    b->count = 0;
}

/* Log records: op (1 byte), collection length (4) and bytes, key little and big (8 + 8), value
   length (4) and bytes. A batch is kept only when the commit record that ends it is read back. */
static int write_all(int fd, const void *data, size_t len)
{
    const uint8_t *p = data;
    while (len)
    {
        ssize_t n = write(fd, p, len);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return -1;
        p += n;
        len -= (size_t)n;
    }
    return 0;
}

static int write_record(int fd, uint8_t op, const entry *e)
{
    static const entry none = { (char *)"", { 0, 0 }, NULL, 0 };
    if (!e) e = &none;
    uint32_t collection_len = (uint32_t)strlen(e->collection);
    return write_all(fd, &op, 1) || write_all(fd, &collection_len, 4) || write_all(fd, e->collection, collection_len)
        || write_all(fd, &e->key.little, 8) || write_all(fd, &e->key.big, 8) || write_all(fd, &e->value_len, 4)
        || (e->value_len && write_all(fd, e->value, e->value_len));
}

static flare_result commit(store *s, batch *b)
{
    flare_result result = OK;
    pthread_mutex_lock(&s->lock);
    off_t start = lseek(s->log_fd, 0, SEEK_END);
    int failed = 0;
    for (size_t i = 0; i < b->count && !failed; i++)
        failed = write_record(s->log_fd, b->ops[i].op, &b->ops[i].e);
    if (!failed) failed = write_record(s->log_fd, OP_COMMIT, NULL) || fdatasync(s->log_fd);
    if (failed)
    {
        result = fail(FR_IO_ERROR, "writing the store log failed: %s", strerror(errno));
        if (ftruncate(s->log_fd, start)) { /* the partial batch has no commit record and is skipped on replay */ }
    }
    else
    {
        for (size_t i = 0; i < b->count; i++) apply(s, &b->ops[i]);
    }
    pthread_mutex_unlock(&s->lock);
    batch_clear(b);
    return result;
}

static int read_all(FILE *f, void *data, size_t len)
{
    return len == 0 || fread(data, 1, len, f) == len ? 0 : -1;
}

static void replay(store *s, FILE *f)
{
    batch b = { 0 };
    long committed = 0;
    for (;;)
    {
        uint8_t op;
        uint32_t collection_len, value_len;
        flare_key key;
        if (read_all(f, &op, 1) || read_all(f, &collection_len, 4)) break;
        char *collection = malloc(collection_len + 1);
        if (read_all(f, collection, collection_len) || read_all(f, &key.little, 8) || read_all(f, &key.big, 8)
            || read_all(f, &value_len, 4))
        {
            free(collection);
            break;
        }
        collection[collection_len] = 0;
        uint8_t *value = malloc(value_len ? value_len : 1);
        int incomplete = read_all(f, value, value_len);
        if (!incomplete)
        {
            if (op == OP_COMMIT)
            {
                for (size_t i = 0; i < b.count; i++) apply(s, &b.ops[i]);
                batch_clear(&b);
                committed = ftell(f);
            }
            else
            {
                batch_add(&b, op, collection, collection_len, key, value, value_len);
            }
        }
        free(collection);
        free(value);
        if (incomplete) break;
    }
    batch_clear(&b);
    free(b.ops);
    /* Anything after the last commit record was never committed. */
    if (ftruncate(s->log_fd, committed)) { /* left in place; it is skipped again on the next replay */ }
}

static int make_dirs(const char *path)
{
    if (!*path) return -1;
    char *p = strdup(path);
    for (char *c = p + 1; *c; c++)
    {
        if (*c != '/') continue;
        *c = 0;
        mkdir(p, 0755);
        *c = '/';
    }
    int result = mkdir(p, 0755) && errno != EEXIST ? -1 : 0;
    free(p);
    return result;
}

static void u128_digits(__uint128_t v, char *out)
{
    char digits[48];
    int n = 0;
    do digits[n++] = (char)('0' + (int)(v % 10)); while ((v /= 10));
    while (n) *out++ = digits[--n];
    *out = 0;
}

static const char SELF[] = "sys_self";

/* The store's one sys_self row, written to the log when the store is first opened: a random
   instance id, and the state of a healthy node. */
static flare_result ensure_instance(store *s)
{
    size_t i = lower_bound(s, SELF, (flare_key){ 0, 0 });
    if (i < s->count && strcmp(s->entries[i].collection, SELF) == 0) return OK;
    uint64_t id[2];
    if (getrandom(id, sizeof id, 0) != (ssize_t)sizeof id) return fail(FR_IO_ERROR, "no random instance id: %s", strerror(errno));
    char digits[48], row[128];
    u128_digits(((__uint128_t)id[0] << 64) | id[1], digits);
    int len = sprintf(row, "{\"instance_id\":%s,\"is_poisoned\":false}", digits);
    batch b = { 0 };
    batch_add(&b, OP_PUT, SELF, strlen(SELF), (flare_key){ 0, 0 }, row, (size_t)len);
    flare_result result = commit(s, &b);
    free(b.ops);
    return result;
}

/* A process started at that moment shares the lock until it runs its own program, so a held
   lock is tried again for a short while before the store counts as open elsewhere. */
static int lock_store(int fd)
{
    for (int attempt = 0; attempt < 100; ++attempt)
    {
        if (!flock(fd, LOCK_EX | LOCK_NB))
            return 0;
        usleep(20000);
    }
    return -1;
}

static flare_result open_store(const char *path, size_t path_len, uintptr_t caching_or_limits, store **out)
{
    REQUIRE(path);
    REQUIRE(out);
    *out = NULL;
    char *dir = copy_text(path, path_len);
    char *log_path = malloc(path_len + 16);
    sprintf(log_path, "%s/store.log", dir);
    flare_result result = OK;
    int fd = -1;
    FILE *f = NULL;
    if (make_dirs(dir))
        result = fail(FR_IO_ERROR, "cannot create the store folder %s: %s", dir, strerror(errno));
    else if ((fd = open(log_path, O_RDWR | O_CREAT | O_CLOEXEC, 0644)) < 0)
        result = fail(FR_IO_ERROR, "cannot open %s: %s", log_path, strerror(errno));
    else if (lock_store(fd))
        result = fail(FR_IO_ERROR, "the store at %s is open elsewhere", dir);
    else if (!(f = fopen(log_path, "rb")))
        result = fail(FR_IO_ERROR, "cannot read %s: %s", log_path, strerror(errno));
    if (result.code == FR_OK)
    {
        store *s = calloc(1, sizeof(store));
        /* Flare.Native passes a one-byte flag here, Flare.Ffi the address of its limits. */
        s->abi = (uint32_t)caching_or_limits <= 1 ? ABI_NATIVE : ABI_FFI;
        s->log_fd = fd;
        s->references = 1;
        pthread_mutex_init(&s->lock, NULL);
        replay(s, f);
        result = ensure_instance(s);
        if (result.code == FR_OK) *out = s;
        else store_release(s);
    }
    else if (fd >= 0)
    {
        close(fd);
    }
    if (f) fclose(f);
    free(dir);
    free(log_path);
    return result;
}

/* A walk over one collection between two bounds, in either direction. The position is the last
   key returned, so writes between steps do not disturb it. */
typedef struct
{
    store *s;
    char *collection;
    flare_bound lower, upper;
    int backward, started;
    flare_key last;
} scan;

static void scan_init(scan *w, store *s, const char *collection, const flare_bound *lower, const flare_bound *upper, int backward)
{
    memset(w, 0, sizeof *w);
    store_hold(s);
    w->s = s;
    w->collection = strdup(collection);
    if (lower) w->lower = *lower;
    if (upper) w->upper = *upper;
    w->backward = backward;
}

static void scan_free(scan *w)
{
    free(w->collection);
    store_release(w->s);
}

static int within(const scan *w, flare_key key)
{
    if (w->lower.type != BOUND_UNBOUNDED)
    {
        int c = key_cmp(key, w->lower.key);
        if (c < 0 || (c == 0 && w->lower.type == BOUND_EXCLUSIVE)) return 0;
    }
    if (w->upper.type != BOUND_UNBOUNDED)
    {
        int c = key_cmp(key, w->upper.key);
        if (c > 0 || (c == 0 && w->upper.type == BOUND_EXCLUSIVE)) return 0;
    }
    return 1;
}

/* The next entry, or NULL; call with the store locked. */
static entry *scan_peek(scan *w)
{
    store *s = w->s;
    if (!w->backward)
    {
        flare_key from = w->started ? w->last : (w->lower.type == BOUND_UNBOUNDED ? (flare_key){ 0, 0 } : w->lower.key);
        size_t i = lower_bound(s, w->collection, from);
        while (i < s->count && strcmp(s->entries[i].collection, w->collection) == 0)
        {
            entry *e = &s->entries[i++];
            if (w->started && key_cmp(e->key, w->last) <= 0) continue;
            if (!within(w, e->key))
            {
                if (w->upper.type != BOUND_UNBOUNDED && key_cmp(e->key, w->upper.key) >= 0) return NULL;
                continue;
            }
            return e;
        }
        return NULL;
    }
    size_t i = w->started ? lower_bound(s, w->collection, w->last)
        : upper_bound(s, w->collection, w->upper.type == BOUND_UNBOUNDED ? (flare_key){ UINT64_MAX, UINT64_MAX } : w->upper.key);
    while (i > 0 && strcmp(s->entries[i - 1].collection, w->collection) == 0)
    {
        entry *e = &s->entries[--i];
        if (w->started && key_cmp(e->key, w->last) >= 0) continue;
        if (!within(w, e->key))
        {
            if (w->lower.type != BOUND_UNBOUNDED && key_cmp(e->key, w->lower.key) <= 0) return NULL;
            continue;
        }
        return e;
    }
    return NULL;
}

/* Copies the next entry's value out and moves past it, or reports the end or the size needed. */
static flare_result scan_next(scan *w, flare_key *key, void *buf, size_t buf_len, size_t *actual)
{
    REQUIRE(key);
    REQUIRE(actual);
    pthread_mutex_lock(&w->s->lock);
    entry *e = scan_peek(w);
    flare_result result = OK;
    if (!e)
    {
        result = DONE;
        *actual = 0;
    }
    else if (e->value_len > buf_len)
    {
        result = (flare_result){ FR_BUFFER_TOO_SMALL, 0 };
        *actual = e->value_len;
    }
    else
    {
        if (e->value_len) memcpy(buf, e->value, e->value_len);
        *actual = e->value_len;
        *key = w->last = e->key;
        w->started = 1;
    }
    pthread_mutex_unlock(&w->s->lock);
    return result;
}

static flare_result check_range(const flare_range *range)
{
    if (range && range->index_expression_len)
        return fail(FR_INVALID_OPERATION, "index expressions are not evaluated by the stand-in storage library: %.*s",
                    (int)range->index_expression_len, range->index_expression);
    return OK;
}

EXPORT flare_result flare_last_result(char *buf, size_t buf_len, size_t *actual, flare_result *last)
{
    REQUIRE(actual);
    REQUIRE(last);
    size_t len = last_result.code == FR_OK ? 0 : strlen(last_message);
    *actual = len;
    if (len > buf_len) return (flare_result){ FR_BUFFER_TOO_SMALL, 0 };
    if (len) memcpy(buf, last_message, len);
    *last = last_result;
    return OK;
}

EXPORT flare_result flare_init(const char *log_path, size_t log_path_len)
{
    (void)log_path; (void)log_path_len;
    return OK;
}

EXPORT flare_result flare_store_open(const char *path, size_t path_len, uintptr_t caching_or_limits, store **out)
{
    return open_store(path, path_len, caching_or_limits, out);
}

/* Flare.Native: path, caching, node name, role, then listen endpoint, PFX path, PFX password, next
   peer, authentication key (each with a length), store. Flare.Ffi: path, limits, idle sleep, then
   listen endpoint, PFX path, PFX password, authentication key (each with a length), store. The
   peers are not contacted: a single node holds the store. */
EXPORT flare_result flare_store_open_clustered(uintptr_t path, uintptr_t path_len, uintptr_t caching_or_limits,
    uintptr_t a3, uintptr_t a4, uintptr_t a5, uintptr_t a6, uintptr_t a7, uintptr_t a8, uintptr_t a9, uintptr_t a10,
    uintptr_t a11, uintptr_t a12, uintptr_t a13, uintptr_t a14, uintptr_t a15, uintptr_t a16)
{
    (void)a3; (void)a4; (void)a5; (void)a6; (void)a7; (void)a8; (void)a9; (void)a10; (void)a11;
    (void)a13; (void)a14; (void)a15;
    store **out = (store **)((uint32_t)caching_or_limits <= 1 ? a16 : a12);
    return open_store((const char *)path, path_len, caching_or_limits, out);
}

EXPORT flare_result flare_store_promote(store *s)
{
    REQUIRE(s);
    s->read_only = 0;
    return OK;
}

EXPORT flare_result flare_store_make_read_only(store *s)
{
    REQUIRE(s);
    s->read_only = 1;
    return OK;
}

EXPORT flare_result flare_store_relinquish_leadership(store *s)
{
    REQUIRE(s);
    __atomic_add_fetch(&s->fence, 1, __ATOMIC_SEQ_CST);
    return OK;
}

EXPORT flare_result flare_store_try_accept_leadership(store *s, token *cancel, uint8_t *is_leading)
{
    REQUIRE(s);
    REQUIRE(is_leading);
    if (cancel && cancel->canceled) return fail(FR_OPERATION_CANCELED, "the leadership attempt was canceled");
    __atomic_add_fetch(&s->fence, 1, __ATOMIC_SEQ_CST);
    *is_leading = 1;
    return OK;
}

EXPORT flare_result flare_store_close(store *s)
{
    REQUIRE(s);
    store_release(s);
    return OK;
}

typedef struct
{
    store *s;
    char *collection; /* for document collection writers */
    batch b;
} writer;

static flare_result begin_writer(store *s, const char *collection, size_t collection_len, writer **out)
{
    REQUIRE(s);
    REQUIRE(out);
    *out = NULL;
    if (s->read_only) return fail(FR_INVALID_OPERATION, "the store is read-only");
    writer *w = calloc(1, sizeof(writer));
    store_hold(s);
    w->s = s;
    w->collection = copy_text(collection, collection_len);
    *out = w;
    return OK;
}

EXPORT flare_result flare_write_begin(store *s, writer **out)
{
    return begin_writer(s, STREAM, strlen(STREAM), out);
}

/* Flare.Native: writer, key, value, value length. Flare.Ffi: writer, collection, collection length,
   key, value, value length, full key. */
EXPORT flare_result flare_write_put(writer *w, uintptr_t a1, uintptr_t a2, uintptr_t a3, uintptr_t a4, uintptr_t a5,
                                    uintptr_t a6, uintptr_t a7)
{
    REQUIRE(w);
    if (w->s->abi == ABI_NATIVE)
    {
        batch_add(&w->b, OP_PUT, w->collection, strlen(w->collection), (flare_key){ a1, a2 }, (const void *)a3, a4);
        return OK;
    }
    flare_key key = { a3, a4 };
    if (!key.little && a1 && is_event_collection((const char *)a1, a2))
        key.little = __atomic_add_fetch(&w->s->arrived, 1, __ATOMIC_SEQ_CST);
    if (!a1 && a2) return fail(FR_ARGUMENT_NULL, "the collection name is null");
    batch_add(&w->b, OP_PUT, (const char *)a1, a2, key, (const void *)a5, a6);
    if (a7) *(flare_key *)a7 = key;
    return OK;
}

EXPORT flare_result flare_write_remove(writer *w, const char *collection, size_t collection_len, flare_key key)
{
    REQUIRE(w);
    batch_add(&w->b, OP_REMOVE, collection, collection_len, key, NULL, 0);
    return OK;
}

EXPORT flare_result flare_write_commit(writer *w)
{
    REQUIRE(w);
    if (w->s->read_only)
    {
        batch_clear(&w->b);
        return fail(FR_INVALID_OPERATION, "the store is read-only");
    }
    return commit(w->s, &w->b);
}

EXPORT flare_result flare_write_abort(writer *w)
{
    REQUIRE(w);
    batch_clear(&w->b);
    return OK;
}

EXPORT flare_result flare_write_end(writer *w)
{
    REQUIRE(w);
    batch_clear(&w->b);
    free(w->b.ops);
    free(w->collection);
    store_release(w->s);
    free(w);
    return OK;
}

EXPORT flare_result flare_create_document_collection_if_not_exists(store *s, const char *name, size_t name_len)
{
    /* Collections exist once something is set in them; there is nothing to create. */
    REQUIRE(s);
    REQUIRE(name || !name_len);
    return OK;
}

EXPORT flare_result flare_document_collection_write_begin(store *s, const char *name, size_t name_len, writer **out)
{
    REQUIRE(name || !name_len);
    return begin_writer(s, name, name_len, out);
}

EXPORT flare_result flare_document_collection_write_set(writer *w, flare_key key, const void *value, size_t value_len)
{
    REQUIRE(w);
    batch_add(&w->b, OP_PUT, w->collection, strlen(w->collection), key, value, value_len);
    return OK;
}

EXPORT flare_result flare_document_collection_write_delete(writer *w, flare_key key)
{
    REQUIRE(w);
    batch_add(&w->b, OP_REMOVE, w->collection, strlen(w->collection), key, NULL, 0);
    return OK;
}

EXPORT flare_result flare_document_collection_write_commit(writer *w) { return flare_write_commit(w); }
EXPORT flare_result flare_document_collection_write_abort(writer *w) { return flare_write_abort(w); }
EXPORT flare_result flare_document_collection_write_end(writer *w) { return flare_write_end(w); }

EXPORT flare_result flare_read_begin(store *s, const flare_range *range, uint8_t ordering, scan **out)
{
    REQUIRE(s);
    REQUIRE(out);
    *out = NULL;
    flare_result checked = check_range(range);
    if (checked.code != FR_OK) return checked;
    scan *w = malloc(sizeof(scan));
    scan_init(w, s, STREAM, range ? &range->lower : NULL, range ? &range->upper : NULL, ordering == ORDER_BACKWARD);
    *out = w;
    return OK;
}

EXPORT flare_result flare_read_next(scan *w, flare_key *key, void *buf, size_t buf_len, size_t *actual)
{
    REQUIRE(w);
    return scan_next(w, key, buf, buf_len, actual);
}

EXPORT flare_result flare_read_end(scan *w)
{
    REQUIRE(w);
    scan_free(w);
    free(w);
    return OK;
}

/* Deletes: the walk marks what the caller asks to delete, and Complete removes it in one write. */
typedef struct
{
    scan w;
    batch b;
} deleter;

static flare_result begin_delete(store *s, const flare_range *range, deleter **out)
{
    REQUIRE(s);
    REQUIRE(out);
    *out = NULL;
    flare_result checked = check_range(range);
    if (checked.code != FR_OK) return checked;
    deleter *d = calloc(1, sizeof(deleter));
    scan_init(&d->w, s, STREAM, range ? &range->lower : NULL, range ? &range->upper : NULL, 0);
    *out = d;
    return OK;
}

EXPORT flare_result flare_delete_begin(store *s, const flare_range *range, deleter **out)
{
    return begin_delete(s, range, out);
}

/* The whole range is deleted at once, so no bookmark is left to resume from. */
EXPORT flare_result flare_delete_begin_incremental(store *s, const flare_range *range, deleter **out, flare_key *bookmark,
                                                   uint8_t *bookmark_has_value)
{
    REQUIRE(bookmark);
    REQUIRE(bookmark_has_value);
    *bookmark = (flare_key){ 0, 0 };
    *bookmark_has_value = 0;
    return begin_delete(s, range, out);
}

EXPORT flare_result flare_delete_next(deleter *d, uint8_t delete_current, flare_key *next_key, void *buf, size_t buf_len,
                                      size_t *actual)
{
    REQUIRE(d);
    /* A retry with a larger buffer marks the same entry again; it is marked once. */
    if (delete_current && d->w.started
        && (d->b.count == 0 || key_cmp(d->b.ops[d->b.count - 1].e.key, d->w.last) != 0))
        batch_add(&d->b, OP_REMOVE, d->w.collection, strlen(d->w.collection), d->w.last, NULL, 0);
    return scan_next(&d->w, next_key, buf, buf_len, actual);
}

EXPORT flare_result flare_delete_complete(deleter *d)
{
    REQUIRE(d);
    return commit(d->w.s, &d->b);
}

EXPORT flare_result flare_delete_abandon(deleter *d)
{
    REQUIRE(d);
    batch_clear(&d->b);
    return OK;
}

EXPORT flare_result flare_delete_end(deleter *d)
{
    REQUIRE(d);
    batch_clear(&d->b);
    free(d->b.ops);
    scan_free(&d->w);
    free(d);
    return OK;
}

EXPORT flare_result flare_truncate(store *s, const flare_range *range)
{
    REQUIRE(s);
    flare_result checked = check_range(range);
    if (checked.code != FR_OK) return checked;
    scan w;
    batch b = { 0 };
    scan_init(&w, s, STREAM, range ? &range->lower : NULL, range ? &range->upper : NULL, 0);
    pthread_mutex_lock(&s->lock);
    for (entry *e; (e = scan_peek(&w)); w.started = 1, w.last = e->key)
        batch_add(&b, OP_REMOVE, STREAM, strlen(STREAM), e->key, NULL, 0);
    pthread_mutex_unlock(&s->lock);
    flare_result result = commit(s, &b);
    free(b.ops);
    scan_free(&w);
    return result;
}

/* An index pass walks the stream beyond what earlier passes saw. The hits are not kept: the
   stand-in evaluates no index expression. */
typedef struct
{
    scan w;
} indexer;

EXPORT flare_result flare_index_begin(store *s, const void *index_ids, size_t index_ids_len, indexer **out)
{
    REQUIRE(s);
    REQUIRE(out);
    REQUIRE(index_ids || !index_ids_len);
    *out = NULL;
    flare_bound lower = { s->indexed_any ? BOUND_EXCLUSIVE : BOUND_UNBOUNDED, s->indexed_through };
    scan w;
    scan_init(&w, s, STREAM, &lower, NULL, 0);
    pthread_mutex_lock(&s->lock);
    int any = scan_peek(&w) != NULL;
    pthread_mutex_unlock(&s->lock);
    if (!any)
    {
        scan_free(&w);
        return DONE;
    }
    indexer *x = malloc(sizeof(indexer));
    x->w = w;
    *out = x;
    return OK;
}

EXPORT flare_result flare_index_next(indexer *x, const uint8_t *current_hits, size_t current_hits_len, flare_key *next_key,
                                     void *buf, size_t buf_len, size_t *actual)
{
    REQUIRE(x);
    REQUIRE(current_hits || !current_hits_len);
    return scan_next(&x->w, next_key, buf, buf_len, actual);
}

EXPORT flare_result flare_index_commit(indexer *x)
{
    REQUIRE(x);
    store *s = x->w.s;
    pthread_mutex_lock(&s->lock);
    /* A pass committed without being walked (one that computes no index) covers the stream. */
    if (!x->w.started)
        for (entry *e; (e = scan_peek(&x->w)); x->w.started = 1)
            x->w.last = e->key;
    if (x->w.started && (!s->indexed_any || key_cmp(x->w.last, s->indexed_through) > 0))
    {
        s->indexed_through = x->w.last;
        s->indexed_any = 1;
    }
    pthread_mutex_unlock(&s->lock);
    return OK;
}

EXPORT flare_result flare_index_abort(indexer *x)
{
    REQUIRE(x);
    return OK;
}

EXPORT flare_result flare_index_end(indexer *x)
{
    REQUIRE(x);
    scan_free(&x->w);
    free(x);
    return OK;
}

EXPORT flare_result flare_cancellationtoken_create(token **out)
{
    REQUIRE(out);
    *out = calloc(1, sizeof(token));
    return OK;
}

EXPORT flare_result flare_cancellationtoken_cancel(token *t)
{
    REQUIRE(t);
    __atomic_store_n(&t->canceled, 1, __ATOMIC_SEQ_CST);
    return OK;
}

EXPORT flare_result flare_cancellationtoken_release(token *t)
{
    REQUIRE(t);
    free(t);
    return OK;
}

static int take(const char **p, const char *end, const char *word)
{
    const char *q = *p;
    while (q < end && (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n')) q++;
    size_t n = strlen(word);
    if ((size_t)(end - q) < n || strncasecmp(q, word, n) != 0) return 0;
    /* A word must end where the text's word ends. */
    if (((word[n - 1] >= 'a' && word[n - 1] <= 'z') || word[n - 1] == '_') && q + n < end
        && (q[n] == '_' || (q[n] >= 'a' && q[n] <= 'z') || (q[n] >= 'A' && q[n] <= 'Z') || (q[n] >= '0' && q[n] <= '9')))
        return 0;
    *p = q + n;
    return 1;
}

/* Queries and predicates: a JSON reader over the stored documents, and a parser and evaluator for
   the expressions described at the top. Values that an evaluation reads or makes live in an arena
   that is freed when the row or test is done; a parsed query or predicate keeps its nodes in its
   own arena. */
typedef union block { union block *next; max_align_t align; } block;
typedef struct { block *blocks; } arena;

static void *arena_alloc(arena *a, size_t n)
{
    block *b = malloc(sizeof(block) + n + 1);
    b->next = a->blocks;
    a->blocks = b;
    return b + 1;
}

static void arena_free(arena *a)
{
    while (a->blocks)
    {
        block *next = a->blocks->next;
        free(a->blocks);
        a->blocks = next;
    }
}

/* A growing text, for rows and serialized values. */
typedef struct { char *data; size_t len, capacity; } text;

static void text_add(text *t, const void *data, size_t len)
{
    if (t->len + len > t->capacity)
    {
        t->capacity = (t->len + len) * 2 + 64;
        t->data = realloc(t->data, t->capacity);
    }
    if (len) memcpy(t->data + t->len, data, len);
    t->len += len;
}

static void text_str(text *t, const char *s) { text_add(t, s, strlen(s)); }

/* Case folding and regular expressions follow UTF-8 when the C library has a UTF-8 locale. */
static locale_t utf8;
static pthread_once_t utf8_once = PTHREAD_ONCE_INIT;

static void utf8_init(void)
{
    utf8 = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
    if (!utf8) utf8 = newlocale(LC_CTYPE_MASK, "en_US.UTF-8", (locale_t)0);
}

static uint32_t utf8_next(const unsigned char **p, const unsigned char *end)
{
    const unsigned char *s = *p;
    uint32_t c = *s++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && s < end && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
    *p = s;
    return c;
}

static size_t utf8_put(char *out, uint32_t c)
{
    if (c < 0x80) { out[0] = (char)c; return 1; }
    if (c < 0x800) { out[0] = (char)(0xC0 | c >> 6); out[1] = (char)(0x80 | (c & 0x3F)); return 2; }
    if (c < 0x10000)
    {
        out[0] = (char)(0xE0 | c >> 12); out[1] = (char)(0x80 | ((c >> 6) & 0x3F)); out[2] = (char)(0x80 | (c & 0x3F));
        return 3;
    }
    out[0] = (char)(0xF0 | c >> 18); out[1] = (char)(0x80 | ((c >> 12) & 0x3F));
    out[2] = (char)(0x80 | ((c >> 6) & 0x3F)); out[3] = (char)(0x80 | (c & 0x3F));
    return 4;
}

/* The text with every character in upper (or lower) case, for case-insensitive comparison. */
static const char *fold(const char *s, size_t len, int upper, arena *a, size_t *out_len)
{
    pthread_once(&utf8_once, utf8_init);
    char *out = arena_alloc(a, len * 2 + 4), *o = out;
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    while (p < end)
    {
        uint32_t c = utf8_next(&p, end);
        if (utf8) c = upper ? (uint32_t)towupper_l((wint_t)c, utf8) : (uint32_t)towlower_l((wint_t)c, utf8);
        else if (c < 0x80) c = (uint32_t)(upper ? toupper((int)c) : tolower((int)c));
        o += utf8_put(o, c);
    }
    *out_len = (size_t)(o - out);
    return out;
}

/* JSON. */
static const char *json_space(const char *p, const char *end)
{
    while (p < end && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')) p++;
    return p;
}

/* The end of the value that starts at p, or NULL. */
static const char *json_skip(const char *p, const char *end)
{
    p = json_space(p, end);
    if (p >= end) return NULL;
    if (*p == '"')
    {
        for (p++; p < end; p++)
        {
            if (*p == '\\') p++;
            else if (*p == '"') return p + 1;
        }
        return NULL;
    }
    if (*p == '{' || *p == '[')
    {
        int depth = 0;
        for (; p < end; p++)
        {
            if (*p == '"')
            {
                if (!(p = json_skip(p, end))) return NULL;
                p--;
            }
            else if (*p == '{' || *p == '[') depth++;
            else if ((*p == '}' || *p == ']') && --depth == 0) return p + 1;
        }
        return NULL;
    }
    const char *start = p;
    while (p < end && !strchr(",]}: \t\r\n", *p)) p++;
    return p > start ? p : NULL;
}

/* The text of the string that starts at p (a quote), its escapes read. */
static const char *json_string(const char *p, const char *end, arena *a, size_t *len)
{
    const char *close = json_skip(p, end);
    if (!close) return NULL;
    p++;
    close--;
    if (!memchr(p, '\\', (size_t)(close - p)))
    {
        *len = (size_t)(close - p);
        return p;
    }
    char *out = arena_alloc(a, (size_t)(close - p)), *o = out;
    while (p < close)
    {
        if (*p != '\\') { *o++ = *p++; continue; }
        char e = p[1];
        p += 2;
        switch (e)
        {
            case 'b': *o++ = '\b'; break;
            case 'f': *o++ = '\f'; break;
            case 'n': *o++ = '\n'; break;
            case 'r': *o++ = '\r'; break;
            case 't': *o++ = '\t'; break;
            case 'u':
            {
                uint32_t c = close - p >= 4 ? (uint32_t)strtoul((char[5]){ p[0], p[1], p[2], p[3], 0 }, NULL, 16) : 0xFFFD;
                p += close - p >= 4 ? 4 : close - p;
                if (c >= 0xD800 && c < 0xDC00 && close - p >= 6 && p[0] == '\\' && p[1] == 'u')
                {
                    uint32_t low = (uint32_t)strtoul((char[5]){ p[2], p[3], p[4], p[5], 0 }, NULL, 16);
                    if (low >= 0xDC00 && low < 0xE000)
                    {
                        c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00);
                        p += 6;
                    }
                }
                o += utf8_put(o, c);
                break;
            }
            default: *o++ = e; break;
        }
    }
    *len = (size_t)(o - out);
    return out;
}

/* Walks the members of an object or the elements of an array; p starts just inside it. */
typedef struct { const char *p, *end; } json_walk;

static int json_next(json_walk *w, const char **key, const char **item)
{
    const char *p = json_space(w->p, w->end);
    if (p < w->end && *p == ',') p = json_space(p + 1, w->end);
    if (p >= w->end || *p == '}' || *p == ']') return 0;
    if (key)
    {
        *key = p;
        if (*p != '"' || !(p = json_skip(p, w->end))) return 0;
        p = json_space(p, w->end);
        if (p >= w->end || *p != ':') return 0;
        p = json_space(p + 1, w->end);
    }
    *item = p;
    if (!(w->p = json_skip(p, w->end))) return 0;
    return 1;
}

enum { V_UNDEFINED, V_NULL, V_BOOL, V_NUMBER, V_STRING, V_ARRAY, V_OBJECT, V_OPAQUE /* a document that is not JSON */ };

typedef __uint128_t u128;

typedef struct
{
    uint8_t kind;
    uint8_t exact; /* a number that is a whole number from 0 up, held exactly in big */
    uint8_t b;
    long double n;
    u128 big;
    const char *s; /* a string's text, or the JSON text of an array or object */
    size_t len;
    const char *raw; /* the JSON text the value was read from, if any */
    size_t raw_len;
} value;

static const value UNDEFINED = { V_UNDEFINED };

static value boolean(int b) { return (value){ .kind = V_BOOL, .b = (uint8_t)(b != 0) }; }

static value number_text(const char *p, size_t len)
{
    value v = { .kind = V_NUMBER };
    char buf[64];
    if (len >= sizeof buf) len = sizeof buf - 1;
    memcpy(buf, p, len);
    buf[len] = 0;
    v.n = strtold(buf, NULL);
    v.exact = len > 0 && strspn(buf, "0123456789") == len;
    for (size_t i = 0; v.exact && i < len; i++)
    {
        if (v.big > (~(u128)0 - (u128)(buf[i] - '0')) / 10) v.exact = 0;
        v.big = v.big * 10 + (u128)(buf[i] - '0');
    }
    return v;
}

static value exact_number(u128 big)
{
    return (value){ .kind = V_NUMBER, .exact = 1, .n = (long double)big, .big = big };
}

static value json_read(const char *p, const char *end, arena *a)
{
    value v = UNDEFINED;
    p = json_space(p, end);
    const char *q = json_skip(p, end);
    if (!q) return v;
    switch (*p)
    {
        case '"': v.s = json_string(p, end, a, &v.len); v.kind = v.s ? V_STRING : V_UNDEFINED; break;
        case '{': v.kind = V_OBJECT; v.s = p; v.len = (size_t)(q - p); break;
        case '[': v.kind = V_ARRAY; v.s = p; v.len = (size_t)(q - p); break;
        case 't': v = boolean(1); break;
        case 'f': v = boolean(0); break;
        case 'n': v.kind = V_NULL; break;
        default: v = number_text(p, (size_t)(q - p)); break;
    }
    v.raw = p;
    v.raw_len = (size_t)(q - p);
    return v;
}

/* The member of an object by name, exactly or ignoring case; the first match wins. */
static value member(value object, const char *name, size_t len, int ci, arena *a)
{
    if (object.kind != V_OBJECT) return UNDEFINED;
    size_t folded_len = 0;
    const char *folded = ci ? fold(name, len, 1, a, &folded_len) : NULL;
    json_walk w = { object.s + 1, object.s + object.len };
    const char *key, *item;
    while (json_next(&w, &key, &item))
    {
        size_t key_len;
        const char *k = json_string(key, w.end, a, &key_len);
        if (!k) break;
        if (ci) k = fold(k, key_len, 1, a, &key_len);
        if (key_len == (ci ? folded_len : len) && !memcmp(k, ci ? folded : name, key_len)) return json_read(item, w.end, a);
    }
    return UNDEFINED;
}

static value element(value array, u128 index, arena *a)
{
    if (array.kind != V_ARRAY) return UNDEFINED;
    json_walk w = { array.s + 1, array.s + array.len };
    const char *item;
    for (u128 i = 0; json_next(&w, NULL, &item); i++)
        if (i == index) return json_read(item, w.end, a);
    return UNDEFINED;
}

static int equal(value x, value y, arena *a)
{
    if (x.kind != y.kind) return 0;
    switch (x.kind)
    {
        case V_NULL: return 1;
        case V_BOOL: return x.b == y.b;
        case V_NUMBER: return x.exact && y.exact ? x.big == y.big : x.n == y.n;
        case V_STRING: return x.len == y.len && !memcmp(x.s, y.s, x.len);
        case V_ARRAY:
        {
            json_walk wx = { x.s + 1, x.s + x.len }, wy = { y.s + 1, y.s + y.len };
            const char *ix, *iy;
            for (;;)
            {
                int more_x = json_next(&wx, NULL, &ix), more_y = json_next(&wy, NULL, &iy);
                if (more_x != more_y) return 0;
                if (!more_x) return 1;
                if (!equal(json_read(ix, wx.end, a), json_read(iy, wy.end, a), a)) return 0;
            }
        }
        case V_OBJECT:
        {
            json_walk wx = { x.s + 1, x.s + x.len }, wy = { y.s + 1, y.s + y.len };
            const char *key, *item;
            size_t count = 0;
            while (json_next(&wy, &key, &item)) count++;
            while (json_next(&wx, &key, &item))
            {
                size_t key_len;
                const char *k = json_string(key, wx.end, a, &key_len);
                if (!k || !count--) return 0;
                value other = member(y, k, key_len, 0, a);
                if (other.kind == V_UNDEFINED || !equal(json_read(item, wx.end, a), other, a)) return 0;
            }
            return count == 0;
        }
    }
    return 0;
}


/* Writes a value as JSON; an undefined value writes nothing and answers 0. */
static int serialize(text *t, value v)
{
    char buf[64];
    if (v.kind == V_UNDEFINED) return 0;
    if (v.raw)
    {
        text_add(t, v.raw, v.raw_len);
        return 1;
    }
    switch (v.kind)
    {
        case V_NULL: text_str(t, "null"); return 1;
        case V_BOOL: text_str(t, v.b ? "true" : "false"); return 1;
        case V_NUMBER:
            if (v.exact) { u128_digits(v.big, buf); text_str(t, buf); }
            else if (v.n != v.n || v.n - v.n != 0) text_str(t, "null");
            else if (v.n > -1e18L && v.n < 1e18L && v.n == (long double)(long long)v.n) { sprintf(buf, "%lld", (long long)v.n); text_str(t, buf); }
            else { sprintf(buf, "%.18Lg", v.n); text_str(t, buf); }
            return 1;
        case V_STRING:
            text_str(t, "\"");
            for (size_t i = 0; i < v.len; i++)
            {
                unsigned char c = (unsigned char)v.s[i];
                if (c == '"' || c == '\\') { buf[0] = '\\'; buf[1] = (char)c; text_add(t, buf, 2); }
                else if (c < 0x20) { sprintf(buf, "\\u%04x", c); text_str(t, buf); }
                else text_add(t, &c, 1);
            }
            text_str(t, "\"");
            return 1;
        default: text_add(t, v.s, v.len); return 1;
    }
}

/* Expressions. */
enum { N_LITERAL, N_NAME, N_THIS, N_ID, N_MEMBER, N_INDEX, N_CALL, N_AND, N_OR, N_NOT, N_COMPARE, N_NEGATE, N_LAMBDA, N_COUNT };
enum { OP_EQ, OP_NE, OP_LT, OP_LE, OP_GT, OP_GE };
enum
{
    F_COALESCE, F_ISDEFINED, F_CONTAINS, F_STARTSWITH, F_ENDSWITH, F_EQ_CI, F_NE_CI, F_MEMBER_CI, F_MATCH, F_SOME, F_EVERY,
    F_TOLOWER, F_TOUPPER, F_LENGTH, F_TIMESTAMP, F_SEQUENCE, F_SEQ_ID, F_UNDEFINED
};

static const struct { const char *name; int function, arity, ci; } FUNCTIONS[] = {
    { "coalesce", F_COALESCE, 2, 0 }, { "isdefined", F_ISDEFINED, 1, 0 }, { "contains", F_CONTAINS, 2, 0 },
    { "contains_ci", F_CONTAINS, 2, 1 }, { "startswith", F_STARTSWITH, 2, 0 }, { "startswith_ci", F_STARTSWITH, 2, 1 },
    { "endswith", F_ENDSWITH, 2, 0 }, { "endswith_ci", F_ENDSWITH, 2, 1 }, { "eq_ci", F_EQ_CI, 2, 1 }, { "ne_ci", F_NE_CI, 2, 1 },
    { "member_ci", F_MEMBER_CI, 2, 1 }, { "match", F_MATCH, 2, 0 }, { "some", F_SOME, 2, 0 }, { "every", F_EVERY, 2, 0 },
    { "tolower", F_TOLOWER, 1, 0 }, { "toupper", F_TOUPPER, 1, 0 }, { "length", F_LENGTH, 1, 0 },
    { "timestamp", F_TIMESTAMP, 1, 0 }, { "sequence", F_SEQUENCE, 1, 0 }, { "seq_id", F_SEQ_ID, 1, 0 },
    { "undefined", F_UNDEFINED, 0, 0 },
};

typedef struct node
{
    int type, op, ci;
    value literal;
    const char *name; /* a property, member or lambda parameter */
    size_t name_len;
    struct node *args[2];
    regex_t *regex;
    struct node *next_regex;
} node;

typedef struct
{
    arena nodes;
    node *regexes;
} program;

static void program_free(program *g)
{
    for (node *n = g->regexes; n; n = n->next_regex) regfree(n->regex);
    arena_free(&g->nodes);
}

typedef struct { const char *p, *end; program *g; } parser;

static node *make(parser *ps, int type)
{
    node *n = arena_alloc(&ps->g->nodes, sizeof(node));
    memset(n, 0, sizeof *n);
    n->type = type;
    return n;
}

static int is_name_char(char c, int first)
{
    return c == '$' || c == '@' || c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (unsigned char)c >= 0x80
        || (!first && c >= '0' && c <= '9');
}

/* A keyword of the expression language, matched exactly and as a whole word. */
static int keyword(parser *ps, const char *word)
{
    const char *q = json_space(ps->p, ps->end);
    size_t n = strlen(word);
    if ((size_t)(ps->end - q) < n || memcmp(q, word, n) || (q + n < ps->end && is_name_char(q[n], 0))) return 0;
    ps->p = q + n;
    return 1;
}

static int name(parser *ps, const char **out, size_t *len)
{
    const char *q = json_space(ps->p, ps->end);
    if (q >= ps->end || !is_name_char(*q, 1)) return 0;
    *out = q;
    while (q < ps->end && is_name_char(*q, 0)) q++;
    *len = (size_t)(q - *out);
    ps->p = q;
    return 1;
}

/* Translates a .NET-style pattern to a POSIX extended one: (?i) at the start, (?:...), escaped
   characters, ., classes without escapes, and lazy quantifiers (which match the same texts). Any
   other construct is refused. */
static int compile_regex(const char *p, size_t len, regex_t *out)
{
    const char *end = p + len;
    int flags = REG_EXTENDED | REG_NOSUB;
    text t = { 0 };
    if (len >= 4 && !memcmp(p, "(?i)", 4)) { flags |= REG_ICASE; p += 4; }
    int ok = 1;
    while (ok && p < end)
    {
        char c = *p++;
        if (c == '\\')
        {
            if (p >= end) { ok = 0; break; }
            char e = *p++;
            const char *controls = "tnrfve", *values = "\t\n\r\f\v\x1b";
            const char *control = strchr(controls, e);
            if (e && control) text_add(&t, values + (control - controls), 1);
            else if (strchr(".[]()*+?{}|^$\\", e)) { text_add(&t, "\\", 1); text_add(&t, &e, 1); }
            else if (e == ' ' || (e > ' ' && e < 0x7F && !((e >= '0' && e <= '9') || (e >= 'a' && e <= 'z') || (e >= 'A' && e <= 'Z')))) text_add(&t, &e, 1);
            else ok = 0;
        }
        else if (c == '(' && p < end && *p == '?')
        {
            if (end - p >= 2 && p[1] == ':') { text_add(&t, "(", 1); p += 2; }
            else ok = 0;
        }
        else if (c == '.') text_str(&t, "[^\n]");
        else if (c == '[')
        {
            const char *q = p;
            if (q < end && *q == '^') q++;
            if (q < end && *q == ']') q++;
            while (q < end && *q != ']' && *q != '\\') q++;
            if (q >= end || *q != ']') { ok = 0; break; }
            text_add(&t, p - 1, (size_t)(q + 1 - (p - 1)));
            p = q + 1;
        }
        else
        {
            text_add(&t, &c, 1);
            if ((c == '*' || c == '+' || c == '?' || c == '}') && p < end && *p == '?') p++;
        }
    }
    text_add(&t, "", 1);
    if (ok)
    {
        pthread_once(&utf8_once, utf8_init);
        locale_t previous = utf8 ? uselocale(utf8) : (locale_t)0;
        ok = regcomp(out, t.data, flags) == 0;
        if (utf8) uselocale(previous);
    }
    free(t.data);
    return ok;
}

static node *parse_or(parser *ps);

static node *binary(parser *ps, int type, int op, node *left, node *right)
{
    if (!left || !right) return NULL;
    node *n = make(ps, type);
    n->op = op;
    n->args[0] = left;
    n->args[1] = right;
    return n;
}

static node *parse_call(parser *ps, const char *fname, size_t len)
{
    if (len == 4 && !memcmp(fname, "this", 4)) return take(&ps->p, ps->end, ")") ? make(ps, N_THIS) : NULL;
    if (len == 2 && !memcmp(fname, "id", 2)) return take(&ps->p, ps->end, ")") ? make(ps, N_ID) : NULL;
    size_t f = 0;
    while (f < sizeof FUNCTIONS / sizeof *FUNCTIONS && (strlen(FUNCTIONS[f].name) != len || memcmp(FUNCTIONS[f].name, fname, len))) f++;
    if (f == sizeof FUNCTIONS / sizeof *FUNCTIONS) return NULL;
    node *n = make(ps, N_CALL);
    n->op = FUNCTIONS[f].function;
    n->ci = FUNCTIONS[f].ci;
    int count = 0;
    if (!take(&ps->p, ps->end, ")"))
    {
        do
        {
            if (count == 2) return NULL;
            const char *parameter;
            size_t parameter_len;
            if (take(&ps->p, ps->end, "|"))
            {
                node *lambda = make(ps, N_LAMBDA);
                if (!name(ps, &parameter, &parameter_len) || !take(&ps->p, ps->end, "|") || !(lambda->args[0] = parse_or(ps)))
                    return NULL;
                lambda->name = parameter;
                lambda->name_len = parameter_len;
                n->args[count++] = lambda;
            }
            else if (!(n->args[count++] = parse_or(ps)))
                return NULL;
        } while (take(&ps->p, ps->end, ","));
        if (!take(&ps->p, ps->end, ")")) return NULL;
    }
    if (count != FUNCTIONS[f].arity) return NULL;
    for (int i = 0; i < count; i++)
        if ((n->args[i]->type == N_LAMBDA) != ((n->op == F_SOME || n->op == F_EVERY) && i == 1)) return NULL;
    if (n->op == F_MATCH)
    {
        /* The pattern is compiled once, so it must be a string literal. */
        if (n->args[1]->type != N_LITERAL || n->args[1]->literal.kind != V_STRING) return NULL;
        n->regex = arena_alloc(&ps->g->nodes, sizeof(regex_t));
        if (!compile_regex(n->args[1]->literal.s, n->args[1]->literal.len, n->regex)) return NULL;
        n->next_regex = ps->g->regexes;
        ps->g->regexes = n;
    }
    return n;
}

static node *parse_primary(parser *ps)
{
    const char *q = json_space(ps->p, ps->end);
    if (q >= ps->end) return NULL;
    if (take(&ps->p, ps->end, "("))
    {
        node *n = parse_or(ps);
        return n && take(&ps->p, ps->end, ")") ? n : NULL;
    }
    if (*q == '\'')
    {
        char *out = arena_alloc(&ps->g->nodes, (size_t)(ps->end - q)), *o = out;
        for (q++; q < ps->end; q++)
        {
            if (*q == '\'' && (q + 1 >= ps->end || q[1] != '\'')) break;
            if (*q == '\'') q++;
            *o++ = *q;
        }
        if (q >= ps->end) return NULL;
        ps->p = q + 1;
        node *n = make(ps, N_LITERAL);
        n->literal = (value){ .kind = V_STRING, .s = out, .len = (size_t)(o - out) };
        return n;
    }
    if (*q >= '0' && *q <= '9')
    {
        const char *start = q;
        while (q < ps->end && ((*q >= '0' && *q <= '9') || *q == '.' || *q == 'e' || *q == 'E'
                               || ((*q == '+' || *q == '-') && (q[-1] == 'e' || q[-1] == 'E'))))
            q++;
        ps->p = q;
        node *n = make(ps, N_LITERAL);
        n->literal = number_text(start, (size_t)(q - start));
        return n;
    }
    if (take(&ps->p, ps->end, "["))
    {
        /* An array of literals is kept as its JSON text. */
        text t = { 0 };
        text_str(&t, "[");
        if (!take(&ps->p, ps->end, "]"))
        {
            do
            {
                node *item = parse_or(ps);
                if (!item || item->type != N_LITERAL)
                {
                    free(t.data);
                    return NULL;
                }
                if (t.len > 1) text_str(&t, ",");
                serialize(&t, item->literal);
            } while (take(&ps->p, ps->end, ","));
            if (!take(&ps->p, ps->end, "]"))
            {
                free(t.data);
                return NULL;
            }
        }
        text_str(&t, "]");
        node *n = make(ps, N_LITERAL);
        char *json = arena_alloc(&ps->g->nodes, t.len);
        memcpy(json, t.data, t.len);
        n->literal = (value){ .kind = V_ARRAY, .s = json, .len = t.len };
        free(t.data);
        return n;
    }
    node *n;
    int truth = keyword(ps, "true");
    if (truth || keyword(ps, "false"))
    {
        n = make(ps, N_LITERAL);
        n->literal = boolean(truth);
        return n;
    }
    if (keyword(ps, "null"))
    {
        n = make(ps, N_LITERAL);
        n->literal.kind = V_NULL;
        return n;
    }
    const char *id;
    size_t len;
    if (!name(ps, &id, &len)) return NULL;
    if (take(&ps->p, ps->end, "(")) return parse_call(ps, id, len);
    n = make(ps, N_NAME);
    n->name = id;
    n->name_len = len;
    return n;
}

static node *parse_postfix(parser *ps)
{
    node *n = parse_primary(ps);
    while (n)
    {
        const char *id;
        size_t len;
        if (take(&ps->p, ps->end, "."))
        {
            if (!name(ps, &id, &len)) return NULL;
            node *m = make(ps, N_MEMBER);
            m->args[0] = n;
            m->name = id;
            m->name_len = len;
            n = m;
        }
        else if (take(&ps->p, ps->end, "["))
        {
            n = binary(ps, N_INDEX, 0, n, parse_or(ps));
            if (n && !take(&ps->p, ps->end, "]")) return NULL;
        }
        else
            break;
    }
    return n;
}

static node *prefix(parser *ps, int type, node *operand)
{
    if (!operand) return NULL;
    node *n = make(ps, type);
    n->args[0] = operand;
    return n;
}

static node *parse_unary(parser *ps)
{
    return take(&ps->p, ps->end, "-") ? prefix(ps, N_NEGATE, parse_unary(ps)) : parse_postfix(ps);
}

static node *parse_compare(parser *ps)
{
    static const char *const OPERATORS[] = { "<=", ">=", "<>", "<", ">", "=" };
    static const int OPS[] = { OP_LE, OP_GE, OP_NE, OP_LT, OP_GT, OP_EQ };
    node *left = parse_unary(ps);
    for (int i = 0; left && i < 6; i++)
        if (take(&ps->p, ps->end, OPERATORS[i])) return binary(ps, N_COMPARE, OPS[i], left, parse_unary(ps));
    return left;
}

static node *parse_not(parser *ps)
{
    return keyword(ps, "not") ? prefix(ps, N_NOT, parse_not(ps)) : parse_compare(ps);
}

static node *parse_and(parser *ps)
{
    node *n = parse_not(ps);
    while (n && keyword(ps, "and")) n = binary(ps, N_AND, 0, n, parse_not(ps));
    return n;
}

static node *parse_or(parser *ps)
{
    node *n = parse_and(ps);
    while (n && keyword(ps, "or")) n = binary(ps, N_OR, 0, n, parse_and(ps));
    return n;
}

typedef struct binding { const char *name; size_t len; value v; const struct binding *up; } binding;

typedef struct
{
    const char *doc; /* NULL for a row that has no document (a bookmark) */
    size_t doc_len;
    int has_key;
    flare_key key;
    const binding *bindings;
    arena *scratch;
} context;

static value eval(const node *n, const context *x);

static int is_string(value v) { return v.kind == V_STRING; }

/* Some and every, over the elements of an array or the member values of an object. */
static value quantify(const node *n, const context *x)
{
    value collection = eval(n->args[0], x);
    if (collection.kind != V_ARRAY && collection.kind != V_OBJECT) return UNDEFINED;
    const node *lambda = n->args[1];
    json_walk w = { collection.s + 1, collection.s + collection.len };
    const char *key, *item;
    while (json_next(&w, collection.kind == V_OBJECT ? &key : NULL, &item))
    {
        binding b = { lambda->name, lambda->name_len, json_read(item, w.end, x->scratch), x->bindings };
        context inner = *x;
        inner.bindings = &b;
        value r = eval(lambda->args[0], &inner);
        int holds = r.kind == V_BOOL && r.b;
        if (n->op == F_SOME && holds) return boolean(1);
        if (n->op == F_EVERY && !holds) return boolean(0);
    }
    return boolean(n->op == F_EVERY);
}

static value call(const node *n, const context *x)
{
    arena *a = x->scratch;
    if (n->op == F_UNDEFINED) return UNDEFINED;
    if (n->op == F_SOME || n->op == F_EVERY) return quantify(n, x);
    value v = eval(n->args[0], x);
    if (n->op == F_COALESCE) return v.kind != V_UNDEFINED && v.kind != V_NULL ? v : eval(n->args[1], x);
    if (n->op == F_ISDEFINED) return boolean(v.kind != V_UNDEFINED);
    value w = n->args[1] ? eval(n->args[1], x) : UNDEFINED;
    size_t len;
    const char *s;
    char id[48];
    switch (n->op)
    {
        case F_CONTAINS: case F_STARTSWITH: case F_ENDSWITH:
            if (!is_string(v) || !is_string(w)) return UNDEFINED;
            if (n->ci)
            {
                v.s = fold(v.s, v.len, 1, a, &v.len);
                w.s = fold(w.s, w.len, 1, a, &w.len);
            }
            if (w.len > v.len) return boolean(0);
            if (n->op == F_STARTSWITH) return boolean(!memcmp(v.s, w.s, w.len));
            if (n->op == F_ENDSWITH) return boolean(!memcmp(v.s + v.len - w.len, w.s, w.len));
            return boolean(!w.len || memmem(v.s, v.len, w.s, w.len));
        case F_EQ_CI: case F_NE_CI:
        {
            if (v.kind == V_UNDEFINED || w.kind == V_UNDEFINED) return UNDEFINED;
            int same = v.kind == V_NULL && w.kind == V_NULL;
            if (is_string(v) && is_string(w))
            {
                size_t vl, wl;
                const char *vs = fold(v.s, v.len, 1, a, &vl), *ws = fold(w.s, w.len, 1, a, &wl);
                same = vl == wl && !memcmp(vs, ws, vl);
            }
            return boolean(n->op == F_EQ_CI ? same : !same);
        }
        case F_MEMBER_CI:
            if (v.kind == V_OBJECT && is_string(w))
            {
                value m = member(v, w.s, w.len, 1, a);
                if (m.kind != V_UNDEFINED) return m;
            }
            if (v.kind == V_ARRAY && w.kind == V_NUMBER && w.exact) return element(v, w.big, a);
            return UNDEFINED;
        case F_MATCH:
        {
            if (!is_string(v)) return UNDEFINED;
            char *subject = arena_alloc(a, v.len);
            memcpy(subject, v.s, v.len);
            subject[v.len] = 0;
            locale_t previous = utf8 ? uselocale(utf8) : (locale_t)0;
            int matched = regexec(n->regex, subject, 0, NULL, 0) == 0;
            if (utf8) uselocale(previous);
            return boolean(matched);
        }
        case F_TOLOWER: case F_TOUPPER:
            if (!is_string(v)) return UNDEFINED;
            s = fold(v.s, v.len, n->op == F_TOUPPER, a, &len);
            return (value){ .kind = V_STRING, .s = s, .len = len };
        case F_LENGTH:
            if (is_string(v))
            {
                /* In UTF-16 code units, as the program counts. */
                u128 units = 0;
                const unsigned char *p = (const unsigned char *)v.s, *end = p + v.len;
                while (p < end) units += utf8_next(&p, end) >= 0x10000 ? 2 : 1;
                return exact_number(units);
            }
            if (v.kind == V_ARRAY)
            {
                u128 count = 0;
                json_walk walk = { v.s + 1, v.s + v.len };
                const char *item;
                while (json_next(&walk, NULL, &item)) count++;
                return exact_number(count);
            }
            return UNDEFINED;
        case F_TIMESTAMP: case F_SEQUENCE:
            if (v.kind != V_NUMBER || !v.exact) return UNDEFINED;
            return exact_number(n->op == F_TIMESTAMP ? v.big >> 64 : (u128)(uint64_t)v.big);
        case F_SEQ_ID:
        {
            /* "event-" and the key as a Guid in its 32-digit form: the big half makes its first
               three fields, the little half its last eight bytes in memory order. */
            if (v.kind != V_NUMBER || !v.exact) return UNDEFINED;
            uint64_t big = (uint64_t)(v.big >> 64), little = (uint64_t)v.big;
            int o = sprintf(id, "event-%08x%04x%04x", (unsigned)big, (unsigned)(big >> 32) & 0xFFFF, (unsigned)(big >> 48));
            for (int i = 0; i < 8; i++) o += sprintf(id + o, "%02x", (unsigned)(little >> (8 * i)) & 0xFF);
            char *out = arena_alloc(a, (size_t)o);
            memcpy(out, id, (size_t)o);
            return (value){ .kind = V_STRING, .s = out, .len = (size_t)o };
        }
    }
    return UNDEFINED;
}

static value eval(const node *n, const context *x)
{
    arena *a = x->scratch;
    value l, r;
    switch (n->type)
    {
        case N_LITERAL: return n->literal;
        case N_NAME:
            for (const binding *b = x->bindings; b; b = b->up)
                if (b->len == n->name_len && !memcmp(b->name, n->name, b->len)) return b->v;
            if (!x->doc) return UNDEFINED;
            return member(json_read(x->doc, x->doc + x->doc_len, a), n->name, n->name_len, 0, a);
        case N_THIS:
            /* The document is written back exactly as it is stored. */
            if (!x->doc) return (value){ .kind = V_NULL };
            l = json_read(x->doc, x->doc + x->doc_len, a);
            if (l.kind == V_UNDEFINED) l.kind = V_OPAQUE;
            l.raw = x->doc;
            l.raw_len = x->doc_len;
            return l;
        case N_ID:
            return x->has_key ? exact_number(((u128)x->key.big << 64) | x->key.little) : UNDEFINED;
        case N_MEMBER:
            return member(eval(n->args[0], x), n->name, n->name_len, 0, a);
        case N_INDEX:
            l = eval(n->args[0], x);
            r = eval(n->args[1], x);
            if (l.kind == V_OBJECT && r.kind == V_STRING) return member(l, r.s, r.len, 0, a);
            if (l.kind == V_ARRAY && r.kind == V_NUMBER && r.exact) return element(l, r.big, a);
            return UNDEFINED;
        case N_CALL: return call(n, x);
        case N_AND:
            l = eval(n->args[0], x);
            if (l.kind != V_BOOL) return UNDEFINED;
            if (!l.b) return l;
            r = eval(n->args[1], x);
            return r.kind == V_BOOL ? r : UNDEFINED;
        case N_OR:
            l = eval(n->args[0], x);
            if (l.kind == V_BOOL && l.b) return l;
            r = eval(n->args[1], x);
            return boolean(r.kind == V_BOOL && r.b);
        case N_NOT:
            l = eval(n->args[0], x);
            if (l.kind == V_UNDEFINED) return boolean(1);
            return l.kind == V_BOOL ? boolean(!l.b) : UNDEFINED;
        case N_NEGATE:
            l = eval(n->args[0], x);
            if (l.kind != V_NUMBER) return UNDEFINED;
            return (value){ .kind = V_NUMBER, .n = -l.n, .exact = l.exact && l.big == 0 };
        case N_COMPARE:
            l = eval(n->args[0], x);
            r = eval(n->args[1], x);
            if (l.kind == V_UNDEFINED || r.kind == V_UNDEFINED) return UNDEFINED;
            if (n->op == OP_EQ) return boolean(equal(l, r, a));
            if (n->op == OP_NE) return boolean(!equal(l, r, a));
            if (l.kind != V_NUMBER || r.kind != V_NUMBER) return UNDEFINED;
            int c = l.exact && r.exact ? (l.big > r.big) - (l.big < r.big) : (l.n > r.n) - (l.n < r.n);
            return boolean(n->op == OP_LT ? c < 0 : n->op == OP_LE ? c <= 0 : n->op == OP_GT ? c > 0 : c >= 0);
    }
    return UNDEFINED;
}

static int matches(const node *where, const context *x)
{
    if (!where) return 1;
    value v = eval(where, x);
    return v.kind == V_BOOL && v.b;
}

/* Narrows a scan's bounds by the `id() <op> n` terms that the where clause requires. */
static void narrow(const node *n, flare_bound *lower, flare_bound *upper)
{
    if (n->type == N_AND)
    {
        narrow(n->args[0], lower, upper);
        narrow(n->args[1], lower, upper);
        return;
    }
    if (n->type != N_COMPARE || n->op == OP_NE) return;
    int op = n->op;
    const node *number = n->args[1];
    if (n->args[0]->type != N_ID)
    {
        if (n->args[1]->type != N_ID) return;
        number = n->args[0];
        op = op == OP_LT ? OP_GT : op == OP_LE ? OP_GE : op == OP_GT ? OP_LT : op == OP_GE ? OP_LE : op;
    }
    if (number->type != N_LITERAL || number->literal.kind != V_NUMBER || !number->literal.exact) return;
    flare_key key = { (uint64_t)number->literal.big, (uint64_t)(number->literal.big >> 64) };
    if (op == OP_GT || op == OP_GE || op == OP_EQ)
    {
        uint8_t type = op == OP_GT ? BOUND_EXCLUSIVE : BOUND_INCLUSIVE;
        int c = lower->type == BOUND_UNBOUNDED ? 1 : key_cmp(key, lower->key);
        if (c > 0 || (c == 0 && type == BOUND_EXCLUSIVE)) *lower = (flare_bound){ type, key };
    }
    if (op == OP_LT || op == OP_LE || op == OP_EQ)
    {
        uint8_t type = op == OP_LT ? BOUND_EXCLUSIVE : BOUND_INCLUSIVE;
        int c = upper->type == BOUND_UNBOUNDED ? -1 : key_cmp(key, upper->key);
        if (c < 0 || (c == 0 && type == BOUND_EXCLUSIVE)) *upper = (flare_bound){ type, key };
    }
}

typedef struct
{
    int abi;
    scan w;
    program g;
    node *columns[16];
    int column_count;
    node *where;
    int count_only, counted, bookmark_row;
    uint64_t limit, returned, bookmark_every, skipped;
    entry system; /* the one row of sys_leader_state or sys_stream_size */
    int system_done;
    token *cancel;
    uint8_t *row; /* the row handed out by pointer to Flare.Ffi */
    size_t row_capacity;
} cursor;

static int at_end(const char *p, const char *end)
{
    while (p < end && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ';')) p++;
    return p == end;
}

/* A collection name, directive or number. */
static int take_name(const char **p, const char *end, char *out, size_t out_size)
{
    const char *q = json_space(*p, end);
    size_t n = 0;
    while (q + n < end && n + 1 < out_size && is_name_char(q[n], 0)) n++;
    if (!n || (q + n < end && is_name_char(q[n], 0))) return 0;
    memcpy(out, q, n);
    out[n] = 0;
    *p = q + n;
    return 1;
}

enum { PROCEDURE_NONE, PROCEDURE_CREATE_COLLECTION, PROCEDURE_MAKE_WRITABLE, PROCEDURE_LEAD, PROCEDURE_DRAIN, PROCEDURE_STOP_FOLLOWING,
       PROCEDURE_RECLAIM };

/* The text literal of sp_reclaim_storage's filter becomes the where clause it is evaluated as. */
static int reclaim_filter(parser *ps, cursor *c)
{
    if (c->where->type != N_LITERAL || (c->where->literal.kind != V_NULL && c->where->literal.kind != V_STRING)) return 0;
    if (c->where->literal.kind == V_NULL) return !(c->where = NULL);
    parser filter = { c->where->literal.s, c->where->literal.s + c->where->literal.len, ps->g };
    return (c->where = parse_or(&filter)) && at_end(filter.p, filter.end);
}

/* Parses the forms described at the top; any other text is refused. */
static flare_result parse_query(const char *text, size_t text_len, cursor *c, char *collection, size_t collection_size,
                                int *procedure, int *order)
{
    parser ps = { text, text + text_len, &c->g };
    const char **p = &ps.p, *end = ps.end;
    *procedure = PROCEDURE_NONE;
    *order = -1;
    collection[0] = 0;
    if (take(p, end, "exec"))
    {
        if (take(p, end, "sp_create_document_collection") && take(p, end, "(") && take(p, end, "'")
            && take_name(p, end, collection, collection_size) && take(p, end, "'") && take(p, end, ")"))
            *procedure = PROCEDURE_CREATE_COLLECTION;
        else if (take(p, end, "sp_make_writable") && take(p, end, "(") && take(p, end, ")"))
            *procedure = PROCEDURE_MAKE_WRITABLE;
        else if (take(p, end, "sp_lead") && take(p, end, "(") && take(p, end, ")"))
            *procedure = PROCEDURE_LEAD;
        else if (take(p, end, "sp_drain") && take(p, end, "(") && take(p, end, ")"))
        {
            *procedure = PROCEDURE_DRAIN;
            c->columns[c->column_count++] = make(&ps, N_LITERAL);
            c->columns[0]->literal = boolean(1);
        }
        else if (take(p, end, "sp_follow") && take(p, end, "(") && take(p, end, "null") && take(p, end, ")"))
            *procedure = PROCEDURE_STOP_FOLLOWING;
        else if (take(p, end, "sp_reclaim_storage") && take(p, end, "(") && take(p, end, "'")
                 && take_name(p, end, collection, collection_size) && take(p, end, "'") && take(p, end, ",")
                 && (c->columns[0] = parse_or(&ps)) && take(p, end, ",") && (c->columns[1] = parse_or(&ps))
                 && take(p, end, ",") && (c->where = parse_or(&ps)) && take(p, end, ",") && parse_or(&ps)
                 && take(p, end, ")") && reclaim_filter(&ps, c))
            *procedure = PROCEDURE_RECLAIM;
        if (*procedure && at_end(*p, end)) return OK;
        goto refused;
    }
    if (!take(p, end, "select")) goto refused;
    do
    {
        if (c->column_count == 16) goto refused;
        const char *before = ps.p;
        if (take(p, end, "count") && take(p, end, "(") && take(p, end, "*") && take(p, end, ")"))
        {
            c->columns[c->column_count++] = make(&ps, N_COUNT);
            c->count_only = 1;
            continue;
        }
        ps.p = before;
        if (!(c->columns[c->column_count++] = parse_or(&ps))) goto refused;
    } while (take(p, end, ","));
    for (int i = 0; i < c->column_count; i++)
        if ((c->columns[i]->type == N_COUNT) != c->count_only) goto refused;
    if (!take(p, end, "from") || !take_name(p, end, collection, collection_size)) goto refused;
    if (take(p, end, "where") && !(c->where = parse_or(&ps))) goto refused;
    if (take(p, end, "order"))
    {
        if (!take(p, end, "by") || !take(p, end, "id") || !take(p, end, "(") || !take(p, end, ")")) goto refused;
        *order = take(p, end, "desc") ? ORDER_BACKWARD : ORDER_FORWARD;
    }
    char digits[24];
    if (take(p, end, "limit"))
    {
        if (!take_name(p, end, digits, sizeof digits) || strspn(digits, "0123456789") != strlen(digits)) goto refused;
        c->limit = strtoull(digits, NULL, 10);
    }
    if (take(p, end, "for"))
    {
        /* Directives that leave the rows as they are: the time for now() (which is not
           answered), a signal index (the where clause holds the signal's own filter), and how
           the query is run; and bookmarks, rows without a document every n entries passed over. */
        do
        {
            char directive[24];
            if (!take_name(p, end, directive, sizeof directive) || !take(p, end, "(")) goto refused;
            node *argument = take(p, end, ")") ? NULL : parse_or(&ps);
            if (argument && !take(p, end, ")")) goto refused;
            if (!strcmp(directive, "bookmark") && argument && argument->type == N_LITERAL && argument->literal.exact)
                c->bookmark_every = (uint64_t)argument->literal.big;
            else if (strcmp(directive, "fixed_now") && strcmp(directive, "index") && strcmp(directive, "background")
                     && strcmp(directive, "remote") && strcmp(directive, "no_cache"))
                goto refused;
        } while (take(p, end, ","));
    }
    if (at_end(*p, end)) return OK;
refused:
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate this query: %.*s", (int)text_len, text);
}

static void cursor_free(cursor *c)
{
    program_free(&c->g);
    free(c->system.value);
    free(c->row);
    free(c);
}

/* sys_leader_state and sys_stream_size answer one row for the store as a single node that leads:
   its instance id, role, being up to date, no sync under way, and the size of its log. A column
   that names anything else is refused. */
static int system_row(store *s, cursor *c, const char *collection)
{
    text t = { 0 };
    arena scratch = { 0 };
    if (!strcmp(collection, "sys_leader_state"))
    {
        size_t i = lower_bound(s, SELF, (flare_key){ 0, 0 });
        value self = i < s->count && !strcmp(s->entries[i].collection, SELF)
            ? json_read((const char *)s->entries[i].value, (const char *)s->entries[i].value + s->entries[i].value_len, &scratch)
            : UNDEFINED;
        text_str(&t, "{\"instance_id\":");
        if (!serialize(&t, member(self, "instance_id", 11, 0, &scratch))) text_str(&t, "null");
        text_str(&t, ",\"role\":\"leader\",\"is_up_to_date\":true,\"time_since_completed_sync_started_millis\":null,"
                     "\"time_since_active_sync_started_millis\":null,\"total_active_sync_ops\":null,\"remaining_active_sync_ops\":null}");
    }
    else if (!strcmp(collection, "sys_stream_size"))
    {
        struct stat st;
        char size[64];
        sprintf(size, "{\"total_bytes\":%lld}", fstat(s->log_fd, &st) ? 0LL : (long long)st.st_size);
        text_str(&t, size);
    }
    else
        return 1;
    c->system = (entry){ NULL, { 0, 0 }, (uint8_t *)t.data, (uint32_t)t.len };
    value row = json_read(t.data, t.data + t.len, &scratch);
    int known = 1;
    for (int i = 0; i < c->column_count; i++)
        if (c->columns[i]->type == N_NAME && member(row, c->columns[i]->name, c->columns[i]->name_len, 0, &scratch).kind == V_UNDEFINED)
            known = 0;
    arena_free(&scratch);
    return known;
}

/* The next entry a cursor reads, and moving past it. */
static entry *cursor_peek(cursor *c)
{
    if (c->system.value) return c->system_done ? NULL : &c->system;
    return scan_peek(&c->w);
}

static void cursor_pass(cursor *c, flare_key key)
{
    c->system_done = 1;
    c->w.started = 1;
    c->w.last = key;
}

/* Removes what sp_reclaim_storage names in one write, and leaves the cursor its one row: the
   end bound as text. */
static flare_result reclaim(store *s, cursor *c, const char *collection)
{
    flare_bound bounds[2] = { { BOUND_UNBOUNDED }, { BOUND_UNBOUNDED } };
    for (int i = 0; i < 2; i++)
        if (c->columns[i]->type == N_LITERAL && c->columns[i]->literal.kind == V_NUMBER && c->columns[i]->literal.exact)
            bounds[i] = (flare_bound){ i ? BOUND_EXCLUSIVE : BOUND_INCLUSIVE,
                                       { (uint64_t)c->columns[i]->literal.big, (uint64_t)(c->columns[i]->literal.big >> 64) } };
        else if (c->columns[i]->type != N_LITERAL || c->columns[i]->literal.kind != V_NULL)
            return fail(FR_INVALID_OPERATION, "sp_reclaim_storage takes a number or null for each bound");
    scan w;
    batch b = { 0 };
    arena scratch = { 0 };
    context x = { .has_key = 1, .scratch = &scratch };
    scan_init(&w, s, collection, &bounds[0], &bounds[1], 0);
    pthread_mutex_lock(&s->lock);
    for (entry *e; (e = scan_peek(&w)); w.started = 1, w.last = e->key)
    {
        x.doc = (const char *)e->value, x.doc_len = e->value_len, x.key = e->key;
        if (matches(c->where, &x)) batch_add(&b, OP_REMOVE, collection, strlen(collection), e->key, NULL, 0);
        arena_free(&scratch);
    }
    pthread_mutex_unlock(&s->lock);
    flare_result result = commit(s, &b);
    free(b.ops);
    scan_free(&w);
    if (result.code != FR_OK) return result;
    value end = c->columns[1]->literal;
    if (end.kind == V_NUMBER)
    {
        char *digits = arena_alloc(&c->g.nodes, 48), *d = digits + 47;
        do *--d = (char)('0' + (int)(end.big % 10)); while ((end.big /= 10));
        end = (value){ .kind = V_STRING, .s = d, .len = (size_t)(digits + 47 - d) };
    }
    c->columns[0]->literal = end;
    c->column_count = 1;
    c->where = NULL;
    c->system = (entry){ NULL, { 0, 0 }, (uint8_t *)strdup("{}"), 2 };
    return OK;
}

static flare_result begin_query(store *s, const char *text, size_t text_len, const flare_query *q, token *cancel, cursor **out)
{
    REQUIRE(s);
    REQUIRE(out);
    REQUIRE(text || !text_len);
    *out = NULL;
    if (q && q->index_expression_len)
        return fail(FR_INVALID_OPERATION, "index expressions are not evaluated by the stand-in storage library: %.*s",
                    (int)q->index_expression_len, q->index_expression);
    cursor *c = calloc(1, sizeof(cursor));
    char collection[256];
    int procedure, order;
    flare_result result = parse_query(text, text_len, c, collection, sizeof collection, &procedure, &order);
    if (result.code != FR_OK)
    {
        cursor_free(c);
        return result;
    }
    c->abi = s->abi;
    c->cancel = cancel;
    flare_bound lower = q ? q->lower : (flare_bound){ BOUND_UNBOUNDED }, upper = q ? q->upper : (flare_bound){ BOUND_UNBOUNDED };
    if (c->where) narrow(c->where, &lower, &upper);
    if (order < 0) order = q ? q->ordering : ORDER_FORWARD;
    if (!system_row(s, c, collection))
    {
        cursor_free(c);
        return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate this query: %.*s", (int)text_len, text);
    }
    scan_init(&c->w, s, collection, &lower, &upper, order == ORDER_BACKWARD);
    /* The procedures act on the store as one node: writes are made (and kept) at once, so a
       drain has nothing to wait for and answers true; it leaves the store read-only until it is
       made writable again. */
    if (procedure == PROCEDURE_MAKE_WRITABLE) s->read_only = 0;
    if (procedure == PROCEDURE_LEAD) __atomic_add_fetch(&s->fence, 1, __ATOMIC_SEQ_CST);
    if (procedure == PROCEDURE_DRAIN)
    {
        s->read_only = 1;
        c->system = (entry){ NULL, { 0, 0 }, (uint8_t *)strdup("{}"), 2 };
    }
    else if (procedure == PROCEDURE_RECLAIM)
    {
        result = reclaim(s, c, collection);
        if (result.code != FR_OK)
        {
            cursor_free(c);
            return result;
        }
    }
    else if (procedure) c->limit = c->returned = 1;
    *out = c;
    return OK;
}

/* Flare.Native: store, query, token, cursor. Flare.Ffi: store, text, text length, token, cursor. */
EXPORT flare_result flare_query_begin(store *s, uintptr_t a1, uintptr_t a2, uintptr_t a3, uintptr_t a4)
{
    REQUIRE(s);
    if (s->abi == ABI_NATIVE)
    {
        const flare_query *q = (const flare_query *)a1;
        REQUIRE(q);
        return begin_query(s, q->text, q->text_len, q, (token *)a2, (cursor **)a3);
    }
    return begin_query(s, (const char *)a1, a2, NULL, (token *)a3, (cursor **)a4);
}

static int canceled(const cursor *c)
{
    return c->cancel && __atomic_load_n(&c->cancel->canceled, __ATOMIC_SEQ_CST);
}

/* Builds the next row into the cursor's own buffer: each column is its length (4 bytes) and its
   bytes, and for Flare.Ffi a type byte first (a column that is undefined is null). Entries the
   where clause does not match are passed over. */
static flare_result next_row(cursor *c, flare_key *key, size_t *row_len)
{
    if (canceled(c)) return fail(FR_OPERATION_CANCELED, "the query was canceled");
    if ((c->limit && c->returned >= c->limit) || c->counted) return DONE;
    arena scratch = { 0 };
    context x = { 0 };
    x.scratch = &scratch;
    x.has_key = 1;
    uint64_t count = 0;
    int bookmark = 0;
    pthread_mutex_lock(&c->w.s->lock);
    entry *e;
    while ((e = cursor_peek(c)))
    {
        if (canceled(c))
        {
            pthread_mutex_unlock(&c->w.s->lock);
            arena_free(&scratch);
            return fail(FR_OPERATION_CANCELED, "the query was canceled");
        }
        x.doc = (const char *)e->value;
        x.doc_len = e->value_len;
        x.key = e->key;
        int match = matches(c->where, &x);
        arena_free(&scratch);
        if (match && !c->count_only) break;
        if (match) count++;
        else if (!c->count_only && c->bookmark_every && ++c->skipped >= c->bookmark_every)
        {
            bookmark = 1;
            break;
        }
        cursor_pass(c, e->key);
    }
    if (!e && !c->count_only)
    {
        pthread_mutex_unlock(&c->w.s->lock);
        return DONE;
    }
    text row = { (char *)c->row, 0, c->row_capacity };
    text column = { 0 };
    x.doc = e && !bookmark ? (const char *)e->value : NULL;
    x.doc_len = e ? e->value_len : 0;
    x.key = e ? e->key : (flare_key){ 0, 0 };
    for (int i = 0; i < c->column_count; i++)
    {
        char digits[48];
        column.len = 0;
        int defined = 1;
        if (c->count_only)
        {
            u128_digits(count, digits);
            text_str(&column, digits);
        }
        else
            defined = serialize(&column, eval(c->columns[i], &x));
        uint32_t n = (uint32_t)column.len;
        if (c->abi == ABI_FFI) text_add(&row, defined ? "\3" : "\1", 1);
        if (defined || c->abi == ABI_NATIVE)
        {
            text_add(&row, &n, 4);
            text_add(&row, column.data, n);
        }
    }
    pthread_mutex_unlock(&c->w.s->lock);
    arena_free(&scratch);
    free(column.data);
    c->row = (uint8_t *)row.data;
    c->row_capacity = row.capacity;
    c->bookmark_row = bookmark;
    if (c->count_only) c->counted = 1;
    *key = x.key;
    *row_len = row.len;
    return OK;
}

/* Flare.Native: cursor, key, row buffer, its length, row length. Flare.Ffi: cursor, row address,
   row length. */
EXPORT flare_result flare_query_next(cursor *c, uintptr_t a1, uintptr_t a2, uintptr_t a3, uintptr_t a4)
{
    REQUIRE(c);
    flare_key key;
    size_t len = 0;
    flare_result result = next_row(c, &key, &len);
    if (c->abi == ABI_NATIVE)
    {
        REQUIRE(a1);
        REQUIRE(a4);
        *(size_t *)a4 = len;
        if (result.code != FR_OK) return result;
        if (len > a3) return (flare_result){ FR_BUFFER_TOO_SMALL, 0 };
        if (len) memcpy((void *)a2, c->row, len);
        *(flare_key *)a1 = key;
    }
    else
    {
        REQUIRE(a1);
        REQUIRE(a2);
        *(uint8_t **)a1 = c->row;
        *(size_t *)a2 = len;
        if (result.code != FR_OK) return result;
    }
    if (!c->count_only) cursor_pass(c, key);
    c->skipped = 0;
    if (!c->bookmark_row) c->returned++;
    return OK;
}

/* Flare.Native takes the statistics back; Flare.Ffi does not. */
EXPORT flare_result flare_query_end(cursor *c, flare_query_statistics *statistics)
{
    REQUIRE(c);
    if (c->abi == ABI_NATIVE && statistics)
    {
        statistics->last_read_key = c->w.started ? c->w.last : (flare_key){ 0, 0 };
        statistics->hit_count = c->returned;
        statistics->miss_count = 0;
    }
    scan_free(&c->w);
    cursor_free(c);
    return OK;
}

typedef struct
{
    program g;
    node *root;
} predicate;

EXPORT flare_result flare_predicate_create(store *s, const char *text, size_t text_len, predicate **out)
{
    REQUIRE(s);
    REQUIRE(out);
    REQUIRE(text || !text_len);
    *out = NULL;
    predicate *d = calloc(1, sizeof(predicate));
    parser ps = { text, text + text_len, &d->g };
    if (!(d->root = parse_or(&ps)) || !at_end(ps.p, ps.end))
    {
        program_free(&d->g);
        free(d);
        return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate predicates: %.*s", (int)text_len, text);
    }
    *out = d;
    return OK;
}

static flare_result test_predicate(predicate *d, const flare_key *key, const void *value, size_t value_len, uint8_t *is_match)
{
    REQUIRE(d);
    REQUIRE(is_match);
    arena scratch = { 0 };
    context x = { value, value_len, key != NULL, key ? *key : (flare_key){ 0, 0 }, NULL, &scratch };
    *is_match = (uint8_t)matches(d->root, &x);
    arena_free(&scratch);
    return OK;
}

EXPORT flare_result flare_predicate_test(predicate *d, flare_key key, const void *value, size_t value_len, uint8_t *is_match)
{
    return test_predicate(d, &key, value, value_len, is_match);
}

EXPORT flare_result flare_predicate_test_anonymous(predicate *d, const void *value, size_t value_len, uint8_t *is_match)
{
    return test_predicate(d, NULL, value, value_len, is_match);
}

EXPORT flare_result flare_predicate_release(predicate *d)
{
    REQUIRE(d);
    program_free(&d->g);
    free(d);
    return OK;
}

EXPORT flare_result flare_global_set_expression_nesting_limit(size_t limit)
{
    (void)limit;
    return OK;
}

EXPORT flare_result flare_diagnostics_init(const char *endpoint, size_t endpoint_len, const char *protocol, size_t protocol_len,
    const char *headers, size_t headers_len, const char *resource_attributes, size_t resource_attributes_len, uint8_t self_to_stderr)
{
    (void)endpoint; (void)endpoint_len; (void)protocol; (void)protocol_len; (void)headers; (void)headers_len;
    (void)resource_attributes; (void)resource_attributes_len; (void)self_to_stderr;
    return OK;
}

EXPORT flare_result flare_diagnostics_flush(uint32_t wait_secs)
{
    (void)wait_secs;
    return OK;
}

EXPORT flare_result flare_diagnostics_traceparent_set(const char *trace_parent, size_t trace_parent_len)
{
    (void)trace_parent; (void)trace_parent_len;
    return OK;
}

EXPORT flare_result flare_diagnostics_traceparent_clear(void) { return OK; }

/* Entry points for the bindings' own tests. */
EXPORT flare_result flare_test_ok(void) { return OK; }
EXPORT flare_result flare_test_error(void) { return fail(FR_INTERNAL_ERROR, "a test error"); }
EXPORT flare_result flare_test_panic(void) { return fail(FR_PANIC, "a test panic"); }

EXPORT flare_result flare_test_alloc_thread_bound(pthread_t **out)
{
    REQUIRE(out);
    *out = malloc(sizeof(pthread_t));
    **out = pthread_self();
    return OK;
}

EXPORT flare_result flare_test_access_thread_bound(pthread_t *handle)
{
    REQUIRE(handle);
    if (!pthread_equal(*handle, pthread_self())) return fail(FR_INVALID_OPERATION, "a thread-bound value was used on another thread");
    return OK;
}

EXPORT flare_result flare_test_drop_thread_bound(pthread_t *handle)
{
    flare_result result = flare_test_access_thread_bound(handle);
    if (result.code == FR_OK) free(handle);
    return result;
}
