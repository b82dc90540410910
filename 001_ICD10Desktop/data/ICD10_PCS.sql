-- ICD10_PCS.db in the layout PcsStore.Migrate makes from the PCS MDB: a small sample of ICD-10-PCS 2023.
-- The build turns this script into ICD10_PCS.db beside the program with sqlite3.
CREATE TABLE icd_schema(table_name TEXT,column_name TEXT,type_name TEXT);
CREATE TABLE [codespcs]([code] TEXT COLLATE NOCASE,[longdes] TEXT COLLATE NOCASE,[chtdes1] TEXT COLLATE NOCASE,[chtdes2] TEXT COLLATE NOCASE,[chtdes3] TEXT COLLATE NOCASE,[section] TEXT COLLATE NOCASE,[bodysystem] TEXT COLLATE NOCASE,[operation] TEXT COLLATE NOCASE,[bodypart] TEXT COLLATE NOCASE,[approach] TEXT COLLATE NOCASE,[device] TEXT COLLATE NOCASE,[qualifer] TEXT COLLATE NOCASE);
CREATE TABLE [Operation2]([operation] TEXT COLLATE NOCASE,[operationtxt] TEXT COLLATE NOCASE);
CREATE TABLE [indexpcs]([Pkey] INTEGER,[Index_Name] TEXT COLLATE NOCASE,[Category] TEXT COLLATE NOCASE,[Category2] TEXT COLLATE NOCASE,[Category3] TEXT COLLATE NOCASE,[Category4] TEXT COLLATE NOCASE,[Category5] TEXT COLLATE NOCASE,[keyquery] TEXT COLLATE NOCASE,
 [Code3] TEXT COLLATE NOCASE,[Code4] TEXT COLLATE NOCASE,[Code5] TEXT COLLATE NOCASE,[Code6] TEXT COLLATE NOCASE,[Code7] TEXT COLLATE NOCASE,
 [Other1] TEXT COLLATE NOCASE,[Other2] TEXT COLLATE NOCASE,[Other3] TEXT COLLATE NOCASE,[Other4] TEXT COLLATE NOCASE,[Other5] TEXT COLLATE NOCASE,[Other6] TEXT COLLATE NOCASE,[Other7] TEXT COLLATE NOCASE);
CREATE TABLE [CodesPcs_Hospital]([code] TEXT COLLATE NOCASE,[dept] TEXT COLLATE NOCASE,[sub_dept] TEXT COLLATE NOCASE,[eng] TEXT COLLATE NOCASE,[engdes] TEXT COLLATE NOCASE);
CREATE TABLE [CodesPcs_Outpatient]([code] TEXT COLLATE NOCASE,[dept] TEXT COLLATE NOCASE,[sub_dept] TEXT COLLATE NOCASE,[eng] TEXT COLLATE NOCASE,[icd9] TEXT COLLATE NOCASE);

