-- ZalveRel schema: the tables and stored procedures that ShareDAO's UserDAO and FuncDAO call.
CREATE TABLE tblAccount (
    PK_iAccountID INT IDENTITY(1,1) PRIMARY KEY,
    sUsername NVARCHAR(50) NOT NULL UNIQUE,
    sPassword NVARCHAR(100),
    sEmail NVARCHAR(100),
    sFullName NVARCHAR(100),
    sAddress NVARCHAR(200),
    sPhoneNumber NVARCHAR(20),
    sPermission NVARCHAR(1000),
    iPermission INT,
    tDateOfBirth DATETIME,
    bState BIT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFunction (
    PK_iFunctionID INT IDENTITY(1,1) PRIMARY KEY,
    sName NVARCHAR(100),
    sPath NVARCHAR(200),
    sToken NVARCHAR(100),
    iAppID INT,
    iParentID INT,
    iRole INT,
    bStatus BIT
)
GO
CREATE PROCEDURE Account_CheckExists @sInput NVARCHAR(100), @iType INT AS
IF (EXISTS (SELECT 1 FROM tblAccount WHERE (@iType = 1 AND sUsername = @sInput) OR (@iType = 2 AND sEmail = @sInput))) RETURN 1;
RETURN 0
GO
CREATE PROCEDURE Account_Insert_Update_Delete @sUsername NVARCHAR(50), @sPassword NVARCHAR(100), @sEmail NVARCHAR(100), @sFullName NVARCHAR(100),
    @sAddress NVARCHAR(200), @sPhoneNumber NVARCHAR(20), @sPermission NVARCHAR(1000), @iPermission INT, @tDateOfBirth DATETIME, @Insert_Update_Delete SMALLINT AS
DECLARE @iID INT = COALESCE((SELECT PK_iAccountID FROM tblAccount WHERE sUsername = @sUsername), 0);
IF (@Insert_Update_Delete = 1) INSERT INTO tblAccount (sUsername, sPassword, sEmail, sFullName, sAddress, sPhoneNumber, sPermission, iPermission, tDateOfBirth)
    VALUES (@sUsername, @sPassword, @sEmail, @sFullName, @sAddress, @sPhoneNumber, @sPermission, @iPermission, @tDateOfBirth);
IF (@Insert_Update_Delete = 1) RETURN SCOPE_IDENTITY();
IF (@Insert_Update_Delete = 2) UPDATE tblAccount SET sPassword = @sPassword, sEmail = @sEmail, sFullName = @sFullName, sAddress = @sAddress,
    sPhoneNumber = @sPhoneNumber, sPermission = @sPermission, iPermission = @iPermission, tDateOfBirth = @tDateOfBirth WHERE PK_iAccountID = @iID;
IF (@Insert_Update_Delete = 3) DELETE FROM tblAccount WHERE PK_iAccountID = @iID;
RETURN @iID
GO
CREATE PROCEDURE Account_Update_Permission @PK_iAccountID INT, @sPermission NVARCHAR(1000), @iPermission INT AS
UPDATE tblAccount SET sPermission = @sPermission, iPermission = @iPermission WHERE PK_iAccountID = @PK_iAccountID;
IF (EXISTS (SELECT 1 FROM tblAccount WHERE PK_iAccountID = @PK_iAccountID)) RETURN @PK_iAccountID;
RETURN 0
GO
CREATE PROCEDURE Account_SelectItem @PK_iAccountID INT, @sUsername NVARCHAR(50) AS
SELECT * FROM tblAccount WHERE (@PK_iAccountID IS NULL OR PK_iAccountID = @PK_iAccountID) AND (@sUsername IS NULL OR sUsername = @sUsername)
GO
CREATE PROCEDURE Account_SelectBy_bState @bState BIT AS
SELECT * FROM tblAccount WHERE @bState IS NULL OR bState = @bState
GO
CREATE PROCEDURE Account_Login @sUsername NVARCHAR(50), @sPassword NVARCHAR(100), @iPermission INT, @bState BIT AS
SELECT * FROM tblAccount WHERE sUsername = @sUsername AND sPassword = @sPassword AND iPermission = @iPermission AND bState = @bState
GO
-- 1 when the account's sPermission (comma-separated function IDs) holds @iFuncID and that function is active at @sUrl.
CREATE PROCEDURE Account_SelectBy_sPermission @PK_iAccountID INT, @sUrl NVARCHAR(200), @iFuncID INT AS
IF (EXISTS (SELECT 1 FROM tblAccount a, tblFunction f WHERE a.PK_iAccountID = @PK_iAccountID AND f.PK_iFunctionID = @iFuncID AND f.bStatus = 1
    AND f.sPath = @sUrl AND CONCAT(',', a.sPermission, ',') LIKE CONCAT('%,', @iFuncID, ',%'))) RETURN 1;
RETURN 0
GO
CREATE PROCEDURE Func_SelectItem @PK_iFunctionID INT AS
SELECT * FROM tblFunction WHERE PK_iFunctionID = @PK_iFunctionID
GO
CREATE PROCEDURE Func_SelectList AS
SELECT * FROM tblFunction
GO
CREATE PROCEDURE Func_SelectBy_iAppID_iParentID @iAppID INT, @iParentID INT AS
SELECT * FROM tblFunction WHERE iAppID = @iAppID AND COALESCE(iParentID, 0) = @iParentID
GO
CREATE PROCEDURE Func_Insert_Update_Delete @PK_iFunctionID INT, @sName NVARCHAR(100), @sPath NVARCHAR(200), @sToken NVARCHAR(100), @iAppID INT,
    @iParentID INT, @iRole INT, @bStatus BIT, @Insert_Update_Delete SMALLINT AS
DECLARE @iID INT = COALESCE((SELECT PK_iFunctionID FROM tblFunction WHERE PK_iFunctionID = @PK_iFunctionID), 0);
IF (@Insert_Update_Delete = 1) INSERT INTO tblFunction (sName, sPath, sToken, iAppID, iParentID, iRole, bStatus)
    VALUES (@sName, @sPath, @sToken, @iAppID, @iParentID, @iRole, @bStatus);
IF (@Insert_Update_Delete = 1) RETURN SCOPE_IDENTITY();
IF (@Insert_Update_Delete = 2) UPDATE tblFunction SET sName = @sName, sPath = @sPath, sToken = @sToken, iAppID = @iAppID, iParentID = @iParentID,
    iRole = @iRole, bStatus = @bStatus WHERE PK_iFunctionID = @iID;
IF (@Insert_Update_Delete = 3) DELETE FROM tblFunction WHERE PK_iFunctionID = @iID;
RETURN @iID
GO
