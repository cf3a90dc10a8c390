-- Stand-in for the app's REST server: the agency resource database (orders, diagnoses, medication lists).
CREATE TABLE ClinicalOrderTopic (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE ClinicalOrderConfig (id INTEGER PRIMARY KEY, TopicId INTEGER, Status TEXT, OrderText TEXT, OrderTextShort TEXT, Label TEXT, OrderType TEXT, DefaultGoal TEXT);
CREATE TABLE Disciplines (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE ClinicalOrderConfigDiscipline (ConfigId INTEGER, DisciplineId INTEGER);
CREATE TABLE DiagnosisReference (Code TEXT PRIMARY KEY, Description TEXT, Validity INTEGER);
CREATE TABLE ListChoices (ListName TEXT, Abbrev TEXT);
CREATE TABLE MedicationBrandName (brand_description TEXT, drug_id TEXT);
CREATE TABLE MedicationAmtList (brand_description TEXT, route_abbr TEXT, strength_num_amount TEXT, unit_abbr TEXT, Combo TEXT);

INSERT INTO ClinicalOrderTopic (Id, Name) VALUES (1, 'Wound care');
INSERT INTO ClinicalOrderConfig (id, TopicId, Status, OrderText, OrderTextShort, Label, OrderType, DefaultGoal) VALUES
  (1, 1, 'ACTIVE', 'Assess wound and change dressing', 'Dressing change', 'WOUND-1', 'ACTION', 'WOUND-G1'),
  (2, 1, 'ACTIVE', 'Wound shows signs of healing within 2 weeks', 'Wound healing', 'WOUND-G1', 'GOAL', NULL);
INSERT INTO Disciplines (Id, Name) VALUES (1, 'SN'), (2, 'PT');
INSERT INTO ClinicalOrderConfigDiscipline (ConfigId, DisciplineId) VALUES (1, 1), (2, 1);
INSERT INTO DiagnosisReference (Code, Description, Validity) VALUES ('I10', 'Essential (primary) hypertension', 1), ('E11.9', 'Type 2 diabetes mellitus without complications', 1);
INSERT INTO ListChoices (ListName, Abbrev) VALUES ('UNITLIST', 'mg'), ('UNITLIST', 'ml'), ('ROUTELIST', 'po'), ('ROUTELIST', 'iv');
INSERT INTO MedicationBrandName (brand_description, drug_id) VALUES ('Lisinopril', 'd00732');
INSERT INTO MedicationAmtList (brand_description, route_abbr, strength_num_amount, unit_abbr, Combo) VALUES ('Lisinopril', 'po', '10', 'mg', 'N');
