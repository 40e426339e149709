-- Schema of Back end: the tables and the paging procedure that the project's SQL uses (T-SQL, SQL Server 2012 or later).

CREATE TABLE users_users (
    uid int IDENTITY(1,1) PRIMARY KEY,
    username nvarchar(100) NOT NULL,
    password nvarchar(100) NULL,
    displayname nvarchar(100) NULL,
    Office nvarchar(100) NULL,
    fax nvarchar(50) NULL,
    tel nvarchar(50) NULL,
    email nvarchar(200) NULL,
    Department nvarchar(100) NULL,
    avtor nvarchar(200) NULL,
    sex nvarchar(10) NULL,
    title nvarchar(100) NULL,
    staffcode nvarchar(50) NULL,
    intro nvarchar(max) NULL,
    adpath nvarchar(400) NULL,
    ip nvarchar(50) NULL,
    createdate datetime NULL,
    lastlogin datetime NULL,
    logintimes int NOT NULL DEFAULT 0,
    ismgr bit NULL,
    issec bit NULL,
    isstaff bit NULL
)

CREATE TABLE users_roles (
    id int IDENTITY(1,1) PRIMARY KEY,
    rolename nvarchar(100) NOT NULL,
    issystem bit NOT NULL DEFAULT 0,
    roletype nvarchar(50) NULL
)

CREATE TABLE users_usersinroles (
    uid int NOT NULL,
    rolename nvarchar(100) NOT NULL
)

CREATE TABLE users_dept (
    id int IDENTITY(1,1) PRIMARY KEY,
    catname nvarchar(100) NOT NULL
)

CREATE TABLE users_getpwd (
    uid int NOT NULL,
    display int NOT NULL,
    createdate datetime NOT NULL DEFAULT getdate(),
    tries int NOT NULL DEFAULT 0
)
GO

-- Page @CurrentPageNo (the first is 1) of @PageSize rows of @Sql, which ends with ORDER BY; @TotalNum gets the number of all its rows.
CREATE PROCEDURE sp_preparecustomPage
    @Sql nvarchar(4000),
    @CurrentPageNo int,
    @PageSize int,
    @TotalNum int OUTPUT
AS
BEGIN
    DECLARE @CountSql nvarchar(4000)
    DECLARE @PageSql nvarchar(4000)
    SET @CountSql = N'select @Total = count(*) from (' + @Sql + N' offset 0 rows) as t'
    EXEC sp_executesql @CountSql, N'@Total int OUTPUT', @Total = @TotalNum OUTPUT
    SET @PageSql = @Sql + N' offset ' + cast((@CurrentPageNo - 1) * @PageSize as nvarchar(10)) + N' rows fetch next ' + cast(@PageSize as nvarchar(10)) + N' rows only'
    EXEC (@PageSql)
END
GO
