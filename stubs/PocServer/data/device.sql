-- Stand-in for the app's REST server: schema of each user's device database (the server adds the rows).
CREATE TABLE User (id INTEGER PRIMARY KEY, Username TEXT NOT NULL, PersonId INTEGER);
CREATE TABLE Permissions (code TEXT NOT NULL);
CREATE TABLE ConfigurationOptions (code TEXT PRIMARY KEY, value TEXT);
CREATE TABLE AgencyConfig (tag TEXT PRIMARY KEY, value TEXT);
CREATE TABLE Message (id INTEGER PRIMARY KEY, subject TEXT, body TEXT, sender TEXT, sentDate TIMESTAMP, versionStamp TIMESTAMP);
CREATE TABLE IdInfo (lastId INTEGER NOT NULL);
