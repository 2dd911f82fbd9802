-- The database of ws_salesmanager_outstanding.exe: its user, the tables and the function its queries use.
-- Load it as MariaDB's root: mysql < src/schema.sql (it keeps what is already there).
CREATE DATABASE IF NOT EXISTS labdb;
CREATE USER IF NOT EXISTS 'labuser'@'127.0.0.1' IDENTIFIED BY 'labpass';
GRANT ALL ON labdb.* TO 'labuser'@'127.0.0.1';
USE labdb;

CREATE TABLE IF NOT EXISTS f_panel_master (
  Panel_ID INT PRIMARY KEY,
  Company_Name VARCHAR(100) NOT NULL,
  InvoiceTo INT NOT NULL,
  Payment_Mode VARCHAR(20) NOT NULL,
  SalesManagerID INT
);

CREATE TABLE IF NOT EXISTS employee_master (
  Employee_ID INT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Email VARCHAR(100),
  IsSalesTeamMember TINYINT NOT NULL DEFAULT 0
);

-- one bill: NetAmount billed to the panel, AmountPaid received against it
CREATE TABLE IF NOT EXISTS f_ledgertransaction (
  LedgerTransactionNo VARCHAR(30) PRIMARY KEY,
  Date DATETIME NOT NULL,
  Panel_ID INT,
  NetAmount DECIMAL(15,2) NOT NULL DEFAULT 0,
  AmountPaid DECIMAL(15,2) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Whatsapp_record (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(30) NOT NULL,
  Test_ID INT NOT NULL,
  TestName VARCHAR(100),
  PName VARCHAR(100),
  Mobile VARCHAR(20) NOT NULL,
  isHeader TINYINT NOT NULL DEFAULT 1,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  isSent TINYINT NOT NULL DEFAULT 0,
  ErrorCount INT NOT NULL DEFAULT 0,
  dtSent DATETIME
);

CREATE TABLE IF NOT EXISTS email_record_salesmanager (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  SalesManagerID INT NOT NULL,
  NAME VARCHAR(100),
  EmailID VARCHAR(100),
  EntryDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  IsEmailSend TINYINT NOT NULL DEFAULT 0,
  UpdateDate DATETIME
);

-- what the panels invoiced to pInvoiceTo were billed, less what was received against those bills
CREATE OR REPLACE FUNCTION get_pcc_outstanding(pInvoiceTo INT) RETURNS DECIMAL(15,2) READS SQL DATA
  RETURN (SELECT IFNULL(SUM(lt.NetAmount - lt.AmountPaid), 0) FROM f_ledgertransaction lt
          INNER JOIN f_panel_master pm ON pm.Panel_ID = lt.Panel_ID WHERE pm.InvoiceTo = pInvoiceTo);
