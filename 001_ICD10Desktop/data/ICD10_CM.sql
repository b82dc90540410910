-- ICD10_CM.db in the layout IcdSql.Migrate makes from ICD10_CM.mdb: a small sample of ICD-10-CM 2023.
-- The build turns this script into ICD10_CM.db beside the program with sqlite3.
CREATE TABLE icd_schema(table_name TEXT,column_name TEXT,type_name TEXT);
CREATE TABLE [ICD10_desc]([code] TEXT COLLATE NOCASE,[Flag] INTEGER,[engdesc] TEXT COLLATE NOCASE,[chtdesc] TEXT COLLATE NOCASE,[CC_MCC] TEXT COLLATE NOCASE,[NewID] INTEGER,[Includes] TEXT COLLATE NOCASE,[Excludes1] TEXT COLLATE NOCASE,[Excludes2] TEXT COLLATE NOCASE,
 [other1] TEXT COLLATE NOCASE,[other2] TEXT COLLATE NOCASE,[other3] TEXT COLLATE NOCASE,[other4] TEXT COLLATE NOCASE,[other5] TEXT COLLATE NOCASE,[other6] TEXT COLLATE NOCASE,[other7] TEXT COLLATE NOCASE,[other8] TEXT COLLATE NOCASE,[other9] TEXT COLLATE NOCASE,[other10] TEXT COLLATE NOCASE,
 [other11] TEXT COLLATE NOCASE,[other12] TEXT COLLATE NOCASE,[other13] TEXT COLLATE NOCASE,[other14] TEXT COLLATE NOCASE,[other15] TEXT COLLATE NOCASE,[other16] TEXT COLLATE NOCASE,[other17] TEXT COLLATE NOCASE,[other18] TEXT COLLATE NOCASE,[other19] TEXT COLLATE NOCASE,[other20] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_idx]([Serial] INTEGER,[ParentID] INTEGER,[Level] INTEGER,[Name] TEXT COLLATE NOCASE,[ICDCode] TEXT COLLATE NOCASE,[Memo] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_eidx]([Serial] INTEGER,[ParentID] INTEGER,[Level] INTEGER,[Name] TEXT COLLATE NOCASE,[ICDCode] TEXT COLLATE NOCASE,[Memo] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_neo]([Pkey] INTEGER,[NAME] TEXT COLLATE NOCASE,[parentname] TEXT COLLATE NOCASE,[Malignant_Primary] TEXT COLLATE NOCASE,[Malignant_Secondary] TEXT COLLATE NOCASE,[Malignant_Ca in situ] TEXT COLLATE NOCASE,[Benign] TEXT COLLATE NOCASE,[Uncertain_Behavior] TEXT COLLATE NOCASE,[Unspecified] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_drug]([Pkey] INTEGER,[Substance] TEXT COLLATE NOCASE,[parentname] TEXT COLLATE NOCASE,[unintentional] TEXT COLLATE NOCASE,[self-harm] TEXT COLLATE NOCASE,[Assault] TEXT COLLATE NOCASE,[Undetermined] TEXT COLLATE NOCASE,[effect] TEXT COLLATE NOCASE,[Underdosing] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_neo_index]([Pkey] INTEGER,[Name] TEXT COLLATE NOCASE);
CREATE TABLE [ICD10_drug_index]([Pkey] INTEGER,[Substance] TEXT COLLATE NOCASE);

