-- Meldevia's database schema (SQLite). The start creates App_Data/Meldevia.db from this script when it is missing.
CREATE TABLE Version_Application (Id integer PRIMARY KEY AUTOINCREMENT, ClientId text);
CREATE TABLE Version_Sitecollections (Id integer PRIMARY KEY AUTOINCREMENT, Url text NOT NULL);
CREATE TABLE Principal (PrincipalID integer PRIMARY KEY AUTOINCREMENT, LoginName text NOT NULL, DisplayName text, Email text, GroupId uniqueidentifier);
CREATE TABLE Manual (Id integer PRIMARY KEY AUTOINCREMENT, Email text, PageId text);
CREATE TABLE ExportImport_Mapping (Id integer PRIMARY KEY AUTOINCREMENT, "From" text, "To" text);

CREATE TABLE FAQ_Set (Id uniqueidentifier PRIMARY KEY, Title text, IsGlobal bit NOT NULL);
CREATE TABLE FAQ_Category (Id uniqueidentifier PRIMARY KEY, Title text, PictureUrl text, IsRoot bit NOT NULL, "Order" int NOT NULL,
    FAQ_Set_Id uniqueidentifier NOT NULL REFERENCES FAQ_Set (Id) ON DELETE CASCADE);
CREATE TABLE FAQ_Question (Id uniqueidentifier PRIMARY KEY, Question text, Answer text, IsTopFAQ bit NOT NULL, "Order" int NOT NULL, Icon text, ModernIcon text,
    FAQ_Category_Id uniqueidentifier NOT NULL REFERENCES FAQ_Category (Id) ON DELETE CASCADE);
CREATE TABLE FAQ_View (Id uniqueidentifier PRIMARY KEY, WebpartId text, UseGlobalSet bit NOT NULL, LastUpdated datetime NOT NULL, PageUrl text,
    FAQ_Set_Id uniqueidentifier NOT NULL REFERENCES FAQ_Set (Id) ON DELETE CASCADE);

CREATE TABLE NB_Item (ItemID integer PRIMARY KEY, ExternalID text);
CREATE TABLE NB_Channel (ChannelID integer PRIMARY KEY, Name text);
CREATE TABLE NB_View (ViewID integer PRIMARY KEY, Name text);
CREATE TABLE NB_ViewChannel (ViewID int NOT NULL REFERENCES NB_View (ViewID) ON DELETE CASCADE, ChannelID int NOT NULL REFERENCES NB_Channel (ChannelID) ON DELETE CASCADE,
    PRIMARY KEY (ViewID, ChannelID));
CREATE TABLE NB_PrincipalChannel (PrincipalID int NOT NULL REFERENCES Principal (PrincipalID) ON DELETE CASCADE, ChannelID int NOT NULL REFERENCES NB_Channel (ChannelID) ON DELETE CASCADE,
    PRIMARY KEY (PrincipalID, ChannelID));

CREATE TABLE BA_Instance (Id integer PRIMARY KEY AUTOINCREMENT, Url text);
CREATE TABLE BA_Principal (PrincipalId integer PRIMARY KEY);
CREATE TABLE BA_InstanceAdministrator (InstanceId int NOT NULL REFERENCES BA_Instance (Id) ON DELETE CASCADE, PrincipalId int NOT NULL REFERENCES BA_Principal (PrincipalId) ON DELETE CASCADE,
    PRIMARY KEY (InstanceId, PrincipalId));
CREATE TABLE BA_InstanceSiteCreator (InstanceId int NOT NULL REFERENCES BA_Instance (Id) ON DELETE CASCADE, PrincipalId int NOT NULL REFERENCES BA_Principal (PrincipalId) ON DELETE CASCADE,
    PRIMARY KEY (InstanceId, PrincipalId));
CREATE TABLE BA_SiteType (Id integer PRIMARY KEY AUTOINCREMENT, Name text, InstanceId int NOT NULL REFERENCES BA_Instance (Id) ON DELETE CASCADE);
CREATE TABLE BA_Site (Id integer PRIMARY KEY AUTOINCREMENT, Name text, Url text, Status int NOT NULL, SiteType_Id int REFERENCES BA_SiteType (Id));
CREATE TABLE BA_PrincipalFavouriteSite (PrincipalId int NOT NULL REFERENCES BA_Principal (PrincipalId) ON DELETE CASCADE, SiteId int NOT NULL REFERENCES BA_Site (Id) ON DELETE CASCADE,
    PRIMARY KEY (PrincipalId, SiteId));
CREATE TABLE BA_MetadataDefinition (Id integer PRIMARY KEY AUTOINCREMENT, Name text, DisplayName text, Type text, Definition text,
    Required bit NOT NULL DEFAULT 0, HideOnDisplayForm bit NOT NULL DEFAULT 0, HideOnEditForm bit NOT NULL DEFAULT 0, HideOnNewForm bit NOT NULL DEFAULT 0,
    IsDeletable bit NOT NULL DEFAULT 1, IsModifiable bit NOT NULL DEFAULT 1, Instance_Id int REFERENCES BA_Instance (Id));
CREATE TABLE BA_SiteTypeMetadataDefinition (Id integer PRIMARY KEY AUTOINCREMENT, SortOrder int NOT NULL,
    SiteType_Id int NOT NULL REFERENCES BA_SiteType (Id) ON DELETE CASCADE, BA_MetadataDefinition_Id int REFERENCES BA_MetadataDefinition (Id));
CREATE TABLE BA_Metadata (Id integer PRIMARY KEY AUTOINCREMENT, Value text, Site_Id int REFERENCES BA_Site (Id) ON DELETE CASCADE,
    MetadataDefinition_Id int REFERENCES BA_MetadataDefinition (Id));
CREATE TABLE Courses_InstanceConfiguration (InstanceId int PRIMARY KEY REFERENCES BA_Instance (Id) ON DELETE CASCADE,
    SignupTemplate text, DeregisterTemplate text, MessageToTeacherTemplate text, CourseCanceledTemplate text, ShareTemplate text,
    RegisterColleagureTemplate text, AddedToWaitinglistTemplate text, NoLongerOnWaitinglistTemplate text, MetadataChangedTemplate text,
    PrintParticipantsTemplate text, CalendarInviteTemplate text, CalendarCancelTemplate text, UserMovedFromWaitingListTemplate text);
