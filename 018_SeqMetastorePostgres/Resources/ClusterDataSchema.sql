create schema if not exists $schema$;

create table if not exists $schema$.node (
    node_id uuid primary key,
    expiry timestamptz not null,
    cluster_generation bigint null,
    name text not null,
    cluster_listen_uri text not null,
    internal_api_uri text not null
);

create table if not exists $schema$.leader (
    one integer primary key check (one = 1),
    node_id uuid not null,
    expiry timestamptz not null,
    cluster_generation bigint null
);