INSERT INTO ICD10_desc(code,Flag,engdesc,chtdesc,CC_MCC,Includes,Excludes1,Excludes2,other1) VALUES
('A15',0,'Respiratory tuberculosis','呼吸道結核',NULL,NULL,'congenital tuberculosis (P37.0); nonspecific reaction to test for tuberculosis without active tuberculosis (R76.1-); pulmonary tuberculosis without mention of bacteriological or histological confirmation (A15.-)',NULL,NULL),
('A15.0',1,'Tuberculosis of lung','肺結核','CC','Tuberculous bronchiectasis; Tuberculous fibrosis of lung; Tuberculous pneumonia; Tuberculous pneumothorax',NULL,NULL,NULL),
('A15.4',1,'Tuberculosis of intrathoracic lymph nodes','胸內淋巴結結核','CC','Tuberculosis of hilar lymph nodes; Tuberculosis of mediastinal lymph nodes; Tuberculosis of tracheobronchial lymph nodes',NULL,'tuberculosis specified as primary (A15.7)',NULL),
('A15.9',1,'Respiratory tuberculosis unspecified','呼吸道結核，未明示','CC',NULL,NULL,NULL,NULL),
('E10',0,'Type 1 diabetes mellitus','第一型糖尿病',NULL,'brittle diabetes (mellitus); diabetes (mellitus) due to autoimmune process; idiopathic diabetes (mellitus); juvenile onset diabetes (mellitus); ketosis-prone diabetes (mellitus)','diabetes mellitus due to underlying condition (E08.-); drug or chemical induced diabetes mellitus (E09.-); gestational diabetes (O24.4-); hyperglycemia NOS (R73.9); neonatal diabetes mellitus (P70.2); type 2 diabetes mellitus (E11.-)',NULL,NULL),
('E10.9',1,'Type 1 diabetes mellitus without complications','第一型糖尿病，未伴有併發症',NULL,NULL,NULL,NULL,NULL),
('E11',0,'Type 2 diabetes mellitus','第二型糖尿病',NULL,'diabetes (mellitus) due to insulin secretory defect; diabetes NOS; insulin resistant diabetes (mellitus)','diabetes mellitus due to underlying condition (E08.-); drug or chemical induced diabetes mellitus (E09.-); gestational diabetes (O24.4-); neonatal diabetes mellitus (P70.2); postpancreatectomy diabetes mellitus (E13.-); postprocedural diabetes mellitus (E13.-); secondary diabetes mellitus NEC (E13.-); type 1 diabetes mellitus (E10.-)',NULL,'Use additional code to identify control using: insulin (Z79.4); oral antidiabetic drugs (Z79.84); oral hypoglycemic drugs (Z79.84)'),
('E11.0',0,'Type 2 diabetes mellitus with hyperosmolarity','第二型糖尿病，伴有高滲透壓',NULL,NULL,NULL,NULL,NULL),
('E11.00',1,'Type 2 diabetes mellitus with hyperosmolarity without nonketotic hyperglycemic-hyperosmolar coma (NKHHC)','第二型糖尿病，伴有高滲透壓，未伴有非酮酸性高血糖高滲透壓昏迷','CC',NULL,NULL,NULL,NULL),
('E11.01',1,'Type 2 diabetes mellitus with hyperosmolarity with coma','第二型糖尿病，伴有高滲透壓及昏迷','MCC',NULL,NULL,NULL,NULL),
('E11.1',0,'Type 2 diabetes mellitus with ketoacidosis','第二型糖尿病，伴有酮酸中毒',NULL,NULL,NULL,NULL,NULL),
('E11.10',1,'Type 2 diabetes mellitus with ketoacidosis without coma','第二型糖尿病，伴有酮酸中毒，未伴有昏迷','MCC',NULL,NULL,NULL,NULL),
('E11.11',1,'Type 2 diabetes mellitus with ketoacidosis with coma','第二型糖尿病，伴有酮酸中毒及昏迷','MCC',NULL,NULL,NULL,NULL),
('E11.2',0,'Type 2 diabetes mellitus with kidney complications','第二型糖尿病，伴有腎臟併發症',NULL,NULL,NULL,NULL,NULL),
('E11.21',1,'Type 2 diabetes mellitus with diabetic nephropathy','第二型糖尿病，伴有糖尿病腎病變',NULL,'Type 2 diabetes mellitus with intercapillary glomerulosclerosis; Type 2 diabetes mellitus with intracapillary glomerulonephrosis; Type 2 diabetes mellitus with Kimmelstiel-Wilson disease',NULL,NULL,NULL),
('E11.22',1,'Type 2 diabetes mellitus with diabetic chronic kidney disease','第二型糖尿病，伴有糖尿病慢性腎臟疾病',NULL,NULL,NULL,NULL,'Use additional code to identify stage of chronic kidney disease (N18.1-N18.6)'),
('E11.29',1,'Type 2 diabetes mellitus with other diabetic kidney complication','第二型糖尿病，伴有其他糖尿病腎臟併發症',NULL,'Type 2 diabetes mellitus with renal tubular degeneration',NULL,NULL,NULL),
('E11.4',0,'Type 2 diabetes mellitus with neurological complications','第二型糖尿病，伴有神經學併發症',NULL,NULL,NULL,NULL,NULL),
('E11.44',1,'Type 2 diabetes mellitus with diabetic amyotrophy','第二型糖尿病，伴有糖尿病肌肉萎縮',NULL,NULL,NULL,NULL,NULL),
('E11.6',0,'Type 2 diabetes mellitus with other specified complications','第二型糖尿病，伴有其他特定併發症',NULL,NULL,NULL,NULL,NULL),
('E11.65',1,'Type 2 diabetes mellitus with hyperglycemia','第二型糖尿病，伴有高血糖',NULL,NULL,NULL,NULL,NULL),
('E11.9',1,'Type 2 diabetes mellitus without complications','第二型糖尿病，未伴有併發症',NULL,NULL,NULL,NULL,NULL),
('H40.1',0,'Open-angle glaucoma','隅角開放性青光眼',NULL,NULL,'absolute glaucoma (H44.51-); congenital glaucoma (Q15.0); traumatic glaucoma due to birth injury (P15.3)',NULL,NULL),
('H40.10',0,'Unspecified open-angle glaucoma','隅角開放性青光眼，未明示',NULL,NULL,NULL,NULL,NULL),
('H40.11',0,'Primary open-angle glaucoma','原發性隅角開放性青光眼',NULL,'Chronic simple glaucoma',NULL,NULL,'One of the following 7th characters is to be assigned to code H40.11 to designate the stage of glaucoma: 0 stage unspecified, 1 mild stage, 2 moderate stage, 3 severe stage, 4 indeterminate stage'),
('H40.14',0,'Capsular glaucoma with pseudoexfoliation of lens','晶體假性剝落之囊性青光眼',NULL,NULL,NULL,NULL,NULL),
('H40.141',0,'Capsular glaucoma with pseudoexfoliation of lens, right eye','晶體假性剝落之囊性青光眼，右眼',NULL,NULL,NULL,NULL,NULL),
('H40.1410',1,'Capsular glaucoma with pseudoexfoliation of lens, right eye, stage unspecified','晶體假性剝落之囊性青光眼，右眼，分期未明示',NULL,NULL,NULL,NULL,NULL),
('H40.1411',1,'Capsular glaucoma with pseudoexfoliation of lens, right eye, mild stage','晶體假性剝落之囊性青光眼，右眼，輕度',NULL,NULL,NULL,NULL,NULL),
('H40.142',0,'Capsular glaucoma with pseudoexfoliation of lens, left eye','晶體假性剝落之囊性青光眼，左眼',NULL,NULL,NULL,NULL,NULL),
('H40.1420',1,'Capsular glaucoma with pseudoexfoliation of lens, left eye, stage unspecified','晶體假性剝落之囊性青光眼，左眼，分期未明示',NULL,NULL,NULL,NULL,NULL),
('H40.9',1,'Unspecified glaucoma','青光眼，未明示',NULL,NULL,NULL,NULL,NULL),
('I50.9',1,'Heart failure, unspecified','心臟衰竭，未明示','CC','Biventricular (heart) failure NOS; Cardiac, heart or myocardial failure NOS; Congestive heart disease; Congestive heart failure NOS',NULL,'fluid overload unspecified (E87.70)',NULL),
('J18.9',1,'Pneumonia, unspecified organism','肺炎，未明示病原體','CC',NULL,NULL,'abscess of lung with pneumonia (J85.1); aspiration pneumonia due to anesthesia during labor and delivery (O74.0)',NULL),
('M24.55',0,'Contracture, hip','髖關節攣縮',NULL,NULL,NULL,NULL,NULL),
('M24.551',1,'Contracture, right hip','右側髖關節攣縮',NULL,NULL,NULL,NULL,NULL),
('M24.552',1,'Contracture, left hip','左側髖關節攣縮',NULL,NULL,NULL,NULL,NULL),
('M24.50',1,'Contracture, unspecified joint','關節攣縮，未明示',NULL,NULL,NULL,NULL,NULL),
('N19',1,'Unspecified kidney failure','腎衰竭，未明示',NULL,'Uremia NOS',NULL,NULL,NULL),
('N17.9',1,'Acute kidney failure, unspecified','急性腎衰竭，未明示','CC',NULL,NULL,NULL,NULL),
('R10.10',1,'Upper abdominal pain, unspecified','上腹痛，未明示',NULL,NULL,NULL,NULL,NULL),
('R10.30',1,'Lower abdominal pain, unspecified','下腹痛，未明示',NULL,NULL,NULL,NULL,NULL),
('R10.9',1,'Unspecified abdominal pain','腹痛，未明示',NULL,NULL,NULL,NULL,NULL),
('R52',1,'Pain, unspecified','疼痛，未明示',NULL,'Acute pain NOS; Generalized pain NOS; Pain NOS','acute and chronic pain, not elsewhere classified (G89.-); localized pain, unspecified type - code to pain by site; pain disorders exclusively related to psychological factors (F45.41)',NULL,NULL),
('C17.9',1,'Malignant neoplasm of small intestine, unspecified','小腸惡性腫瘤，未明示',NULL,NULL,NULL,NULL,NULL),
('C18.9',1,'Malignant neoplasm of colon, unspecified','結腸惡性腫瘤，未明示',NULL,'Malignant neoplasm of large intestine NOS',NULL,NULL,NULL),
('C26.0',1,'Malignant neoplasm of intestinal tract, part unspecified','腸道惡性腫瘤，部位未明示',NULL,'Malignant neoplasm of intestine NOS',NULL,NULL,NULL),
('C34.1',0,'Malignant neoplasm of upper lobe, bronchus or lung','上葉、支氣管或肺惡性腫瘤',NULL,NULL,NULL,NULL,NULL),
('C34.10',1,'Malignant neoplasm of upper lobe, unspecified bronchus or lung','上葉、支氣管或肺惡性腫瘤，未明示側性',NULL,NULL,NULL,NULL,NULL),
('C34.11',1,'Malignant neoplasm of upper lobe, right bronchus or lung','右側上葉、支氣管或肺惡性腫瘤',NULL,NULL,NULL,NULL,NULL),
('C34.12',1,'Malignant neoplasm of upper lobe, left bronchus or lung','左側上葉、支氣管或肺惡性腫瘤',NULL,NULL,NULL,NULL,NULL),
('C34.9',0,'Malignant neoplasm of unspecified part of bronchus or lung','支氣管或肺惡性腫瘤，部位未明示',NULL,NULL,NULL,NULL,NULL),
('C34.90',1,'Malignant neoplasm of unspecified part of unspecified bronchus or lung','支氣管或肺惡性腫瘤，部位及側性未明示',NULL,NULL,NULL,NULL,NULL),
('C34.91',1,'Malignant neoplasm of unspecified part of right bronchus or lung','右側支氣管或肺惡性腫瘤，部位未明示',NULL,NULL,NULL,NULL,NULL),
('C34.92',1,'Malignant neoplasm of unspecified part of left bronchus or lung','左側支氣管或肺惡性腫瘤，部位未明示',NULL,NULL,NULL,NULL,NULL),
('C78.0',0,'Secondary malignant neoplasm of lung','肺續發性惡性腫瘤',NULL,NULL,NULL,NULL,NULL),
('C78.00',1,'Secondary malignant neoplasm of unspecified lung','肺續發性惡性腫瘤，未明示側性','CC',NULL,NULL,NULL,NULL),
('C78.01',1,'Secondary malignant neoplasm of right lung','右側肺續發性惡性腫瘤','CC',NULL,NULL,NULL,NULL),
('C78.02',1,'Secondary malignant neoplasm of left lung','左側肺續發性惡性腫瘤','CC',NULL,NULL,NULL,NULL),
('C78.4',1,'Secondary malignant neoplasm of small intestine','小腸續發性惡性腫瘤','CC',NULL,NULL,NULL,NULL),
('C78.5',1,'Secondary malignant neoplasm of large intestine and rectum','大腸及直腸續發性惡性腫瘤','CC',NULL,NULL,NULL,NULL),
('C78.80',1,'Secondary malignant neoplasm of unspecified digestive organ','消化器官續發性惡性腫瘤，未明示','CC',NULL,NULL,NULL,NULL),
('D12.6',1,'Benign neoplasm of colon, unspecified','結腸良性腫瘤，未明示',NULL,'Adenomatosis of colon; Large intestine NOS; Polyposis (hereditary) of colon',NULL,NULL,NULL),
('D13.30',1,'Benign neoplasm of unspecified part of small intestine','小腸良性腫瘤，部位未明示',NULL,NULL,NULL,NULL,NULL),
('D14.3',0,'Benign neoplasm of bronchus and lung','支氣管及肺良性腫瘤',NULL,NULL,NULL,NULL,NULL),
('D14.30',1,'Benign neoplasm of unspecified bronchus and lung','支氣管及肺良性腫瘤，未明示側性',NULL,NULL,NULL,NULL,NULL),
('D38.1',1,'Neoplasm of uncertain behavior of trachea, bronchus and lung','氣管、支氣管及肺性態未明腫瘤',NULL,NULL,NULL,NULL,NULL),
('D49.0',1,'Neoplasm of unspecified behavior of digestive system','消化系統未明示性態腫瘤',NULL,NULL,NULL,NULL,NULL),
('D49.1',1,'Neoplasm of unspecified behavior of respiratory system','呼吸系統未明示性態腫瘤',NULL,NULL,NULL,NULL,NULL),
('T38.3X1',0,'Poisoning by insulin and oral hypoglycemic [antidiabetic] drugs, accidental (unintentional)','胰島素及口服降血糖藥物中毒，意外',NULL,NULL,NULL,NULL,NULL),
('T38.3X1A',1,'Poisoning by insulin and oral hypoglycemic [antidiabetic] drugs, accidental (unintentional), initial encounter','胰島素及口服降血糖藥物中毒，意外，初期照護','CC',NULL,NULL,NULL,NULL),
('T38.3X5',0,'Adverse effect of insulin and oral hypoglycemic [antidiabetic] drugs','胰島素及口服降血糖藥物之不良反應',NULL,NULL,NULL,NULL,NULL),
('T38.3X5A',1,'Adverse effect of insulin and oral hypoglycemic [antidiabetic] drugs, initial encounter','胰島素及口服降血糖藥物之不良反應，初期照護',NULL,NULL,NULL,NULL,NULL),
('T39.1X1',0,'Poisoning by 4-Aminophenol derivatives, accidental (unintentional)','4-胺基酚衍生物中毒，意外',NULL,NULL,NULL,NULL,NULL),
('T39.1X1A',1,'Poisoning by 4-Aminophenol derivatives, accidental (unintentional), initial encounter','4-胺基酚衍生物中毒，意外，初期照護','CC',NULL,NULL,NULL,NULL),
('T39.1X1D',1,'Poisoning by 4-Aminophenol derivatives, accidental (unintentional), subsequent encounter','4-胺基酚衍生物中毒，意外，後續照護',NULL,NULL,NULL,NULL,NULL),
('T39.1X1S',1,'Poisoning by 4-Aminophenol derivatives, accidental (unintentional), sequela','4-胺基酚衍生物中毒，意外，後遺症',NULL,NULL,NULL,NULL,NULL),
('T39.1X2',0,'Poisoning by 4-Aminophenol derivatives, intentional self-harm','4-胺基酚衍生物中毒，蓄意自傷',NULL,NULL,NULL,NULL,NULL),
('T39.1X2A',1,'Poisoning by 4-Aminophenol derivatives, intentional self-harm, initial encounter','4-胺基酚衍生物中毒，蓄意自傷，初期照護','CC',NULL,NULL,NULL,NULL),
('T39.1X5',0,'Adverse effect of 4-Aminophenol derivatives','4-胺基酚衍生物之不良反應',NULL,NULL,NULL,NULL,NULL),
('T39.1X5A',1,'Adverse effect of 4-Aminophenol derivatives, initial encounter','4-胺基酚衍生物之不良反應，初期照護',NULL,NULL,NULL,NULL,NULL),
('T51.0X1',0,'Toxic effect of ethanol, accidental (unintentional)','乙醇之毒性作用，意外',NULL,NULL,NULL,NULL,NULL),
('T51.0X1A',1,'Toxic effect of ethanol, accidental (unintentional), initial encounter','乙醇之毒性作用，意外，初期照護',NULL,NULL,NULL,NULL,NULL),
('T51.1X1',0,'Toxic effect of methanol, accidental (unintentional)','甲醇之毒性作用，意外',NULL,NULL,NULL,NULL,NULL),
('T51.1X1A',1,'Toxic effect of methanol, accidental (unintentional), initial encounter','甲醇之毒性作用，意外，初期照護','CC',NULL,NULL,NULL,NULL),
('T51.91',0,'Toxic effect of unspecified alcohol, accidental (unintentional)','酒精之毒性作用，未明示，意外',NULL,NULL,NULL,NULL,NULL),
('T51.91XA',1,'Toxic effect of unspecified alcohol, accidental (unintentional), initial encounter','酒精之毒性作用，未明示，意外，初期照護',NULL,NULL,NULL,NULL,NULL),
('V95.9',0,'Unspecified aircraft accident injuring occupant','航空器事故傷及乘員，未明示',NULL,NULL,NULL,NULL,NULL),
('V95.9XXA',1,'Unspecified aircraft accident injuring occupant, initial encounter','航空器事故傷及乘員，未明示，初期照護',NULL,NULL,NULL,NULL,NULL),
('V95.9XXD',1,'Unspecified aircraft accident injuring occupant, subsequent encounter','航空器事故傷及乘員，未明示，後續照護',NULL,NULL,NULL,NULL,NULL),
('V49.9',0,'Car occupant (driver) (passenger) injured in unspecified traffic accident','汽車乘員於未明示交通事故中受傷',NULL,NULL,NULL,NULL,NULL),
('V49.9XXA',1,'Car occupant (driver) (passenger) injured in unspecified traffic accident, initial encounter','汽車乘員於未明示交通事故中受傷，初期照護',NULL,NULL,NULL,NULL,NULL),
('V99',0,'Unspecified transport accident','未明示之運輸事故',NULL,NULL,NULL,NULL,NULL),
('V99.XXXA',1,'Unspecified transport accident, initial encounter','未明示之運輸事故，初期照護',NULL,NULL,NULL,NULL,NULL),
('W06',0,'Fall from bed','自床上跌落',NULL,NULL,NULL,NULL,NULL),
('W06.XXXA',1,'Fall from bed, initial encounter','自床上跌落，初期照護',NULL,NULL,NULL,NULL,NULL),
('W10.9',0,'Fall (on) (from) unspecified stairs and steps','自未明示之樓梯及台階跌落',NULL,NULL,NULL,NULL,NULL),
('W10.9XXA',1,'Fall (on) (from) unspecified stairs and steps, initial encounter','自未明示之樓梯及台階跌落，初期照護',NULL,NULL,NULL,NULL,NULL),
('W19',0,'Unspecified fall','跌倒，未明示',NULL,'Accidental fall NOS',NULL,NULL,NULL),
('W19.XXXA',1,'Unspecified fall, initial encounter','跌倒，未明示，初期照護',NULL,NULL,NULL,NULL,NULL),
('X58',0,'Exposure to other specified factors','暴露於其他特定因素',NULL,'Accident NOS; Exposure NOS',NULL,NULL,NULL),
('X58.XXXA',1,'Exposure to other specified factors, initial encounter','暴露於其他特定因素，初期照護',NULL,NULL,NULL,NULL,NULL);

