/*
 * Stand-in for flaretl, the command-line tool that comes with the native storage library; the
 * migration of an older store's extents runs it as
 *     flaretl merge "<destination store>" --source="<source store>"
 * and it copies the events of the source store's stream into the destination's, in one write, with
 * their keys (timestamp and arrival order) as they are. It is the library's own code (flarec.c)
 * with this entry point; the build puts it in the output folder as Native/flaretl.
 */
#include "flarec.c"

static int failed(const char *doing)
{
    fprintf(stderr, "%s failed: %s\n", doing, last_message);
    return 1;
}

int main(int argc, char **argv)
{
    static const char source_option[] = "--source=";
    if (argc != 4 || strcmp(argv[1], "merge") || strncmp(argv[3], source_option, strlen(source_option)))
    {
        fprintf(stderr, "usage: flaretl merge <destination> --source=<source>\n");
        return 2;
    }
    const char *source_path = argv[3] + strlen(source_option);
    store *source, *destination;
    if (open_store(source_path, strlen(source_path), 0, &source).code != FR_OK) return failed("opening the source");
    if (open_store(argv[2], strlen(argv[2]), 0, &destination).code != FR_OK) return failed("opening the destination");
    batch b = { 0 };
    size_t events = 0;
    for (size_t i = 0; i < source->count; i++)
    {
        const entry *e = &source->entries[i];
        if (strcmp(e->collection, STREAM)) continue;
        batch_add(&b, OP_PUT, STREAM, strlen(STREAM), e->key, e->value, e->value_len);
        events++;
    }
    if (commit(destination, &b).code != FR_OK) return failed("writing the destination");
    free(b.ops);
    store_release(destination);
    store_release(source);
    printf("Merged %zu events\n", events);
    return 0;
}
