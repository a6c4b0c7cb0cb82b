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

INSERT OR IGNORE INTO CASTE (ID, CASTETEXT, CASTEBELONG) VALUES
    (1, 'अनुसूचित जाती', 'SC'), (2, 'अनुसूचित जमाती', 'ST'), (3, 'विमुक्त जाती', 'VJ'), (4, 'भटक्या जमाती (ब)', 'NT-B'),
    (5, 'भटक्या जमाती (क)', 'NT-C'), (6, 'भटक्या जमाती (ड)', 'NT-D'), (7, 'इतर मागास वर्ग', 'OBC'),
    (8, 'विशेष मागास प्रवर्ग', 'SBC'), (9, 'खुला', 'OPEN');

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

-- Number words 1-99 (it) and month words 1-12 (mt), for dates written in words
INSERT OR IGNORE INTO auth_data (id, it) VALUES
    (1, 'एक'), (2, 'दोन'), (3, 'तीन'), (4, 'चार'), (5, 'पाच'), (6, 'सहा'), (7, 'सात'), (8, 'आठ'), (9, 'नऊ'), (10, 'दहा'),
    (11, 'अकरा'), (12, 'बारा'), (13, 'तेरा'), (14, 'चौदा'), (15, 'पंधरा'), (16, 'सोळा'), (17, 'सतरा'), (18, 'अठरा'),
    (19, 'एकोणीस'), (20, 'वीस'), (21, 'एकवीस'), (22, 'बावीस'), (23, 'तेवीस'), (24, 'चोवीस'), (25, 'पंचवीस'),
    (26, 'सव्वीस'), (27, 'सत्तावीस'), (28, 'अठ्ठावीस'), (29, 'एकोणतीस'), (30, 'तीस'), (31, 'एकतीस'), (32, 'बत्तीस'),
    (33, 'तेहेतीस'), (34, 'चौतीस'), (35, 'पस्तीस'), (36, 'छत्तीस'), (37, 'सदतीस'), (38, 'अडतीस'), (39, 'एकोणचाळीस'),
    (40, 'चाळीस'), (41, 'एक्केचाळीस'), (42, 'बेचाळीस'), (43, 'त्रेचाळीस'), (44, 'चव्वेचाळीस'), (45, 'पंचेचाळीस'),
    (46, 'सेहेचाळीस'), (47, 'सत्तेचाळीस'), (48, 'अठ्ठेचाळीस'), (49, 'एकोणपन्नास'), (50, 'पन्नास'), (51, 'एक्कावन्न'),
    (52, 'बावन्न'), (53, 'त्रेपन्न'), (54, 'चोपन्न'), (55, 'पंचावन्न'), (56, 'छप्पन्न'), (57, 'सत्तावन्न'),
    (58, 'अठ्ठावन्न'), (59, 'एकोणसाठ'), (60, 'साठ'), (61, 'एकसष्ट'), (62, 'बासष्ट'), (63, 'त्रेसष्ट'), (64, 'चौसष्ट'),
    (65, 'पासष्ट'), (66, 'सहासष्ट'), (67, 'सदुसष्ट'), (68, 'अडुसष्ट'), (69, 'एकोणसत्तर'), (70, 'सत्तर'),
    (71, 'एक्काहत्तर'), (72, 'बाहत्तर'), (73, 'त्र्याहत्तर'), (74, 'चौऱ्याहत्तर'), (75, 'पंच्याहत्तर'), (76, 'शहात्तर'),
    (77, 'सत्याहत्तर'), (78, 'अठ्ठ्याहत्तर'), (79, 'एकोणऐंशी'), (80, 'ऐंशी'), (81, 'एक्क्याऐंशी'), (82, 'ब्याऐंशी'),
    (83, 'त्र्याऐंशी'), (84, 'चौऱ्याऐंशी'), (85, 'पंच्याऐंशी'), (86, 'शहाऐंशी'), (87, 'सत्त्याऐंशी'), (88, 'अठ्ठ्याऐंशी'),
    (89, 'एकोणनव्वद'), (90, 'नव्वद'), (91, 'एक्क्याण्णव'), (92, 'ब्याण्णव'), (93, 'त्र्याण्णव'), (94, 'चौऱ्याण्णव'),
    (95, 'पंच्याण्णव'), (96, 'शहाण्णव'), (97, 'सत्त्याण्णव'), (98, 'अठ्ठ्याण्णव'), (99, 'नव्व्याण्णव');
UPDATE auth_data SET mt = CASE id WHEN 1 THEN 'जानेवारी' WHEN 2 THEN 'फेब्रुवारी' WHEN 3 THEN 'मार्च' WHEN 4 THEN 'एप्रिल'
    WHEN 5 THEN 'मे' WHEN 6 THEN 'जून' WHEN 7 THEN 'जुलै' WHEN 8 THEN 'ऑगस्ट' WHEN 9 THEN 'सप्टेंबर' WHEN 10 THEN 'ऑक्टोबर'
    WHEN 11 THEN 'नोव्हेंबर' WHEN 12 THEN 'डिसेंबर' END
WHERE id <= 12 AND mt IS NULL;

-- The school row, term 1 of this year and its dates are inserted by Db.InitV2 after this script
