-- The Zabota database's schema for the SQL Server stand-in (SQLite), with its config and the
-- tables that the shipped CSV run exports. Load it with: sqlite3 zabota.db < zabota.sql
CREATE TABLE config (section nvarchar(50), name nvarchar(50), value nvarchar(1000));
INSERT INTO config VALUES ('ImportMode', 'WorkTimeStart', '00:00');
INSERT INTO config VALUES ('ImportMode', 'WorkTimeEnd', '23:59');
INSERT INTO config VALUES ('ImportMode', 'ExecAfterText', 'UPDATE config SET value = ''done'' WHERE section = ''Marker'' AND name = ''LastImport''');
INSERT INTO config VALUES ('Marker', 'LastImport', 'never');

CREATE TABLE imports (ImportType nvarchar(10), FileName nvarchar(100), ImportedRecs int, Order_Id int, ImportTime int, nstatus int);

CREATE TABLE doctors (doctor_id int, last_name nvarchar(50), first_name nvarchar(50), mobile nvarchar(20), specialty nvarchar(50), rating float);
CREATE TABLE doctors_tmp (doctor_id int, last_name nvarchar(50), first_name nvarchar(50), mobile nvarchar(20), specialty nvarchar(50), rating float);
CREATE TABLE patients (id bigint, name nvarchar(100), phone nvarchar(20), active bit);
CREATE TABLE patients_tmp (id bigint, name nvarchar(100), phone nvarchar(20), active bit);
CREATE TABLE visits (id int, patient_id int, visit_date datetime, status nvarchar(20), price decimal(10,2), comment nvarchar(200));
CREATE TABLE visits_tmp (id int, patient_id int, visit_date datetime, status nvarchar(20), price decimal(10,2), comment nvarchar(200));
