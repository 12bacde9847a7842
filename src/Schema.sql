-- Tables of the VerimSQL catalog that the service uses, with only the columns it uses.
-- FIRMA and FTPUSER belong to the ERP program; ELMENEXYEDEKLEME and ELMENEXYEDEKLEMELOG are the
-- service's own.
USE VerimSQL
GO
CREATE TABLE FIRMA (
    Firma_ID INT PRIMARY KEY,
    FIRMAUNVANI NVARCHAR(250),
    ISFTPUPLOAD BIT DEFAULT 0
)
GO
CREATE TABLE FTPUSER (
    Ftpuser_id INT IDENTITY(1,1) PRIMARY KEY,
    BackupTime NVARCHAR(5)
)
GO
-- Backup records: one row for each file stored on the FTP server.
CREATE TABLE ELMENEXYEDEKLEME (
    Yedekleme_ID INT IDENTITY(1,1) PRIMARY KEY,
    MusteriNo NVARCHAR(50),
    DosyaYolu NVARCHAR(500),
    DosyaBoyutuKB INT,
    FirmaID INT NULL,
    FirmaAdi NVARCHAR(250),
    SonDegisiklikTarihi DATETIME DEFAULT (GETDATE()),
    ManuelSilindi BIT DEFAULT 0,
    OtomatikSilindi BIT DEFAULT 0
)
GO
-- Backup log: one row for each compressed backup, Bildirildi once its upload is recorded.
CREATE TABLE ELMENEXYEDEKLEMELOG (
    YedeklemeLog_ID INT IDENTITY(1,1) PRIMARY KEY,
    MusteriNo NVARCHAR(50),
    FirmaID INT NULL,
    FirmaAdi NVARCHAR(250),
    Icerik NVARCHAR(4000),
    Bildirildi BIT DEFAULT 0,
    Tarih DATETIME DEFAULT (GETDATE())
)
GO