INSERT INTO codespcs(code,longdes,chtdes1,section,bodysystem,operation,bodypart,approach,device,qualifer) VALUES
('0016070','Bypass Cerebral Ventricle to Nasopharynx with Autologous Tissue Substitute, Open Approach','腦室至鼻咽繞道術，使用自體組織替代物，開放式','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','0 Open','7 Autologous Tissue Substitute','0 Nasopharynx'),
('0016071','Bypass Cerebral Ventricle to Mastoid Sinus with Autologous Tissue Substitute, Open Approach','腦室至乳突竇繞道術，使用自體組織替代物，開放式','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','0 Open','7 Autologous Tissue Substitute','1 Mastoid Sinus'),
('0016072','Bypass Cerebral Ventricle to Atrium with Autologous Tissue Substitute, Open Approach','腦室至心房繞道術，使用自體組織替代物，開放式','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','0 Open','7 Autologous Tissue Substitute','2 Atrium'),
('00160J0','Bypass Cerebral Ventricle to Nasopharynx with Synthetic Substitute, Open Approach','腦室至鼻咽繞道術，使用合成替代物，開放式','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','0 Open','J Synthetic Substitute','0 Nasopharynx'),
('00160J6','Bypass Cerebral Ventricle to Peritoneal Cavity with Synthetic Substitute, Open Approach','腦室至腹膜腔繞道術，使用合成替代物，開放式','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','0 Open','J Synthetic Substitute','6 Peritoneal Cavity'),
('00163J6','Bypass Cerebral Ventricle to Peritoneal Cavity with Synthetic Substitute, Percutaneous Approach','腦室至腹膜腔繞道術，使用合成替代物，經皮','0 Medical and Surgical','0 Central Nervous System and Cranial Nerves','1 Bypass','6 Cerebral Ventricle','3 Percutaneous','J Synthetic Substitute','6 Peritoneal Cavity'),
('0210093','Bypass Coronary Artery, One Artery from Coronary Artery with Autologous Venous Tissue, Open Approach','冠狀動脈繞道術，一條動脈，自冠狀動脈，使用自體靜脈組織，開放式','0 Medical and Surgical','2 Heart and Great Vessels','1 Bypass','0 Coronary Artery, One Artery','0 Open','9 Autologous Venous Tissue','3 Coronary Artery'),
('021009W','Bypass Coronary Artery, One Artery from Aorta with Autologous Venous Tissue, Open Approach','冠狀動脈繞道術，一條動脈，自主動脈，使用自體靜脈組織，開放式','0 Medical and Surgical','2 Heart and Great Vessels','1 Bypass','0 Coronary Artery, One Artery','0 Open','9 Autologous Venous Tissue','W Aorta'),
('02100Z9','Bypass Coronary Artery, One Artery from Left Internal Mammary, Open Approach','冠狀動脈繞道術，一條動脈，自左內乳動脈，開放式','0 Medical and Surgical','2 Heart and Great Vessels','1 Bypass','0 Coronary Artery, One Artery','0 Open','Z No Device','9 Internal Mammary, Left'),
('021608P','Bypass Right Atrium to Pulmonary Trunk with Zooplastic Tissue, Open Approach','右心房至肺動脈幹繞道術，使用異種組織，開放式','0 Medical and Surgical','2 Heart and Great Vessels','1 Bypass','6 Atrium, Right','0 Open','8 Zooplastic Tissue','P Pulmonary Trunk'),
('02163Z7','Bypass Right Atrium to Left Atrium, Percutaneous Approach','右心房至左心房繞道術，經皮','0 Medical and Surgical','2 Heart and Great Vessels','1 Bypass','6 Atrium, Right','3 Percutaneous','Z No Device','7 Atrium, Left'),
('0UT90ZZ','Resection of Uterus, Open Approach','子宮切除術，開放式','0 Medical and Surgical','U Female Reproductive System','T Resection','9 Uterus','0 Open','Z No Device','Z No Qualifier'),
('0UT94ZZ','Resection of Uterus, Percutaneous Endoscopic Approach','子宮切除術，經皮內視鏡','0 Medical and Surgical','U Female Reproductive System','T Resection','9 Uterus','4 Percutaneous Endoscopic','Z No Device','Z No Qualifier'),
('0UT97ZZ','Resection of Uterus, Via Natural or Artificial Opening','子宮切除術，經自然或人工開口','0 Medical and Surgical','U Female Reproductive System','T Resection','9 Uterus','7 Via Natural or Artificial Opening','Z No Device','Z No Qualifier'),
('0UT9FZZ','Resection of Uterus, Via Natural or Artificial Opening With Percutaneous Endoscopic Assistance','子宮切除術，經自然或人工開口併經皮內視鏡輔助','0 Medical and Surgical','U Female Reproductive System','T Resection','9 Uterus','F Via Natural or Artificial Opening With Percutaneous Endoscopic Assistance','Z No Device','Z No Qualifier'),
('0W9G00Z','Drainage of Peritoneal Cavity with Drainage Device, Open Approach','腹膜腔引流術，使用引流裝置，開放式','0 Medical and Surgical','W Anatomical Regions, General','9 Drainage','G Peritoneal Cavity','0 Open','0 Drainage Device','Z No Qualifier'),
('0W9G30Z','Drainage of Peritoneal Cavity with Drainage Device, Percutaneous Approach','腹膜腔引流術，使用引流裝置，經皮','0 Medical and Surgical','W Anatomical Regions, General','9 Drainage','G Peritoneal Cavity','3 Percutaneous','0 Drainage Device','Z No Qualifier'),
('0W9G3ZX','Drainage of Peritoneal Cavity, Percutaneous Approach, Diagnostic','腹膜腔引流術，經皮，診斷性','0 Medical and Surgical','W Anatomical Regions, General','9 Drainage','G Peritoneal Cavity','3 Percutaneous','Z No Device','X Diagnostic'),
('0W9G3ZZ','Drainage of Peritoneal Cavity, Percutaneous Approach','腹膜腔引流術，經皮','0 Medical and Surgical','W Anatomical Regions, General','9 Drainage','G Peritoneal Cavity','3 Percutaneous','Z No Device','Z No Qualifier');

