-- Stand-in for the app's REST server: the global drug (reference) database.
CREATE TABLE DrugDefinition (drugId TEXT, drugSynonymId INTEGER, drugName TEXT, dose DOUBLE, unit TEXT, form TEXT, strength TEXT, quantity DOUBLE, quantityUnit TEXT, route TEXT, frequency TEXT);
CREATE TABLE multum_drug_name (drug_synonym_id INTEGER PRIMARY KEY, drug_name TEXT);
CREATE TABLE multum_drug_id (drug_id TEXT PRIMARY KEY, drug_synonym_id INTEGER, max_therapeutic_duplication INTEGER);
CREATE TABLE multum_drug_name_map (drug_id TEXT, drug_synonym_id INTEGER, function_id INTEGER);
CREATE TABLE multum_combination_drug (drug_id TEXT, member_drug_id TEXT);
CREATE TABLE multum_duplication_drug_xref (drug_id TEXT, multum_category_id INTEGER);
CREATE TABLE multum_duplication_categories (multum_category_id INTEGER PRIMARY KEY, category_name TEXT, max_therapeutic_duplication INTEGER);
CREATE TABLE multum_severity (severity_id INTEGER PRIMARY KEY, severity_desc TEXT);
CREATE TABLE int_drug_interactions (drug_id_1 TEXT, drug_id_2 TEXT, int_id INTEGER, severity_id INTEGER);
CREATE TABLE int_interaction_description (int_id INTEGER PRIMARY KEY, int_description TEXT);
CREATE TABLE alr_category (alr_category_id INTEGER PRIMARY KEY, category_description TEXT);
CREATE TABLE alr_category_drug_map (drug_id TEXT, alr_category_id INTEGER);
CREATE TABLE alr_category_class_map (alr_category_id INTEGER, class_id INTEGER);
CREATE TABLE alr_text_map (alr_category_id INTEGER, interaction_type_id INTEGER, interaction_text_id INTEGER);
CREATE TABLE alr_interaction_text (interaction_text_id INTEGER PRIMARY KEY, interaction_text TEXT);
CREATE TABLE alr_interaction_type (interaction_type_id INTEGER PRIMARY KEY, interaction_description TEXT);

INSERT INTO DrugDefinition (drugId, drugSynonymId, drugName, dose, unit, form, strength, quantity, quantityUnit, route, frequency) VALUES
  ('d00732', 1, 'lisinopril', 10, 'mg', 'tablet', '10 mg', 1, 'tablet', 'oral', 'daily'),
  ('d00001', 2, 'warfarin', 5, 'mg', 'tablet', '5 mg', 1, 'tablet', 'oral', 'daily'),
  ('d00013', 7, 'enalapril', 5, 'mg', 'tablet', '5 mg', 1, 'tablet', 'oral', 'daily');
INSERT INTO multum_drug_name (drug_synonym_id, drug_name) VALUES (1, 'lisinopril'), (2, 'warfarin');
INSERT INTO multum_drug_id (drug_id, drug_synonym_id, max_therapeutic_duplication) VALUES ('d00732', 1, 1), ('d00001', 2, 1);
INSERT INTO multum_drug_name_map (drug_id, drug_synonym_id, function_id) VALUES ('d00732', 1, 16), ('d00001', 2, 16);
INSERT INTO multum_severity (severity_id, severity_desc) VALUES (3, 'Major');
-- One finding for each check: two ACE inhibitors together (interaction, duplication), warfarin with food,
-- lisinopril for a patient allergic to ACE inhibitors, and lisinopril for a patient allergic to warfarin, whose
-- allergy category shares a class with ACE inhibitors.
INSERT INTO int_interaction_description (int_id, int_description) VALUES
  (1, 'Dual blockade of the renin-angiotensin system raises the risk of hypotension, hyperkalemia and renal impairment.'),
  (2, 'Foods rich in vitamin K may reduce the anticoagulant effect of warfarin.');
INSERT INTO int_drug_interactions (drug_id_1, drug_id_2, int_id, severity_id) VALUES ('d00732', 'd00013', 1, 3), ('d00001', 'food', 2, 3);
INSERT INTO multum_duplication_categories (multum_category_id, category_name, max_therapeutic_duplication) VALUES (42, 'angiotensin converting enzyme inhibitors', 1);
INSERT INTO multum_duplication_drug_xref (drug_id, multum_category_id) VALUES ('d00732', 42), ('d00013', 42);
INSERT INTO alr_category (alr_category_id, category_description) VALUES (5, 'ACE inhibitors'), (6, 'Coumarin anticoagulants');
INSERT INTO alr_category_drug_map (drug_id, alr_category_id) VALUES ('d00732', 5), ('d00013', 5), ('d00001', 6);
INSERT INTO alr_category_class_map (alr_category_id, class_id) VALUES (5, 1), (6, 1);
INSERT INTO alr_interaction_type (interaction_type_id, interaction_description) VALUES (3, 'Drug to allergy class'), (4, 'Drug to allergy category');
INSERT INTO alr_interaction_text (interaction_text_id, interaction_text) VALUES (1, 'The drug belongs to a category the patient is allergic to.'), (2, 'The drug shares a class with a drug the patient is allergic to.');
INSERT INTO alr_text_map (alr_category_id, interaction_type_id, interaction_text_id) VALUES (NULL, 4, 1), (NULL, 3, 2);
