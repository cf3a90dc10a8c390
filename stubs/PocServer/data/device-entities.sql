-- Entity tables used by resources/restapi.xml and resources/restentities.xml (appended to each device DB).
-- Blob columns hold 0xDD + UTF-8 text (clear) or a key id byte + IV + ciphertext.
CREATE TABLE Patient (id INTEGER PRIMARY KEY, FirstName TEXT, LastName TEXT, Status TEXT, Notes BLOB, VersionStamp TIMESTAMP);
CREATE TABLE Visit (id INTEGER PRIMARY KEY, PatientId INTEGER, VisitDate TIMESTAMP, Note TEXT, VersionStamp TIMESTAMP);
INSERT INTO Patient VALUES (1, 'Ann', 'Smith', 'active', X'DD50726566657273206D6F726E696E6720766973697473', '2024-05-01T08:00:00.000');
INSERT INTO Patient VALUES (2, 'Bob', 'Smart', 'active', NULL, '2024-05-01T08:00:00.000');
INSERT INTO Patient VALUES (3, 'Cid', 'Stone', 'discharged', NULL, '2024-05-01T08:00:00.000');
INSERT INTO Visit VALUES (10, 1, '2024-05-02T09:30:00.000', 'Wound check', '2024-05-02T10:00:00.000');
INSERT INTO Visit VALUES (11, 1, '2024-05-06T09:30:00.000', 'Pain review', '2024-05-06T10:00:00.000');