INSERT INTO Operation2 VALUES
('Bypass','Altering the route of passage of the contents of a tubular body part'),
('Drainage','Taking or letting out fluids and/or gases from a body part'),
('Resection','Cutting out or off, without replacement, all of a body part');

INSERT INTO indexpcs(Pkey,Index_Name,Category,Category2,keyquery,Code4,Code7) VALUES
(1,'Abdominal cavity','use Peritoneal Cavity',NULL,'腹腔',NULL,NULL),
(2,'Abdominohysterectomy','see Resection, Uterus',NULL,'腹式子宮切除術','0UT9',NULL),
(3,'Balloon atrial septostomy (BAS)',NULL,NULL,'心房中隔氣球造口術',NULL,'02163Z7'),
(4,'Bypass','Artery, Coronary','One Artery','冠狀動脈繞道','0210',NULL),
(5,'Bypass','Atrium, Right',NULL,'右心房','0216',NULL),
(6,'Bypass','Cerebral Ventricle',NULL,'腦室分流','0016',NULL),
(7,'Drainage','Peritoneal Cavity',NULL,'腹膜腔引流','0W9G',NULL),
(8,'Hysterectomy','total','see Resection, Uterus','子宮切除','0UT9',NULL),
(9,'Paracentesis','see Drainage, Peritoneal Cavity',NULL,'腹腔穿刺','0W9G',NULL),
(10,'Resection','Uterus',NULL,'子宮切除','0UT9',NULL),
(11,'Shunt creation','see Bypass',NULL,'分流',NULL,NULL),
(12,'Ventriculoperitoneal shunt','see Bypass, Cerebral Ventricle',NULL,'腦室腹膜腔分流','0016',NULL);

INSERT INTO CodesPcs_Hospital VALUES
('0016070','神經外科','腦室手術','Ventriculonasopharyngeal shunt','Bypass Cerebral Ventricle to Nasopharynx with Autologous Tissue Substitute, Open Approach'),
('00160J6','神經外科','腦室手術','Ventriculoperitoneal shunt (V-P shunt)','Bypass Cerebral Ventricle to Peritoneal Cavity with Synthetic Substitute, Open Approach'),
('02100Z9','心臟血管外科','冠狀動脈手術','CABG x1 with LIMA','Bypass Coronary Artery, One Artery from Left Internal Mammary, Open Approach'),
('021009W','心臟血管外科','冠狀動脈手術','CABG x1 with saphenous vein graft','Bypass Coronary Artery, One Artery from Aorta with Autologous Venous Tissue, Open Approach'),
('0UT90ZZ','婦產科','婦科','Total abdominal hysterectomy (TAH)','Resection of Uterus, Open Approach'),
('0UT94ZZ','婦產科','婦科','Laparoscopic total hysterectomy','Resection of Uterus, Percutaneous Endoscopic Approach');

INSERT INTO CodesPcs_Outpatient VALUES
('0W9G3ZZ','一般外科','腹部','Abdominal paracentesis','54.91'),
('0W9G3ZX','一般外科','腹部','Diagnostic abdominal paracentesis','54.91'),
('02163Z7','小兒科','小兒心臟','Balloon atrial septostomy','35.41');

INSERT INTO icd_schema SELECT t.name,c.name,CASE WHEN c.type='INTEGER' THEN 'System.Int32' ELSE 'System.String' END
 FROM sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type='table' AND t.name<>'icd_schema';
CREATE UNIQUE INDEX pcs_code ON codespcs(code);
CREATE INDEX pcs_index_name ON indexpcs(Index_Name);
PRAGMA user_version=1;
