create schema if not exists $schema$;

create table if not exists $schema$.documents (
    document_id text primary key,
    document_json jsonb not null
);
