-- Tables and procedures that the three workers read and write (MariaDB).

CREATE TABLE IF NOT EXISTS Centre_Master (
  CentreID varchar(20) PRIMARY KEY,
  ICMR_UserID varchar(100),
  ICMR_Password varchar(100)
);

CREATE TABLE IF NOT EXISTS f_ledgertransaction (
  Ledgertransactionno varchar(50) PRIMARY KEY,
  CentreID varchar(20)
);

CREATE TABLE IF NOT EXISTS covid19 (
  id int AUTO_INCREMENT PRIMARY KEY,
  LedgertransactionID varchar(50),
  isActive int DEFAULT 1,
  LimsStatus int DEFAULT 0,
  isSync int DEFAULT 0,
  response varchar(100),
  aadhar_number text,
  aarogya_setu_app_downloaded text,
  address text,
  adenovirus text,
  age text,
  age_in text,
  are_you_healthcare_worker text,
  confirmed_patient_name_if_contact_made text,
  contact_number text,
  contact_number_belongs_to text,
  contact_with_lab_confirmed_patient text,
  covid19_result_egene text,
  ct_value_orf1b text,
  ct_value_rdrp text,
  ct_value_screening text,
  date_of_arrival_in_india text,
  date_of_onset_of_symptoms text,
  district text,
  district_code text,
  doctor_mobile text,
  doctor_name text,
  email text,
  final_result_of_sample text,
  final_status text,
  gender text,
  h_metapneumovirus text,
  hospital_district text,
  hospital_name text,
  hospital_state text,
  hospitalization_date text,
  hospitalized text,
  inf_a text,
  inf_b text,
  nationality text,
  orf1b_confirmatory text,
  other_test_conducted text,
  other_underlying_medical_conditions text,
  passport_number text,
  patient_category text,
  patient_id text,
  patient_name text,
  pincode text,
  pinf text,
  quarantined text,
  quarantined_where text,
  rdrp_confirmatory text,
  remarks text,
  result_of_other_test text,
  rhinovirus text,
  ri_ili text,
  ri_sari text,
  rsv text,
  sample_cdate text,
  sample_id text,
  sample_rdate text,
  sample_tdate text,
  sample_type text,
  srf_id text,
  state text,
  state_code text,
  status text,
  testing_kit_used text,
  travel_history text,
  travel_to_foreign_country text,
  village_town text,
  others_patients_category text,
  underlying_medical_condition text,
  symptoms text
);

CREATE TABLE IF NOT EXISTS LabReportPrint_Queue (
  id int AUTO_INCREMENT PRIMARY KEY,
  ledgertransactionno varchar(50),
  Folder varchar(100),
  File varchar(100),
  isPrint int DEFAULT 0
);

CREATE OR REPLACE PROCEDURE sp_LabReportQueue()
  SELECT id, ledgertransactionno, Folder, File FROM LabReportPrint_Queue WHERE isPrint = 0;

CREATE TABLE IF NOT EXISTS email_record_patient (
  id int AUTO_INCREMENT PRIMARY KEY,
  EmailID varchar(100),
  Test_ID varchar(100),
  MailedTo varchar(50),
  isSend int DEFAULT 0,
  dtSent datetime
);

CREATE OR REPLACE PROCEDURE insert_email_auto()
  SELECT * FROM email_record_patient WHERE isSend = 0;

CREATE TABLE IF NOT EXISTS email_template_master (
  TYPE varchar(50),
  CallFor varchar(50),
  template text
);
