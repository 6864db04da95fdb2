-- The DP (depository) schema read by CommonSegregationshortreporting: run it in the firm's schema
-- <firm>_DP and in SHB_DP (with the Oracle stand-in, each schema is the SQLite file <schema>.db).

CREATE TABLE BTRN (
    BRANCH_CODE            VARCHAR2(10),
    INSTRUMENT_CODE        VARCHAR2(20),
    PRODUCT_CODE           VARCHAR2(10),
    CATEGORY               VARCHAR2(10),
    TRANSACTION_NO         NUMBER(12),
    SETTLEMENT_NO          NUMBER(12),
    SETTLEMENT_TYPE        VARCHAR2(5),
    CM_CODE                VARCHAR2(20),
    BEN_CODE               VARCHAR2(20),
    TRANTYPE               NUMBER(5),
    TRANSACTION_TYPE       VARCHAR2(5),
    QUANTITY               NUMBER(15,3),
    TRANSACTION_DATE       DATE,
    Y_DT_TRANSACTION_DATE  DATE
);

CREATE TABLE BMTD AS SELECT * FROM BTRN WHERE 1 = 0;
CREATE TABLE BSHBTRN AS SELECT * FROM BTRN WHERE 1 = 0;
CREATE TABLE BSHBMTD AS SELECT * FROM BTRN WHERE 1 = 0;

CREATE TABLE BOLTRN AS SELECT * FROM BTRN WHERE 1 = 0;
ALTER TABLE BOLTRN ADD REFERED_SERIAL_NO NUMBER(12);
CREATE TABLE BSHBOLTRN AS SELECT * FROM BOLTRN WHERE 1 = 0;

-- Margin pledges: the quantities pledged, released and invoked of a transaction.
CREATE TABLE BMRG (
    TRANSACTION_NO         NUMBER(12),
    PLEDGEQTY              NUMBER(15,3),
    PLEDGEINVOKEQTY        NUMBER(15,3),
    UNPLEDGEQTY            NUMBER(15,3),
    RELEASEINVOKEQTY       NUMBER(15,3),
    FACTOR                 NUMBER(10,4),
    TRANSACTION_DATE       DATE,
    Y_DT_TRANSACTION_DATE  DATE
);

-- Option contracts: the quantities assigned and exercised of a contract.
CREATE TABLE OPTCONT (
    CONTRACT_NO            NUMBER(12),
    ASSIGNQTY              NUMBER(15,3),
    EXERCISEDQTY           NUMBER(15,3),
    TRANSACTION_DATE       DATE,
    Y_DT_TRANSACTION_DATE  DATE
);
