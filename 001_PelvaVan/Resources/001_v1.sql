-- Base schema of the data file. Runs on every open, restore and merge copy, so every statement is
-- idempotent. Names follow the statements that use them (Data, Services, Strings/Sql.cs, Strings/Q.cs).

-- Open, seed and restore (Data/Database.Migrations.cs)
CREATE TABLE IF NOT EXISTS users (id INTEGER PRIMARY KEY, name TEXT, status TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS school (id INTEGER PRIMARY KEY, name TEXT, address TEXT, udise_code TEXT NOT NULL DEFAULT '',
    student_template TEXT, sanstha TEXT, Cluster TEXT, Bit TEXT, Block TEXT, District TEXT);
CREATE TABLE IF NOT EXISTS academic_years (id INTEGER PRIMARY KEY, start_date TEXT, end_date TEXT);
CREATE TABLE IF NOT EXISTS terms (id INTEGER PRIMARY KEY, academic_year_id INTEGER, name TEXT);
CREATE TABLE IF NOT EXISTS term_dates (term_id INTEGER PRIMARY KEY, start_date TEXT, end_date TEXT);
CREATE TABLE IF NOT EXISTS attendance_summary (term_id INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS published_links (id TEXT PRIMARY KEY, label TEXT, url TEXT);
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);

-- The working context (Session): exactly one row, seeded by v2
CREATE TABLE IF NOT EXISTS Presenty (Year INTEGER, Sem INTEGER, Std INTEGER, Div INTEGER, Subj TEXT);

-- Licence codes (Licensing/Activation.cs)
CREATE TABLE IF NOT EXISTS activation_codes (year_id INTEGER, code TEXT NOT NULL, mode TEXT, entered_at TEXT, kind TEXT,
    revoked_at TEXT, udise TEXT, issued_for TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS activation_codes_once ON activation_codes (COALESCE(udise, ''), COALESCE(issued_for, ''), code);

-- Masters (LookupRepo)
CREATE TABLE IF NOT EXISTS CLASS_MASTER (ID INTEGER PRIMARY KEY, classText TEXT, ClassTextGuj TEXT);
CREATE TABLE IF NOT EXISTS grade1 (Grd INTEGER PRIMARY KEY, GroomName TEXT, GJrSrCollege INTEGER);
CREATE TABLE IF NOT EXISTS GENDER (ID INTEGER PRIMARY KEY, GenderName TEXT);
CREATE TABLE IF NOT EXISTS CASTE (ID INTEGER PRIMARY KEY, CASTETEXT TEXT, CASTEBELONG TEXT, CASTEBELONGGUJ TEXT,
    NOTETEXTC_1 TEXT, NOTETEXTC_2 TEXT);
CREATE TABLE IF NOT EXISTS CLASS_SUBJECT_GEN (SUBJECT_ID INTEGER PRIMARY KEY, SubjectCode TEXT, ShortSubjectName TEXT,
    SubjectName TEXT, SubNameEval TEXT, SubNameNote TEXT, CD TEXT, SubPcard678 TEXT, SubPcard3 TEXT, SubPcard1245 TEXT,
    SubHeader31 TEXT, Subject_HEADER TEXT, subject_note_span TEXT, SemBitNumber INTEGER, IsPresentation INTEGER,
    ShowInQuarter INTEGER, Std1 INTEGER, std2 INTEGER, Std3 INTEGER, Std4 INTEGER, Std5 INTEGER, std6 INTEGER,
    std7 INTEGER, std8 INTEGER, FE INTEGER, SE INTEGER);
CREATE TABLE IF NOT EXISTS SUBJECT_STD_NAME (Std INTEGER, SubjectID INTEGER, Name TEXT, NoteName TEXT,
    PRIMARY KEY (Std, SubjectID));
CREATE TABLE IF NOT EXISTS CLASS_MASTER_GEN_CARD_RAW_C (Name TEXT PRIMARY KEY, ComponentName TEXT);
CREATE TABLE IF NOT EXISTS YEARINFO (YearID INTEGER PRIMARY KEY, yearStartYear TEXT, bottomClass INTEGER, topClass INTEGER,
    hm1 TEXT, hm2 TEXT, proCardMsg TEXT, proCardDate TEXT, resultDate TEXT, IsFinal INTEGER);
CREATE TABLE IF NOT EXISTS TEACHER_GEN (TeacherID INTEGER PRIMARY KEY, YearID INTEGER, TeacherName TEXT, Gender INTEGER,
    TeacherNo TEXT, CasteID INTEGER, Subject_3_Way TEXT, Subject_2_Way TEXT, Residenc TEXT, BooksTeach TEXT,
    Qualification TEXT, SubjectForPc1245_1 TEXT, SubjectForPc1245_2 TEXT, SubjectForPc1245_3 TEXT, IndustrialTitle TEXT,
    Designation TEXT, Designation_Second TEXT, Designation_Third TEXT, GoodYear TEXT, AddressForce1 TEXT, Address1 TEXT,
    Address2 TEXT, City TEXT, Pin TEXT, Ph TEXT, Ph2 TEXT, Ph3 TEXT, PhStd1 TEXT, PhStd2 TEXT, Ph2Std1 TEXT, Ph2Std2 TEXT,
    Ph3Std1 TEXT, Ph3Std2 TEXT, payScale TEXT, pay TEXT,
    postGradPassBoardUniversityYear1 TEXT, postGradPassCollegName1 TEXT, postGradScore1 TEXT,
    postGradClassWithDistinction1 TEXT, postGradSubject1 TEXT, postGradFresh1 TEXT,
    postGradPassBoardUniversityYear2 TEXT, postGradPassCollegName2 TEXT, postGradScore2 TEXT,
    postGradClassWithDistinction2 TEXT, postGradSubject2 TEXT, postGradFresh2 TEXT,
    postGradPassBoardUniversityYear3 TEXT, postGradPassCollegName3 TEXT, postGradScore3 TEXT,
    postGradClassWithDistinction3 TEXT, postGradSubject3 TEXT, postGradFresh3 TEXT,
    postGradPassBoardUniversityYear4 TEXT, postGradPassCollegName4 TEXT, postGradScore4 TEXT,
    postGradClassWithDistinction4 TEXT, postGradSubject4 TEXT, postGradFresh4 TEXT);
CREATE TABLE IF NOT EXISTS SUBJECT_TEACHER (SubjectTeacherID TEXT, DIV_SubjectID INTEGER, YearID INTEGER, STD_NO INTEGER,
    DIV_NO INTEGER, DIV_SubjectTeacher INTEGER, DIV_SubjectTeacher2 INTEGER);
-- One table for STD_DIV and std_div (SQLite names ignore case)
CREATE TABLE IF NOT EXISTS STD_DIV (StdDivID TEXT PRIMARY KEY, YearID INTEGER, Std INTEGER, DIV INTEGER, DivLabel TEXT,
    TeacherID_1 INTEGER, TeacherID_2 INTEGER, Medium TEXT, Rsd1 TEXT, Rsd2 TEXT, Rsd3 TEXT, Rsd4 TEXT, Rsd5 TEXT,
    ClassEvaluation_AttachmentPath TEXT);
CREATE TABLE IF NOT EXISTS STD_RES (StdResID INTEGER PRIMARY KEY, TeacherID INTEGER);
CREATE TABLE IF NOT EXISTS SCHOOL_YEAR_COMPLATION (YearID INTEGER PRIMARY KEY, Jun_ REAL, Jul_ REAL, Aug_ REAL, Sep_ REAL,
    Oct_ REAL, Nov_ REAL, Dec_ REAL, Jan_ REAL, Feb_ REAL, Mar_ REAL, Apr_ REAL, May_ REAL);
CREATE TABLE IF NOT EXISTS EVALUATION_MAX (EvluationID TEXT PRIMARY KEY, StdDivID TEXT, YearID INTEGER, SubjectID INTEGER,
    Semister INTEGER, FE1 INTEGER, FE2 INTEGER, FE3 INTEGER, FE4 INTEGER, FE5 INTEGER, FE6 INTEGER, FE7 INTEGER, FE8 INTEGER,
    SE1 INTEGER, SE2 INTEGER, SE3 INTEGER, FET INTEGER, "SET" INTEGER);
-- Number and month words (id 1-99 and 1-12)
CREATE TABLE IF NOT EXISTS auth_data (id INTEGER PRIMARY KEY, it TEXT, mt TEXT);

-- Students: the roster every job reads (StudentRepo, Promotion, Merge, LookupRepo); the HPC record is kept on the row
CREATE TABLE IF NOT EXISTS drarinix_students (StudentID TEXT PRIMARY KEY, YearID INTEGER, Std INTEGER, Div INTEGER,
    RollNo INTEGER, RollNo1 INTEGER, RollNo2 INTEGER, RegNo TEXT, GRNo INTEGER, StudentName TEXT, Gender INTEGER,
    CastCat INTEGER, FatherName TEXT, FatherWork TEXT, MotherName TEXT, MotherWork TEXT, MotherTongue TEXT, Medium TEXT,
    BirthDate TEXT, Address TEXT, Weight INTEGER, Height INTEGER, StudentSaralID TEXT, Weight2 INTEGER, Height2 INTEGER,
    Minority INTEGER, Pen TEXT, Apaar TEXT, HpcData TEXT);
CREATE TABLE IF NOT EXISTS drarinix_students_backup (Alt_StudentID TEXT, Std INTEGER, Div INTEGER, RollNo1 INTEGER,
    RollNo2 INTEGER, RegNo TEXT);
CREATE TABLE IF NOT EXISTS drarinix_marks (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_gradevalue (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_remarksdetails (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_skillstudent (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_projectstudent (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_achievementstudent (StudentID TEXT);
CREATE TABLE IF NOT EXISTS drarinix_classdetails (YearID INTEGER, Std INTEGER, Div INTEGER, StdDiv TEXT, "1_Count" INTEGER,
    "2_Count" INTEGER);
-- Extra details, one row per student (Sql.GetExtra/UpsertExtra/ExtrasForClass)
CREATE TABLE IF NOT EXISTS student_extra (id TEXT PRIMARY KEY, student_id TEXT, year_id INTEGER, std INTEGER, div INTEGER,
    birth_place TEXT, blood_group TEXT, permanent_address TEXT, religion TEXT, cast TEXT, handicap TEXT, handicap_type TEXT,
    adhaar TEXT, father_qualification TEXT, father_contact TEXT, mother_qualification TEXT, mother_contact TEXT, is_bpl TEXT,
    if_bpl_no TEXT, parent_name TEXT, parent_address TEXT, parent_qualification TEXT, parent_work TEXT, parent_contact TEXT,
    relation TEXT, person1 TEXT, person1_contact TEXT, person2 TEXT, person2_contact TEXT, account_no TEXT, bank_name TEXT,
    branch TEXT, ifsc TEXT, school_entry TEXT, arogya_tapasani TEXT);
-- Sanchika (academic file): scheme answers E1-E14 as text, ratings P, S, H, I as numbers 1-3
CREATE TABLE IF NOT EXISTS sanchika (StudentID TEXT PRIMARY KEY, YearID INTEGER, Std INTEGER, Div INTEGER,
    E1 TEXT, E2 TEXT, E3 TEXT, E4 TEXT, E5 TEXT, E6 TEXT, E7 TEXT, E8 TEXT, E9 TEXT, E10 TEXT, E11 TEXT, E12 TEXT, E13 TEXT, E14 TEXT,
    P1 REAL, P2 REAL, P3 REAL, P4 REAL, P5 REAL, P6 REAL, P7 REAL, P8 REAL, P9 REAL, P10 REAL, P11 REAL, P12 REAL, P13 REAL, P14 REAL,
    S1 REAL, S2 REAL, S3 REAL, S4 REAL, S5 REAL, S6 REAL, S7 REAL,
    H1 REAL, H2 REAL, H3 REAL, H4 REAL, H5 REAL, H6 REAL, H7 REAL,
    I1 REAL, I2 REAL, I3 REAL, I4 REAL, I5 REAL, I6 REAL, I7 REAL, I8 REAL, I9 REAL, I10 REAL, I11 REAL);

-- Marks: one row per student, term and subject (EvaluationRepo through Q, GraceMarks, Merge, NoteBank)
CREATE TABLE IF NOT EXISTS eval_result (ID TEXT PRIMARY KEY, StudentID TEXT, YearID INTEGER, Std INTEGER, Div INTEGER,
    Semister INTEGER, SubjectID INTEGER, FE1 INTEGER, FE2 INTEGER, FE3 INTEGER, FE4 INTEGER, FE5 INTEGER, FE6 INTEGER,
    FE7 INTEGER, FE8 INTEGER, SE1 INTEGER, SE2 INTEGER, SE3 INTEGER, FET INTEGER, "SET" INTEGER, TET INTEGER, Cent INTEGER,
    Grd INTEGER, ExMark INTEGER);
CREATE INDEX IF NOT EXISTS eval_result_class ON eval_result (YearID, Std, Div, Semister);
-- Monthly attendance: one row per student (AttendanceRepo, Merge)
CREATE TABLE IF NOT EXISTS presenty_de (PresentyID TEXT PRIMARY KEY, StudentID TEXT, YearID INTEGER, Std INTEGER, Div INTEGER,
    Jun_ REAL, Jul_ REAL, Aug_ REAL, Sep_ REAL, Oct_ REAL, Nov_ REAL, Dec_ REAL, Jan_ REAL, Feb_ REAL, Mar_ REAL, Apr_ REAL,
    May_ REAL, sem1 REAL, total REAL);
-- Descriptive notes: one row per student and term (NoteRepo)
CREATE TABLE IF NOT EXISTS desnotes (NoteID TEXT PRIMARY KEY, StudentID TEXT, YearID INTEGER, Std INTEGER, Div INTEGER,
    Semister INTEGER, s1 TEXT, s2 TEXT, s3 TEXT, s4 TEXT, s5 TEXT, s6 TEXT, s7 TEXT, s8 TEXT, s9 TEXT, s10 TEXT, s11 TEXT,
    s12 TEXT, s13 TEXT);
CREATE TABLE IF NOT EXISTS notebank (ID INTEGER PRIMARY KEY, C1 TEXT UNIQUE, C2 TEXT UNIQUE, C3 TEXT UNIQUE, C4 TEXT UNIQUE,
    C5 TEXT UNIQUE, C6 TEXT UNIQUE, C7 TEXT UNIQUE, C8 TEXT UNIQUE, C9 TEXT UNIQUE, C10 TEXT UNIQUE, C11 TEXT UNIQUE,
    C12 TEXT UNIQUE, C13 TEXT UNIQUE);

-- Note bank (NoteBank): a visible note is unique per class, column, language and text
CREATE TABLE IF NOT EXISTS notes (id INTEGER PRIMARY KEY, std INTEGER, col INTEGER, lang TEXT, sem INTEGER NOT NULL DEFAULT 0,
    text TEXT NOT NULL, text_girl TEXT, builtin INTEGER NOT NULL DEFAULT 0, hidden INTEGER NOT NULL DEFAULT 0,
    improvement INTEGER NOT NULL DEFAULT 0);
CREATE UNIQUE INDEX IF NOT EXISTS notes_once ON notes (std, col, lang, text) WHERE hidden = 0;
CREATE TABLE IF NOT EXISTS usage (note_id INTEGER);
CREATE TABLE IF NOT EXISTS columns (id INTEGER PRIMARY KEY, name_en TEXT, name_mr TEXT);
CREATE TABLE IF NOT EXISTS roster_facts (teacher_id TEXT, key TEXT, source TEXT, value TEXT, updated_at TEXT,
    enrollment_id TEXT, year_tag INTEGER, class_tag INTEGER, div_tag INTEGER, UNIQUE (teacher_id, key, source));

-- Tables Merge compares (config first, then the student tables)
CREATE TABLE IF NOT EXISTS Component (ID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IF NOT EXISTS SubjectTitle (ID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IF NOT EXISTS eval_language (ID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IF NOT EXISTS Year (Title TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Subject (SubjectID INTEGER PRIMARY KEY, SubjectName TEXT);
CREATE TABLE IF NOT EXISTS StandardSubject (Std INTEGER, SubjectID INTEGER, PRIMARY KEY (Std, SubjectID));
CREATE TABLE IF NOT EXISTS YearSetting (YearID INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS SchoolInfo (YearID INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Class (ClassID INTEGER PRIMARY KEY, ClassTeacherID INTEGER, SubjectTeacherID INTEGER);
CREATE TABLE IF NOT EXISTS ExamSubject (ID INTEGER PRIMARY KEY, ExamID INTEGER, MainExamID INTEGER);
CREATE TABLE IF NOT EXISTS Standard (StandardID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IF NOT EXISTS Division (DivisionName TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS std_type_subject (ID INTEGER PRIMARY KEY, Std INTEGER, Language TEXT, SubjectName TEXT,
    ComponentName TEXT, UNIQUE (Std, Language, SubjectName, ComponentName));
CREATE TABLE IF NOT EXISTS Guardian (RowID INTEGER PRIMARY KEY, WardID TEXT);
CREATE TABLE IF NOT EXISTS term_result (TermID INTEGER PRIMARY KEY, StudentID TEXT, Semister INTEGER);
CREATE TABLE IF NOT EXISTS Remark (RowID INTEGER PRIMARY KEY, PupilID TEXT);
CREATE TABLE IF NOT EXISTS Achievement (RowID INTEGER PRIMARY KEY, PupilID TEXT);
CREATE TABLE IF NOT EXISTS Teacher (TeacherID INTEGER PRIMARY KEY, Name TEXT, YearID INTEGER);
CREATE TABLE IF NOT EXISTS Exam (ExamID INTEGER PRIMARY KEY, Name TEXT, YearID INTEGER);
CREATE TABLE IF NOT EXISTS Category (ID INTEGER PRIMARY KEY, CategoryName TEXT);
CREATE TABLE IF NOT EXISTS Term (TermID INTEGER PRIMARY KEY, Std INTEGER, Semister INTEGER);
