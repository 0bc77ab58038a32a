-- Stand-in MIS database (not a real MIS): a few doctors, patients and visits for the stand-in
-- plugin. Load it with: sqlite3 mis.db < mis.sql
CREATE TABLE doctors (id INTEGER PRIMARY KEY, last_name TEXT, first_name TEXT, phone TEXT, specialty TEXT, room INTEGER, internal_note TEXT);
INSERT INTO doctors VALUES (1, 'иВАНОВ', 'Пётр', '8 (912) 345-67-89', 'терапевт', 101, 'отпуск в мае');
INSERT INTO doctors VALUES (2, 'smith', 'John', '912-345-6780', 'хирург', NULL, NULL);
INSERT INTO doctors VALUES (3, 'СИДОРОВА', 'Анна', '', 'педиатр', 203, NULL);

CREATE TABLE patients (id INTEGER PRIMARY KEY, name TEXT, phone TEXT, birth_date TEXT);
INSERT INTO patients VALUES (1, 'Кузнецов Олег', '+7 (903) 111-22-33', '1980-04-12');
INSERT INTO patients VALUES (2, 'Попова Мария', '89031112234', '1992-11-03');
INSERT INTO patients VALUES (3, 'Lee; Ann', '', '2001-01-30');

CREATE TABLE visits (id INTEGER PRIMARY KEY, patient_id INTEGER, doctor_id INTEGER, visit_date TEXT, status TEXT, price REAL);
INSERT INTO visits VALUES (1, 1, 1, '2026-12-01 09:30:00', 'done', 1500.5);
INSERT INTO visits VALUES (2, 2, 2, '2026-12-02 10:00:00', 'cancelled', 0);
INSERT INTO visits VALUES (3, 3, 3, '2026-12-03 11:15:00', 'planned', 900);