INSERT INTO ICD10_idx VALUES
(1,0,0,'Contraction(s), contracture, contracted',NULL,NULL),
(2,1,1,'joint (abduction) (acquired) (adduction) (flexion) (rotation)','M24.50',NULL),
(3,2,2,'hip','M24.55-',NULL),
(10,0,0,'Diabetes, diabetic (mellitus) (sugar)','E11.9',NULL),
(11,10,1,'type 1','E10.9',NULL),
(12,10,1,'type 2','E11.9',NULL),
(13,10,1,'with',NULL,NULL),
(14,13,2,'amyotrophy','E11.44',NULL),
(15,13,2,'hyperglycemia','E11.65',NULL),
(16,13,2,'hyperosmolarity','E11.00',NULL),
(17,16,3,'with coma','E11.01',NULL),
(18,13,2,'ketoacidosis','E11.10',NULL),
(19,18,3,'with coma','E11.11',NULL),
(20,13,2,'kidney complications NEC','E11.29',NULL),
(21,20,3,'chronic kidney disease','E11.22','Use additional code for stage of chronic kidney disease'),
(22,20,3,'nephropathy','E11.21',NULL),
(30,0,0,'Failure, failed',NULL,NULL),
(31,30,1,'heart (acute) (senile) (sudden)','I50.9',NULL),
(32,30,1,'renal','N19',NULL),
(33,32,2,'acute','N17.9',NULL),
(40,0,0,'Glaucoma','H40.9',NULL),
(41,40,1,'capsular (with pseudoexfoliation of lens)—see Glaucoma, open angle, primary, capsular',NULL,NULL),
(42,40,1,'open angle','H40.10',NULL),
(43,42,2,'primary','H40.11-',NULL),
(44,43,3,'capsular (with pseudoexfoliation of lens)','H40.14-',NULL),
(50,0,0,'Pain(s) (see also Painful)','R52',NULL),
(51,50,1,'abdominal','R10.9',NULL),
(52,51,2,'lower','R10.30',NULL),
(53,51,2,'upper','R10.10',NULL),
(60,0,0,'Pneumonia (acute) (double) (migratory) (purulent) (septic) (unresolved)','J18.9',NULL),
(70,0,0,'Tuberculosis, tubercular, tuberculous (calcification) (calcified) (caseous) (degeneration) (necrosis)','A15.9',NULL),
(71,70,1,'lung—see Tuberculosis, pulmonary',NULL,NULL),
(72,70,1,'pulmonary (cavitated) (fibrotic) (infiltrative) (nodular)','A15.0',NULL),
(73,70,1,'respiratory NEC','A15.9',NULL);

