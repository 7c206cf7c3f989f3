/*
 * Stand-in for flarec, the native storage library that Flare.Native and Flare.Ffi bind to. The
 * original is not in this repository; this small library takes its place. The build compiles it
 * with gcc into the output folder under the file name `Native\flarec.dll`, the name the bindings
 * import (on Linux the runtime loads that file name as it stands).
 *
 * What it does: a store is a folder holding one append-only log (store.log) of committed writes;
 * opening a store replays the log, so what was written is kept across restarts, and a lock on the
 * log keeps a second opener out. Entries are (collection, 128-bit key, value), kept in key order;
 * events written without a collection belong to "stream". It serves writes (put, remove, commit,
 * abort), keyed reads over a range in both orders, document collections (set, delete), index
 * passes, range deletes and truncation, cancellation tokens and the last-result message. A
 * clustered store answers as a single node that always gets leadership. Reads in arrival order,
 * or in no stated order, come in key order.
 *
 * What it does not do: the original engine's query language is not rebuilt. Of query text it
 * answers only the plainest forms the program itself sends:
 *     select <columns> from <collection> [limit <n>]
 *         with columns among this(), timestamp(id()), sequence(id()): the stored entries in key
 *         order within the query's bounds, with their document
 *     exec sp_create_document_collection('<name>')
 *     select <columns> from sys_self | sys_leader_state | sys_stream_size
 *         one row, for the store as a single node that leads: instance_id (the store's own id, made
 *         on its first open and kept in the file instance_id), role ('leader'), is_up_to_date
 *         (true), the sync columns (null), total_bytes (the size of the log)
 * Any other text (a where clause, other functions, grouping, ...), any index expression and every
 * predicate is answered with a failing result and a plain message in flare_last_result, never
 * with rows that an unevaluated predicate would have excluded. Index passes keep no index. The
 * diagnostics calls are accepted and do nothing.
 *
 * Two generations of bindings import this library and declare some entry points differently. A
 * store remembers which one opened it (the third argument of the open calls is a one-byte flag in
 * one and a pointer in the other), and the calls that differ read their arguments by that.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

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
    uint64_t instance_id;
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

static void apply(store *s, const operation *o)
{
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

/* The id is made once, at random, and kept beside the log so that the store keeps it. */
static uint64_t read_instance_id(const char *dir)
{
    char *id_path = malloc(strlen(dir) + 16);
    sprintf(id_path, "%s/instance_id", dir);
    uint64_t id = 0;
    FILE *f = fopen(id_path, "r");
    if (!f || fscanf(f, "%llu", (unsigned long long *)&id) != 1 || !id)
    {
        if (f) fclose(f);
        FILE *r = fopen("/dev/urandom", "rb");
        if (!r || fread(&id, sizeof id, 1, r) != 1) id = (uint64_t)time(NULL) ^ (uint64_t)getpid();
        if (r) fclose(r);
        id |= 1;
        if ((f = fopen(id_path, "w"))) fprintf(f, "%llu\n", (unsigned long long)id);
    }
    if (f) fclose(f);
    free(id_path);
    return id;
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
        s->instance_id = read_instance_id(dir);
        *out = s;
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

/* Queries. */
enum { COLUMN_THIS, COLUMN_TIMESTAMP, COLUMN_SEQUENCE, COLUMN_INSTANCE_ID, COLUMN_ROLE, COLUMN_IS_UP_TO_DATE, COLUMN_NULL,
       COLUMN_TOTAL_BYTES };

/* The system tables' columns, each with the table that holds it. */
static const struct { const char *name, *table; int column; } system_columns[] = {
    { "instance_id", "sys_self", COLUMN_INSTANCE_ID },
    { "instance_id", "sys_leader_state", COLUMN_INSTANCE_ID },
    { "role", "sys_leader_state", COLUMN_ROLE },
    { "is_up_to_date", "sys_leader_state", COLUMN_IS_UP_TO_DATE },
    { "time_since_completed_sync_started_millis", "sys_leader_state", COLUMN_NULL },
    { "time_since_active_sync_started_millis", "sys_leader_state", COLUMN_NULL },
    { "total_active_sync_ops", "sys_leader_state", COLUMN_NULL },
    { "remaining_active_sync_ops", "sys_leader_state", COLUMN_NULL },
    { "total_bytes", "sys_stream_size", COLUMN_TOTAL_BYTES },
};

typedef struct
{
    int abi;
    scan w;
    int columns[16];
    int column_count;
    uint64_t limit, returned;
    int system_row;
    token *cancel;
    uint8_t *row; /* the row handed out by pointer to Flare.Ffi */
    size_t row_capacity;
} cursor;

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

static int take_name(const char **p, const char *end, char *name, size_t name_size)
{
    const char *q = *p;
    while (q < end && (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n')) q++;
    size_t n = 0;
    while (q + n < end && n + 1 < name_size
           && (q[n] == '_' || (q[n] >= 'a' && q[n] <= 'z') || (q[n] >= 'A' && q[n] <= 'Z') || (q[n] >= '0' && q[n] <= '9')))
        n++;
    if (!n) return 0;
    memcpy(name, q, n);
    name[n] = 0;
    *p = q + n;
    return 1;
}

static int at_end(const char *p, const char *end)
{
    while (p < end && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ';')) p++;
    return p == end;
}

/* Parses the forms described at the top; any other text is refused. */
static flare_result parse_query(store *s, const char *text, size_t text_len, cursor *c, char *collection, size_t collection_size,
                                int *no_rows, int *system_row)
{
    const char *p = text, *end = text + text_len;
    *no_rows = 0;
    if (take(&p, end, "exec") && take(&p, end, "sp_create_document_collection") && take(&p, end, "(")
        && take(&p, end, "'") && take_name(&p, end, collection, collection_size) && take(&p, end, "'")
        && take(&p, end, ")") && at_end(p, end))
    {
        (void)s;
        *no_rows = 1;
        return OK;
    }
    p = text;
    if (take(&p, end, "select"))
    {
        char names[16][48], table[32];
        int count = 0;
        while (count < 16 && take_name(&p, end, names[count], sizeof names[count]) && (++count, take(&p, end, ",")))
            ;
        if (count && take(&p, end, "from") && take_name(&p, end, table, sizeof table) && at_end(p, end))
        {
            for (int i = 0; i < count; i++)
            {
                size_t k = 0;
                while (k < sizeof system_columns / sizeof system_columns[0]
                       && (strcmp(system_columns[k].name, names[i]) || strcmp(system_columns[k].table, table)))
                    k++;
                if (k == sizeof system_columns / sizeof system_columns[0]) goto refused;
                c->columns[c->column_count++] = system_columns[k].column;
            }
            strcpy(collection, table);
            *system_row = 1;
            return OK;
        }
    }
    p = text;
    if (take(&p, end, "select"))
    {
        do
        {
            if (c->column_count == 16) break;
            if (take(&p, end, "this") && take(&p, end, "(") && take(&p, end, ")"))
                c->columns[c->column_count++] = COLUMN_THIS;
            else if (take(&p, end, "timestamp") && take(&p, end, "(") && take(&p, end, "id") && take(&p, end, "(")
                     && take(&p, end, ")") && take(&p, end, ")"))
                c->columns[c->column_count++] = COLUMN_TIMESTAMP;
            else if (take(&p, end, "sequence") && take(&p, end, "(") && take(&p, end, "id") && take(&p, end, "(")
                     && take(&p, end, ")") && take(&p, end, ")"))
                c->columns[c->column_count++] = COLUMN_SEQUENCE;
            else
                break;
        } while (take(&p, end, ","));
        if (c->column_count && take(&p, end, "from") && take_name(&p, end, collection, collection_size))
        {
            char digits[24];
            if (take(&p, end, "limit"))
            {
                if (!take_name(&p, end, digits, sizeof digits) || strspn(digits, "0123456789") != strlen(digits))
                    goto refused;
                c->limit = strtoull(digits, NULL, 10);
            }
            if (at_end(p, end)) return OK;
        }
    }
refused:
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate this query: %.*s", (int)text_len, text);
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
    int no_rows, system_row = 0;
    flare_result result = parse_query(s, text, text_len, c, collection, sizeof collection, &no_rows, &system_row);
    if (result.code != FR_OK)
    {
        free(c);
        return result;
    }
    c->abi = s->abi;
    c->cancel = cancel;
    scan_init(&c->w, s, collection, q ? &q->lower : NULL, q ? &q->upper : NULL, q && q->ordering == ORDER_BACKWARD);
    if (no_rows) c->limit = c->returned = 1;
    if (system_row) c->limit = c->system_row = 1;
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

/* Builds the next row into the cursor's own buffer: each column is its length (4 bytes) and its
   bytes, and for Flare.Ffi a type byte first. */
static flare_result next_row(cursor *c, flare_key *key, size_t *row_len)
{
    if (c->cancel && __atomic_load_n(&c->cancel->canceled, __ATOMIC_SEQ_CST))
        return fail(FR_OPERATION_CANCELED, "the query was canceled");
    if (c->limit && c->returned >= c->limit) return DONE;
    if (c->system_row)
    {
        size_t len = 0;
        for (int i = 0; i < c->column_count; i++)
        {
            char text[32] = "";
            struct stat st;
            if (c->columns[i] == COLUMN_INSTANCE_ID)
                sprintf(text, "%llu", (unsigned long long)c->w.s->instance_id);
            else if (c->columns[i] == COLUMN_ROLE)
                strcpy(text, "\"leader\"");
            else if (c->columns[i] == COLUMN_IS_UP_TO_DATE)
                strcpy(text, "true");
            else if (c->columns[i] == COLUMN_TOTAL_BYTES)
                sprintf(text, "%lld", fstat(c->w.s->log_fd, &st) ? 0LL : (long long)st.st_size);
            uint32_t n = (uint32_t)strlen(text);
            if (c->row_capacity < len + 5 + n) c->row = realloc(c->row, c->row_capacity = (len + 5 + n) * 2);
            if (c->abi == ABI_FFI) c->row[len++] = 3;
            memcpy(c->row + len, &n, 4);
            memcpy(c->row + len + 4, text, n);
            len += 4 + n;
        }
        memset(key, 0, sizeof *key);
        *row_len = len;
        return OK;
    }
    pthread_mutex_lock(&c->w.s->lock);
    entry *e = scan_peek(&c->w);
    if (!e)
    {
        pthread_mutex_unlock(&c->w.s->lock);
        return DONE;
    }
    size_t len = 0;
    for (int i = 0; i < c->column_count; i++)
    {
        char digits[24];
        const void *data = digits;
        uint32_t n;
        if (c->columns[i] == COLUMN_THIS)
            data = e->value, n = e->value_len;
        else
            n = (uint32_t)sprintf(digits, "%llu", (unsigned long long)(c->columns[i] == COLUMN_TIMESTAMP ? e->key.big : e->key.little));
        size_t need = len + 5 + n;
        if (need > c->row_capacity)
        {
            c->row_capacity = need * 2;
            c->row = realloc(c->row, c->row_capacity);
        }
        if (c->abi == ABI_FFI) c->row[len++] = 3;
        memcpy(c->row + len, &n, 4);
        memcpy(c->row + len + 4, data, n);
        len += 4 + n;
    }
    *key = e->key;
    *row_len = len;
    pthread_mutex_unlock(&c->w.s->lock);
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
    c->w.started = 1;
    c->w.last = key;
    c->returned++;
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
    free(c->row);
    free(c);
    return OK;
}

EXPORT flare_result flare_predicate_create(store *s, const char *text, size_t text_len, void **out)
{
    REQUIRE(s);
    REQUIRE(out);
    *out = NULL;
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate predicates: %.*s", (int)text_len, text);
}

EXPORT flare_result flare_predicate_test(void *predicate, flare_key key, const void *value, size_t value_len, uint8_t *is_match)
{
    (void)key; (void)value; (void)value_len; (void)is_match;
    REQUIRE(predicate);
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate predicates");
}

EXPORT flare_result flare_predicate_test_anonymous(void *predicate, const void *value, size_t value_len, uint8_t *is_match)
{
    (void)value; (void)value_len; (void)is_match;
    REQUIRE(predicate);
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate predicates");
}

EXPORT flare_result flare_predicate_release(void *predicate)
{
    REQUIRE(predicate);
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
