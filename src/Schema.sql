-- Tables and stored procedures that OrderStatus and Helper call, for SQL Server.
CREATE TABLE mstparameters (paracode varchar(100) PRIMARY KEY, ParaValue nvarchar(4000));
CREATE TABLE NSERequestDetails (platformid int PRIMARY KEY, registered_userid nvarchar(100), registered_password nvarchar(100), registered_code nvarchar(100));
CREATE TABLE MFOrder (ref_no nvarchar(50) PRIMARY KEY, trxn_status nvarchar(50), order_remark nvarchar(500), AUTHORIZED_DATE_TIME nvarchar(50));
CREATE TABLE SIPInstallmentDue_NSE (UCC nvarchar(50), client_name nvarchar(200), sip_reg_number nvarchar(50), installment_amt nvarchar(50), due_date nvarchar(50));
GO
CREATE PROCEDURE [dbo].[usp_GetNSERequestDetails] @platformid int AS
SELECT registered_userid, registered_password, registered_code FROM NSERequestDetails WHERE platformid = @platformid;
GO
CREATE PROCEDURE [dbo].[usp_UpdateMFOrderStatus] @XMLdoc xml AS
UPDATE o SET trxn_status = x.n.value('trxn_status[1]', 'nvarchar(50)'), order_remark = x.n.value('order_remark[1]', 'nvarchar(500)'), AUTHORIZED_DATE_TIME = x.n.value('AUTHORIZED_DATE_TIME[1]', 'nvarchar(50)')
FROM MFOrder o JOIN @XMLdoc.nodes('/ArrayOfNSEActualRequest/NSEActualRequest') x(n) ON o.ref_no = x.n.value('ref_no[1]', 'nvarchar(50)');
GO
CREATE PROCEDURE [dbo].[usp_SIPInstallmentDue_NSE] @XMLdoc xml AS
INSERT INTO SIPInstallmentDue_NSE (UCC, client_name, sip_reg_number, installment_amt, due_date)
SELECT x.n.value('UCC[1]', 'nvarchar(50)'), x.n.value('client_name[1]', 'nvarchar(200)'), x.n.value('sip_reg_number[1]', 'nvarchar(50)'), x.n.value('installment_amt[1]', 'nvarchar(50)'), x.n.value('due_date[1]', 'nvarchar(50)')
FROM @XMLdoc.nodes('/ArrayOfNSEReturn_message/NSEReturn_message') x(n);
GO