INSERT INTO ICD10_eidx VALUES
(1,0,0,'Accident (to)','X58',NULL),
(2,1,1,'aircraft (in transit) (powered)—see also Accident, transport, aircraft',NULL,NULL),
(3,1,1,'transport (involving injury to)','V99',NULL),
(4,3,2,'aircraft (occupant)','V95.9-',NULL),
(5,3,2,'car occupant','V49.9-',NULL),
(10,0,0,'Fall, falling (accidental)','W19',NULL),
(11,10,1,'from, off, out of',NULL,NULL),
(12,11,2,'bed','W06',NULL),
(13,11,2,'stairs, steps','W10.9',NULL);

INSERT INTO ICD10_neo VALUES
(1,'Breast (connective tissue) (glandular tissue) (soft parts)',NULL,'C50.91-','C79.81','D05.9-','D24.-','D48.6-','D49.3'),
(2,'Intestine, intestinal',NULL,'C26.0','C78.80','D01.40','D13.9','D37.8','D49.0'),
(3,'large','Intestine, intestinal','C18.9','C78.5','D01.0','D12.6','D37.4','D49.0'),
(4,'small','Intestine, intestinal','C17.9','C78.4','D01.40','D13.30','D37.2','D49.0'),
(5,'Lung',NULL,'C34.9-','C78.0-','D02.2-','D14.3-','D38.1','D49.1'),
(6,'lower lobe','Lung','C34.3-','C78.0-','D02.2-','D14.3-','D38.1','D49.1'),
(7,'upper lobe','Lung','C34.1-','C78.0-','D02.2-','D14.3-','D38.1','D49.1');

