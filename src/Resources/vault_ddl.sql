CREATE DATABASE sgvault --INSTALL_USE CCCCCCCC
GO
USE sgvault
GO
CREATE TABLE tblschemaversions (schemaversion nvarchar(32) NOT NULL)
GO
CREATE TABLE tblvaultsettings (keyinfo ntext NOT NULL)
GO
CREATE TABLE tblusers (
	userid int NOT NULL PRIMARY KEY,
	login nvarchar(64) NOT NULL,
	password nvarchar(128) NOT NULL,
	name nvarchar(128) NULL,
	email nvarchar(128) NULL,
	description nvarchar(256) NULL,
	securityrights int NOT NULL,
	active bit NOT NULL)
GO
CREATE TABLE tblrepositories (
	repid int IDENTITY(1,1) NOT NULL,
	name nvarchar(128) NOT NULL,
	ownerid int NOT NULL,
	rootname nvarchar(64) NOT NULL,
	secenabled bit NOT NULL,
	mergeablefileext ntext NULL,
	splitchar nvarchar(1) NOT NULL,
	fullpathhash int NOT NULL)
GO
CREATE TABLE tblfsobjectshares (
	objid bigint NOT NULL,
	folderobjid bigint NOT NULL,
	folderpathhash int NOT NULL,
	folderobjverid bigint NOT NULL,
	folderfullpath nvarchar(1024) NOT NULL)
GO
