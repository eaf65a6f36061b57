CREATE TABLE [MetaClasses] (
    [Id] UNIQUEIDENTIFIER NOT NULL,
    [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
    [LastModifiedOnDate] DATETIME2 NOT NULL,
    [CreatedOnDate] DATETIME2 NOT NULL,
    [Code] NVARCHAR(MAX) NULL,
    [FriendlyName] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [MetadataProvider] NVARCHAR(MAX) NULL,
    [Type] NVARCHAR(MAX) NULL,
    [CreatedByUserId] UNIQUEIDENTIFIER NULL,
    [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
    [IsActive] BIT NOT NULL,
    [IsDeleted] BIT NOT NULL,
    [Order] INT NOT NULL,
    [MetaFieldsJson] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_MetaClasses] PRIMARY KEY ([Id], [ApplicationId])
)
GO
CREATE PROCEDURE [ListAllMetaClasses] @ApplicationId UNIQUEIDENTIFIER
AS
SELECT [Id], [LastModifiedOnDate], [CreatedOnDate], [Code], [FriendlyName], [Description], [MetadataProvider], [ApplicationId],
    [CreatedByUserId], [IsActive], [LastModifiedByUserId], [MetaFieldsJson], [IsDeleted], [Type], [Order]
FROM [MetaClasses]
WHERE [ApplicationId] = @ApplicationId AND [IsDeleted] = 0
GO
