-- The Administration database: the tables, views, table type and stored procedures that Administration.Data's SQL names.
-- Translated texts (names, descriptions, custom property values) are JSON objects of language to text.

CREATE TYPE [dbo].[StringList] AS TABLE ([String] nvarchar(400) NOT NULL);
GO

CREATE TABLE [dbo].[Tenants] (
    [TenantId] uniqueidentifier NOT NULL PRIMARY KEY,
    [HasMyShowcase] bit NULL
);

CREATE TABLE [dbo].[TenantLanguages] (
    [TenantId] uniqueidentifier NOT NULL,
    [Name] nvarchar(10) NOT NULL,
    [Default] bit NOT NULL DEFAULT 0,
    PRIMARY KEY ([TenantId], [Name])
);

CREATE TABLE [dbo].[TenantExternalAuthentications] (
    [TenantId] uniqueidentifier NOT NULL,
    [TechnicalProfileId] nvarchar(200) NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [Default] bit NOT NULL DEFAULT 0,
    PRIMARY KEY ([TenantId], [TechnicalProfileId])
);

CREATE TABLE [dbo].[Organisations] (
    [OrganisationId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationHierarchy] hierarchyid NOT NULL UNIQUE,
    [Reference] nvarchar(200) NULL,
    [SystemId] nvarchar(200) NULL
);

