CREATE TABLE IF NOT EXISTS SchemaVersions (
    Id serial PRIMARY KEY,
    Major varchar(10) NOT NULL,
    Minor varchar(10) NOT NULL,
    Revision varchar(10) NOT NULL,
    UpdatedOn timestamp NOT NULL,
    ScriptName varchar(255) NOT NULL
);
