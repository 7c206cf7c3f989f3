if schema_id('$schema$') is null
    exec('create schema [$schema$]');

if object_id('$schema$.Node', 'U') is null
    create table $schema$.Node (
        NodeId uniqueidentifier not null primary key,
        Expiry datetime2 not null,
        ClusterGeneration bigint null,
        Name nvarchar(max) not null,
        ClusterListenUri nvarchar(max) not null,
        InternalApiUri nvarchar(max) not null
    );

if object_id('$schema$.Leader', 'U') is null
    create table $schema$.Leader (
        One int not null primary key check (One = 1),
        NodeId uniqueidentifier not null,
        Expiry datetime2 not null,
        ClusterGeneration bigint null
    );