CREATE TABLE [dbo].[OrganisationProperties] (
    [OrganisationId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [ShortName] nvarchar(200) NULL,
    [SupportEmail] nvarchar(256) NULL
);

CREATE TABLE [dbo].[GroupTypes] (
    [GroupTypeId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Reference] nvarchar(200) NULL,
    [SystemDefault] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[Groups] (
    [GroupId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NULL,
    [GroupTypeId] uniqueidentifier NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [SystemId] nvarchar(200) NULL,
    [StartDate] datetimeoffset NULL,
    [EndDate] datetimeoffset NULL,
    [Archived] bit NOT NULL DEFAULT 0,
    [Integrated] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[Roles] (
    [RoleId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NOT NULL,
    [Reference] nvarchar(200) NOT NULL,
    [Visibility] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[UserStatuses] (
    [UserStatusId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NOT NULL
);

CREATE TABLE [dbo].[CustomProperties] (
    [CustomPropertyId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NOT NULL,
    [RoleId] uniqueidentifier NULL,
    [Reference] nvarchar(200) NOT NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [DataType] nvarchar(50) NULL,
    [ValidationRegex] nvarchar(500) NULL,
    [Default] nvarchar(250) NULL,
    [Mandatory] bit NOT NULL DEFAULT 0,
    [UserEditable] bit NOT NULL DEFAULT 0,
    [UserMandatory] bit NOT NULL DEFAULT 0,
    [DateCreated] datetimeoffset NOT NULL DEFAULT SYSDATETIMEOFFSET(),
    [DateUpdated] datetimeoffset NOT NULL DEFAULT SYSDATETIMEOFFSET()
);

CREATE TABLE [dbo].[Users] (
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] uniqueidentifier NOT NULL,
    [OrganisationId] uniqueidentifier NULL,
    [RoleId] uniqueidentifier NULL,
    [UserStatusId] uniqueidentifier NULL,
    [FirstName] nvarchar(max) NULL,
    [LastName] nvarchar(max) NULL,
    [Email] nvarchar(256) NULL,
    [Reference] nvarchar(200) NULL,
    [ExternalIdentifier] nvarchar(200) NULL,
    [ProfileImagePath] nvarchar(500) NULL,
    [Verified] bit NOT NULL DEFAULT 0,
    [Archived] bit NOT NULL DEFAULT 0,
    [TermsAccepted] bit NOT NULL DEFAULT 0,
    [Integrated] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[GroupUsers] (
    [GroupId] uniqueidentifier NOT NULL,
    [UserId] uniqueidentifier NOT NULL,
    [RoleId] uniqueidentifier NULL,
    PRIMARY KEY ([GroupId], [UserId])
);

CREATE TABLE [dbo].[UserCustomPropertyValues] (
    [UserId] uniqueidentifier NOT NULL,
    [CustomPropertyId] uniqueidentifier NOT NULL,
    [Value] nvarchar(max) NOT NULL,
    PRIMARY KEY ([UserId], [CustomPropertyId])
);

CREATE TABLE [dbo].[UserExternalAuthentications] (
    [UserId] uniqueidentifier NOT NULL,
    [TechnicalProfileId] nvarchar(200) NOT NULL,
    [SSOIdentifier] nvarchar(200) NOT NULL,
    PRIMARY KEY ([UserId], [TechnicalProfileId])
);
GO

CREATE VIEW [dbo].[vw_Organisation_Get] AS
SELECT o.[OrganisationId], JSON_QUERY(op.[Name]) AS [Name], JSON_QUERY(op.[Description]) AS [Description], op.[ShortName],
    o.[Reference], o.[SystemId], op.[SupportEmail]
FROM [dbo].[Organisations] AS o
INNER JOIN [dbo].[OrganisationProperties] AS op ON op.[OrganisationId] = o.[OrganisationId];
GO

-- OrganisationHierarchy as text: FOR JSON cannot serialise hierarchyid.
CREATE VIEW [dbo].[vw_GroupType_Get] AS
SELECT gt.[GroupTypeId], JSON_QUERY(gt.[Name]) AS [Name], gt.[Reference], gt.[SystemDefault],
    o.[OrganisationHierarchy].ToString() AS [OrganisationHierarchy]
FROM [dbo].[GroupTypes] AS gt
INNER JOIN [dbo].[Organisations] AS o ON o.[OrganisationId] = gt.[OrganisationId];
GO

CREATE VIEW [dbo].[vw_Group_Get] AS
SELECT g.[GroupId], g.[OrganisationId], g.[GroupTypeId], JSON_QUERY(g.[Name]) AS [Name], JSON_QUERY(g.[Description]) AS [Description],
    g.[SystemId], g.[StartDate], g.[EndDate], g.[Archived], g.[Integrated]
FROM [dbo].[Groups] AS g;
GO

CREATE VIEW [dbo].[vw_User_Get] AS
SELECT u.[UserId], u.[OrganisationId], u.[TenantId], u.[RoleId], u.[UserStatusId],
    JSON_QUERY((
        SELECT us.[UserStatusId], JSON_QUERY(us.[Name]) AS [Name]
        FROM [dbo].[UserStatuses] AS us
        WHERE us.[UserStatusId] = u.[UserStatusId]
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
    )) AS [UserStatus],
    JSON_QUERY(u.[FirstName]) AS [FirstName], JSON_QUERY(u.[LastName]) AS [LastName], u.[Email], u.[Reference], u.[ExternalIdentifier],
    u.[ProfileImagePath], u.[Verified], u.[Archived], u.[TermsAccepted], u.[Integrated],
    JSON_QUERY(ISNULL((
        SELECT g.*, JSON_QUERY((
            SELECT r.[RoleId], r.[Reference], r.[Visibility]
            FROM [dbo].[Roles] AS r
            WHERE r.[RoleId] = gu.[RoleId]
            FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        )) AS [Role]
        FROM [dbo].[GroupUsers] AS gu
        INNER JOIN [dbo].[vw_Group_Get] AS g ON g.[GroupId] = gu.[GroupId]
        WHERE gu.[UserId] = u.[UserId]
        FOR JSON PATH
    ), '[]')) AS [Groups],
    JSON_QUERY(ISNULL((
        SELECT cp.[CustomPropertyId], cp.[Reference], JSON_QUERY(v.[Value]) AS [Value]
        FROM [dbo].[UserCustomPropertyValues] AS v
        INNER JOIN [dbo].[CustomProperties] AS cp ON cp.[CustomPropertyId] = v.[CustomPropertyId]
        WHERE v.[UserId] = u.[UserId]
        FOR JSON PATH
    ), '[]')) AS [CustomProperties],
    JSON_QUERY(ISNULL((
        SELECT e.[TechnicalProfileId], e.[SSOIdentifier]
        FROM [dbo].[UserExternalAuthentications] AS e
        WHERE e.[UserId] = u.[UserId]
        FOR JSON PATH
    ), '[]')) AS [UserExternalAuthentication]
FROM [dbo].[Users] AS u;
GO

CREATE PROCEDURE [dbo].[sp_OrganisationUpdate] @organisationId uniqueidentifier, @organisation nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    BEGIN TRANSACTION;

    UPDATE o
    SET o.[Reference] = j.[Reference], o.[SystemId] = j.[SystemId]
    FROM [dbo].[Organisations] AS o
    CROSS APPLY OPENJSON(@organisation) WITH ([Reference] nvarchar(200), [SystemId] nvarchar(200)) AS j
    WHERE o.[OrganisationId] = @organisationId;

    UPDATE op
    SET op.[Name] = j.[Name], op.[Description] = j.[Description], op.[ShortName] = j.[ShortName], op.[SupportEmail] = j.[SupportEmail]
    FROM [dbo].[OrganisationProperties] AS op
    CROSS APPLY OPENJSON(@organisation) WITH ([Name] nvarchar(max) AS JSON, [Description] nvarchar(max) AS JSON, [ShortName] nvarchar(200), [SupportEmail] nvarchar(256)) AS j
    WHERE op.[OrganisationId] = @organisationId;

    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE [dbo].[sp_OrganisationCreate] @parentId uniqueidentifier, @organisation nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @organisationId uniqueidentifier = NEWID();
    DECLARE @parent hierarchyid = (SELECT [OrganisationHierarchy] FROM [dbo].[Organisations] WHERE [OrganisationId] = @parentId);
    BEGIN TRANSACTION;

    INSERT INTO [dbo].[Organisations] ([OrganisationId], [OrganisationHierarchy])
    SELECT @organisationId, @parent.GetDescendant(MAX([OrganisationHierarchy]), NULL)
    FROM [dbo].[Organisations]
    WHERE [OrganisationHierarchy].GetAncestor(1) = @parent;

    INSERT INTO [dbo].[OrganisationProperties] ([OrganisationId], [TenantId])
    SELECT @organisationId, [TenantId] FROM [dbo].[OrganisationProperties] WHERE [OrganisationId] = @parentId;

    EXEC [dbo].[sp_OrganisationUpdate] @organisationId, @organisation;

    COMMIT TRANSACTION;
    SELECT @organisationId;
END
GO

CREATE PROCEDURE [dbo].[sp_OrganisationDelete] @organisationId uniqueidentifier AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    BEGIN TRANSACTION;
    DELETE FROM [dbo].[OrganisationProperties] WHERE [OrganisationId] = @organisationId;
    DELETE FROM [dbo].[Organisations] WHERE [OrganisationId] = @organisationId;
    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE [dbo].[sp_OrganisationReparent] @organisationId uniqueidentifier, @parentId uniqueidentifier AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    BEGIN TRANSACTION;
    DECLARE @old hierarchyid = (SELECT [OrganisationHierarchy] FROM [dbo].[Organisations] WHERE [OrganisationId] = @organisationId);
    DECLARE @parent hierarchyid = (SELECT [OrganisationHierarchy] FROM [dbo].[Organisations] WHERE [OrganisationId] = @parentId);
    DECLARE @new hierarchyid = @parent.GetDescendant(
        (SELECT MAX([OrganisationHierarchy]) FROM [dbo].[Organisations] WHERE [OrganisationHierarchy].GetAncestor(1) = @parent), NULL);

    UPDATE [dbo].[Organisations]
    SET [OrganisationHierarchy] = [OrganisationHierarchy].GetReparentedValue(@old, @new)
    WHERE [OrganisationHierarchy].IsDescendantOf(@old) = 1;
    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE [dbo].[sp_GroupUpdate] @groupId uniqueidentifier, @group nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;

    UPDATE g
    SET g.[OrganisationId] = j.[OrganisationId], g.[GroupTypeId] = j.[GroupTypeId], g.[Name] = j.[Name], g.[Description] = j.[Description],
        g.[SystemId] = j.[SystemId], g.[StartDate] = j.[StartDate], g.[EndDate] = j.[EndDate], g.[Archived] = j.[Archived], g.[Integrated] = j.[Integrated]
    FROM [dbo].[Groups] AS g
    CROSS APPLY OPENJSON(@group) WITH ([OrganisationId] uniqueidentifier, [GroupTypeId] uniqueidentifier, [Name] nvarchar(max) AS JSON,
        [Description] nvarchar(max) AS JSON, [SystemId] nvarchar(200), [StartDate] datetimeoffset, [EndDate] datetimeoffset, [Archived] bit, [Integrated] bit) AS j
    WHERE g.[GroupId] = @groupId;
END
GO

CREATE PROCEDURE [dbo].[sp_GroupCreate] @group nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @groupId uniqueidentifier = NEWID();
    BEGIN TRANSACTION;
    INSERT INTO [dbo].[Groups] ([GroupId]) VALUES (@groupId);
    EXEC [dbo].[sp_GroupUpdate] @groupId, @group;
    COMMIT TRANSACTION;
    SELECT @groupId;
END
GO

CREATE PROCEDURE [dbo].[sp_UserUpdate] @userId uniqueidentifier, @user nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    BEGIN TRANSACTION;

    UPDATE u
    SET u.[OrganisationId] = j.[OrganisationId], u.[RoleId] = j.[RoleId], u.[UserStatusId] = j.[UserStatusId], u.[FirstName] = j.[FirstName],
        u.[LastName] = j.[LastName], u.[Email] = j.[Email], u.[Reference] = j.[Reference], u.[ExternalIdentifier] = j.[ExternalIdentifier],
        u.[ProfileImagePath] = j.[ProfileImagePath], u.[Verified] = j.[Verified], u.[Archived] = j.[Archived], u.[TermsAccepted] = j.[TermsAccepted],
        u.[Integrated] = j.[Integrated]
    FROM [dbo].[Users] AS u
    CROSS APPLY OPENJSON(@user) WITH ([OrganisationId] uniqueidentifier, [RoleId] uniqueidentifier, [UserStatusId] uniqueidentifier,
        [FirstName] nvarchar(max) AS JSON, [LastName] nvarchar(max) AS JSON, [Email] nvarchar(256), [Reference] nvarchar(200),
        [ExternalIdentifier] nvarchar(200), [ProfileImagePath] nvarchar(500), [Verified] bit, [Archived] bit, [TermsAccepted] bit, [Integrated] bit) AS j
    WHERE u.[UserId] = @userId;

    DELETE FROM [dbo].[GroupUsers] WHERE [UserId] = @userId;
    INSERT INTO [dbo].[GroupUsers] ([GroupId], [UserId], [RoleId])
    SELECT [GroupId], @userId, MAX([RoleId])
    FROM OPENJSON(@user, '$.Groups') WITH ([GroupId] uniqueidentifier, [RoleId] nvarchar(36) '$.Role.RoleId')
    GROUP BY [GroupId];

    -- one translated value per custom property: the import gives one entry per language cell
    DELETE FROM [dbo].[UserCustomPropertyValues] WHERE [UserId] = @userId;
    INSERT INTO [dbo].[UserCustomPropertyValues] ([UserId], [CustomPropertyId], [Value])
    SELECT @userId, cp.[CustomPropertyId],
        '{' + STRING_AGG('"' + STRING_ESCAPE(v.[key], 'json') + '":"' + STRING_ESCAPE(v.[value], 'json') + '"', ',') + '}'
    FROM OPENJSON(@user, '$.CustomProperties') WITH ([CustomPropertyId] uniqueidentifier, [Value] nvarchar(max) AS JSON) AS cp
    CROSS APPLY OPENJSON(cp.[Value]) AS v
    GROUP BY cp.[CustomPropertyId];

    DELETE FROM [dbo].[UserExternalAuthentications] WHERE [UserId] = @userId;
    INSERT INTO [dbo].[UserExternalAuthentications] ([UserId], [TechnicalProfileId], [SSOIdentifier])
    SELECT DISTINCT @userId, [TechnicalProfileId], [SSOIdentifier]
    FROM OPENJSON(@user, '$.UserExternalAuthentication') WITH ([TechnicalProfileId] nvarchar(200), [SSOIdentifier] nvarchar(200));

    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE [dbo].[sp_UserCreate] @tenantId uniqueidentifier, @user nvarchar(max) AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @userId uniqueidentifier = NEWID();
    BEGIN TRANSACTION;
    INSERT INTO [dbo].[Users] ([UserId], [TenantId]) VALUES (@userId, @tenantId);
    EXEC [dbo].[sp_UserUpdate] @userId, @user;
    COMMIT TRANSACTION;
    SELECT @userId;
END
GO
