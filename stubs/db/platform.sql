-- Stand-in of the K3 Cloud platform: its tables that the plug-ins read (only the columns they use), and its key sequence.
CREATE SEQUENCE K3_SEQ START 100001;

CREATE TABLE T_ORG_ORGANIZATIONS (FORGID bigint PRIMARY KEY);
INSERT INTO T_ORG_ORGANIZATIONS VALUES (1);

-- system parameters of the parameter forms, a row per key
CREATE TABLE T_BAS_SYSPARAMETER (FORGID bigint, FACCTBOOKID bigint DEFAULT 0, FUSERID bigint DEFAULT 0, FPARAMETEROBJID varchar(100), FKEY varchar(100), FVALUE varchar(2000));

-- users (FUSERTYPE 1: the business users; FTYPE '' with FLINKOBJECT 0 is the administrator), suppliers and the supplier portal's users
CREATE TABLE T_SEC_USER (FUSERID bigint PRIMARY KEY, FUSERTYPE varchar(10), FTYPE varchar(10), FLINKOBJECT bigint);
CREATE TABLE T_BD_SUPPLIER (FSUPPLIERID bigint PRIMARY KEY, FMASTERID bigint, FUSEORGID bigint);
CREATE TABLE T_SCP_USERDATA (FUSERID bigint, FSUPPLIERID bigint);
CREATE TABLE T_UN_PICKCONDITION (FID bigint PRIMARY KEY, FSCHEMAID varchar(100), FFORMID varchar(100), FFILTERSTRING varchar(2000));
CREATE TABLE T_BD_SERIALMASTER (FSERIALID bigint PRIMARY KEY, FNUMBER varchar(255), FMATERIALID bigint);
CREATE TABLE T_BD_STOCK (FSTOCKID bigint PRIMARY KEY, FNUMBER varchar(255), FUSEORGID bigint, FISOPENLOCATION int DEFAULT 0);
CREATE TABLE T_BAS_FLEXVALUESDETAIL (FID bigint PRIMARY KEY, FNUMBER varchar(255));
CREATE TABLE T_BD_MATERIAL (FMATERIALID bigint PRIMARY KEY, FNUMBER varchar(255), FUSEORGID bigint, FMATERIALGROUP bigint, FNAME varchar(255), FMASTERID bigint);
-- FFULLPARENTID: the group's path from the root, itself included (.1.5.12)
CREATE TABLE T_BD_MATERIALGROUP (FID bigint PRIMARY KEY, FNUMBER varchar(255), FFULLPARENTID varchar(2000), FPARENTID bigint DEFAULT 0);
CREATE VIEW T_BD_MATERIALGROUPLEVEL AS
  SELECT FID, FNUMBER, FFULLPARENTID, array_length(string_to_array(trim(leading '.' from FFULLPARENTID), '.'), 1) AS FLEVEL FROM T_BD_MATERIALGROUP;

CREATE TABLE T_PUR_POORDER (FID bigint PRIMARY KEY, FBILLNO varchar(255), FBILLTYPEID varchar(100), FPURCHASEORGID bigint, FDOCUMENTSTATUS char(1) DEFAULT 'A', FCLOSESTATUS char(1) DEFAULT 'A');
CREATE TABLE T_PUR_POORDERENTRY (FENTRYID bigint PRIMARY KEY, FID bigint, FSEQ int, FMATERIALID bigint, FQTY numeric(23,10), FISCREBARCODE char(1) DEFAULT '0', FBARCODE varchar(255));
CREATE TABLE T_STK_INSTOCK (FID bigint PRIMARY KEY, FBILLNO varchar(255), FBILLTYPEID varchar(100), FSTOCKORGID bigint, FDOCUMENTSTATUS char(1) DEFAULT 'A');
CREATE TABLE T_STK_INSTOCKENTRY (FENTRYID bigint PRIMARY KEY, FID bigint, FSEQ int, FSCANQTY numeric(23,10), FMATERIALID bigint, FLOT varchar(255),
  FREALQTY numeric(23,10), FSRCBILLNO varchar(255), FSRCBILLID bigint, FSRCENTRYID bigint);
-- the stock on hand by material and lot
CREATE TABLE T_STK_INVENTORY (FMATERIALID bigint, FLOT bigint, FPRODUCEDATE timestamp, FBASEQTY numeric(23,10), FID varchar(36), FBASELOCKQTY numeric(23,10),
  FSTOCKID bigint, FSTOCKLOCID bigint, FEXPIRYDATE timestamp);