INSERT INTO ICD10_drug VALUES
(1,'Acetaminophen',NULL,'T39.1X1','T39.1X2','T39.1X3','T39.1X4','T39.1X5','T39.1X6'),
(2,'Alcohol',NULL,'T51.91','T51.92','T51.93','T51.94','--','--'),
(3,'ethyl','Alcohol','T51.0X1','T51.0X2','T51.0X3','T51.0X4','--','--'),
(4,'methyl','Alcohol','T51.1X1','T51.1X2','T51.1X3','T51.1X4','--','--'),
(5,'Insulin (amorphous) (globin) (isophane) (Lente) (NPH) (Semilente) (Ultralente)',NULL,'T38.3X1','T38.3X2','T38.3X3','T38.3X4','T38.3X5','T38.3X6');

INSERT INTO ICD10_neo_index SELECT Pkey,NAME FROM ICD10_neo WHERE parentname IS NULL;
INSERT INTO ICD10_drug_index SELECT Pkey,Substance FROM ICD10_drug WHERE parentname IS NULL;

INSERT INTO icd_schema SELECT t.name,c.name,CASE WHEN c.name='Flag' THEN 'System.Boolean' WHEN c.name='NewID' THEN 'System.Int16' WHEN c.type='INTEGER' THEN 'System.Int32' ELSE 'System.String' END
 FROM sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type='table' AND t.name LIKE 'ICD10\_%' ESCAPE '\';
CREATE INDEX [ix_ICD10_desc_code] ON [ICD10_desc]([code]);
CREATE INDEX [ix_ICD10_idx_Serial] ON [ICD10_idx]([Serial]);
CREATE INDEX [ix_ICD10_idx_ParentID] ON [ICD10_idx]([ParentID]);
CREATE INDEX [ix_ICD10_idx_ICDCode] ON [ICD10_idx]([ICDCode]);
CREATE INDEX [ix_ICD10_eidx_Serial] ON [ICD10_eidx]([Serial]);
CREATE INDEX [ix_ICD10_eidx_ParentID] ON [ICD10_eidx]([ParentID]);
CREATE INDEX [ix_ICD10_neo_parentname] ON [ICD10_neo]([parentname]);
CREATE INDEX [ix_ICD10_drug_parentname] ON [ICD10_drug]([parentname]);
CREATE TABLE icd_history AS SELECT *,CAST(NULL AS TEXT) archived_at FROM ICD10_desc WHERE 0;
PRAGMA user_version=1;
