-- Brings a database of an older schema to the current one; a current one is left as it is.
USE sgvault
GO
IF NOT EXISTS (SELECT name FROM sysobjects WHERE name = 'tblvaultsettings' AND type = 'U') CREATE TABLE tblvaultsettings (keyinfo ntext NOT NULL)
GO
IF NOT EXISTS (SELECT name FROM sysobjects WHERE name = 'tblfsobjectshares' AND type = 'U') CREATE TABLE tblfsobjectshares (objid bigint NOT NULL, folderobjid bigint NOT NULL, folderpathhash int NOT NULL, folderobjverid bigint NOT NULL, folderfullpath nvarchar(1024) NOT NULL)
GO
UPDATE tblschemaversions SET schemaversion = N'1.1.0.0'
GO