-- lots (FBIZTYPE '1', FLOTSTATUS '1': in use) and the auxiliary properties a material enables
CREATE TABLE T_BD_LOTMASTER (FLOTID bigint PRIMARY KEY, FNUMBER varchar(255), FMATERIALID bigint, FBIZTYPE char(1) DEFAULT '1', FLOTSTATUS char(1) DEFAULT '1', FCREATEORGID bigint);
CREATE TABLE T_BD_MATERIALAUXPTY (FMATERIALID bigint, FISENABLE char(1));
-- the stock module's count schemes and stock-count inputs (rows, serial numbers of a row)
CREATE TABLE T_STK_STKCOUNTSCHEME (FID bigint PRIMARY KEY, FSTOCKORGID bigint, FSTOCKID bigint, FSTOCKIDTO bigint, FMATERIALID bigint, FMATERIALIDTO bigint);
CREATE TABLE T_STK_STKCOUNTINPUT (FID bigint PRIMARY KEY, FBILLNO varchar(255), FSOURCE varchar(10), FSCHEMEID int);
CREATE TABLE T_STK_STKCOUNTINPUTENTRY (FENTRYID bigint PRIMARY KEY, FID bigint, FSEQ int, FMATERIALID bigint, FAUXPROPID bigint DEFAULT 0, FSTOCKID bigint,
  FSTOCKLOCID bigint DEFAULT 0, FLOT_TEXT varchar(255) DEFAULT ' ', FPRODUCEDATE timestamp, FEXPIRYDATE timestamp, FCOUNTQTY numeric(23,10) DEFAULT 0);
CREATE TABLE T_STK_STKCOUNTINPUTSERIAL (FDETAILID bigint PRIMARY KEY, FENTRYID bigint, FSEQ int, FSERIALNO varchar(255), FSERIALID bigint DEFAULT 0,
  FSTATUS char(1) DEFAULT '0', FISLOSS char(1) DEFAULT '0', FISGAIN char(1) DEFAULT '0');

-- business objects (forms) and their print templates (FFORBIDSTATUS 'B': forbidden)
CREATE TABLE T_META_OBJECTTYPE (FID varchar(100) PRIMARY KEY, FMODELTYPEID int);
CREATE TABLE T_META_OBJECTTYPE_L (FID varchar(100), FLOCALEID int, FNAME varchar(255));
CREATE TABLE T_META_NOTETEMPLATE (FID varchar(100) PRIMARY KEY, FFORMID varchar(100), FNAME varchar(255), FFORBIDSTATUS char(1) DEFAULT 'A', FSUBSYSID varchar(50));
CREATE TABLE T_BD_FLEXAUXPROPERTY (FID bigint PRIMARY KEY, FNUMBER varchar(255), FNAME varchar(255), FDOCUMENTSTATUS char(1) DEFAULT 'C', FFORBIDDERID bigint DEFAULT 0);
-- bill types of the forms
CREATE TABLE T_BAS_BILLTYPE (FBILLTYPEID varchar(100) PRIMARY KEY, FNUMBER varchar(255), FBILLFORMID varchar(100));
CREATE TABLE T_BD_CUSTOMER (FCUSTID bigint PRIMARY KEY, FNUMBER varchar(255), FMASTERID bigint);

-- SQL Server's case-insensitive comparison, for the columns the plug-ins compare to keys written in another case
CREATE COLLATION K3_CI (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
-- SQL Server's '+' on text: concatenation
CREATE FUNCTION K3_TEXTADD(text, text) RETURNS text AS 'SELECT $1 || $2' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = K3_TEXTADD);
-- SQL Server compares a char column with a number by converting the text
CREATE FUNCTION K3_CHAREQINT(bpchar, int) RETURNS boolean AS 'SELECT $1::text = $2::text' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR = (LEFTARG = bpchar, RIGHTARG = int, FUNCTION = K3_CHAREQINT);
-- fn_StrSplit: the rows of a list parameter (udt_nvarchartable), read as TABLE(fn_StrSplit(@list, ',', n))
CREATE FUNCTION fn_StrSplit(text[], varchar, int) RETURNS TABLE(FID text) AS 'SELECT unnest($1)' LANGUAGE SQL IMMUTABLE;
CREATE FUNCTION fn_StrSplit(bigint[], varchar, int) RETURNS TABLE(FID bigint) AS 'SELECT unnest($1)' LANGUAGE SQL IMMUTABLE;
-- SQL Server's clock and catalogue as the plug-ins' SQL names them
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE VIEW KSQL_USERCOLUMNS AS SELECT upper(table_name) AS KSQL_COL_TABNAME, upper(column_name)::varchar COLLATE K3_CI AS KSQL_COL_NAME FROM information_schema.columns WHERE table_schema='public';
CREATE TABLE T_BD_UNITCONVERTRATE (FCURRENTUNITID bigint, FDESTUNITID bigint, FCONVERTNUMERATOR numeric(23,10), FCONVERTDENOMINATOR numeric(23,10));
CREATE TABLE T_BAS_SYSTEMPROFILE (FORGID bigint DEFAULT 0, FCATEGORY varchar(100), FKEY varchar(100), FVALUE varchar(255));
CREATE TABLE T_BD_MATERIALSTOCK (FMATERIALID bigint, FISSNMANAGE char(1), FISBATCHMANAGE char(1), FISKFPERIOD char(1));
CREATE TABLE T_BD_MATERIALPURCHASE (FMATERIALID bigint, FBOXQTY numeric(23,10), FENTRYID bigint, FSEQ int DEFAULT 1, FMINPACKCOUNT numeric(23,10), FPRINTCOUNT int);
