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
 * The other system tables are answered from the store's state when they are queried:
 *     sys_leader_state: one row for the store as a single node that leads: instance_id, role
 *         ('leader'), is_up_to_date (true), the sync columns (null).
 *     sys_stream_size: one row, total_bytes (the size of the log).
 *     sys_stream_bounds: start and end, the first and last keys in the stream (no row if empty).
 *     sys_columns: name, encoding, count, size_bytes: one row for each leaf of the stored event
 *         documents by its accessor (`Name`, `@d.x.kind`, `this()['a b']`) and JSON type (the
 *         encoding), with the number of events holding it and the bytes of its JSON; and
 *         timestamp(id()) and sequence(id()), the halves of every event's key.
 *     sys_index_chunks: index_id, size_bytes: no rows, as the stand-in keeps no index.
 *     sys_metrics: name, kind, value, description: the network counters (zero: no peer is
 *         contacted), and the gauges STREAM_EVENTS and STORE_LOG_BYTES.
 *     sys_params: name and parameter 'tick_interval' (the one parameter it has), value: the
 *         stand-in's storage tick, an hour (its ticks in the big half of the number, as
 *         timestamp() reads it).
 *     sys_ticks: one row for each hour that holds events, keyed by the hour's start: the bytes of
 *         its events as indexed_bytes up to where the index passes have walked and unindexed_bytes
 *         after, the other columns zero (nothing is buffered, outdated, columnar or indexed).
 *     sys_tasks, sys_thread_pool_threads, sys_native_threads, sys_rowset_cache: no rows; the
 *         stand-in runs no task or thread and caches no rowset.
 *     sys_indexes: a stored collection: each index declared by sp_declare_index, keyed by its id.
 * A query naming another column of them, and any other system table, is refused.
 *
 * Query text: the original engine's query language is not rebuilt. Of it the stand-in answers the
 * forms the program sends to store, search and aggregate events:
 *     select <columns> [from <collection> [lateral unnest(<array>)] [where <expression>]
 *         [group by <expressions>] [having <expression>] [order by <expression> [asc|desc], ...]]
 *         [limit <n>] [for <directives>]
 *         Columns are expressions (below), written back as JSON; without a from clause they make
 *         one row, over no document. Entries are read in key order,
 *         backward when ordered by id() desc alone, within the query's bounds narrowed by the
 *         `id() <op> <n>` terms the where clause requires. With grouping or aggregates, the
 *         matched entries are gathered into groups (one group in all without grouping, even of
 *         no entries) and each group the having clause accepts gives one row; a column, having
 *         or ordering written as a grouping is its value, and other properties are read from
 *         the group's first entry. The aggregates: count(*), count(x) (of the defined values),
 *         sum, min, max and mean (of the numbers; null without any), first and last (the first and
 *         last defined value in key order), count_distinct and seq_count_distinct (of the values
 *         other than null), and percentile(bucket(x, error), p) (the nearest rank of the numbers,
 *         exact, so within any error), and any and all (whether the value is true for some, or for
 *         every, entry; of no entries, false and true), and top(x, n) and bottom(x, n) (the first
 *         and the last n values in key order, undefined as null, each value a row of the group;
 *         the query's only aggregate, as a column of its own). With a lateral array, which only a
 *         grouped or aggregated query takes, each matched entry is read once for each element of the
 *         array, which unnest(<array>), written as in the from clause, gives (how distinct()
 *         comes).
 *         Ordering by other than id() sorts the groups, or the rows, by the values (undefined,
 *         null, booleans, numbers, texts, then the rest), keeping their order among equals.
 *         Directives: bookmark(n) gives a row without a document (this() is null) after every n
 *         entries passed over in an ungrouped, unordered query; fill(start, end, anchor,
 *         interval) adds the empty groups of the time buckets from start to end to a query
 *         grouped by its bucket alone; fixed_now(ticks) is the time now() gives (without it, the
 *         clock's); index, background, remote and no_cache leave the rows as they are (the where
 *         clause of a signal search holds the signal's filter).
 *     delete from <collection> [where <expression>] [for index(...)]: removes the entries the
 *         where clause matches, in one write, and answers no row (not from the system tables)
 *     exec sp_create_document_collection('<name>'), sp_make_writable(), sp_lead(), sp_follow(null),
 *         sp_drain(): writes are kept at once, so a drain answers one row, true, and leaves the store
 *         read-only until it is made writable again; leading counts as a change of leader;
 *         sp_declare_index(<id>, '<object>', '<kind>', '<encoding>', '<definition>') keeps the
 *         declaration in sys_indexes; sp_update_next_index() answers one row, false: no index set
 *         is written; sp_coalesce_next() answers one row, false: the store keeps one log, so there
 *         are no spans to coalesce
 *     exec sp_reclaim_storage('<collection>', <start>, <end>, '<expression>', <index>): removes the
 *         collection's entries from start (inclusive) to end (exclusive), either of them null for no
 *         bound, that the expression (or, when it is null, every entry) matches; the index is left
 *         aside. One row: the end, as the text of its number (null without one)
 *     exec sp_seq_definition_search('<collection>', '<condition>', ['<grouping>', ...], <count>),
 *         sp_seq_dimension_search('<collection>', '<condition>', <count>) and
 *         sp_seq_dimension_value_search('<collection>', '<condition>', '<accessor>', <count>): the
 *         metric searches over the entries (newest first, within the bounds the condition's id()
 *         terms require) that the condition, given as text or null for every entry, matches. They
 *         answer each distinct row once, up to the count: a definition search, each metric
 *         defined under `@d` by its name, kind and unit and the value of each grouping, with the
 *         description of the newest entry that holds it (name, kind, unit, the groupings, then
 *         description); a dimension search, the accessors (as sys_columns names them) of the
 *         leaves other than `@d` and the metrics it defines; a value search, the accessor's
 *         defined values
 * Predicates (create, test with or without a key) take one expression.
 * Expressions, over the entry's JSON document: literals ('text' with '' for a quote, numbers,
 * true, false, null, arrays); property names (`@` names included) looked up in the document,
 * `.name`, `[index]` and `['name']`; this(), id() (the key as one 128-bit number, compared
 * exactly), timestamp() and sequence() of it; `=`, `<>`, `<`, `<=`, `>`, `>=`, unary `-`, `+`,
 * `-`, `*`, `/` and `%` over numbers (undefined for a zero divisor), and, or, not, parentheses,
 * `let {name: x, ...} in y` and `if c then x else y`; coalesce, isdefined, contains, startswith
 * and endswith and their _ci forms, eq_ci, ne_ci, member_ci, tolower, toupper, length, typeof,
 * seq_id, names (an object's member names), filter_map (with a one-parameter lambda: the array of
 * its defined values over the elements or member values), undefined(), now() (in queries, not in predicates), interval(anchor, length, time) (the
 * start of the bucket that holds the time), some and every
 * with a one-parameter lambda (how `in` and `[?]` come), and match with a pattern (how like with
 * `_` comes) of (?i), (?:...), |, ., classes, quantifiers and escaped characters. A missing
 * property is undefined: any comparison with it is undefined, `not` of it is true, coalesce passes
 * over it (and null), and a row matches only where the clause is true. Texts compare by their
 * bytes, and the _ci forms and (?i) ignore case by the characters' upper case.
 * The text, JSON and event functions, as the program's own operators answer them (undefined for
 * an argument of another type): indexof, lastindexof and their _ci forms (in UTF-16 code units,
 * -1 for none); indexofmatch, lastindexofmatch and replacematch with a pattern as match takes it
 * (the matches left to right without overlapping, the longest where alternatives or a lazy
 * quantifier could stop sooner; $$, $n, ${n} and $& in the replacement); replace and replace_ci
 * (every occurrence); substring(text, start, length or null); concat; tojson (compact JSON,
 * escaped as the program writes it); fromjson (strict JSON); values; entries (an object's
 * [name, value] pairs); seq_properties (an event's own properties: the document's members but
 * the envelope's @t, @m, @mt, @l, @x, @i, @r, @tr, @sp, @ra, @sa, @st, @ps, @sk, @sl and @d, a
 * name's leading @ taken off); seq_structuredmessage (the message template's tokens as the events
 * API gives them: Text, PropertyName, RawText, and FormattedValue, the stored rendering of a
 * formatted token or else its property written plainly and aligned); seq_toeventtype (the
 * template's 32-bit Murmur3 hash); seq_tohexstring; and bucket(x, error) outside percentile (the
 * middle of the logarithmic bucket, (1 + error) / (1 - error) times the one below, that holds x).
 * Numbers, times and durations as the program's own operators take them (times are ticks from
 * 0001-01-01 UTC to the end of 9999, durations signed ticks, offsets ticks of whole minutes up to 14
 * hours either way; null, wrongly typed or out-of-range arguments give undefined): `^` (in double
 * precision, to 15 significant digits), round(x, places) (0 to 28 places, midpoints away from zero),
 * seq_tonumber (a number as it is, or a text in any number style of the invariant culture),
 * seq_timespan (texts as [-][d.]hh:mm[:ss[.fffffff]], [-]d:hh:mm:ss[.fffffff] or [-]d), seq_datetime
 * (texts as year-month[-day] or month-day-year, with -, / or . between, then optionally a time
 * h:m[:s[.f]] after T or a space, AM or PM, and Z or +hh[:mm] or -hh[:mm]; UTC without an offset; month
 * names, two-digit years and times alone give undefined), seq_totalmilliseconds (of ticks or of such
 * a text), seq_totimestring ([-][d.]hh:mm:ss[.fffffff]), seq_arrived (the arrival sequence in an event
 * id), seq_timeofday(ticks, hours), seq_datepart(ticks, part, offset) (date, time, year, month, day,
 * hour, minute, second or weekday), seq_toisostring(ticks, offset) (Z for the offset 0, else +hh:mm or
 * -hh:mm) and seq_offsetin(zone, ticks) (the offset of an IANA time zone at the instant, read from its
 * TZif file under /usr/share/zoneinfo, after the file's last transition by the rule that ends it).
 *
 * Any other text (select distinct, other aggregates and percentile forms, the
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
#include <limits.h>
#include <locale.h>
#include <math.h>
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
#include <time.h>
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

static const char SELF[] = "sys_self", INDEXES[] = "sys_indexes";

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

static value number_value(long double n)
{
    if (n >= 0 && n < 18446744073709551616.0L && n == (long double)(uint64_t)n) return exact_number((u128)(uint64_t)n);
    return (value){ .kind = V_NUMBER, .n = n };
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

/* A member written into a JSON object, begun if the text is empty (null for undefined). */
static void json_member(text *t, const char *name, value v)
{
    text_str(t, t->len ? ",\"" : "{\"");
    text_str(t, name);
    text_str(t, "\":");
    if (!serialize(t, v)) text_str(t, "null");
}

/* Expressions. */
enum
{
    N_LITERAL, N_NAME, N_THIS, N_ID, N_MEMBER, N_INDEX, N_CALL, N_AND, N_OR, N_NOT, N_COMPARE, N_NEGATE, N_LAMBDA, N_LET, N_IF,
    N_AGGREGATE, N_GROUP_KEY, N_ARRAY, N_UNNEST, N_ARITHMETIC
};
enum { A_COUNT_ALL, A_COUNT, A_SUM, A_MIN, A_MAX, A_MEAN, A_FIRST, A_LAST, A_COUNT_DISTINCT, A_PERCENTILE, A_ANY, A_ALL, A_TOP, A_BOTTOM };
enum { OP_EQ, OP_NE, OP_LT, OP_LE, OP_GT, OP_GE, OP_ADD, OP_SUBTRACT, OP_MULTIPLY, OP_DIVIDE, OP_MODULO, OP_POWER };
enum
{
    F_COALESCE, F_ISDEFINED, F_CONTAINS, F_STARTSWITH, F_ENDSWITH, F_EQ_CI, F_NE_CI, F_MEMBER_CI, F_MATCH, F_SOME, F_EVERY,
    F_TOLOWER, F_TOUPPER, F_LENGTH, F_TIMESTAMP, F_SEQUENCE, F_SEQ_ID, F_UNDEFINED, F_TYPEOF, F_INTERVAL, F_TOISOSTRING, F_NAMES,
    F_FILTER_MAP,
    F_INDEXOF, F_LASTINDEXOF, F_INDEXOFMATCH, F_LASTINDEXOFMATCH, F_REPLACE, F_REPLACEMATCH, F_SUBSTRING, F_CONCAT, F_TOJSON,
    F_FROMJSON, F_VALUES, F_ENTRIES, F_PROPERTIES, F_STRUCTUREDMESSAGE, F_TOEVENTTYPE, F_TOHEXSTRING, F_BUCKET,
    F_ROUND, F_ARRIVED, F_TIMEOFDAY, F_TONUMBER, F_TIMESPAN, F_TOTIMESTRING, F_DATETIME, F_TOTALMILLISECONDS, F_DATEPART, F_OFFSETIN
};

static const struct { const char *name; int function, arity, ci; } FUNCTIONS[] = {
    { "coalesce", F_COALESCE, 2, 0 }, { "isdefined", F_ISDEFINED, 1, 0 }, { "contains", F_CONTAINS, 2, 0 },
    { "contains_ci", F_CONTAINS, 2, 1 }, { "startswith", F_STARTSWITH, 2, 0 }, { "startswith_ci", F_STARTSWITH, 2, 1 },
    { "endswith", F_ENDSWITH, 2, 0 }, { "endswith_ci", F_ENDSWITH, 2, 1 }, { "eq_ci", F_EQ_CI, 2, 1 }, { "ne_ci", F_NE_CI, 2, 1 },
    { "member_ci", F_MEMBER_CI, 2, 1 }, { "match", F_MATCH, 2, 0 }, { "some", F_SOME, 2, 0 }, { "every", F_EVERY, 2, 0 },
    { "tolower", F_TOLOWER, 1, 0 }, { "toupper", F_TOUPPER, 1, 0 }, { "length", F_LENGTH, 1, 0 },
    { "timestamp", F_TIMESTAMP, 1, 0 }, { "sequence", F_SEQUENCE, 1, 0 }, { "seq_id", F_SEQ_ID, 1, 0 },
    { "undefined", F_UNDEFINED, 0, 0 }, { "typeof", F_TYPEOF, 1, 0 }, { "interval", F_INTERVAL, 3, 0 },
    { "seq_toisostring", F_TOISOSTRING, 2, 0 }, { "names", F_NAMES, 1, 0 },
    { "filter_map", F_FILTER_MAP, 2, 0 },
    { "indexof", F_INDEXOF, 2, 0 }, { "indexof_ci", F_INDEXOF, 2, 1 }, { "lastindexof", F_LASTINDEXOF, 2, 0 },
    { "lastindexof_ci", F_LASTINDEXOF, 2, 1 }, { "indexofmatch", F_INDEXOFMATCH, 2, 0 },
    { "lastindexofmatch", F_LASTINDEXOFMATCH, 2, 0 }, { "replace", F_REPLACE, 3, 0 }, { "replace_ci", F_REPLACE, 3, 1 },
    { "replacematch", F_REPLACEMATCH, 3, 0 }, { "substring", F_SUBSTRING, 3, 0 }, { "concat", F_CONCAT, 2, 0 },
    { "tojson", F_TOJSON, 1, 0 }, { "fromjson", F_FROMJSON, 1, 0 }, { "values", F_VALUES, 1, 0 }, { "entries", F_ENTRIES, 1, 0 },
    { "seq_properties", F_PROPERTIES, 1, 0 }, { "seq_structuredmessage", F_STRUCTUREDMESSAGE, 1, 0 },
    { "seq_toeventtype", F_TOEVENTTYPE, 1, 0 }, { "seq_tohexstring", F_TOHEXSTRING, 1, 0 }, { "bucket", F_BUCKET, 2, 0 },
    { "round", F_ROUND, 2, 0 }, { "seq_arrived", F_ARRIVED, 1, 0 }, { "seq_timeofday", F_TIMEOFDAY, 2, 0 },
    { "seq_tonumber", F_TONUMBER, 1, 0 }, { "seq_timespan", F_TIMESPAN, 1, 0 }, { "seq_totimestring", F_TOTIMESTRING, 1, 0 },
    { "seq_datetime", F_DATETIME, 1, 0 }, { "seq_totalmilliseconds", F_TOTALMILLISECONDS, 1, 0 },
    { "seq_datepart", F_DATEPART, 3, 0 }, { "seq_offsetin", F_OFFSETIN, 2, 0 },
};

static const struct { const char *name; int aggregate; } AGGREGATES[] = {
    { "count", A_COUNT }, { "sum", A_SUM }, { "min", A_MIN }, { "max", A_MAX }, { "mean", A_MEAN }, { "first", A_FIRST },
    { "last", A_LAST }, { "count_distinct", A_COUNT_DISTINCT }, { "seq_count_distinct", A_COUNT_DISTINCT },
    { "percentile", A_PERCENTILE }, { "any", A_ANY }, { "all", A_ALL },
    { "top", A_TOP }, { "bottom", A_BOTTOM },
};

typedef struct node
{
    int type, op, ci;
    value literal;
    const char *name; /* a property, member or lambda parameter */
    size_t name_len;
    struct node *args[3];
    regex_t *regex;
    struct node *next_regex;
} node;

typedef struct
{
    arena nodes;
    node *regexes;
    /* The aggregates of a query's columns, having and order by, in the order they are read; each
       node's op is its place here. Elsewhere (where, group by, predicates) none is allowed. */
    node *aggregates[32];
    int aggregate_count, allow_aggregates;
    node *nows[8]; /* now(), the time the query is run for */
    int now_count;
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
    int flags = REG_EXTENDED;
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
    for (size_t a = 0; a < sizeof AGGREGATES / sizeof *AGGREGATES; a++)
    {
        if (strlen(AGGREGATES[a].name) != len || memcmp(AGGREGATES[a].name, fname, len)) continue;
        /* An aggregate takes one argument, or * for count; none nests in another. */
        program *g = ps->g;
        if (!g->allow_aggregates || g->aggregate_count == (int)(sizeof g->aggregates / sizeof *g->aggregates)) return NULL;
        node *n = make(ps, N_AGGREGATE);
        n->ci = AGGREGATES[a].aggregate;
        if (n->ci == A_COUNT && take(&ps->p, ps->end, "*")) n->ci = A_COUNT_ALL;
        else if (n->ci == A_PERCENTILE)
        {
            /* percentile(bucket(x, error), p): answered exactly, which is within any error. */
            g->allow_aggregates = 0;
            node *error = NULL, *rank = NULL;
            if (!take(&ps->p, ps->end, "bucket") || !take(&ps->p, ps->end, "(") || !(n->args[0] = parse_or(ps))
                || !take(&ps->p, ps->end, ",") || !(error = parse_or(ps)) || !take(&ps->p, ps->end, ")")
                || !take(&ps->p, ps->end, ",") || !(rank = parse_or(ps)) || error->type != N_LITERAL
                || rank->type != N_LITERAL || rank->literal.kind != V_NUMBER || rank->literal.n < 0 || rank->literal.n > 100)
                return NULL;
            g->allow_aggregates = 1;
            n->literal = rank->literal;
        }
        else if (n->ci == A_TOP || n->ci == A_BOTTOM)
        {
            /* top(x, n) and bottom(x, n): the count is a number. */
            g->allow_aggregates = 0;
            node *count = NULL;
            if (!(n->args[0] = parse_or(ps)) || !take(&ps->p, ps->end, ",") || !(count = parse_or(ps)) || count->type != N_LITERAL
                || count->literal.kind != V_NUMBER)
                return NULL;
            g->allow_aggregates = 1;
            n->literal = count->literal;
        }
        else
        {
            g->allow_aggregates = 0;
            n->args[0] = parse_or(ps);
            g->allow_aggregates = 1;
            if (!n->args[0]) return NULL;
        }
        if (!take(&ps->p, ps->end, ")")) return NULL;
        n->op = g->aggregate_count;
        g->aggregates[g->aggregate_count++] = n;
        return n;
    }
    if (len == 3 && !memcmp(fname, "now", 3))
    {
        if (ps->g->now_count == (int)(sizeof ps->g->nows / sizeof *ps->g->nows) || !take(&ps->p, ps->end, ")")) return NULL;
        return ps->g->nows[ps->g->now_count++] = make(ps, N_LITERAL);
    }
    if (len == 6 && !memcmp(fname, "unnest", 6))
    {
        /* An element of the query's lateral array; the text of the argument names which. */
        node *n = make(ps, N_UNNEST);
        n->name = json_space(ps->p, ps->end);
        if (!(n->args[0] = parse_or(ps))) return NULL;
        n->name_len = (size_t)(ps->p - n->name);
        return take(&ps->p, ps->end, ")") ? n : NULL;
    }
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
            if (count == 3) return NULL;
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
        if ((n->args[i]->type == N_LAMBDA) != ((n->op == F_SOME || n->op == F_EVERY || n->op == F_FILTER_MAP) && i == 1)) return NULL;
    if (n->op == F_MATCH || n->op == F_INDEXOFMATCH || n->op == F_LASTINDEXOFMATCH || n->op == F_REPLACEMATCH)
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
        /* An array of literals is kept as its JSON text; any other is a chain of its items. */
        node *items = NULL, **link = &items;
        int literals = 1;
        if (!take(&ps->p, ps->end, "]"))
        {
            do
            {
                node *cell = make(ps, N_ARRAY);
                if (!(cell->args[0] = parse_or(ps))) return NULL;
                literals &= cell->args[0]->type == N_LITERAL;
                *link = cell;
                link = &cell->args[1];
            } while (take(&ps->p, ps->end, ","));
            if (!take(&ps->p, ps->end, "]")) return NULL;
        }
        if (!literals) return items;
        text t = { 0 };
        text_str(&t, "[");
        for (node *cell = items; cell; cell = cell->args[1])
        {
            if (t.len > 1) text_str(&t, ",");
            serialize(&t, cell->args[0]->literal);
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
    if (keyword(ps, "let"))
    {
        /* let {a: x, b: y} in body: each name is bound in what follows it. */
        if (!take(&ps->p, ps->end, "{")) return NULL;
        node *first = NULL, **link = &first;
        do
        {
            n = make(ps, N_LET);
            if (!name(ps, &n->name, &n->name_len) || !take(&ps->p, ps->end, ":") || !(n->args[0] = parse_or(ps))) return NULL;
            *link = n;
            link = &n->args[1];
        } while (take(&ps->p, ps->end, ","));
        if (!take(&ps->p, ps->end, "}") || !keyword(ps, "in") || !(*link = parse_or(ps))) return NULL;
        return first;
    }
    if (keyword(ps, "if"))
    {
        n = make(ps, N_IF);
        if (!(n->args[0] = parse_or(ps)) || !keyword(ps, "then") || !(n->args[1] = parse_or(ps)) || !keyword(ps, "else")
            || !(n->args[2] = parse_or(ps)))
            return NULL;
        return n;
    }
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

static node *parse_multiplicative(parser *ps)
{
    node *n = parse_unary(ps);
    for (;;)
    {
        int op = take(&ps->p, ps->end, "*") ? OP_MULTIPLY : take(&ps->p, ps->end, "/") ? OP_DIVIDE
            : take(&ps->p, ps->end, "%") ? OP_MODULO : take(&ps->p, ps->end, "^") ? OP_POWER : -1;
        if (op < 0 || !n) return n;
        n = binary(ps, N_ARITHMETIC, op, n, parse_unary(ps));
    }
}

static node *parse_additive(parser *ps)
{
    node *n = parse_multiplicative(ps);
    for (;;)
    {
        int op = take(&ps->p, ps->end, "+") ? OP_ADD : take(&ps->p, ps->end, "-") ? OP_SUBTRACT : -1;
        if (op < 0 || !n) return n;
        n = binary(ps, N_ARITHMETIC, op, n, parse_multiplicative(ps));
    }
}

static node *parse_compare(parser *ps)
{
    static const char *const OPERATORS[] = { "<=", ">=", "<>", "<", ">", "=" };
    static const int OPS[] = { OP_LE, OP_GE, OP_NE, OP_LT, OP_GT, OP_EQ };
    node *left = parse_additive(ps);
    for (int i = 0; left && i < 6; i++)
        if (take(&ps->p, ps->end, OPERATORS[i])) return binary(ps, N_COMPARE, OPS[i], left, parse_additive(ps));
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
    const struct group *group; /* the group whose row is written, in a grouped or ordered query */
    value element; /* the element of the lateral array that the entry is read with */
} context;

static value eval(const node *n, const context *x);
static value group_value(const struct group *g, const node *n, arena *a);

static int is_string(value v) { return v.kind == V_STRING; }

/* A JSON text made in a text, moved into the arena and read as a value. */
static value text_value(text *t, arena *a)
{
    char *json = arena_alloc(a, t->len);
    memcpy(json, t->data, t->len);
    free(t->data);
    return json_read(json, json + t->len, a);
}

/* Some and every, over the elements of an array or the member values of an object; and
   filter_map, the array of the lambda's defined values for them. */
static value quantify(const node *n, const context *x)
{
    value collection = eval(n->args[0], x);
    if (collection.kind != V_ARRAY && collection.kind != V_OBJECT) return UNDEFINED;
    const node *lambda = n->args[1];
    json_walk w = { collection.s + 1, collection.s + collection.len };
    const char *key, *item;
    text mapped = { 0 };
    if (n->op == F_FILTER_MAP) text_str(&mapped, "[");
    while (json_next(&w, collection.kind == V_OBJECT ? &key : NULL, &item))
    {
        binding b = { lambda->name, lambda->name_len, json_read(item, w.end, x->scratch), x->bindings };
        context inner = *x;
        inner.bindings = &b;
        value r = eval(lambda->args[0], &inner);
        int holds = r.kind == V_BOOL && r.b;
        if (n->op == F_FILTER_MAP)
        {
            size_t before = mapped.len;
            if (mapped.len > 1) text_str(&mapped, ",");
            if (!serialize(&mapped, r)) mapped.len = before;
        }
        else if (holds == (n->op == F_SOME))
            return boolean(holds);
    }
    if (n->op != F_FILTER_MAP) return boolean(n->op == F_EVERY);
    text_str(&mapped, "]");
    return text_value(&mapped, x->scratch);
}

/* The text, JSON and event functions (indexof ... bucket in the list at the top). Positions count
   UTF-16 code units, as the program counts them, and the _ci forms compare the characters' upper
   case. */
static value string_value(const char *s, size_t len);

/* A text made in a text, moved into the arena as a string. */
static value text_string(text *t, arena *a)
{
    char *s = arena_alloc(a, t->len);
    if (t->len) memcpy(s, t->data, t->len);
    free(t->data);
    return string_value(s, t->len);
}

static value units(const char *s, size_t bytes)
{
    u128 count = 0;
    const unsigned char *p = (const unsigned char *)s, *end = p + bytes;
    while (p < end) count += utf8_next(&p, end) >= 0x10000 ? 2 : 1;
    return exact_number(count);
}

/* Where the text's UTF-16 position lies, in bytes. */
static size_t at_units(value v, long double position)
{
    const unsigned char *p = (const unsigned char *)v.s, *end = p + v.len;
    for (long double count = 0; p < end && count < position;) count += utf8_next(&p, end) >= 0x10000 ? 2 : 1;
    return (size_t)(p - (const unsigned char *)v.s);
}

/* A text's characters, upper-cased for a _ci form, and the byte each starts at. */
typedef struct { uint32_t *c; size_t *at, n; } chars;

static chars characters(value v, int ci, arena *a)
{
    pthread_once(&utf8_once, utf8_init);
    chars r = { arena_alloc(a, (v.len + 1) * sizeof(uint32_t)), arena_alloc(a, (v.len + 1) * sizeof(size_t)), 0 };
    const unsigned char *p = (const unsigned char *)v.s, *end = p + v.len;
    while (p < end)
    {
        r.at[r.n] = (size_t)(p - (const unsigned char *)v.s);
        uint32_t c = utf8_next(&p, end);
        if (ci && utf8) c = (uint32_t)towupper_l((wint_t)c, utf8);
        else if (ci && c < 0x80) c = (uint32_t)toupper((int)c);
        r.c[r.n++] = c;
    }
    r.at[r.n] = v.len;
    return r;
}

/* indexof and lastindexof: the position of the first or last occurrence, -1 for none (an empty
   text is found at the start, and last at the end). */
static value index_of(value v, value w, int ci, int last, arena *a)
{
    if (!is_string(v) || !is_string(w)) return UNDEFINED;
    chars in = characters(v, ci, a), find = characters(w, ci, a);
    long found = -1;
    for (size_t i = 0; i + find.n <= in.n && (last || found < 0); i++)
        if (!memcmp(in.c + i, find.c, find.n * sizeof(uint32_t))) found = (long)i;
    return found < 0 ? number_value(-1) : units(v.s, in.at[found]);
}

/* replace and replace_ci: every occurrence, left to right; an empty text is found before each
   character and at the end, as an empty pattern is. */
static value replace_text(value v, value find, value by, int ci, arena *a)
{
    if (!is_string(v) || !is_string(find) || !is_string(by)) return UNDEFINED;
    chars in = characters(v, ci, a), f = characters(find, ci, a);
    text out = { 0 };
    size_t copied = 0;
    for (size_t i = 0; i <= in.n; i++)
    {
        if (i + f.n > in.n || memcmp(in.c + i, f.c, f.n * sizeof(uint32_t))) continue;
        text_add(&out, v.s + copied, in.at[i] - copied);
        text_add(&out, by.s, by.len);
        copied = in.at[i + f.n];
        if (f.n) i += f.n - 1;
    }
    text_add(&out, v.s + copied, v.len - copied);
    return text_string(&out, a);
}

/* The POSIX group that the pattern's .NET group number is ((?:...) counts in POSIX only), or -1. */
static long posix_group(value pattern, long wanted)
{
    const char *p = pattern.s, *end = p + pattern.len;
    long posix = 0, numbered = 0;
    if (!wanted) return 0;
    if (pattern.len >= 4 && !memcmp(p, "(?i)", 4)) p += 4;
    while (p < end)
    {
        char c = *p++;
        if (c == '\\') p++;
        else if (c == '[')
        {
            if (p < end && *p == '^') p++;
            if (p < end && *p == ']') p++;
            while (p < end && *p != ']') p++;
            p++;
        }
        else if (c == '(' && (posix++, p >= end || *p != '?') && ++numbered == wanted) return posix;
    }
    return -1;
}

/* Writes the replacement of a match: $$, $n, ${n} and $& as .NET reads them, else as it stands. */
static void substitute(text *t, value by, value pattern, const char *subject, const regmatch_t *m, size_t groups)
{
    const char *r = by.s, *end = r + by.len;
    while (r < end)
    {
        const char *next = r + 1;
        long group = -1, number = 0;
        if (*r == '$' && next < end && *next == '$') r++;
        else if (*r == '$' && next < end && *next == '&') group = 0, next++;
        else if (*r == '$' && next < end && *next >= '0' && *next <= '9')
        {
            number = *next++ - '0';
            while (next < end && *next >= '0' && *next <= '9' && posix_group(pattern, number * 10 + (*next - '0')) >= 0)
                number = number * 10 + (*next++ - '0');
            group = posix_group(pattern, number);
        }
        else if (*r == '$' && next < end && *next == '{')
        {
            const char *digits = ++next;
            while (next < end && next - digits < 9 && *next >= '0' && *next <= '9') number = number * 10 + (*next++ - '0');
            if (next > digits && next < end && *next == '}') group = posix_group(pattern, number), next++;
        }
        if (group < 0 || (size_t)group >= groups)
        {
            text_add(t, r++, 1);
            continue;
        }
        if (m[group].rm_so >= 0) text_add(t, subject + m[group].rm_so, (size_t)(m[group].rm_eo - m[group].rm_so));
        r = next;
    }
}

/* The matches of a pattern (indexofmatch, lastindexofmatch, replacematch), left to right without
   overlapping; after an empty match the next is looked for a character on. The position of the
   first or the last (-1 for none), or the text with each replaced. */
static value each_match(const node *n, value v, value by, int last, arena *a)
{
    if (!is_string(v) || (n->op == F_REPLACEMATCH && !is_string(by))) return UNDEFINED;
    char *subject = arena_alloc(a, v.len);
    memcpy(subject, v.s, v.len);
    subject[v.len] = 0;
    size_t groups = n->regex->re_nsub + 1, from = 0;
    regmatch_t *m = arena_alloc(a, groups * sizeof(regmatch_t));
    long found = -1;
    text out = { 0 };
    locale_t previous = utf8 ? uselocale(utf8) : (locale_t)0;
    while (from <= v.len && regexec(n->regex, subject + from, groups, m, from ? REG_NOTBOL : 0) == 0)
    {
        for (size_t i = 0; i < groups; i++)
            if (m[i].rm_so >= 0) m[i].rm_so += (regoff_t)from, m[i].rm_eo += (regoff_t)from;
        size_t start = (size_t)m[0].rm_so, end = (size_t)m[0].rm_eo;
        found = (long)start;
        if (n->op != F_REPLACEMATCH && !last) break;
        text_add(&out, subject + from, start - from);
        if (n->op == F_REPLACEMATCH) substitute(&out, by, n->args[1]->literal, subject, m, groups);
        from = end;
        if (end > start) continue;
        if (start == v.len) from = v.len + 1;
        else
        {
            const unsigned char *p = (const unsigned char *)subject + start;
            utf8_next(&p, (const unsigned char *)subject + v.len);
            from = (size_t)((const char *)p - subject);
            text_add(&out, subject + start, from - start);
        }
    }
    if (utf8) uselocale(previous);
    if (n->op != F_REPLACEMATCH)
    {
        free(out.data);
        return found < 0 ? number_value(-1) : units(subject, (size_t)found);
    }
    if (from < v.len) text_add(&out, subject + from, v.len - from);
    return text_string(&out, a);
}

/* A quoted JSON text, escaped as the program's JSON writer escapes it. */
static void json_quoted(text *t, const char *s, size_t len)
{
    text_str(t, "\"");
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    while (p < end)
    {
        const unsigned char *start = p;
        uint32_t c = utf8_next(&p, end);
        const char *escape = c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c == '\n' ? "\\n" : c == '\r' ? "\\r" : c == '\t' ? "\\t"
            : c == '\b' ? "\\b" : c == '\f' ? "\\f" : NULL;
        char buf[8];
        if (escape) text_str(t, escape);
        else if (c < 0x20 || c == 0x85 || c == 0x2028 || c == 0x2029) { sprintf(buf, "\\u%04x", c); text_str(t, buf); }
        else text_add(t, start, (size_t)(p - start));
    }
    text_str(t, "\"");
}

/* tojson: the value as compact JSON, numbers as they are written. */
static void to_json(text *t, value v, arena *a)
{
    if (v.kind == V_STRING)
    {
        json_quoted(t, v.s, v.len);
        return;
    }
    if (v.kind != V_ARRAY && v.kind != V_OBJECT)
    {
        serialize(t, v);
        return;
    }
    text_str(t, v.kind == V_ARRAY ? "[" : "{");
    json_walk w = { v.s + 1, v.s + v.len };
    const char *key, *item;
    for (int first = 1; json_next(&w, v.kind == V_OBJECT ? &key : NULL, &item); first = 0)
    {
        if (!first) text_str(t, ",");
        if (v.kind == V_OBJECT)
        {
            to_json(t, json_read(key, w.end, a), a);
            text_str(t, ":");
        }
        to_json(t, json_read(item, w.end, a), a);
    }
    text_str(t, v.kind == V_ARRAY ? "]" : "}");
}

/* The end of the JSON value at p, or NULL where the text is not JSON (fromjson). */
static const char *json_valid(const char *p, const char *end, int depth)
{
    p = json_space(p, end);
    if (p >= end || depth > 512) return NULL;
    if (*p == '{' || *p == '[')
    {
        char close = *p == '{' ? '}' : ']';
        p = json_space(p + 1, end);
        if (p < end && *p == close) return p + 1;
        for (;;)
        {
            if (close == '}' && ((p = json_space(p, end)) >= end || *p != '"' || !(p = json_valid(p, end, depth + 1))
                                 || (p = json_space(p, end)) >= end || *p++ != ':'))
                return NULL;
            if (!(p = json_valid(p, end, depth + 1)) || (p = json_space(p, end)) >= end) return NULL;
            if (*p == close) return p + 1;
            if (*p++ != ',') return NULL;
        }
    }
    if (*p == '"')
    {
        for (p++; p < end && *p != '"'; p++)
        {
            if ((unsigned char)*p < 0x20) return NULL;
            if (*p != '\\') continue;
            if (++p >= end || !*p || !strchr("\"\\/bfnrtu", *p)) return NULL;
            for (int i = 0; *p == 'u' && i < 4; i++)
                if (p + 1 + i >= end || !isxdigit((unsigned char)p[1 + i])) return NULL;
            if (*p == 'u') p += 4;
        }
        return p < end ? p + 1 : NULL;
    }
    for (const char *word = "true\0false\0null\0"; *word; word += strlen(word) + 1)
        if ((size_t)(end - p) >= strlen(word) && !memcmp(p, word, strlen(word))) return p + strlen(word);
    const char *q = p + (*p == '-');
    if (q >= end || !isdigit((unsigned char)*q)) return NULL;
    if (*q == '0') q++;
    else while (q < end && isdigit((unsigned char)*q)) q++;
    if (q < end && *q == '.')
    {
        if (++q >= end || !isdigit((unsigned char)*q)) return NULL;
        while (q < end && isdigit((unsigned char)*q)) q++;
    }
    if (q < end && (*q == 'e' || *q == 'E'))
    {
        q += q + 1 < end && (q[1] == '+' || q[1] == '-') ? 2 : 1;
        if (q >= end || !isdigit((unsigned char)*q)) return NULL;
        while (q < end && isdigit((unsigned char)*q)) q++;
    }
    return q;
}

/* names, values and entries: an object's member names, its member values, or its [name, value]
   pairs. */
static value members_of(value v, int op, arena *a)
{
    if (v.kind != V_OBJECT) return UNDEFINED;
    text t = { 0 };
    text_str(&t, "[");
    json_walk w = { v.s + 1, v.s + v.len };
    const char *key, *item;
    while (json_next(&w, &key, &item))
    {
        if (t.len > 1) text_str(&t, ",");
        if (op == F_ENTRIES) text_str(&t, "[");
        if (op != F_VALUES) text_add(&t, key, (size_t)(json_skip(key, w.end) - key));
        if (op == F_ENTRIES) text_str(&t, ",");
        if (op != F_NAMES) text_add(&t, item, (size_t)(w.p - item));
        if (op == F_ENTRIES) text_str(&t, "]");
    }
    text_str(&t, "]");
    return text_value(&t, a);
}

/* seq_properties: the event's own properties, as the events API reads them from the stored
   document: the members other than the envelope's, with the `@` that a name beginning with `@`
   gets in storage taken off. */
static value event_properties(value doc, arena *a)
{
    static const char *const ENVELOPE[] = {
        "@t", "@m", "@mt", "@l", "@x", "@i", "@r", "@tr", "@sp", "@ra", "@sa", "@st", "@ps", "@sk", "@sl", "@d"
    };
    if (doc.kind != V_OBJECT) return UNDEFINED;
    text t = { 0 };
    text_str(&t, "{");
    json_walk w = { doc.s + 1, doc.s + doc.len };
    const char *key, *item;
    while (json_next(&w, &key, &item))
    {
        size_t len;
        const char *name = json_string(key, w.end, a, &len);
        if (!name) break;
        int envelope = 0;
        for (size_t i = 0; i < sizeof ENVELOPE / sizeof *ENVELOPE; i++)
            envelope |= strlen(ENVELOPE[i]) == len && !memcmp(ENVELOPE[i], name, len);
        if (envelope) continue;
        if (t.len > 1) text_str(&t, ",");
        serialize(&t, string_value(name + (len && *name == '@'), len - (len && *name == '@')));
        text_str(&t, ":");
        text_add(&t, item, (size_t)(w.p - item));
    }
    text_str(&t, "}");
    return text_value(&t, a);
}

/* A token of the structured message, with the four members the events API gives each. */
static void message_token(text *t, value text_, value name, value raw, value formatted)
{
    text token = { 0 };
    json_member(&token, "Text", text_);
    json_member(&token, "PropertyName", name);
    json_member(&token, "RawText", raw);
    json_member(&token, "FormattedValue", formatted);
    if (t->len > 1) text_str(t, ",");
    text_add(t, token.data, token.len);
    text_str(t, "}");
    free(token.data);
}

/* A property token's value as the message shows it: the stored rendering, else the property
   (found by its dotted path) written plainly, padded to the alignment; the token's own text when
   the property is missing. */
static value formatted_value(value properties, const char *name, size_t name_len, value rendering, const char *align, value raw,
                             arena *a)
{
    value current = properties;
    for (const char *step = name, *end = name + name_len, *dot; step < end; step = dot + 1)
    {
        if (!(dot = memchr(step, '.', (size_t)(end - step)))) dot = end;
        current = member(current, step, (size_t)(dot - step), 0, a);
        if (current.kind == V_UNDEFINED) return raw;
    }
    text t = { 0 };
    if (is_string(rendering)) current = rendering;
    if (is_string(current)) text_add(&t, current.s, current.len);
    else to_json(&t, current, a);
    long width = align ? strtol(align + (*align == '-'), NULL, 10) : 0;
    long pad = width - (long)units(t.data, t.len).big;
    text padded = { 0 };
    for (long i = 0; i < pad && *align != '-'; i++) text_str(&padded, " ");
    text_add(&padded, t.data, t.len);
    for (long i = 0; i < pad && *align == '-'; i++) text_str(&padded, " ");
    free(t.data);
    return text_string(&padded, a);
}

/* Whether a property token's name is one: letters, digits and _, in parts joined by dots. */
static int property_name(const char *s, size_t len)
{
    pthread_once(&utf8_once, utf8_init);
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    for (int part = 0; p < end; part++)
    {
        uint32_t c = utf8_next(&p, end);
        if (c == '.' && part && p < end) part = -1;
        else if (c != '_' && !(utf8 ? iswalnum_l((wint_t)c, utf8) : c < 0x80 && isalnum((int)c))) return 0;
    }
    return len > 0;
}

/* seq_structuredmessage: the message template's tokens, as the events API gives them
   (MessageTemplateTokens): text, with {{ and }} read as braces, and property tokens
   {[@|$]name[,alignment][:format]}, any other {...} being text; a token with a format has the
   value it shows. Without a template, the message as one text, if there is one. */
static value structured_message(value doc, arena *a)
{
    if (doc.kind != V_OBJECT) return UNDEFINED;
    value template = member(doc, "@mt", 3, 0, a), renderings = member(doc, "@r", 2, 0, a), none = { V_NULL };
    value properties = event_properties(doc, a), message = member(doc, "@m", 2, 0, a);
    text t = { 0 };
    text_str(&t, "[");
    if (!is_string(template) && is_string(message)) message_token(&t, message, none, none, none);
    size_t rendered = 0;
    for (const char *p = template.s, *end = p + template.len; is_string(template) && (p < end || !template.len);)
    {
        if (p == end || *p != '{' || (p + 1 < end && p[1] == '{'))
        {
            char *s = arena_alloc(a, (size_t)(end - p)), *o = s;
            while (p < end && (*p != '{' || (p + 1 < end && p[1] == '{')))
            {
                *o++ = *p;
                p += (*p == '{' || *p == '}') && p + 1 < end && p[1] == *p ? 2 : 1;
            }
            message_token(&t, string_value(s, (size_t)(o - s)), none, none, none);
            if (!template.len) break;
            continue;
        }
        const char *close = memchr(p, '}', (size_t)(end - p)), *content = p + 1;
        value raw = string_value(p, close ? (size_t)(close + 1 - p) : (size_t)(end - p));
        p += raw.len;
        if (!close)
        {
            message_token(&t, raw, none, none, none);
            continue;
        }
        /* name[,alignment][:format] or name:format: the first of , and : decides. */
        const char *colon = memchr(content, ':', (size_t)(close - content));
        const char *comma = memchr(content, ',', (size_t)(close - content));
        const char *name_end = comma && (!colon || comma < colon) ? comma : colon ? colon : close, *align = NULL, *format = NULL;
        int valid = content < close && (name_end != comma || (comma + 1 < close && comma + 1 != colon));
        if (name_end == comma) align = comma + 1;
        if (colon && colon + 1 < close) format = colon + 1;
        const char *name = content + (content < name_end && (*content == '@' || *content == '$'));
        valid = valid && property_name(name, (size_t)(name_end - name));
        for (const char *c = align; valid && c && c < (colon ? colon : close); c++)
            valid = (*c >= '0' && *c <= '9') || (*c == '-' && c == align && c + 1 < (colon ? colon : close));
        if (valid && align && strtol(align + (*align == '-'), NULL, 10) > 2147483647L) valid = 0;
        if (!valid)
        {
            message_token(&t, raw, none, none, none);
            continue;
        }
        value rendering = UNDEFINED, formatted = none;
        json_walk w = { renderings.s + 1, renderings.s + renderings.len };
        const char *item;
        size_t seen = 0;
        while (format && renderings.kind == V_ARRAY && json_next(&w, NULL, &item))
        {
            value r = json_read(item, w.end, a);
            if (is_string(r) && seen++ == rendered) rendering = r;
        }
        if (format)
        {
            rendered++;
            formatted = formatted_value(properties, name, (size_t)(name_end - name), rendering, align, raw, a);
        }
        value property = string_value(name, (size_t)(name_end - name));
        message_token(&t, none, property, raw.len == property.len + 2 ? none : raw, formatted);
    }
    text_str(&t, "]");
    return text_value(&t, a);
}

/* seq_toeventtype: the 32-bit Murmur3 hash (seed 0) of the template's UTF-8 bytes. */
static uint32_t murmur3(const unsigned char *p, size_t len)
{
    uint32_t h = 0;
    for (size_t i = 0; i < len; i += 4)
    {
        uint32_t k = 0;
        for (size_t b = 0; b < 4 && i + b < len; b++) k |= (uint32_t)p[i + b] << (8 * b);
        k *= 0xcc9e2d51;
        h ^= (k << 15 | k >> 17) * 0x1b873593;
        /* A short last block is not mixed further. */
        if (i + 4 <= len) h = (h << 13 | h >> 19) * 5 + 0xe6546b64;
    }
    h ^= (uint32_t)len;
    h ^= h >> 16;
    h *= 0x85ebca6b;
    h ^= h >> 13;
    h *= 0xc2b2ae35;
    return h ^ h >> 16;
}

/* Times, durations and numbers as the program's own operators take them: times are ticks (100 ns
   since 0001-01-01 UTC) up to the end of 9999, durations are signed ticks, offsets are ticks in whole
   minutes up to 14 hours either way, and a result that a decimal would not hold is undefined. */
#define TICKS_PER_DAY 864000000000LL
#define TICKS_PER_HOUR 36000000000LL
#define MAX_TICKS 3155378975999999999LL
#define UNIX_EPOCH_TICKS 621355968000000000LL
#define MAX_DECIMAL 79228162514264337593543950335.0L

static value signed_number(long long n) { return n < 0 ? number_value((long double)n) : exact_number((u128)n); }

/* A number as whole ticks (truncated toward zero, as a cast does) if it lies within min and max. */
static int ticks_of(value v, long double min, long double max, long long *ticks)
{
    if (v.kind != V_NUMBER || v.n < min || v.n > max) return 0;
    *ticks = v.exact ? (long long)v.big : (long long)v.n;
    return 1;
}

/* The local time of an instant at an offset, as a date and time offset holds it. */
static int at_offset(long long utc, long long offset, long long *local)
{
    if (offset % 600000000 || offset < -14 * TICKS_PER_HOUR || offset > 14 * TICKS_PER_HOUR) return 0;
    *local = utc + offset;
    return *local >= 0 && *local <= MAX_TICKS;
}

/* Days since 1970-01-01 of a date of the Gregorian calendar, and the date of such a day. */
static long long days_from_civil(long long y, unsigned m, unsigned d)
{
    y -= m <= 2;
    long long era = (y >= 0 ? y : y - 399) / 400;
    unsigned yoe = (unsigned)(y - era * 400), doy = (153 * (m > 2 ? m - 3 : m + 9) + 2) / 5 + d - 1;
    return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy - 719468;
}

static void civil_from_days(long long z, long long *y, unsigned *m, unsigned *d)
{
    z += 719468;
    long long era = (z >= 0 ? z : z - 146096) / 146097;
    unsigned doe = (unsigned)(z - era * 146097), yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
    unsigned doy = doe - (365 * yoe + yoe / 4 - yoe / 100), mp = (5 * doy + 2) / 153;
    *d = doy - (153 * mp + 2) / 5 + 1;
    *m = mp < 10 ? mp + 3 : mp - 9;
    *y = (long long)yoe + era * 400 + (*m <= 2);
}

static unsigned days_in_month(long long y, unsigned m)
{
    return (unsigned)(days_from_civil(m == 12 ? y + 1 : y, m == 12 ? 1 : m + 1, 1) - days_from_civil(y, m, 1));
}

/* A double made a decimal, as a cast makes it: to 15 significant digits. */
static value as_decimal(double d)
{
    char buf[32];
    if (d != d || fabs(d) > (double)MAX_DECIMAL) return UNDEFINED;
    snprintf(buf, sizeof buf, "%.14e", d);
    return number_value(strtold(buf, NULL));
}

/* round(): to 0 to 28 decimal places (a fraction of places truncated), midpoints away from zero, by
   the number's decimal digits. */
static value round_places(value v, value places)
{
    if (v.kind != V_NUMBER || places.kind != V_NUMBER || places.n <= -1 || places.n >= 29) return UNDEFINED;
    if (v.exact) return v;
    int p = (int)places.n;
    char digits[48], out[64];
    snprintf(digits, sizeof digits, "%.17Le", v.n < 0 ? -v.n : v.n);
    int keep = atoi(strchr(digits, 'e') + 1) + 1 + p;
    if (keep >= 18) return v;
    memmove(digits + 1, digits + 2, 17);
    unsigned long long m = 0;
    for (int i = 0; i < keep; i++) m = m * 10 + (unsigned)(digits[i] - '0');
    if (keep >= 0 && digits[keep] >= '5') m++;
    snprintf(out, sizeof out, "%s%llue-%d", v.n < 0 ? "-" : "", m, p);
    return number_value(strtold(out, NULL));
}

/* seq_arrived(): the arrival sequence in an event id as seq_id writes it, the little half of the key,
   whose bytes are its last 16 hex digits in memory order. */
static value arrival_of(value id)
{
    if (!is_string(id) || id.len != 38 || memcmp(id.s, "event-", 6)) return UNDEFINED;
    uint64_t little = 0;
    for (int i = 6; i < 38; i++)
        if (!isxdigit((unsigned char)id.s[i])) return UNDEFINED;
    for (int i = 0; i < 8; i++) little |= (uint64_t)strtoul((char[3]){ id.s[22 + 2 * i], id.s[23 + 2 * i], 0 }, NULL, 16) << (8 * i);
    return signed_number((long long)little);
}

static const char *trim(const char *p, const char **end)
{
    while (p < *end && isspace((unsigned char)*p)) p++;
    while (*end > p && isspace((unsigned char)(*end)[-1])) (*end)--;
    return p;
}

/* seq_timespan(): the forms that TimeSpan() reads: [-]d, [-]h:m, [-]h:m:s, [-]d.h:m, [-]h:m:s.f,
   [-]d.h:m:s, [-]d:h:m:s, [-]d.h:m:s.f and [-]d:h:m:s.f, hours to 23, minutes and seconds to 59,
   numbers under 2^28, a fraction of up to seven places (further places are rounded off after leading
   zeros). */
static int parse_timespan(const char *s, size_t len, long long *ticks)
{
    static const char FIELDS[] = "dhmsf", *const FORMS[][2] = {
        { "", "d" }, { ":", "hm" }, { "::", "hms" }, { ".:", "dhm" }, { "::.", "hmsf" }, { ".::", "dhms" }, { ":::", "dhms" },
        { ".::.", "dhmsf" }, { ":::.", "dhmsf" },
    };
    const char *end = s + len, *p = trim(s, &end);
    int negative = p < end && *p == '-', count = 0, zeroes = 0, places = 0;
    char separators[5] = { 0 };
    long long number[5];
    for (p += negative; count < 5; p++)
    {
        if (p >= end || !isdigit((unsigned char)*p)) return 0;
        for (zeroes = 0; p < end && *p == '0'; p++) zeroes++;
        for (number[count] = 0, places = 0; p < end && isdigit((unsigned char)*p); p++, places++)
            if ((number[count] = number[count] * 10 + (*p - '0')) >= 0x10000000) return 0;
        if (++count == 5 || p == end) break;
        if (*p != ':' && *p != '.') return 0;
        separators[count - 1] = *p;
    }
    if (p != end) return 0;
    size_t form = 0;
    while (form < sizeof FORMS / sizeof *FORMS && (strlen(FORMS[form][0]) != (size_t)count - 1 || strcmp(FORMS[form][0], separators))) form++;
    if (form == sizeof FORMS / sizeof *FORMS) return 0;
    static const long long UNITS[] = { TICKS_PER_DAY, TICKS_PER_HOUR, 600000000, 10000000 };
    __int128 total = 0;
    for (int i = 0; i < count; i++)
    {
        int field = (int)(strchr(FIELDS, FORMS[form][1][i]) - FIELDS);
        long long n = number[i];
        if (field == 4)
        {
            /* The fraction's digits: the last number read. */
            if (n && !zeroes && n > 9999999) return 0;
            int digits = n ? places + zeroes : 7;
            for (; digits < 7; digits++) n *= 10;
            long long scale = 1;
            for (; digits > 7; digits--) scale *= 10;
            n = zeroes > 7 ? 0 : (n + scale / 2) / scale;
            total += n;
        }
        else if ((field == 1 && n > 23) || (field > 1 && n > 59))
            return 0;
        else
            total += (__int128)n * UNITS[field];
    }
    if (total > (__int128)LLONG_MAX) return 0;
    *ticks = negative ? -(long long)total : (long long)total;
    return 1;
}

/* seq_datetime(): the forms of DateTime() that are answered: a date (year-month-day, year-month, or
   month-day-year with a four-digit year, with -, / or . between), then optionally a time after T or
   white space (h:m[:s[.fraction]], then AM or PM), then optionally Z or an offset (+hh[:mm] or -hh[:mm]);
   without an offset the time is UTC. */
static int parse_datetime(const char *s, size_t len, long long *ticks)
{
    const char *end = s + len, *p = trim(s, &end);
    long long f[3] = { 0 };
    int digits[3] = { 0 }, count = 0;
    char separator = 0;
    for (;;)
    {
        for (; p < end && isdigit((unsigned char)*p) && digits[count] < 9; p++, digits[count]++) f[count] = f[count] * 10 + (*p - '0');
        if (!digits[count++] || count == 3 || p >= end || !memchr("-/.", *p, 3) || (separator && *p != separator)) break;
        separator = *p++;
    }
    long long y = f[0], m = f[1], d = count == 3 ? f[2] : 1;
    if (count == 3 && digits[2] == 4 && digits[0] <= 2) { y = f[2]; m = f[0]; d = f[1]; }
    else if (count < 2 || digits[0] != 4 || !digits[count - 1]) return 0;
    if (y < 1 || m < 1 || m > 12 || d < 1 || d > days_in_month(y, (unsigned)m)) return 0;
    long long local = (days_from_civil(y, (unsigned)m, (unsigned)d) + 719162) * TICKS_PER_DAY, offset = 0;
    if (p < end && (*p == 'T' || isspace((unsigned char)*p)))
    {
        long long t[4] = { 0 };
        int at = 0, fraction = 0;
        for (p += *p == 'T'; p < end && isspace((unsigned char)*p); p++) {}
        for (;; p++)
        {
            int n = 0;
            for (; p < end && isdigit((unsigned char)*p) && (at < 3 ? n < 2 : n < 8); p++, n++) t[at] = t[at] * 10 + (*p - '0');
            if (!n) return 0;
            if (at == 3) fraction = n;
            if (at == 3 || p >= end || *p != (at == 2 ? '.' : ':')) break;
            at++;
        }
        if (at < 1 || t[0] > 23 || t[1] > 59 || t[2] > 59) return 0;
        for (; fraction && fraction < 8; fraction++) t[3] *= 10;
        while (p < end && isdigit((unsigned char)*p)) p++;
        const char *q = p;
        while (q < end && isspace((unsigned char)*q)) q++;
        if (end - q >= 2 && (toupper((unsigned char)q[0]) == 'A' || toupper((unsigned char)q[0]) == 'P') && toupper((unsigned char)q[1]) == 'M')
        {
            if (toupper((unsigned char)q[0]) == 'P' && t[0] < 12) t[0] += 12;
            else if (toupper((unsigned char)q[0]) == 'A' && t[0] == 12) t[0] = 0;
            p = q + 2;
        }
        local += t[0] * TICKS_PER_HOUR + t[1] * 600000000 + t[2] * 10000000 + (t[3] + 5) / 10;
    }
    while (p < end && isspace((unsigned char)*p)) p++;
    if (p < end && (*p == 'Z' || *p == 'z')) p++;
    else if (p < end && (*p == '+' || *p == '-'))
    {
        int sign = *p++ == '-' ? -1 : 1, n = 0;
        long long hm[2] = { 0 };
        for (; p < end && isdigit((unsigned char)*p) && n < 2; p++, n++) hm[0] = hm[0] * 10 + (*p - '0');
        if (!n) return 0;
        p += p < end && *p == ':';
        for (n = 0; p < end && isdigit((unsigned char)*p) && n < 2; p++, n++) hm[1] = hm[1] * 10 + (*p - '0');
        if (n == 1 || hm[0] > 14 || hm[1] > 59) return 0;
        offset = sign * (hm[0] * TICKS_PER_HOUR + hm[1] * 600000000);
    }
    if (p != end || local > MAX_TICKS || local - offset < 0 || local - offset > MAX_TICKS) return 0;
    *ticks = local - offset;
    return 1;
}

/* seq_tonumber(): a text in any number style of the invariant culture: white space, a sign before or
   after the number or parentheses around it for a negative one, the currency sign, thousands separators
   after the first digit, a decimal point and an exponent; within the range of a decimal. */
static int parse_number(const char *s, size_t len, arena *a, value *out)
{
    static const char CURRENCY[] = "\xC2\xA4";
    const char *p = s, *end = s + len;
    char *clean = arena_alloc(a, len + 2);
    size_t c = 0;
    int sign = 0, parens = 0, currency = 0, digits = 0, point = 0;
    for (;; p++)
    {
        if (p < end && isspace((unsigned char)*p) && (!sign || currency)) continue;
        if (p < end && !sign && (*p == '+' || *p == '-' || *p == '(')) { sign = *p == '+' ? 1 : -1; parens = *p == '('; }
        else if (end - p >= 2 && !currency && !memcmp(p, CURRENCY, 2)) { currency = 1; p++; }
        else break;
    }
    for (; p < end; p++)
    {
        if (isdigit((unsigned char)*p)) { clean[c++] = *p; digits = 1; }
        else if (*p == '.' && !point) clean[c++] = *p, point = 1;
        else if (*p != ',' || !digits || point) break;
    }
    if (!digits) return 0;
    if (p < end && (*p == 'e' || *p == 'E'))
    {
        const char *q = p + 1;
        q += q < end && (*q == '+' || *q == '-');
        if (q < end && isdigit((unsigned char)*q))
            for (clean[c++] = 'e', p++; p < end && (p < q || isdigit((unsigned char)*p)); p++) clean[c++] = *p;
    }
    for (;; p++)
    {
        if (p < end && isspace((unsigned char)*p)) continue;
        if (p < end && !sign && (*p == '+' || *p == '-')) sign = *p == '+' ? 1 : -1;
        else if (p < end && parens && *p == ')') parens = 0;
        else if (end - p >= 2 && !currency && !memcmp(p, CURRENCY, 2)) { currency = 1; p++; }
        else break;
    }
    if (p != end || parens) return 0;
    clean[c] = 0;
    long double n = strtold(clean, NULL);
    if (n > MAX_DECIMAL) return 0;
    *out = sign >= 0 && strspn(clean, "0123456789") == c && c < 40 ? number_text(clean, c) : number_value(sign < 0 ? -n : n);
    return 1;
}

/* seq_offsetin(): time zones by their IANA names, read from the system's zone database (TZif files):
   the offset at an instant by the file's transitions, and after the last one by the rule that ends the
   file. Offsets are whole minutes, as the program's time zones keep them: the part of an offset that
   differs from the zone's standard one is cut to whole minutes. The zones read are kept, up to 1000. */
typedef struct zone
{
    struct zone *next;
    char *name;
    int found;
    size_t count;
    int64_t *at; /* the transitions, in seconds since 1970 */
    int32_t *offset; /* the offset from each transition on, in seconds */
    int32_t first, standard; /* the offset before the first transition; the zone's standard offset */
    char *rule; /* the TZ rule for instants after the last transition, or NULL */
} zone;

static pthread_mutex_t zones_lock = PTHREAD_MUTEX_INITIALIZER;
static zone *zones;
static size_t zone_count;

static int64_t be_number(const unsigned char *p, int size)
{
    uint64_t n = 0;
    for (int i = 0; i < size; i++) n = n << 8 | p[i];
    return size == 4 ? (int32_t)(uint32_t)n : (int64_t)n;
}

static zone *zone_load(const char *name, size_t len)
{
    zone *z = calloc(1, sizeof *z);
    z->name = copy_text(name, len);
    char path[300];
    snprintf(path, sizeof path, "/usr/share/zoneinfo/%s", z->name);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    struct stat st;
    if (fd < 0) return z;
    unsigned char *data = NULL;
    ssize_t size = 0;
    if (!fstat(fd, &st) && S_ISREG(st.st_mode) && st.st_size < (1 << 20))
    {
        data = malloc((size_t)st.st_size + 1);
        size = read(fd, data, (size_t)st.st_size);
    }
    close(fd);
    const unsigned char *p = data, *end = data + (size > 0 ? size : 0);
    for (int width = 4; end - p >= 44 && !memcmp(p, "TZif", 4); width = 8)
    {
        uint32_t counts[6];
        for (int i = 0; i < 6; i++) counts[i] = (uint32_t)be_number(p + 20 + 4 * i, 4);
        uint64_t times = counts[3], types = counts[4];
        uint64_t block = times * (width + 1) + types * 6 + counts[5] + counts[2] * (width + 4) + counts[1] + counts[0];
        if (!types || (uint64_t)(end - p - 44) < block) break;
        if (width == 4 && p[4] >= '2')
        {
            p += 44 + block;
            continue;
        }
        const unsigned char *at = p + 44, *index = at + times * width, *info = index + times;
        z->at = malloc((times + 1) * sizeof *z->at);
        z->offset = malloc((times + 1) * sizeof *z->offset);
        z->first = z->standard = (int32_t)be_number(info, 4);
        for (; z->count < times && index[z->count] < types; z->count++)
        {
            const unsigned char *type = info + 6 * index[z->count];
            z->at[z->count] = be_number(at + width * z->count, width);
            z->offset[z->count] = (int32_t)be_number(type, 4);
            if (!type[4]) z->standard = z->offset[z->count];
        }
        const unsigned char *footer = p + 44 + block, *line_end = footer + 1;
        while (width == 8 && line_end < end && *line_end != '\n') line_end++;
        if (width == 8 && line_end < end && *footer == '\n' && line_end > footer + 1)
            z->rule = copy_text((const char *)footer + 1, (size_t)(line_end - footer - 1));
        z->found = z->count == times;
        break;
    }
    free(data);
    return z;
}

static void zone_free(zone *z)
{
    free(z->name);
    free(z->at);
    free(z->offset);
    free(z->rule);
    free(z);
}

/* A TZ rule's name (letters, or anything within <>), and an offset or time ([+|-]h[:m[:s]]) in seconds. */
static const char *rule_name(const char *p)
{
    if (*p == '<') return (p = strchr(p, '>')) ? p + 1 : NULL;
    const char *start = p;
    while (isalpha((unsigned char)*p)) p++;
    return p - start >= 3 ? p : NULL;
}

static const char *rule_seconds(const char *p, long *seconds)
{
    int sign = *p == '-' ? -1 : 1;
    p += *p == '-' || *p == '+';
    long part[3] = { 0 };
    for (int i = 0; i < 3 && isdigit((unsigned char)*p); i++)
    {
        while (isdigit((unsigned char)*p)) part[i] = part[i] * 10 + (*p++ - '0');
        if (i < 2 && *p == ':' && isdigit((unsigned char)p[1])) p++;
        else break;
    }
    *seconds = sign * (part[0] * 3600 + part[1] * 60 + part[2]);
    return p;
}

/* The day (since 1970) in a year of a TZ rule's date: Jn (1 to 365, without 29 February), n (0 to
   365) or Mm.w.d (the d-th day of the week, 0 for Sunday, of week w of month m; week 5 is the last). */
static int rule_day(const char *p, long long year, long long *day)
{
    long long start = days_from_civil(year, 1, 1);
    int m, w, d;
    if (*p == 'J') *day = start + atol(p + 1) - 1 + (atol(p + 1) >= 60 && days_in_month(year, 2) == 29);
    else if (isdigit((unsigned char)*p)) *day = start + atol(p);
    else if (sscanf(p, "M%d.%d.%d", &m, &w, &d) == 3 && m >= 1 && m <= 12 && w >= 1 && w <= 5 && d >= 0 && d <= 6)
    {
        start = days_from_civil(year, (unsigned)m, 1);
        *day = start + ((d - (start % 7 + 11) % 7) + 7) % 7 + 7 * (w - 1);
        if (*day - start >= days_in_month(year, (unsigned)m)) *day -= 7;
    }
    else
        return 0;
    return 1;
}

/* The offset at an instant by a TZ rule: std offset [dst [offset] [,start[/time],end[/time]]]. */
static int rule_offset(const char *p, int64_t t, int32_t *offset)
{
    long standard, daylight, times[2] = { 7200, 7200 };
    const char *dates[2];
    if (!(p = rule_name(p))) return 0;
    p = rule_seconds(p, &standard);
    *offset = (int32_t)-standard;
    if (!*p) return 1;
    if (!(p = rule_name(p))) return 0;
    daylight = standard - 3600;
    if (*p && *p != ',') p = rule_seconds(p, &daylight);
    if (*p != ',') return 1;
    for (int i = 0; i < 2; i++)
    {
        if (*p++ != ',') return 0;
        dates[i] = p;
        while (*p && *p != ',' && *p != '/') p++;
        if (*p == '/') p = rule_seconds(p + 1, &times[i]);
    }
    long long year, start, end;
    unsigned month, day;
    civil_from_days((t - standard) / 86400 - ((t - standard) % 86400 < 0), &year, &month, &day);
    if (!rule_day(dates[0], year, &start) || !rule_day(dates[1], year, &end)) return 0;
    start = start * 86400 + times[0] + standard;
    end = end * 86400 + times[1] + daylight;
    if (start < end ? t >= start && t < end : t >= start || t < end) *offset = (int32_t)-daylight;
    return 1;
}

static int offset_in(const char *name, size_t len, int64_t t, int32_t *offset)
{
    if (!len || len > 255 || memchr(name, 0, len) || *name == '/' || memmem(name, len, "..", 2)) return 0;
    pthread_mutex_lock(&zones_lock);
    zone *z = zones;
    while (z && (strlen(z->name) != len || memcmp(z->name, name, len))) z = z->next;
    int kept = z != NULL;
    if (!z && (z = zone_load(name, len)) && zone_count < 1000)
    {
        z->next = zones;
        zones = z;
        zone_count++;
        kept = 1;
    }
    pthread_mutex_unlock(&zones_lock);
    int found = z->found;
    if (found)
    {
        size_t lo = 0, hi = z->count;
        while (lo < hi)
        {
            size_t mid = (lo + hi) / 2;
            if (z->at[mid] <= t) lo = mid + 1; else hi = mid;
        }
        *offset = lo ? z->offset[lo - 1] : z->first;
        if (lo == z->count && z->rule) found = rule_offset(z->rule, t, offset);
        *offset = z->standard + (*offset - z->standard) / 60 * 60;
    }
    if (!kept) zone_free(z);
    return found;
}

static value call(const node *n, const context *x)
{
    arena *a = x->scratch;
    if (n->op == F_UNDEFINED) return UNDEFINED;
    if (n->op == F_SOME || n->op == F_EVERY || n->op == F_FILTER_MAP) return quantify(n, x);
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
        case F_TYPEOF:
        {
            static const char *const KINDS[] = { NULL, "null", "boolean", "number", "string", "array", "object", NULL };
            if (!KINDS[v.kind]) return UNDEFINED;
            return (value){ .kind = V_STRING, .s = KINDS[v.kind], .len = strlen(KINDS[v.kind]) };
        }
        case F_INTERVAL:
        {
            /* The start of the interval-long bucket, counted from the anchor, that holds the time. */
            value t = eval(n->args[2], x);
            if (v.kind != V_NUMBER || !v.exact || w.kind != V_NUMBER || !w.exact || !w.big || t.kind != V_NUMBER || !t.exact)
                return UNDEFINED;
            if (t.big >= v.big) return exact_number(v.big + (t.big - v.big) / w.big * w.big);
            u128 back = (v.big - t.big + w.big - 1) / w.big * w.big;
            return back > v.big ? UNDEFINED : exact_number(v.big - back);
        }
        case F_TOISOSTRING:
        {
            /* Ticks (100 ns since 0001-01-01) as an ISO 8601 time at the offset (ticks): Z for UTC, else +hh:mm or -hh:mm. */
            long long utc, by, local, year;
            unsigned month, day;
            if (!ticks_of(v, 0, MAX_TICKS, &utc) || !ticks_of(w, -14 * TICKS_PER_HOUR, 14 * TICKS_PER_HOUR, &by) || !at_offset(utc, by, &local))
                return UNDEFINED;
            uint64_t ticks = (uint64_t)local, seconds = ticks / 10000000;
            civil_from_days((long long)(seconds / 86400) - 719162, &year, &month, &day);
            uint64_t in_day = seconds % 86400;
            char *out = arena_alloc(a, 48);
            int o = sprintf(out, "%04lld-%02u-%02uT%02u:%02u:%02u.%07u", year, month, day, (unsigned)(in_day / 3600),
                            (unsigned)(in_day / 60 % 60), (unsigned)(in_day % 60), (unsigned)(ticks % 10000000));
            unsigned minutes = (unsigned)((by < 0 ? -by : by) / 600000000);
            o += by ? sprintf(out + o, "%c%02u:%02u", by < 0 ? '-' : '+', minutes / 60, minutes % 60) : sprintf(out + o, "Z");
            return (value){ .kind = V_STRING, .s = out, .len = (size_t)o };
        }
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
        case F_INDEXOF: case F_LASTINDEXOF:
            return index_of(v, w, n->ci, n->op == F_LASTINDEXOF, a);
        case F_INDEXOFMATCH: case F_LASTINDEXOFMATCH: case F_REPLACEMATCH:
            return each_match(n, v, n->args[2] ? eval(n->args[2], x) : UNDEFINED, n->op == F_LASTINDEXOFMATCH, a);
        case F_REPLACE:
            return replace_text(v, w, eval(n->args[2], x), n->ci, a);
        case F_SUBSTRING:
        {
            /* From a whole start within the text, of a whole length or (null) to its end. */
            value length = eval(n->args[2], x);
            if (!is_string(v) || w.kind != V_NUMBER || (length.kind != V_NULL && length.kind != V_NUMBER)) return UNDEFINED;
            long double total = (long double)units(v.s, v.len).big;
            if (w.n < 0 || w.n > total || w.n != floorl(w.n)) return UNDEFINED;
            if (length.kind == V_NUMBER && (length.n < 0 || length.n != floorl(length.n))) return UNDEFINED;
            size_t from = at_units(v, w.n);
            size_t to = length.kind == V_NULL || w.n + length.n > total ? v.len : at_units(v, w.n + length.n);
            return string_value(v.s + from, to - from);
        }
        case F_CONCAT:
        {
            if (!is_string(v) || !is_string(w)) return UNDEFINED;
            text t = { 0 };
            text_add(&t, v.s, v.len);
            text_add(&t, w.s, w.len);
            return text_string(&t, a);
        }
        case F_TOJSON:
        {
            if (v.kind == V_UNDEFINED) return UNDEFINED;
            text t = { 0 };
            to_json(&t, v, a);
            return text_string(&t, a);
        }
        case F_FROMJSON:
        {
            const char *end = is_string(v) ? json_valid(v.s, v.s + v.len, 0) : NULL;
            return end && json_space(end, v.s + v.len) == v.s + v.len ? json_read(v.s, v.s + v.len, a) : UNDEFINED;
        }
        case F_NAMES: case F_VALUES: case F_ENTRIES:
            return members_of(v, n->op, a);
        case F_PROPERTIES:
            return event_properties(v, a);
        case F_STRUCTUREDMESSAGE:
            return structured_message(v, a);
        case F_TOEVENTTYPE:
            return is_string(v) ? exact_number(murmur3((const unsigned char *)v.s, v.len)) : UNDEFINED;
        case F_TOHEXSTRING:
        {
            /* "0x" and the whole part, lowercase, in at least eight digits; above 64 bits with no
               padding, and a 0 before a leading digit from 8 (as BigInteger writes it). */
            if (v.kind != V_NUMBER || v.n < 0) return UNDEFINED;
            u128 whole = v.exact ? v.big : (u128)v.n;
            char *out = arena_alloc(a, 48);
            int o = whole >> 64 ? sprintf(out, "0x%llx%016llx", (unsigned long long)(whole >> 64), (unsigned long long)whole)
                : sprintf(out, "0x%08llx", (unsigned long long)whole);
            if (whole >> 64 && out[2] >= '8')
            {
                memmove(out + 3, out + 2, (size_t)o - 1);
                out[2] = '0';
                o++;
            }
            return string_value(out, (size_t)o);
        }
        case F_BUCKET:
        {
            /* The middle of the logarithmic bucket that holds the value, each bucket
               (1 + error) / (1 - error) times the one below: within the error of every value in it. */
            if (v.kind != V_NUMBER || w.kind != V_NUMBER || w.n <= 0 || w.n >= 1) return UNDEFINED;
            if (v.n == 0) return v;
            long double gamma = (1 + w.n) / (1 - w.n);
            long double middle = 2 * powl(gamma, ceill(logl(fabsl(v.n)) / logl(gamma))) / (gamma + 1);
            return number_value(v.n < 0 ? -middle : middle);
        }
        case F_ROUND: return round_places(v, w);
        case F_ARRIVED: return arrival_of(v);
        case F_TONUMBER:
        {
            value number;
            if (v.kind == V_NUMBER) return v;
            return is_string(v) && parse_number(v.s, v.len, a, &number) ? number : UNDEFINED;
        }
        case F_TIMESPAN: case F_DATETIME:
        {
            long long ticks;
            if (!is_string(v) || !(n->op == F_TIMESPAN ? parse_timespan(v.s, v.len, &ticks) : parse_datetime(v.s, v.len, &ticks)))
                return UNDEFINED;
            return signed_number(ticks);
        }
        case F_TOTALMILLISECONDS:
        {
            long long ticks;
            if (is_string(v) ? !parse_timespan(v.s, v.len, &ticks) : !ticks_of(v, LLONG_MIN, LLONG_MAX, &ticks)) return UNDEFINED;
            return as_decimal((double)ticks / 10000);
        }
        case F_TOTIMESTRING:
        {
            /* As a duration's constant format writes it: [-][d.]hh:mm:ss[.fffffff]. */
            long long ticks;
            if (!ticks_of(v, LLONG_MIN, LLONG_MAX, &ticks)) return UNDEFINED;
            uint64_t u = ticks < 0 ? -(uint64_t)ticks : (uint64_t)ticks, seconds = u / 10000000;
            char *out = arena_alloc(a, 48);
            int o = sprintf(out, "%s", ticks < 0 ? "-" : "");
            if (seconds >= 86400) o += sprintf(out + o, "%llu.", (unsigned long long)(seconds / 86400));
            o += sprintf(out + o, "%02u:%02u:%02u", (unsigned)(seconds / 3600 % 24), (unsigned)(seconds / 60 % 60), (unsigned)(seconds % 60));
            if (u % 10000000) o += sprintf(out + o, ".%07u", (unsigned)(u % 10000000));
            return (value){ .kind = V_STRING, .s = out, .len = (size_t)o };
        }
        case F_TIMEOFDAY:
        {
            /* The offset is in hours, made ticks as a double. */
            long long ticks, local;
            double by = w.kind == V_NUMBER ? (double)w.n * TICKS_PER_HOUR : 0;
            if (w.kind != V_NUMBER || !ticks_of(v, 0, MAX_TICKS, &ticks) || !(by > -1e18 && by < 1e18) || !at_offset(ticks, (long long)by, &local))
                return UNDEFINED;
            return exact_number((u128)(local % TICKS_PER_DAY));
        }
        case F_DATEPART:
        {
            /* The part, of any case, of the time at the offset; date is the instant the day begins there. */
            static const char *const PARTS[] = { "date", "time", "year", "month", "day", "hour", "minute", "second", "weekday" };
            value offset = eval(n->args[2], x);
            long long ticks, by, local, year;
            unsigned month, day;
            size_t part = 0;
            if (!is_string(w) || !ticks_of(v, 0, MAX_TICKS, &ticks) || !ticks_of(offset, -14 * TICKS_PER_HOUR, 14 * TICKS_PER_HOUR, &by)
                || !at_offset(ticks, by, &local))
                return UNDEFINED;
            while (part < 9 && (strlen(PARTS[part]) != w.len || strncasecmp(PARTS[part], w.s, w.len))) part++;
            long long days = local / TICKS_PER_DAY, in_day = local % TICKS_PER_DAY;
            civil_from_days(days - 719162, &year, &month, &day);
            long long parts[] = { days * TICKS_PER_DAY - by, in_day, year, month, day, in_day / TICKS_PER_HOUR, in_day / 600000000 % 60,
                                  in_day / 10000000 % 60, (days + 1) % 7 };
            if (part == 9 || parts[0] < 0 || parts[0] > MAX_TICKS) return UNDEFINED;
            return exact_number((u128)parts[part]);
        }
        case F_OFFSETIN:
        {
            long long ticks;
            int32_t offset;
            if (!is_string(v) || !ticks_of(w, 0, MAX_TICKS, &ticks)) return UNDEFINED;
            long long since = ticks - UNIX_EPOCH_TICKS;
            if (!offset_in(v.s, v.len, since / 10000000 - (since % 10000000 < 0), &offset)) return UNDEFINED;
            return signed_number(offset * 10000000LL);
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
        case N_LET:
        {
            binding b = { n->name, n->name_len, eval(n->args[0], x), x->bindings };
            context inner = *x;
            inner.bindings = &b;
            return eval(n->args[1], &inner);
        }
        case N_IF:
            l = eval(n->args[0], x);
            return eval(n->args[l.kind == V_BOOL && l.b ? 1 : 2], x);
        case N_AGGREGATE: case N_GROUP_KEY:
            return x->group ? group_value(x->group, n, a) : UNDEFINED;
        case N_ARRAY:
        {
            /* Undefined items are written as null. */
            text t = { 0 };
            text_str(&t, "[");
            for (const node *cell = n; cell; cell = cell->args[1])
            {
                if (t.len > 1) text_str(&t, ",");
                if (!serialize(&t, eval(cell->args[0], x))) text_str(&t, "null");
            }
            text_str(&t, "]");
            return text_value(&t, a);
        }
        case N_UNNEST:
            return x->element;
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
        case N_ARITHMETIC:
        {
            /* Over numbers; whole numbers from 0 up stay exact where the result is one. */
            l = eval(n->args[0], x);
            r = eval(n->args[1], x);
            if (l.kind != V_NUMBER || r.kind != V_NUMBER) return UNDEFINED;
            int exact = l.exact && r.exact;
            switch (n->op)
            {
                case OP_ADD: return exact ? exact_number(l.big + r.big) : number_value(l.n + r.n);
                case OP_SUBTRACT: return exact && l.big >= r.big ? exact_number(l.big - r.big) : number_value(l.n - r.n);
                case OP_MULTIPLY: return exact ? exact_number(l.big * r.big) : number_value(l.n * r.n);
                case OP_DIVIDE: return r.n == 0 ? UNDEFINED : number_value(l.n / r.n);
                case OP_POWER: return as_decimal(pow((double)l.n, (double)r.n));
                default:
                    if (r.n == 0) return UNDEFINED;
                    return exact ? exact_number(l.big % r.big) : number_value(l.n - r.n * (long double)(long long)(l.n / r.n));
            }
        }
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

/* A small hash table of byte strings, each given its place in the order it was first added. */
typedef struct slot { struct slot *next; size_t index, len; char key[]; } slot;
typedef struct { slot **buckets; size_t bucket_count, count; } table;

static size_t hash_bytes(const char *p, size_t len)
{
    uint64_t h = 14695981039346656037ULL;
    while (len--) h = (h ^ (uint8_t)*p++) * 1099511628211ULL;
    return (size_t)h;
}

static size_t table_place(table *t, const char *key, size_t len, int *added)
{
    if (t->count >= t->bucket_count)
    {
        size_t count = t->bucket_count ? t->bucket_count * 2 : 64;
        slot **buckets = calloc(count, sizeof(slot *));
        for (size_t i = 0; i < t->bucket_count; i++)
            for (slot *s = t->buckets[i], *next; s; s = next)
            {
                next = s->next;
                slot **b = &buckets[hash_bytes(s->key, s->len) % count];
                s->next = *b;
                *b = s;
            }
        free(t->buckets);
        t->buckets = buckets;
        t->bucket_count = count;
    }
    slot **b = &t->buckets[hash_bytes(key, len) % t->bucket_count];
    for (slot *s = *b; s; s = s->next)
        if (s->len == len && !memcmp(s->key, key, len))
        {
            *added = 0;
            return s->index;
        }
    slot *s = malloc(sizeof(slot) + len + 1);
    memcpy(s->key, key, len);
    s->key[len] = 0;
    s->len = len;
    s->index = t->count++;
    s->next = *b;
    *b = s;
    *added = 1;
    return s->index;
}

static int table_has(const table *t, const char *key, size_t len)
{
    if (!t->bucket_count) return 0;
    for (slot *s = t->buckets[hash_bytes(key, len) % t->bucket_count]; s; s = s->next)
        if (s->len == len && !memcmp(s->key, key, len)) return 1;
    return 0;
}

static void table_free(table *t)
{
    for (size_t i = 0; i < t->bucket_count; i++)
        for (slot *s = t->buckets[i], *next; s; s = next)
        {
            next = s->next;
            free(s);
        }
    free(t->buckets);
    memset(t, 0, sizeof *t);
}

/* What an aggregate has seen of its group's entries. */
typedef struct
{
    uint64_t count;
    long double sum, best;
    int has;
    text json; /* first and last: the value's JSON */
    table distinct;
    long double *samples; /* percentile */
    size_t sample_count, sample_capacity;
} accumulator;

/* A group of a grouped query, or one entry of a query ordered by other than id(): its key (each
   grouping's value as a mark, d and the JSON's length and bytes or u for undefined), a copy of
   its first entry, and its aggregates. */
typedef struct group
{
    text key;
    uint8_t *doc;
    size_t doc_len;
    flare_key id;
    accumulator *acc;
    value *sort;
    uint64_t row; /* the next of a top or bottom aggregate's rows */
} group;

typedef struct
{
    int abi;
    scan w;
    program g;
    node *columns[16];
    int column_count;
    node *where, *having, *lateral;
    node *groupings[8];
    int grouping_count;
    node *orderings[8];
    uint8_t descending[8];
    int ordering_count;
    int bookmark_row;
    uint64_t limit, returned, bookmark_every, skipped;
    int has_fill;
    value fill[4]; /* start, end, anchor and interval of the time buckets to fill */
    entry *system; /* the rows of a system table or procedure */
    size_t system_count, system_next;
    int is_system;
    int materialize, materialized;
    node *multirow; /* a top or bottom aggregate, which gives a row for each value it keeps */
    group *groups;
    size_t group_count, group_capacity, next_group, *order, order_count;
    table group_places;
    text declared; /* an index declaration */
    flare_key declared_key;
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

enum
{
    PROCEDURE_NONE, PROCEDURE_CREATE_COLLECTION, PROCEDURE_MAKE_WRITABLE, PROCEDURE_LEAD, PROCEDURE_DRAIN, PROCEDURE_STOP_FOLLOWING,
    PROCEDURE_DECLARE_INDEX, PROCEDURE_UPDATE_NEXT_INDEX, PROCEDURE_RECLAIM, PROCEDURE_DELETE, PROCEDURE_DEFINITION_SEARCH,
    PROCEDURE_DIMENSION_SEARCH, PROCEDURE_DIMENSION_VALUE_SEARCH, PROCEDURE_COALESCE_NEXT
};

/* An expression of the query and where its text lies, so that a column, having or ordering
   written as one of the groupings is read from the group's key. */
typedef struct { const char *start, *end; } span;

static node *parse_spanned(parser *ps, span *at)
{
    at->start = json_space(ps->p, ps->end);
    node *n = parse_or(ps);
    at->end = ps->p;
    return n;
}

static node *as_group_key(parser *ps, node *n, span at, const span *groupings, int grouping_count)
{
    for (int i = 0; n && i < grouping_count; i++)
        if (at.end - at.start == groupings[i].end - groupings[i].start && !memcmp(at.start, groupings[i].start, (size_t)(at.end - at.start)))
        {
            node *key = make(ps, N_GROUP_KEY);
            key->op = i;
            return key;
        }
    return n;
}

/* Whether every unnest in the expression names the lateral array. */
static int unnests_of(const node *n, const node *lateral)
{
    if (!n) return 1;
    if (n->type == N_UNNEST && (!lateral || n->name_len != lateral->name_len || memcmp(n->name, lateral->name, n->name_len))) return 0;
    return unnests_of(n->args[0], lateral) && unnests_of(n->args[1], lateral) && unnests_of(n->args[2], lateral);
}

/* A text literal that a procedure takes as an expression becomes the expression (null for none). */
static int text_expression(parser *ps, node **n)
{
    if ((*n)->type != N_LITERAL || ((*n)->literal.kind != V_NULL && (*n)->literal.kind != V_STRING)) return 0;
    if ((*n)->literal.kind == V_NULL) return !(*n = NULL);
    parser filter = { (*n)->literal.s, (*n)->literal.s + (*n)->literal.len, ps->g };
    return (*n = parse_or(&filter)) && at_end(filter.p, filter.end);
}

/* Parses the forms described at the top; any other text is refused. */
static flare_result parse_query(const char *text, size_t text_len, cursor *c, char *collection, size_t collection_size,
                                int *procedure, int *order)
{
    /* The nodes point into the text, which outlives this call only as the cursor's own copy. */
    const char *own = memcpy(arena_alloc(&c->g.nodes, text_len), text, text_len);
    parser ps = { own, own + text_len, &c->g };
    const char **p = &ps.p, *end = ps.end;
    span column_spans[16], grouping_spans[8], ordering_spans[8], having_span;
    value now = UNDEFINED;
    int fixed_now = 0, search;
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
        else if (take(p, end, "sp_update_next_index") && take(p, end, "(") && take(p, end, ")"))
        {
            /* The stand-in writes no index set, so none is ever written. */
            *procedure = PROCEDURE_UPDATE_NEXT_INDEX;
            c->columns[c->column_count++] = make(&ps, N_LITERAL);
            c->columns[0]->literal = boolean(0);
        }
        else if (take(p, end, "sp_coalesce_next") && take(p, end, "(") && take(p, end, ")"))
        {
            /* The store keeps its one log, so there are never two spans to coalesce. */
            *procedure = PROCEDURE_COALESCE_NEXT;
            c->columns[c->column_count++] = make(&ps, N_LITERAL);
            c->columns[0]->literal = boolean(0);
        }
        else if (take(p, end, "sp_declare_index") && take(p, end, "("))
        {
            /* sp_declare_index(id, object, kind, encoding, definition): kept in sys_indexes. */
            static const char *const NAMES[] = { "object", "kind", "encoding", "definition" };
            node *arguments[5];
            int count = 0;
            do
                if (count == 5 || !(arguments[count++] = parse_or(&ps)) || arguments[count - 1]->type != N_LITERAL) goto refused;
            while (take(p, end, ","));
            if (count != 5 || !take(p, end, ")") || !arguments[0]->literal.exact) goto refused;
            c->declared_key = (flare_key){ (uint64_t)arguments[0]->literal.big, (uint64_t)(arguments[0]->literal.big >> 64) };
            for (int i = 1; i < 5; i++)
            {
                if (arguments[i]->literal.kind != V_STRING) goto refused;
                json_member(&c->declared, NAMES[i - 1], arguments[i]->literal);
            }
            text_str(&c->declared, "}");
            *procedure = PROCEDURE_DECLARE_INDEX;
        }
        else if (take(p, end, "sp_reclaim_storage") && take(p, end, "(") && take(p, end, "'")
                 && take_name(p, end, collection, collection_size) && take(p, end, "'") && take(p, end, ",")
                 && (c->columns[0] = parse_or(&ps)) && take(p, end, ",") && (c->columns[1] = parse_or(&ps))
                 && take(p, end, ",") && (c->where = parse_or(&ps)) && take(p, end, ",") && parse_or(&ps)
                 && take(p, end, ")") && text_expression(&ps, &c->where))
            *procedure = PROCEDURE_RECLAIM;
        else if ((search = take(p, end, "sp_seq_definition_search") ? PROCEDURE_DEFINITION_SEARCH
                  : take(p, end, "sp_seq_dimension_search") ? PROCEDURE_DIMENSION_SEARCH
                  : take(p, end, "sp_seq_dimension_value_search") ? PROCEDURE_DIMENSION_VALUE_SEARCH : 0))
        {
            /* sp_seq_definition_search('<collection>', '<condition>', ['<grouping>', ...], <count>),
               sp_seq_dimension_search('<collection>', '<condition>', <count>) and
               sp_seq_dimension_value_search('<collection>', '<condition>', '<accessor>', <count>);
               a null condition matches every entry. */
            node *arguments[3];
            int count = 0;
            if (!take(p, end, "(") || !take(p, end, "'") || !take_name(p, end, collection, collection_size) || !take(p, end, "'"))
                goto refused;
            while (take(p, end, ","))
                if (count == 3 || !(arguments[count++] = parse_or(&ps)) || arguments[count - 1]->type != N_LITERAL) goto refused;
            if (!take(p, end, ")") || count != (search == PROCEDURE_DIMENSION_SEARCH ? 2 : 3)) goto refused;
            value limit = arguments[count - 1]->literal;
            if (limit.kind != V_NUMBER || !limit.exact) goto refused;
            c->limit = (uint64_t)limit.big;
            c->where = arguments[0];
            if (!text_expression(&ps, &c->where)) goto refused;
            if (search == PROCEDURE_DEFINITION_SEARCH)
            {
                if (arguments[1]->literal.kind != V_ARRAY) goto refused;
                json_walk w = { arguments[1]->literal.s + 1, arguments[1]->literal.s + arguments[1]->literal.len };
                const char *item;
                while (json_next(&w, NULL, &item))
                {
                    node *grouping = make(&ps, N_LITERAL);
                    grouping->literal = json_read(item, w.end, &c->g.nodes);
                    if (c->grouping_count == 8 || !text_expression(&ps, &grouping) || !grouping) goto refused;
                    c->groupings[c->grouping_count++] = grouping;
                }
            }
            else if (search == PROCEDURE_DIMENSION_VALUE_SEARCH)
            {
                c->groupings[0] = arguments[1];
                if (!text_expression(&ps, &c->groupings[0]) || !c->groupings[0]) goto refused;
                c->grouping_count = 1;
            }
            *procedure = search;
        }
        if (*procedure && at_end(*p, end)) return OK;
        goto refused;
    }
    if (take(p, end, "delete"))
    {
        /* delete from <collection> [where <expression>] [for index(...)]: removes what it matches. */
        if (!take(p, end, "from") || !take_name(p, end, collection, collection_size)) goto refused;
        if (take(p, end, "where") && !(c->where = parse_or(&ps))) goto refused;
        if (take(p, end, "for"))
        {
            char directive[24];
            if (!take_name(p, end, directive, sizeof directive) || strcmp(directive, "index") || !take(p, end, "(")
                || !parse_or(&ps) || !take(p, end, ")"))
                goto refused;
        }
        *procedure = PROCEDURE_DELETE;
        if (at_end(*p, end)) return OK;
        goto refused;
    }
    if (!take(p, end, "select")) goto refused;
    c->g.allow_aggregates = 1;
    do
    {
        if (c->column_count == 16) goto refused;
        if (!(c->columns[c->column_count] = parse_spanned(&ps, &column_spans[c->column_count]))) goto refused;
        c->column_count++;
    } while (take(p, end, ","));
    c->g.allow_aggregates = 0;
    /* Without a from clause, the columns make one row of their own. */
    if (!take(p, end, "from")) goto directives;
    if (!take_name(p, end, collection, collection_size)) goto refused;
    if (take(p, end, "lateral") && (!(c->lateral = parse_or(&ps)) || c->lateral->type != N_UNNEST)) goto refused;
    if (take(p, end, "where") && !(c->where = parse_or(&ps))) goto refused;
    if (take(p, end, "group"))
    {
        if (!take(p, end, "by")) goto refused;
        do
        {
            if (c->grouping_count == 8) goto refused;
            if (!(c->groupings[c->grouping_count] = parse_spanned(&ps, &grouping_spans[c->grouping_count]))) goto refused;
            c->grouping_count++;
        } while (take(p, end, ","));
    }
    c->g.allow_aggregates = 1;
    if (take(p, end, "having") && !(c->having = parse_spanned(&ps, &having_span))) goto refused;
    if (take(p, end, "order"))
    {
        if (!take(p, end, "by")) goto refused;
        do
        {
            if (c->ordering_count == 8) goto refused;
            int i = c->ordering_count++;
            if (!(c->orderings[i] = parse_spanned(&ps, &ordering_spans[i]))) goto refused;
            c->descending[i] = (uint8_t)take(p, end, "desc");
            if (!c->descending[i]) take(p, end, "asc");
        } while (take(p, end, ","));
        /* Ordering by id() alone is the order the entries are read in. */
        if (c->ordering_count == 1 && c->orderings[0]->type == N_ID)
        {
            *order = c->descending[0] ? ORDER_BACKWARD : ORDER_FORWARD;
            c->ordering_count = 0;
        }
    }
    c->g.allow_aggregates = 0;
    char digits[24];
directives:
    if (take(p, end, "limit"))
    {
        if (!take_name(p, end, digits, sizeof digits) || strspn(digits, "0123456789") != strlen(digits)) goto refused;
        c->limit = strtoull(digits, NULL, 10);
    }
    if (take(p, end, "for"))
    {
        /* Directives that leave the rows as they are: the time for now() (which is not
           answered), a signal index (the where clause holds the signal's own filter), and how
           the query is run; bookmarks, rows without a document every n entries passed over; and
           fill(start, end, anchor, interval), the empty time buckets of a query grouped by time. */
        do
        {
            char directive[24];
            node *arguments[4];
            int count = 0;
            if (!take_name(p, end, directive, sizeof directive) || !take(p, end, "(")) goto refused;
            if (!take(p, end, ")"))
            {
                do
                    if (count == 4 || !(arguments[count++] = parse_or(&ps))) goto refused;
                while (take(p, end, ","));
                if (!take(p, end, ")")) goto refused;
            }
            if (!strcmp(directive, "bookmark") && count == 1 && arguments[0]->type == N_LITERAL && arguments[0]->literal.exact)
                c->bookmark_every = (uint64_t)arguments[0]->literal.big;
            else if (!strcmp(directive, "fixed_now") && count == 1 && arguments[0]->type == N_LITERAL && arguments[0]->literal.exact)
            {
                now = arguments[0]->literal;
                fixed_now = 1;
            }
            else if (!strcmp(directive, "fill") && count == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (arguments[i]->type != N_LITERAL) goto refused;
                    c->fill[i] = arguments[i]->literal;
                }
                c->has_fill = 1;
            }
            else if (strcmp(directive, "index") && strcmp(directive, "background")
                     && strcmp(directive, "remote") && strcmp(directive, "no_cache"))
                goto refused;
        } while (take(p, end, ","));
    }
    if (!at_end(*p, end)) goto refused;
    /* now() is the fixed_now directive's time, or the clock's, in ticks. */
    if (!fixed_now)
    {
        struct timespec clock;
        clock_gettime(CLOCK_REALTIME, &clock);
        now = exact_number((u128)clock.tv_sec * 10000000 + (u128)(clock.tv_nsec / 100) + 621355968000000000ULL);
    }
    for (int i = 0; i < c->g.now_count; i++) c->g.nows[i]->literal = now;
    for (int i = 0; i < c->column_count; i++)
        c->columns[i] = as_group_key(&ps, c->columns[i], column_spans[i], grouping_spans, c->grouping_count);
    if (c->having) c->having = as_group_key(&ps, c->having, having_span, grouping_spans, c->grouping_count);
    for (int i = 0; i < c->ordering_count; i++)
        c->orderings[i] = as_group_key(&ps, c->orderings[i], ordering_spans[i], grouping_spans, c->grouping_count);
    if (c->having && !c->grouping_count && !c->g.aggregate_count) goto refused;
    /* A lateral array is answered in a grouped or aggregated query, where each unnest is its own. */
    int unnests = unnests_of(c->where, c->lateral);
    for (int i = 0; i < c->column_count; i++) unnests &= unnests_of(c->columns[i], c->lateral);
    for (int i = 0; i < c->grouping_count; i++) unnests &= unnests_of(c->groupings[i], c->lateral);
    for (int i = 0; i < c->ordering_count; i++) unnests &= unnests_of(c->orderings[i], c->lateral);
    if (!unnests || !unnests_of(c->having, c->lateral) || (c->lateral && !c->grouping_count && !c->g.aggregate_count)) goto refused;
    /* A top or bottom aggregate is the query's only one, and a column of its own. */
    for (int i = 0; i < c->g.aggregate_count; i++)
    {
        node *n = c->g.aggregates[i];
        if (n->ci != A_TOP && n->ci != A_BOTTOM) continue;
        for (int k = 0; k < c->column_count; k++)
            if (c->columns[k] == n) c->multirow = n;
        if (c->g.aggregate_count > 1 || !c->multirow) goto refused;
    }
    c->materialize = c->grouping_count || c->g.aggregate_count || c->ordering_count;
    return OK;
refused:
    return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate this query: %.*s", (int)text_len, text);
}

static void cursor_free(cursor *c)
{
    program_free(&c->g);
    for (size_t i = 0; i < c->system_count; i++) free(c->system[i].value);
    free(c->system);
    for (size_t i = 0; i < c->group_count; i++)
    {
        group *g = &c->groups[i];
        for (int a = 0; a < c->g.aggregate_count; a++)
        {
            free(g->acc[a].json.data);
            free(g->acc[a].samples);
            table_free(&g->acc[a].distinct);
        }
        free(g->acc);
        free(g->key.data);
        free(g->doc);
        free(g->sort);
    }
    free(c->groups);
    free(c->order);
    table_free(&c->group_places);
    free(c->declared.data);
    free(c->row);
    free(c);
}

static void system_add_keyed(cursor *c, text *row, flare_key key)
{
    c->system = realloc(c->system, (c->system_count + 1) * sizeof(entry));
    c->system[c->system_count++] = (entry){ NULL, key, (uint8_t *)row->data, (uint32_t)row->len };
    memset(row, 0, sizeof *row);
}

static void system_add(cursor *c, text *row) { system_add_keyed(c, row, (flare_key){ 0, 0 }); }

static value string_value(const char *s, size_t len) { return (value){ .kind = V_STRING, .s = s, .len = len }; }

static void key_add(text *key, value v)
{
    size_t at = key->len;
    text_add(key, "d\0\0\0\0", 5);
    if (!serialize(key, v))
    {
        key->len = at;
        text_add(key, "u", 1);
        return;
    }
    uint32_t len = (uint32_t)(key->len - at - 5);
    memcpy(key->data + at + 1, &len, 4);
}

/* Adds a member's name to an accessor: `.name` or `['name']` below the top, where a name that is
   no identifier is written this()['name']. */
static void accessor_step(text *path, const char *k, size_t key_len)
{
    size_t i = 0;
    int identifier = key_len > 0 && is_name_char(k[0], 1);
    while (identifier && ++i < key_len) identifier = is_name_char(k[i], 0);
    if (identifier)
    {
        if (path->len) text_str(path, ".");
        text_add(path, k, key_len);
        return;
    }
    if (!path->len) text_str(path, "this()");
    text_str(path, "['");
    for (i = 0; i < key_len; i++) text_add(path, k[i] == '\'' ? "''" : &k[i], k[i] == '\'' ? 2 : 1);
    text_str(path, "']");
}

/* Hands each leaf of a stored document, with its accessor, to leaf, passing over the members whose
   accessor is excluded. */
static void each_leaf(value v, text *path, const table *excluded, void (*leaf)(value, text *, void *), void *state, arena *a)
{
    if (v.kind == V_OBJECT && v.len > 2)
    {
        json_walk w = { v.s + 1, v.s + v.len };
        const char *key, *item;
        while (json_next(&w, &key, &item))
        {
            size_t key_len, at = path->len;
            const char *k = json_string(key, w.end, a, &key_len);
            if (!k) break;
            accessor_step(path, k, key_len);
            if (!excluded || !table_has(excluded, path->data, path->len)) each_leaf(json_read(item, w.end, a), path, excluded, leaf, state, a);
            path->len = at;
        }
        return;
    }
    if (path->len) leaf(v, path, state);
}

/* The leaf columns of the stored documents: for each accessor and JSON type, its count and bytes. */
typedef struct { table places; uint64_t *counts; size_t capacity; } column_counts;

static void add_column(value v, text *path, void *state)
{
    static const char *const KINDS[] = { NULL, "null", "boolean", "number", "string", "array", "object", NULL };
    column_counts *cs = state;
    table *places = &cs->places;
    uint64_t **counts = &cs->counts;
    size_t *capacity = &cs->capacity;
    if (!KINDS[v.kind]) return;
    size_t at = path->len;
    text_add(path, "", 1);
    text_str(path, KINDS[v.kind]);
    int added;
    size_t place = table_place(places, path->data, path->len, &added);
    path->len = at;
    if (place >= *capacity)
    {
        *capacity = *capacity ? *capacity * 2 : 64;
        *counts = realloc(*counts, *capacity * 2 * sizeof(uint64_t));
    }
    if (added) (*counts)[2 * place] = (*counts)[2 * place + 1] = 0;
    (*counts)[2 * place]++;
    (*counts)[2 * place + 1] += v.raw_len;
}

static const struct { const char *name, *description; } NETWORK_METRICS[] = {
    { "NET_BYTES_RECEIVED", "bytes received from peers" }, { "NET_BYTES_SENT", "bytes sent to peers" },
    { "NET_INCOMING_ESTABLISHED", "incoming connections established" },
    { "NET_INCOMING_NOT_ESTABLISHED_ERR", "incoming connections that failed" },
    { "NET_INCOMING_NOT_ESTABLISHED_INVALID_KEY", "incoming connections refused for their key" },
    { "NET_INCOMING_SOCKET_ACCEPTED", "incoming sockets accepted" },
    { "NODE_MESSAGE_BYTES_RECEIVED", "bytes of node messages received" }, { "NODE_MESSAGE_BYTES_SENT", "bytes of node messages sent" },
};

/* The system tables, answered from the store's own state (see the top); a query naming a column
   they do not have is refused. */
static const struct { const char *name, *columns; } SYSTEM_TABLES[] = {
    { "sys_leader_state", ",instance_id,role,is_up_to_date,time_since_completed_sync_started_millis,time_since_active_sync_started_millis,"
                          "total_active_sync_ops,remaining_active_sync_ops," },
    { "sys_stream_size", ",total_bytes," }, { "sys_columns", ",name,encoding,count,size_bytes," },
    { "sys_index_chunks", ",index_id,size_bytes," }, { "sys_metrics", ",name,kind,value,description," },
    { "sys_stream_bounds", ",start,end," }, { "sys_params", ",name,parameter,value," },
    { "sys_ticks", ",buffered_bytes,unindexed_bytes,indexed_bytes,outdated_bytes,index_bytes,column_buffer_bytes,columnar_bytes," },
    { "sys_tasks", ",task_id,description,vertex_working_set_limit_bytes,running_time_ms,is_canceled,owners," },
    { "sys_thread_pool_threads", ",thread_id,group_id,state,items_completed," }, { "sys_native_threads", ",thread_id,name,error," },
    { "sys_rowset_cache", ",rowset_size_bytes," },
};

/* The stand-in's storage tick: the hour. */
static const uint64_t TICK = 36000000000ULL;

static int names_known(const node *n, const char *columns)
{
    if (!n || n->type == N_LET || n->type == N_LAMBDA) return 1;
    if (n->type == N_NAME)
    {
        char name[80];
        if (n->name_len + 3 > sizeof name) return 0;
        sprintf(name, ",%.*s,", (int)n->name_len, n->name);
        return strstr(columns, name) != NULL;
    }
    return names_known(n->args[0], columns) && names_known(n->args[1], columns) && names_known(n->args[2], columns);
}

/* Fills a cursor over a system table with its rows; answers 0 for a table or column the
   stand-in does not keep. Call with the store locked. */
static int system_rows(store *s, cursor *c, const char *collection)
{
    size_t t = 0;
    while (t < sizeof SYSTEM_TABLES / sizeof *SYSTEM_TABLES && strcmp(collection, SYSTEM_TABLES[t].name)) t++;
    if (t == sizeof SYSTEM_TABLES / sizeof *SYSTEM_TABLES)
        return strncmp(collection, "sys_", 4) || !strcmp(collection, SELF) || !strcmp(collection, INDEXES);
    const char *columns = SYSTEM_TABLES[t].columns;
    for (int i = 0; i < c->column_count; i++)
        if (!names_known(c->columns[i], columns)) return 0;
    for (int i = 0; i < c->grouping_count; i++)
        if (!names_known(c->groupings[i], columns)) return 0;
    for (int i = 0; i < c->ordering_count; i++)
        if (!names_known(c->orderings[i], columns)) return 0;
    if (!names_known(c->where, columns) || !names_known(c->having, columns)) return 0;
    c->is_system = 1;
    text row = { 0 };
    arena scratch = { 0 };
    size_t first = lower_bound(s, STREAM, (flare_key){ 0, 0 }), last = upper_bound(s, STREAM, (flare_key){ UINT64_MAX, UINT64_MAX });
    char number[128];
    if (!strcmp(collection, "sys_leader_state"))
    {
        size_t i = lower_bound(s, SELF, (flare_key){ 0, 0 });
        value self = i < s->count && !strcmp(s->entries[i].collection, SELF)
            ? json_read((const char *)s->entries[i].value, (const char *)s->entries[i].value + s->entries[i].value_len, &scratch)
            : UNDEFINED;
        text_str(&row, "{\"instance_id\":");
        if (!serialize(&row, member(self, "instance_id", 11, 0, &scratch))) text_str(&row, "null");
        text_str(&row, ",\"role\":\"leader\",\"is_up_to_date\":true,\"time_since_completed_sync_started_millis\":null,"
                       "\"time_since_active_sync_started_millis\":null,\"total_active_sync_ops\":null,\"remaining_active_sync_ops\":null}");
        system_add(c, &row);
    }
    else if (!strcmp(collection, "sys_stream_size"))
    {
        struct stat st;
        sprintf(number, "{\"total_bytes\":%lld}", fstat(s->log_fd, &st) ? 0LL : (long long)st.st_size);
        text_str(&row, number);
        system_add(c, &row);
    }
    else if (!strcmp(collection, "sys_stream_bounds") && first < last)
    {
        json_member(&row, "start", exact_number(((u128)s->entries[first].key.big << 64) | s->entries[first].key.little));
        json_member(&row, "end", exact_number(((u128)s->entries[last - 1].key.big << 64) | s->entries[last - 1].key.little));
        text_str(&row, "}");
        system_add(c, &row);
    }
    else if (!strcmp(collection, "sys_params"))
    {
        json_member(&row, "name", string_value("tick_interval", 13));
        json_member(&row, "parameter", string_value("tick_interval", 13));
        json_member(&row, "value", exact_number((u128)TICK << 64));
        text_str(&row, "}");
        system_add(c, &row);
    }
    else if (!strcmp(collection, "sys_ticks"))
    {
        /* Each hour that holds events, keyed by its start: the bytes of its events, indexed up
           to where the index passes have walked (the stand-in keeps no index itself). */
        for (size_t i = first; i < last;)
        {
            uint64_t tick = s->entries[i].key.big / TICK * TICK, indexed = 0, unindexed = 0;
            for (; i < last && s->entries[i].key.big / TICK * TICK == tick; i++)
            {
                if (s->indexed_any && key_cmp(s->entries[i].key, s->indexed_through) <= 0) indexed += s->entries[i].value_len;
                else unindexed += s->entries[i].value_len;
            }
            sprintf(number, "{\"buffered_bytes\":0,\"unindexed_bytes\":%llu,\"indexed_bytes\":%llu,", (unsigned long long)unindexed,
                    (unsigned long long)indexed);
            text_str(&row, number);
            text_str(&row, "\"outdated_bytes\":0,\"index_bytes\":0,\"column_buffer_bytes\":0,\"columnar_bytes\":0}");
            system_add_keyed(c, &row, (flare_key){ 0, tick });
        }
    }
    else if (!strcmp(collection, "sys_metrics"))
    {
        struct stat st;
        for (size_t i = 0; i < sizeof NETWORK_METRICS / sizeof *NETWORK_METRICS; i++)
        {
            json_member(&row, "name", string_value(NETWORK_METRICS[i].name, strlen(NETWORK_METRICS[i].name)));
            text_str(&row, ",\"kind\":\"counter\",\"value\":0");
            json_member(&row, "description", string_value(NETWORK_METRICS[i].description, strlen(NETWORK_METRICS[i].description)));
            text_str(&row, "}");
            system_add(c, &row);
        }
        sprintf(number, ",\"kind\":\"gauge\",\"value\":%zu,", last - first);
        text_str(&row, "{\"name\":\"STREAM_EVENTS\"");
        text_str(&row, number);
        text_str(&row, "\"description\":\"events in the stream\"}");
        system_add(c, &row);
        sprintf(number, ",\"kind\":\"gauge\",\"value\":%lld,", fstat(s->log_fd, &st) ? 0LL : (long long)st.st_size);
        text_str(&row, "{\"name\":\"STORE_LOG_BYTES\"");
        text_str(&row, number);
        text_str(&row, "\"description\":\"bytes in the store log\"}");
        system_add(c, &row);
    }
    else if (!strcmp(collection, "sys_columns"))
    {
        column_counts cs = { 0 };
        text path = { 0 };
        for (size_t i = first; i < last; i++)
        {
            const entry *e = &s->entries[i];
            each_leaf(json_read((const char *)e->value, (const char *)e->value + e->value_len, &scratch), &path, NULL, add_column, &cs, &scratch);
            arena_free(&scratch);
        }
        /* The key's two halves, as the columns timestamp(id()) and sequence(id()). */
        for (int k = 0; k < 2 && first < last; k++)
        {
            json_member(&row, "name", string_value(k ? "sequence(id())" : "timestamp(id())", k ? 14 : 15));
            sprintf(number, ",\"encoding\":\"number\",\"count\":%zu,\"size_bytes\":%zu}", last - first, (last - first) * 8);
            text_str(&row, number);
            system_add(c, &row);
        }
        for (size_t b = 0; b < cs.places.bucket_count; b++)
            for (slot *p = cs.places.buckets[b]; p; p = p->next)
            {
                size_t name_len = strlen(p->key);
                json_member(&row, "name", string_value(p->key, name_len));
                json_member(&row, "encoding", string_value(p->key + name_len + 1, p->len - name_len - 1));
                sprintf(number, ",\"count\":%llu,\"size_bytes\":%llu}", (unsigned long long)cs.counts[2 * p->index],
                        (unsigned long long)cs.counts[2 * p->index + 1]);
                text_str(&row, number);
                system_add(c, &row);
            }
        table_free(&cs.places);
        free(cs.counts);
        free(path.data);
    }
    arena_free(&scratch);
    return 1;
}

/* The next entry a cursor reads, and moving past it. */
static entry *cursor_peek(cursor *c)
{
    if (c->is_system) return c->system_next < c->system_count ? &c->system[c->system_next] : NULL;
    return scan_peek(&c->w);
}

static void cursor_pass(cursor *c, flare_key key)
{
    if (c->is_system)
    {
        c->system_next++;
        return;
    }
    c->w.started = 1;
    c->w.last = key;
}

/* Removes the collection's entries between the bounds that the clause matches, in one write. */
static flare_result remove_matching(store *s, const char *collection, const flare_bound *lower, const flare_bound *upper, const node *where)
{
    scan w;
    batch b = { 0 };
    arena scratch = { 0 };
    context x = { .has_key = 1, .scratch = &scratch };
    scan_init(&w, s, collection, lower, upper, 0);
    pthread_mutex_lock(&s->lock);
    for (entry *e; (e = scan_peek(&w)); w.started = 1, w.last = e->key)
    {
        x.doc = (const char *)e->value, x.doc_len = e->value_len, x.key = e->key;
        if (matches(where, &x)) batch_add(&b, OP_REMOVE, collection, strlen(collection), e->key, NULL, 0);
        arena_free(&scratch);
    }
    pthread_mutex_unlock(&s->lock);
    flare_result result = s->read_only ? fail(FR_INVALID_OPERATION, "the store is read-only") : commit(s, &b);
    batch_clear(&b);
    free(b.ops);
    scan_free(&w);
    return result;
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
    flare_result result = remove_matching(s, collection, &bounds[0], &bounds[1], c->where);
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
    c->system = malloc(sizeof(entry));
    c->system[0] = (entry){ NULL, { 0, 0 }, (uint8_t *)strdup("{}"), 2 };
    c->system_count = 1;
    c->is_system = 1;
    return OK;
}

/* The dimensions found by a dimension search: each leaf's accessor is a row the first time it is seen. */
typedef struct { table seen; cursor *c; } dimensions;

static void add_dimension(value v, text *path, void *state)
{
    dimensions *ds = state;
    cursor *c = ds->c;
    int added;
    if (v.kind == V_UNDEFINED || v.kind == V_OPAQUE || (c->limit && c->system_count >= c->limit)) return;
    table_place(&ds->seen, path->data, path->len, &added);
    if (!added) return;
    text row = { 0 };
    json_member(&row, "name", string_value(path->data, path->len));
    text_str(&row, "}");
    system_add(c, &row);
}

/* The metric searches, over the collection's entries between the bounds that the condition
   matches, newest first, each distinct row once, up to the count: the definitions under @d (name,
   kind, unit, the value of each grouping, and the description of the newest entry that holds
   them), the dimensions (the accessors of the leaves other than @d and the metrics it defines,
   whether a dotted name is kept whole or as a path), or the defined values of an accessor. */
static void metric_search(store *s, cursor *c, const char *collection, const flare_bound *lower, const flare_bound *upper,
                          int procedure)
{
    static const char *const GROUPINGS[] = { "g0", "g1", "g2", "g3", "g4", "g5", "g6", "g7" };
    scan w;
    arena scratch = { 0 };
    context x = { .has_key = 1, .scratch = &scratch };
    table seen = { 0 }, excluded = { 0 };
    dimensions ds = { .c = c };
    text row = { 0 }, key = { 0 }, path = { 0 };
    int added;
    scan_init(&w, s, collection, lower, upper, 1);
    pthread_mutex_lock(&s->lock);
    for (entry *e; (!c->limit || c->system_count < c->limit) && (e = scan_peek(&w)); w.started = 1, w.last = e->key, arena_free(&scratch))
    {
        x.doc = (const char *)e->value, x.doc_len = e->value_len, x.key = e->key;
        if (!matches(c->where, &x)) continue;
        value doc = json_read(x.doc, x.doc + x.doc_len, &scratch), definitions = member(doc, "@d", 2, 0, &scratch);
        json_walk walk = { definitions.s + 1, definitions.s + definitions.len };
        const char *name, *item;
        if (procedure == PROCEDURE_DIMENSION_VALUE_SEARCH)
        {
            value v = eval(c->groupings[0], &x);
            key.len = 0;
            if (!serialize(&key, v)) continue;
            table_place(&seen, key.data, key.len, &added);
            if (!added) continue;
            json_member(&row, "value", v);
            text_str(&row, "}");
            system_add(c, &row);
        }
        else if (procedure == PROCEDURE_DIMENSION_SEARCH)
        {
            table_free(&excluded);
            table_place(&excluded, "@d", 2, &added);
            while (definitions.kind == V_OBJECT && json_next(&walk, &name, &item))
            {
                size_t len;
                const char *metric = json_string(name, walk.end, &scratch, &len);
                if (!metric) break;
                path.len = 0;
                accessor_step(&path, metric, len);
                table_place(&excluded, path.data, path.len, &added);
                path.len = 0;
                for (const char *part = metric, *dot; part <= metric + len; part = dot + 1)
                {
                    if (!(dot = memchr(part, '.', (size_t)(metric + len - part)))) dot = metric + len;
                    accessor_step(&path, part, (size_t)(dot - part));
                }
                table_place(&excluded, path.data, path.len, &added);
            }
            path.len = 0;
            each_leaf(doc, &path, &excluded, add_dimension, &ds, &scratch);
        }
        else
            while (definitions.kind == V_OBJECT && json_next(&walk, &name, &item) && (!c->limit || c->system_count < c->limit))
            {
                value definition = json_read(item, walk.end, &scratch), metric = json_read(name, walk.end, &scratch);
                if (definition.kind != V_OBJECT) continue;
                value kind = member(definition, "kind", 4, 0, &scratch), unit = member(definition, "unit", 4, 0, &scratch);
                key.len = 0;
                key_add(&key, metric);
                key_add(&key, kind);
                key_add(&key, unit);
                json_member(&row, "name", metric);
                json_member(&row, "kind", kind);
                json_member(&row, "unit", unit);
                for (int i = 0; i < c->grouping_count; i++)
                {
                    value v = eval(c->groupings[i], &x);
                    key_add(&key, v);
                    json_member(&row, GROUPINGS[i], v);
                }
                json_member(&row, "description", member(definition, "description", 11, 0, &scratch));
                text_str(&row, "}");
                table_place(&seen, key.data, key.len, &added);
                if (added) system_add(c, &row);
                row.len = 0;
            }
    }
    pthread_mutex_unlock(&s->lock);
    arena_free(&scratch);
    scan_free(&w);
    table_free(&seen);
    table_free(&ds.seen);
    table_free(&excluded);
    free(row.data);
    free(key.data);
    free(path.data);
    /* The rows are read back by their names. */
    int groupings = procedure == PROCEDURE_DEFINITION_SEARCH ? c->grouping_count : 0;
    const char *columns[12] = { procedure == PROCEDURE_DIMENSION_VALUE_SEARCH ? "value" : "name", "kind", "unit" };
    int count = procedure == PROCEDURE_DEFINITION_SEARCH ? 3 : 1;
    for (int i = 0; i < groupings; i++) columns[count++] = GROUPINGS[i];
    if (procedure == PROCEDURE_DEFINITION_SEARCH) columns[count++] = "description";
    for (int i = 0; i < count; i++)
    {
        node *n = arena_alloc(&c->g.nodes, sizeof(node));
        memset(n, 0, sizeof *n);
        n->type = N_NAME;
        n->name = columns[i];
        n->name_len = strlen(columns[i]);
        c->columns[i] = n;
    }
    c->column_count = count;
    c->where = NULL;
    c->grouping_count = 0;
    c->is_system = 1;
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
    pthread_mutex_lock(&s->lock);
    int known = system_rows(s, c, collection);
    pthread_mutex_unlock(&s->lock);
    if (!known || (procedure == PROCEDURE_DELETE && c->is_system))
    {
        cursor_free(c);
        return fail(FR_INVALID_OPERATION, "the stand-in storage library does not evaluate this query: %.*s", (int)text_len, text);
    }
    scan_init(&c->w, s, collection, &lower, &upper, order == ORDER_BACKWARD);
    /* The procedures act on the store as one node: writes are made (and kept) at once, so a
       drain has nothing to wait for and answers true; it leaves the store read-only until it is
       made writable again. */
    if (!collection[0] && !procedure)
    {
        c->system = calloc(1, sizeof(entry));
        c->system_count = 1;
        c->is_system = 1;
    }
    if (procedure == PROCEDURE_MAKE_WRITABLE) s->read_only = 0;
    if (procedure == PROCEDURE_LEAD) __atomic_add_fetch(&s->fence, 1, __ATOMIC_SEQ_CST);
    if (procedure == PROCEDURE_DECLARE_INDEX)
    {
        batch b = { 0 };
        batch_add(&b, OP_PUT, INDEXES, strlen(INDEXES), c->declared_key, c->declared.data, c->declared.len);
        result = s->read_only ? fail(FR_INVALID_OPERATION, "the store is read-only") : commit(s, &b);
        batch_clear(&b);
        free(b.ops);
        if (result.code != FR_OK)
        {
            scan_free(&c->w);
            cursor_free(c);
            return result;
        }
    }
    if (procedure == PROCEDURE_DRAIN || procedure == PROCEDURE_UPDATE_NEXT_INDEX || procedure == PROCEDURE_COALESCE_NEXT)
    {
        if (procedure == PROCEDURE_DRAIN) s->read_only = 1;
        c->system = malloc(sizeof(entry));
        c->system[0] = (entry){ NULL, { 0, 0 }, (uint8_t *)strdup("{}"), 2 };
        c->system_count = 1;
        c->is_system = 1;
    }
    else if (procedure == PROCEDURE_DELETE)
    {
        result = remove_matching(s, collection, &lower, &upper, c->where);
        if (result.code != FR_OK)
        {
            scan_free(&c->w);
            cursor_free(c);
            return result;
        }
        c->limit = c->returned = 1;
    }
    else if (procedure == PROCEDURE_RECLAIM)
    {
        result = reclaim(s, c, collection);
        if (result.code != FR_OK)
        {
            scan_free(&c->w);
            cursor_free(c);
            return result;
        }
    }
    else if (procedure == PROCEDURE_DEFINITION_SEARCH || procedure == PROCEDURE_DIMENSION_SEARCH
             || procedure == PROCEDURE_DIMENSION_VALUE_SEARCH)
        metric_search(s, c, collection, &lower, &upper, procedure);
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

static int compare_samples(const void *a, const void *b)
{
    long double x = *(const long double *)a, y = *(const long double *)b;
    return (x > y) - (x < y);
}

/* A grouping's value, or an aggregate's, for the group. */
static value group_value(const group *g, const node *n, arena *a)
{
    if (n->type == N_GROUP_KEY)
    {
        const char *p = g->key.data, *end = p + g->key.len;
        for (int i = 0; p < end; i++)
        {
            uint32_t len = 0;
            if (*p == 'd') memcpy(&len, p + 1, 4);
            if (i == n->op) return *p == 'd' ? json_read(p + 5, p + 5 + len, a) : UNDEFINED;
            p += *p == 'd' ? 5 + len : 1;
        }
        return UNDEFINED;
    }
    const accumulator *x = &g->acc[n->op];
    static const value NONE = { V_NULL };
    switch (n->ci)
    {
        case A_COUNT_ALL: case A_COUNT: return exact_number(x->count);
        case A_SUM: return x->has ? number_value(x->sum) : NONE;
        case A_MEAN: return x->has ? number_value(x->sum / (long double)x->count) : NONE;
        case A_MIN: case A_MAX: return x->has ? number_value(x->best) : NONE;
        case A_FIRST: case A_LAST: return x->has ? json_read(x->json.data, x->json.data + x->json.len, a) : NONE;
        case A_COUNT_DISTINCT: return exact_number(x->distinct.count);
        case A_ANY: return boolean(x->has);
        case A_ALL: return boolean(!x->count);
        case A_TOP: case A_BOTTOM:
        {
            /* The values kept, in the order read; the group's row takes the next. */
            char *list = arena_alloc(a, x->json.len + 2);
            list[0] = '[';
            if (x->json.len) memcpy(list + 1, x->json.data, x->json.len);
            list[x->json.len + 1] = ']';
            return element(json_read(list, list + x->json.len + 2, a), g->row, a);
        }
        case A_PERCENTILE:
        {
            /* The nearest rank: the smallest value that at least p percent of the values are at or below. */
            if (!x->sample_count) return NONE;
            qsort(x->samples, x->sample_count, sizeof(long double), compare_samples);
            long double at = n->literal.n / 100 * (long double)x->sample_count;
            size_t rank = (size_t)at;
            if ((long double)rank < at) rank++;
            return number_value(x->samples[rank ? rank - 1 : 0]);
        }
    }
    return UNDEFINED;
}

static void accumulate(cursor *c, group *g, const context *x)
{
    text json = { 0 };
    for (int i = 0; i < c->g.aggregate_count; i++)
    {
        const node *n = c->g.aggregates[i];
        accumulator *a = &g->acc[i];
        if (n->ci == A_COUNT_ALL)
        {
            a->count++;
            continue;
        }
        value v = eval(n->args[0], x);
        int added;
        switch (n->ci)
        {
            case A_COUNT: if (v.kind != V_UNDEFINED) a->count++; break;
            case A_SUM: case A_MEAN:
                if (v.kind != V_NUMBER) break;
                a->sum += v.n;
                a->count++;
                a->has = 1;
                break;
            case A_MIN: case A_MAX:
                if (v.kind != V_NUMBER) break;
                if (!a->has || (n->ci == A_MIN ? v.n < a->best : v.n > a->best)) a->best = v.n;
                a->has = 1;
                break;
            case A_FIRST: case A_LAST:
                if (v.kind == V_UNDEFINED || (n->ci == A_FIRST && a->has)) break;
                a->json.len = 0;
                serialize(&a->json, v);
                a->has = 1;
                break;
            case A_PERCENTILE:
                if (v.kind != V_NUMBER) break;
                if (a->sample_count == a->sample_capacity)
                {
                    a->sample_capacity = a->sample_capacity ? a->sample_capacity * 2 : 16;
                    a->samples = realloc(a->samples, a->sample_capacity * sizeof(long double));
                }
                a->samples[a->sample_count++] = v.n;
                break;
            case A_ANY: if (v.kind == V_BOOL && v.b) a->has = 1; break;
            case A_ALL: if (v.kind != V_BOOL || !v.b) a->count++; break;
            case A_COUNT_DISTINCT:
                if (v.kind == V_UNDEFINED || v.kind == V_NULL) break;
                json.len = 0;
                serialize(&json, v);
                table_place(&a->distinct, json.data, json.len, &added);
                break;
            case A_TOP: case A_BOTTOM:
                /* top keeps the first n values read, bottom the last n (undefined as null). */
                if (n->ci == A_TOP && (long double)a->count >= n->literal.n) break;
                if (a->json.len) text_str(&a->json, ",");
                if (!serialize(&a->json, v)) text_str(&a->json, "null");
                if ((long double)++a->count > n->literal.n)
                {
                    const char *after = json_skip(a->json.data, a->json.data + a->json.len);
                    size_t dropped = after < a->json.data + a->json.len ? (size_t)(after + 1 - a->json.data) : a->json.len;
                    memmove(a->json.data, a->json.data + dropped, a->json.len - dropped);
                    a->json.len -= dropped;
                    a->count--;
                }
                break;
        }
    }
    free(json.data);
}

/* The group with the key, added with the entry (which may be none) if it is new. */
static group *group_for(cursor *c, const text *key, const entry *e)
{
    int added = 1;
    size_t place = key ? table_place(&c->group_places, key->data ? key->data : "", key->len, &added) : c->group_count;
    if (!added) return &c->groups[place];
    if (c->group_count == c->group_capacity)
    {
        c->group_capacity = c->group_capacity ? c->group_capacity * 2 : 16;
        c->groups = realloc(c->groups, c->group_capacity * sizeof(group));
    }
    group *g = &c->groups[c->group_count++];
    memset(g, 0, sizeof *g);
    if (key) text_add(&g->key, key->data, key->len);
    if (e)
    {
        g->doc = malloc(e->value_len ? e->value_len : 1);
        memcpy(g->doc, e->value, e->value_len);
        g->doc_len = e->value_len;
        g->id = e->key;
    }
    g->acc = calloc((size_t)c->g.aggregate_count + 1, sizeof(accumulator));
    return g;
}

static int kind_rank(int kind) { return kind == V_OPAQUE ? V_OBJECT : kind; }

static int compare_values(value x, value y)
{
    if (kind_rank(x.kind) != kind_rank(y.kind)) return kind_rank(x.kind) < kind_rank(y.kind) ? -1 : 1;
    switch (x.kind)
    {
        case V_BOOL: return (x.b > y.b) - (x.b < y.b);
        case V_NUMBER: return x.exact && y.exact ? (x.big > y.big) - (x.big < y.big) : (x.n > y.n) - (x.n < y.n);
        case V_STRING:
        {
            int c = memcmp(x.s, y.s, x.len < y.len ? x.len : y.len);
            return c ? c : (x.len > y.len) - (x.len < y.len);
        }
    }
    return 0;
}

static int compare_groups(const void *a, const void *b, void *argument)
{
    const cursor *c = argument;
    size_t i = *(const size_t *)a, j = *(const size_t *)b;
    for (int k = 0; k < c->ordering_count; k++)
    {
        int r = compare_values(c->groups[i].sort[k], c->groups[j].sort[k]);
        if (r) return c->descending[k] ? -r : r;
    }
    return (i > j) - (i < j);
}

/* Reads every entry the query matches into groups (one per entry when the query is ordered but
   not grouped), fills empty time buckets, keeps the groups the having clause accepts, and orders
   them. */
static flare_result materialize(cursor *c, arena *kept)
{
    arena scratch = { 0 };
    context x = { 0 };
    x.scratch = &scratch;
    x.has_key = 1;
    text key = { 0 };
    int aggregated = c->grouping_count || c->g.aggregate_count;
    if (aggregated && !c->grouping_count) group_for(c, &key, NULL);
    store *s = c->w.s;
    pthread_mutex_lock(&s->lock);
    for (entry *e; (e = cursor_peek(c)); cursor_pass(c, e->key))
    {
        if (canceled(c))
        {
            pthread_mutex_unlock(&s->lock);
            arena_free(&scratch);
            free(key.data);
            return fail(FR_OPERATION_CANCELED, "the query was canceled");
        }
        x.doc = (const char *)e->value;
        x.doc_len = e->value_len;
        x.key = e->key;
        /* With a lateral array, the entry is read once with each of its elements. */
        value elements = c->lateral ? eval(c->lateral->args[0], &x) : UNDEFINED;
        json_walk w = { 0 };
        if (elements.kind == V_ARRAY) w = (json_walk){ elements.s + 1, elements.s + elements.len };
        for (int more = 1; more;)
        {
            const char *item;
            if (!c->lateral) more = 0;
            else if (elements.kind != V_ARRAY || !json_next(&w, NULL, &item)) break;
            else x.element = json_read(item, w.end, &scratch);
            if (matches(c->where, &x))
            {
                key.len = 0;
                for (int i = 0; i < c->grouping_count; i++) key_add(&key, eval(c->groupings[i], &x));
                accumulate(c, group_for(c, aggregated ? &key : NULL, e), &x);
            }
        }
        arena_free(&scratch);
    }
    pthread_mutex_unlock(&s->lock);
    /* fill(start, end, anchor, interval): each bucket from the start up to the end, for a query
       grouped by its time bucket alone. */
    value *f = c->fill;
    if (c->has_fill && c->grouping_count == 1 && f[0].exact && f[1].exact && f[3].exact && f[3].big)
        for (u128 bucket = f[0].big; bucket < f[1].big; bucket += f[3].big)
        {
            key.len = 0;
            key_add(&key, exact_number(bucket));
            group_for(c, &key, NULL);
        }
    free(key.data);
    c->order = malloc((c->group_count + 1) * sizeof(size_t));
    for (size_t i = 0; i < c->group_count; i++)
    {
        group *g = &c->groups[i];
        context gx = { (const char *)g->doc, g->doc_len, 1, g->id, NULL, kept, g };
        if (c->having && !matches(c->having, &gx)) continue;
        if (c->ordering_count)
        {
            g->sort = malloc((size_t)c->ordering_count * sizeof(value));
            for (int k = 0; k < c->ordering_count; k++) g->sort[k] = eval(c->orderings[k], &gx);
        }
        c->order[c->order_count++] = i;
    }
    if (c->ordering_count) qsort_r(c->order, c->order_count, sizeof(size_t), compare_groups, c);
    c->materialized = 1;
    return OK;
}

/* Builds the next row into the cursor's own buffer: each column is its length (4 bytes) and its
   bytes, and for Flare.Ffi a type byte first (a column that is undefined is null). Entries the
   where clause does not match are passed over. */
static flare_result next_row(cursor *c, flare_key *key, size_t *row_len)
{
    if (canceled(c)) return fail(FR_OPERATION_CANCELED, "the query was canceled");
    if (c->limit && c->returned >= c->limit) return DONE;
    arena scratch = { 0 };
    context x = { 0 };
    x.scratch = &scratch;
    x.has_key = 1;
    int bookmark = 0;
    entry *e = NULL;
    if (c->materialize)
    {
        if (!c->materialized)
        {
            flare_result result = materialize(c, &scratch);
            arena_free(&scratch);
            if (result.code != FR_OK) return result;
        }
        while (c->multirow && c->next_group < c->order_count
               && c->groups[c->order[c->next_group]].row >= c->groups[c->order[c->next_group]].acc[c->multirow->op].count)
            c->next_group++;
        if (c->next_group >= c->order_count) return DONE;
        group *g = &c->groups[c->order[c->next_group]];
        x.doc = (const char *)g->doc;
        x.doc_len = g->doc_len;
        x.key = g->id;
        x.group = g;
        pthread_mutex_lock(&c->w.s->lock);
    }
    else
    {
        pthread_mutex_lock(&c->w.s->lock);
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
            if (match) break;
            if (c->bookmark_every && ++c->skipped >= c->bookmark_every)
            {
                bookmark = 1;
                break;
            }
            cursor_pass(c, e->key);
        }
        if (!e)
        {
            pthread_mutex_unlock(&c->w.s->lock);
            return DONE;
        }
        x.doc = bookmark ? NULL : (const char *)e->value;
    }
    text row = { (char *)c->row, 0, c->row_capacity };
    text column = { 0 };
    for (int i = 0; i < c->column_count; i++)
    {
        column.len = 0;
        int defined = serialize(&column, eval(c->columns[i], &x));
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
    if (c->multirow) c->groups[c->order[c->next_group]].row++;
    else if (c->materialize) c->next_group++;
    else cursor_pass(c, key);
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
    /* The nodes point into the text, which outlives this call only as the predicate's own copy. */
    const char *own = memcpy(arena_alloc(&d->g.nodes, text_len), text, text_len);
    parser ps = { own, own + text_len, &d->g };
    if (!(d->root = parse_or(&ps)) || !at_end(ps.p, ps.end) || d->g.now_count)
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
