-- RenmeTix: the sales-report rows that the service exports to PDF, and their sync flag.
CREATE TABLE tblBaoCao (
    PK_iRID INT IDENTITY(1,1) PRIMARY KEY,
    sCustomer NVARCHAR(100),
    sProduct NVARCHAR(100),
    iQuantity INT,
    dAmount FLOAT,
    tDate DATETIME,
    bStatus BIT NOT NULL DEFAULT 1,
    iSync INT NOT NULL DEFAULT 0
)
GO
CREATE PROCEDURE BaoCao_SelectList @bStatus BIT, @iSync INT AS
SELECT * FROM tblBaoCao WHERE bStatus = @bStatus AND iSync = @iSync
GO
CREATE PROCEDURE BaoCao_UpdateSync @PK_iRID INT, @iSync INT AS
UPDATE tblBaoCao SET iSync = @iSync WHERE PK_iRID = @PK_iRID;
IF (EXISTS (SELECT 1 FROM tblBaoCao WHERE PK_iRID = @PK_iRID)) RETURN @PK_iRID;
RETURN 0
GO
