CREATE TABLE IF NOT EXISTS tblEntity (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EntityGUID TEXT NOT NULL UNIQUE,
    EntityName TEXT,
    MediationServerName TEXT,
    AuthToken TEXT,
    IsTokenRevoked INTEGER NOT NULL DEFAULT 0,
    IsMaster INTEGER NOT NULL DEFAULT 0,
    DomainControllers TEXT,
    Admin TEXT,
    Password TEXT,
    RootOU TEXT,
    SecurityType TEXT,
    UniversalSecurityGroup TEXT
);
