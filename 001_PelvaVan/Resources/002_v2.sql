-- Seed rows of a fresh data file. Runs once on a new file (and on a file whose session row is missing),
-- after 001_v1.sql, so every insert leaves existing rows alone.

-- The working context: exactly one row; null values mean "today's year, term 1, class 1, division 1"
INSERT INTO Presenty (Year, Sem, Std, Div, Subj) SELECT NULL, 1, 1, 1, '1' WHERE NOT EXISTS (SELECT 1 FROM Presenty);

-- Academic years June to May; id 0 is 2016-17
WITH RECURSIVE y(id) AS (SELECT 0 UNION ALL SELECT id + 1 FROM y WHERE id < 84)
INSERT OR IGNORE INTO academic_years (id, start_date, end_date)
SELECT id, (2016 + id) || '-06-01', (2017 + id) || '-05-31' FROM y;

-- This year's class range (the year id of today: the calendar year of the date five months back)
INSERT OR IGNORE INTO YEARINFO (YearID, yearStartYear, bottomClass, topClass)
SELECT y, (2017 + y) || '06', 1, 8 FROM (SELECT CAST(strftime('%Y', 'now', 'localtime', '-5 months') AS INTEGER) - 2016 AS y);

INSERT OR IGNORE INTO CLASS_MASTER (ID, classText) VALUES
    (1, 'पहिली'), (2, 'दुसरी'), (3, 'तिसरी'), (4, 'चौथी'), (5, 'पाचवी'), (6, 'सहावी'),
    (7, 'सातवी'), (8, 'आठवी'), (9, 'नववी'), (10, 'दहावी'), (11, 'अकरावी'), (12, 'बारावी');

-- Grade bands: id, grade, lowest percentage
INSERT OR IGNORE INTO grade1 (Grd, GroomName, GJrSrCollege) VALUES
    (1, 'अ-1', 91), (2, 'अ-2', 81), (3, 'ब-1', 71), (4, 'ब-2', 61), (5, 'क-1', 51),
    (6, 'क-2', 41), (7, 'ड', 33), (8, 'इ-1', 21), (9, 'इ-2', 0);

INSERT OR IGNORE INTO GENDER (ID, GenderName) VALUES (1, 'मुलगा'), (2, 'मुलगी');

-- Subjects: 1-6 carry marks, 7-9 grades only, 10-13 are note heads; Std1..std8 say which classes take them
INSERT OR IGNORE INTO CLASS_SUBJECT_GEN (SUBJECT_ID, ShortSubjectName, SubjectName, Std1, std2, Std3, Std4, Std5, std6, std7, std8) VALUES
    (1, 'मराठी', 'प्रथम भाषा मराठी', 1, 1, 1, 1, 1, 1, 1, 1),
    (2, 'हिंदी', 'द्वितीय भाषा हिंदी', 0, 0, 0, 0, 1, 1, 1, 1),
    (3, 'इंग्रजी', 'इंग्रजी', 1, 1, 1, 1, 1, 1, 1, 1),
    (4, 'गणित', 'गणित', 1, 1, 1, 1, 1, 1, 1, 1),
    (5, 'परिसर अभ्यास / विज्ञान', 'परिसर अभ्यास भाग 1 / सामान्य विज्ञान', 0, 0, 1, 1, 1, 1, 1, 1),
    (6, 'सामाजिक शास्त्रे', 'परिसर अभ्यास भाग 2 / इतिहास, नागरिकशास्त्र व भूगोल', 0, 0, 0, 0, 1, 1, 1, 1),
    (7, 'कला', 'कला', 1, 1, 1, 1, 1, 1, 1, 1),
    (8, 'कार्यानुभव', 'कार्यानुभव', 1, 1, 1, 1, 1, 1, 1, 1),
    (9, 'शारीरिक शिक्षण', 'आरोग्य व शारीरिक शिक्षण', 1, 1, 1, 1, 1, 1, 1, 1),
    (10, 'आवड / छंद', 'आवड / छंद', 1, 1, 1, 1, 1, 1, 1, 1),
    (11, 'विशेष प्रगती', 'विशेष प्रगती', 1, 1, 1, 1, 1, 1, 1, 1),
    (12, 'सुधारणा आवश्यक', 'सुधारणा आवश्यक', 1, 1, 1, 1, 1, 1, 1, 1),
    (13, 'व्यक्तिमत्त्व', 'व्यक्तिमत्त्व गुणविशेष', 1, 1, 1, 1, 1, 1, 1, 1);

-- The school row, term 1 of this year and its dates are inserted by Db.InitV2 after this script
