-- Stand-in for the hospital system's MySQL database that schema 0/1 (Program_id "0" and "1")
-- reads: only the tables and columns that ExportData's queries name, with plain types and no
-- rows. Loading it again drops and recreates the database.
DROP DATABASE IF EXISTS opbill_hos;
CREATE DATABASE opbill_hos CHARACTER SET utf8mb4;
USE opbill_hos;

CREATE TABLE ovst (vn VARCHAR(13), hn VARCHAR(9), vstdate DATE, vsttime TIME, hospmain VARCHAR(5), pttype VARCHAR(2));
CREATE TABLE opitemrece (vn VARCHAR(13), icode VARCHAR(7), qty INT, unitprice DECIMAL(10,2), sum_price DECIMAL(10,2),
  paidst VARCHAR(2), income VARCHAR(2), rxtime TIME, drugusage VARCHAR(7), sp_use VARCHAR(7));
CREATE TABLE s_drugitems (icode VARCHAR(7), name VARCHAR(200), dosageform VARCHAR(50), strength VARCHAR(50), units VARCHAR(50));
CREATE TABLE drugitems (icode VARCHAR(7), sks_product_category_id VARCHAR(2), tpu_code_list VARCHAR(50));
CREATE TABLE nondrugitems (icode VARCHAR(7), sks_product_category_id VARCHAR(2), icd9cm VARCHAR(10));
CREATE TABLE patient (hn VARCHAR(9), cid VARCHAR(13), pname VARCHAR(25), fname VARCHAR(100), lname VARCHAR(100));
CREATE TABLE pttype (pttype VARCHAR(2));
CREATE TABLE income (income VARCHAR(2), group2 INT);
CREATE TABLE vn_stat (vn VARCHAR(13), dx_doctor VARCHAR(7), pdx VARCHAR(9));
CREATE TABLE doctor (code VARCHAR(7), licenseno VARCHAR(20), cid VARCHAR(13), position_id INT);
CREATE TABLE service_time (vn VARCHAR(13), service6 TIME, service7 TIME, service19 TIME, last_send_time DATETIME);
CREATE TABLE drugusage (drugusage VARCHAR(7), name1 VARCHAR(100), name2 VARCHAR(100), name3 VARCHAR(100));
CREATE TABLE sp_use (sp_use VARCHAR(7), name1 VARCHAR(100), name2 VARCHAR(100), name3 VARCHAR(100));
CREATE TABLE er_regist_oper (vn VARCHAR(13), er_oper_code INT);
CREATE TABLE er_oper_code (er_oper_code INT, name VARCHAR(200), icode VARCHAR(7), icd9cm VARCHAR(10));
CREATE TABLE doctor_operation (vn VARCHAR(13), er_oper_code INT, er_oper_code_area_id INT, icd9 VARCHAR(10));
CREATE TABLE er_oper_code_area (er_oper_code_area_id INT, icd10tm_operation_code VARCHAR(10));
CREATE TABLE icd10tm_operation (icd10tm_operation_code VARCHAR(10));
CREATE TABLE oapp (vn VARCHAR(13), hn VARCHAR(9), vstdate DATE, nextdate DATE, clinic VARCHAR(3));
CREATE TABLE clinic (clinic VARCHAR(3), chronic CHAR(1));
CREATE TABLE referout (vn VARCHAR(13));
CREATE TABLE icd101 (code VARCHAR(9), name VARCHAR(200));
