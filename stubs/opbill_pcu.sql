-- Stand-in for the health centre system's MySQL database that schema 2 (Program_id "2") reads:
-- only the tables and columns that ExportData's queries name, with plain types and no rows.
-- Loading it again drops and recreates the database.
DROP DATABASE IF EXISTS opbill_pcu;
CREATE DATABASE opbill_pcu CHARACTER SET utf8mb4;
USE opbill_pcu;

CREATE TABLE visit (pcucode VARCHAR(5), visitno INT, visitdate DATE, timestart TIME, timeend TIME, pcucodeperson VARCHAR(5), pid INT);
CREATE TABLE visitdrug (pcucode VARCHAR(5), visitno INT, drugcode VARCHAR(10), unit INT, realprice DECIMAL(10,2),
  noclaimprice DECIMAL(10,2), dose VARCHAR(200), doctor1 VARCHAR(20));
CREATE TABLE cdrug (drugcode VARCHAR(10), drugname VARCHAR(200), drugtype VARCHAR(2), drugtypesub VARCHAR(1), pack VARCHAR(50));
CREATE TABLE person (pcucodeperson VARCHAR(5), pid INT, idcard VARCHAR(13), prename VARCHAR(3), fname VARCHAR(100),
  lname VARCHAR(100), hosmain VARCHAR(5), rightcode VARCHAR(2));
CREATE TABLE cright (rightcode VARCHAR(2));
CREATE TABLE ctitle (titlecode VARCHAR(3), titlename VARCHAR(25));
CREATE TABLE user (username VARCHAR(20), licenseno VARCHAR(20), noofoccupation VARCHAR(20), idcard VARCHAR(13), officertype VARCHAR(2));
CREATE TABLE visitdiag (visitno INT, diagcode VARCHAR(9), dxtype VARCHAR(2), appointdate DATE, doctordiag VARCHAR(20));
CREATE TABLE cdisease (mapdisease VARCHAR(9), diseasename VARCHAR(200));
CREATE TABLE sysdrugdose (drugcode VARCHAR(10), doseno INT, dosedescription VARCHAR(200));
