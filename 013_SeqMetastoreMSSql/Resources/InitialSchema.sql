if schema_id('$schema$') is null
    exec('create schema [$schema$]');

if object_id('$schema$.Documents', 'U') is null
    create table $schema$.Documents (
        DocumentId nvarchar(450) not null primary key,
        DocumentJson nvarchar(max) not null
    );
