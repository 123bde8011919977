IF EXISTS (SELECT name FROM sysobjects WHERE name = 'spadduser' AND type = 'P') DROP PROCEDURE spadduser
GO
IF EXISTS (SELECT name FROM sysobjects WHERE name = 'spaddrepository' AND type = 'P') DROP PROCEDURE spaddrepository
GO
IF EXISTS (SELECT name FROM sysobjects WHERE name = 'spchangepassword' AND type = 'P') DROP PROCEDURE spchangepassword
GO
CREATE PROCEDURE spadduser @userid int, @login nvarchar(64), @password nvarchar(128), @name nvarchar(128), @email nvarchar(128), @description nvarchar(256), @securityrights int, @active bit, @newuserid int OUTPUT AS
INSERT INTO tblusers (userid, login, password, name, email, description, securityrights, active) VALUES (@userid, @login, @password, @name, @email, @description, @securityrights, @active);
SET @newuserid = @userid
GO
CREATE PROCEDURE spaddrepository @name nvarchar(128), @userid int, @rootname nvarchar(64), @secenabled bit, @mergeablefileext ntext, @splitchar nvarchar(1), @fullpathhash int, @repid int OUTPUT AS
INSERT INTO tblrepositories (name, ownerid, rootname, secenabled, mergeablefileext, splitchar, fullpathhash) VALUES (@name, @userid, @rootname, @secenabled, @mergeablefileext, @splitchar, @fullpathhash);
SET @repid = SCOPE_IDENTITY()
GO
CREATE PROCEDURE spchangepassword @userid int, @password nvarchar(128) AS
UPDATE tblusers SET password = @password WHERE userid = @userid
GO
