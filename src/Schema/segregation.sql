-- The tables the segregation jobs read and write, in their plainest form.
-- Run once on a new database; segregation_dp.sql makes the DP schemas (<firm>_DP, SHB_DP).

CREATE TABLE SETUPPARAMETERS (
    FIRMNUMBER      VARCHAR2(10),
    MODULENO        NUMBER(5),
    PARAMETERTYPE   NUMBER(5),
    TENANTUNICODE   VARCHAR2(20)
);

CREATE TABLE USERIMPORTFILESSTAT (
    JOBNO            VARCHAR2(20),
    FIRMNUMBER       VARCHAR2(10),
    PROCESSDATE      DATE,
    PROCESSNAME      VARCHAR2(100),
    FILENAME         VARCHAR2(500),
    USERID           VARCHAR2(50),
    IPADDRESS        VARCHAR2(50),
    STATUS           NUMBER(5),
    TOTALRECORDS     NUMBER(12),
    PROCESSEDRECORDS NUMBER(12),
    FILESIZE         NUMBER(15),
    FILETIME         DATE,
    REJECTEDRECORDS  NUMBER(12),
    AMOUNT           NUMBER(18,2)
);

-- Segregationexport adds the path of each file it writes to this table's rows.
CREATE TABLE LAP_PARAMS (
    SORT29    NUMBER(5),
    FILEPATH  VARCHAR2(500)
);

-- bod_Segregationexport adds the path of each file it writes to this table's rows.
CREATE TABLE EXPORTFILELIST (
    EXFILENAME  VARCHAR2(500)
);

CREATE TABLE TBLENTITIES (
    ENTITIES_FLD_FIRMNUMBER  VARCHAR2(500)
);

CREATE TABLE NPASSET1 (
    FIRMNUMBER    VARCHAR2(10),
    ACCTNO        VARCHAR2(30),
    OUTLETNUMBER  VARCHAR2(10),
    ITEMCODE      VARCHAR2(30),
    ASSETCODE     VARCHAR2(30),
    EXECDATE      DATE,
    EXECDATE1     DATE,
    ENTRYDATE     DATE,
    NETRECONAMT   NUMBER(18,2),
    ENTRYTIME     DATE,
    EXECTIME      VARCHAR2(10),
    ENTRYUSERID   VARCHAR2(20),
    ITEMNO        VARCHAR2(10)
);

CREATE TABLE FIRM_FILESETTING (
    FILESTRUCTURE_ID              NUMBER(10),
    FIRM_NUMBER                   VARCHAR2(10),
    FILETYPENO                    VARCHAR2(5),
    FILEGENERATIONORDER           NUMBER(5),
    ACCOUNTGROUP1                 VARCHAR2(30),
    ACCOUNTGROUP1STATUS           VARCHAR2(10),
    ACCOUNTGROUP2                 VARCHAR2(30),
    ACCOUNTGROUP2STATUS           VARCHAR2(10),
    ACCOUNTGROUP3                 VARCHAR2(30),
    ACCOUNTGROUP3STATUS           VARCHAR2(10),
    ACCOUNTGROUP2FROM             VARCHAR2(30),
    ACCOUNTGROUP2TO               VARCHAR2(30),
    CONDITION                     VARCHAR2(100),
    USERDEFINEDFILENAME           VARCHAR2(100),
    USERDEFINEDFILENAMEEXTENSION  VARCHAR2(10),
    FILENAMEDISPLAY               VARCHAR2(100),
    HEADERMANDATORY               NUMBER(1),
    FOOTERMANDATORY               NUMBER(1),
    RECORDTYPE                    VARCHAR2(10),
    HEADERNO                      NUMBER(5),
    HEADERVALUE                   VARCHAR2(100),
    FILESEQUENCENO                NUMBER(5),
    DELIMITER1                    VARCHAR2(5),
    FILECOLUMNNAME                VARCHAR2(50),
    DATABASECOLUMN                VARCHAR2(50),
    DATAVALUETYPE                 VARCHAR2(20),
    DATAFIELDLENGTH               NUMBER(5),
    DATASTARTPOSITION             NUMBER(5),
    DATAENDPOSITION               NUMBER(5),
    DATAFIELDALIGNMENT            VARCHAR2(10),
    DATAFIELDFORMAT               VARCHAR2(30),
    DATAFIELDPAD                  VARCHAR2(5),
    DELIMITER2                    VARCHAR2(5),
    FIELDFROMDATE                 DATE,
    FIELDFROMDATEFORMAT           VARCHAR2(20),
    FIELDTODATE                   DATE,
    FIELDTODATEFORMAT             VARCHAR2(20),
    DELIMITER3                    VARCHAR2(5),
    FOOTERNO                      NUMBER(5),
    FOOTERVALUE                   VARCHAR2(100),
    FILENAMES                     VARCHAR2(500)
);

-- ExchangeCollateral: the collateral a firm's branches hold with an exchange, by type (CASH, BG, FD).
CREATE TABLE EXCHANGECOLLATERAL (
    FIRMNUMBER       VARCHAR2(10),
    BRANCH_CODE      VARCHAR2(10),
    TRANSACTIONDATE  DATE,
    EXCHANGE         VARCHAR2(10),
    SEGMENT          VARCHAR2(10),
    COLLATERALTYPE   VARCHAR2(10),
    AMOUNT           NUMBER(18,2)
);

-- Intradayallocation_receipt: receipts of clients; REMISSIER and MARGINACCOUNT are 0 or 1.
CREATE TABLE INTRADAYRECEIPT (
    FIRMNUMBER     VARCHAR2(10),
    FINANCIALYEAR  NUMBER(4),
    BRANCH_CODE    VARCHAR2(10),
    CLIENTCODE     VARCHAR2(20),
    RECEIPTDATE    DATE,
    AMOUNT         NUMBER(18,2),
    REMISSIER      NUMBER(1),
    MARGINACCOUNT  NUMBER(1)
);
