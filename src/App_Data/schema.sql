-- ThreeDLabManager database: tables, views, procedures and the seed for a fresh site.
-- T-SQL batches separated by GO lines; run once on an empty database.

CREATE TABLE dbo.AspNetUsers (
    Id NVARCHAR(128) NOT NULL PRIMARY KEY,
    Email NVARCHAR(256) NULL,
    EmailConfirmed BIT NOT NULL DEFAULT 0,
    PasswordHash NVARCHAR(MAX) NULL,
    SecurityStamp NVARCHAR(MAX) NULL,
    LockoutEndDateUtc DATETIME NULL,
    LockoutEnabled BIT NOT NULL DEFAULT 0,
    AccessFailedCount INT NOT NULL DEFAULT 0,
    UserName NVARCHAR(256) NOT NULL
);
CREATE TABLE dbo.AspNetRoles (
    Id NVARCHAR(128) NOT NULL PRIMARY KEY,
    Name NVARCHAR(256) NOT NULL,
    RoleValue INT NOT NULL DEFAULT 0
);
CREATE TABLE dbo.AspNetUserRoles (
    UserId NVARCHAR(128) NOT NULL,
    RoleId NVARCHAR(128) NOT NULL,
    PRIMARY KEY (UserId, RoleId)
);
CREATE TABLE dbo.userLogins (
    userLoginsKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    email NVARCHAR(256) NULL,
    aspNetUsersId NVARCHAR(128) NULL,
    loginSuccess BIT NOT NULL DEFAULT 0,
    loginDate DATETIME NOT NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.Log (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Date DATETIME NOT NULL,
    Thread NVARCHAR(255) NOT NULL,
    Level NVARCHAR(50) NOT NULL,
    Logger NVARCHAR(255) NOT NULL,
    Message NVARCHAR(MAX) NOT NULL,
    Exception NVARCHAR(MAX) NULL
);
CREATE TABLE dbo.config_params (
    config_paramsKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    param_code NVARCHAR(100) NOT NULL,
    param_val NVARCHAR(MAX) NULL,
    param_description NVARCHAR(256) NULL
);
CREATE TABLE dbo.menuItems (
    menuItemsKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    menuText NVARCHAR(100) NOT NULL,
    menuTarget NVARCHAR(256) NOT NULL,
    menuItemOrder INT NOT NULL DEFAULT 0,
    menuItemDescription NVARCHAR(256) NOT NULL DEFAULT '',
    menuItemParentId INT NOT NULL DEFAULT 0,
    userMinimumRole INT NOT NULL DEFAULT 0,
    userMaximumRole INT NOT NULL DEFAULT 100,
    inActive BIT NOT NULL DEFAULT 0
);
CREATE TABLE dbo.site (
    siteKeyId NVARCHAR(10) NOT NULL PRIMARY KEY,
    siteName NVARCHAR(256) NOT NULL,
    shortSiteName NVARCHAR(50) NOT NULL,
    siteAddress NVARCHAR(256) NULL,
    siteCity NVARCHAR(100) NULL,
    siteStateProv NVARCHAR(50) NULL,
    sitePostalCode NVARCHAR(20) NULL,
    siteContact NVARCHAR(256) NULL,
    siteContactEmail NVARCHAR(256) NULL,
    siteContactTelephone NVARCHAR(50) NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.siteInformation (
    siteInformationKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DescriptionKey NVARCHAR(100) NOT NULL,
    Value NVARCHAR(MAX) NULL,
    ApplicationLocationInfo NVARCHAR(256) NULL,
    siteKeyId NVARCHAR(10) NOT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.Lab (
    LabKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    siteKeyId NVARCHAR(10) NOT NULL,
    RoomNum NVARCHAR(50) NOT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.term (
    termKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    calvevanTermCode NVARCHAR(10) NOT NULL,
    termDescription NVARCHAR(256) NULL DEFAULT '',
    termStart DATETIME NOT NULL,
    termEnd DATETIME NOT NULL
);
CREATE TABLE dbo.course (
    courseKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    course NVARCHAR(20) NOT NULL,
    courseDescription NVARCHAR(256) NULL DEFAULT '',
    isLabCourse BIT NOT NULL DEFAULT 0,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.crn (
    crn NVARCHAR(20) NOT NULL PRIMARY KEY,
    courseKeyId INT NULL,
    courseSection NVARCHAR(20) NULL DEFAULT '',
    termKeyId INT NULL,
    instructorKeyId NVARCHAR(128) NULL,
    LabKeyId INT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.courseEnrollment (
    courseEnrollmentKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AspNetUsersId NVARCHAR(128) NOT NULL,
    crn NVARCHAR(20) NOT NULL
);
CREATE TABLE dbo.courseInstructor (
    courseInstructorKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AspNetUsersId NVARCHAR(128) NOT NULL,
    crn NVARCHAR(20) NOT NULL
);
CREATE TABLE dbo.resourceGroups (
    resourceGroupsKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    resourceGroupName NVARCHAR(256) NOT NULL
);
CREATE TABLE dbo.equipmentCatalog (
    equipmentCatalogKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    equipmentDescription NVARCHAR(256) NOT NULL,
    equipmentModelNumber NVARCHAR(256) NOT NULL DEFAULT '',
    equipmentComments NVARCHAR(MAX) NULL DEFAULT '',
    equipmentWebPage NVARCHAR(512) NULL DEFAULT '',
    resourceGroupsKeyId INT NOT NULL DEFAULT 0,
    equipmentImageLink NVARCHAR(512) NULL DEFAULT '',
    equipmentDatasheetLink NVARCHAR(512) NULL DEFAULT '',
    lastUpdated DATETIME NULL DEFAULT (GETDATE()),
    inActive BIT NOT NULL DEFAULT 0
);
CREATE TABLE dbo.siteEquipment (
    siteEquipmentKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    equipmentSerialNumber NVARCHAR(100) NOT NULL DEFAULT '',
    hourlyRate FLOAT NOT NULL DEFAULT 0,
    description NVARCHAR(256) NOT NULL DEFAULT '',
    equipmentCatalogKeyId INT NOT NULL,
    comments NVARCHAR(MAX) NOT NULL DEFAULT '',
    localName NVARCHAR(256) NOT NULL DEFAULT '',
    LabKeyId INT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE()),
    inActive BIT NOT NULL DEFAULT 0
);
CREATE TABLE dbo.courseEquipment (
    courseEquipmentKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    equipmentCatalogKeyId INT NOT NULL,
    crn NVARCHAR(20) NOT NULL
);
CREATE TABLE dbo.event (
    event_id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    title NVARCHAR(256) NOT NULL DEFAULT '',
    description NVARCHAR(MAX) NOT NULL DEFAULT '',
    event_start DATETIME NOT NULL,
    event_end DATETIME NOT NULL,
    user_id NVARCHAR(128) NULL,
    equipmentKeyId INT NOT NULL,
    crn NVARCHAR(20) NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.resourceUsage (
    resourceUsageKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    event_id INT NOT NULL,
    usageStart DATETIME NULL,
    usageEnd DATETIME NULL,
    comments NVARCHAR(MAX) NULL DEFAULT '',
    commentsReviewed BIT NOT NULL DEFAULT 0,
    maintenanceRequested BIT NOT NULL DEFAULT 0,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.SiteHours (
    siteHoursKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    hoursType NVARCHAR(50) NOT NULL DEFAULT '',
    days INT NULL,
    dates DATETIME NULL,
    openTime NVARCHAR(8) NOT NULL DEFAULT '00:00:00',
    closeTime NVARCHAR(8) NOT NULL DEFAULT '00:00:00',
    comments NVARCHAR(256) NULL DEFAULT '',
    siteKeyId NVARCHAR(10) NOT NULL,
    termKeyId INT NOT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE())
);
CREATE TABLE dbo.RoomHours (
    roomHoursKeyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    hoursType NVARCHAR(50) NULL DEFAULT '',
    days INT NULL,
    dates DATETIME NULL,
    openTime NVARCHAR(8) NOT NULL DEFAULT '00:00:00',
    closeTime NVARCHAR(8) NOT NULL DEFAULT '00:00:00',
    comments NVARCHAR(256) NULL DEFAULT '',
    crn NVARCHAR(20) NULL,
    termKeyId INT NULL,
    roomKeyId INT NULL,
    lastUpdated DATETIME NULL DEFAULT (GETDATE()),
    siteKeyId NVARCHAR(10) NULL
);
GO

CREATE VIEW dbo.v_menuItems AS
SELECT menuItemsKeyId, menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId,
       userMinimumRole, userMaximumRole, inActive
FROM dbo.menuItems
WHERE inActive = 0;
GO

CREATE VIEW dbo.equipmentUsage AS
SELECT e.event_id, e.title, e.description, e.event_start, e.event_end, e.user_id, a.Email AS userEmail,
       e.equipmentKeyId, e.crn, u.resourceUsageKeyId, u.usageStart, u.usageEnd, u.comments,
       u.commentsReviewed, u.maintenanceRequested, se.equipmentSerialNumber, se.description AS equipmentName,
       se.LabKeyId, se.equipmentCatalogKeyId, ec.equipmentDescription
FROM dbo.event e
LEFT OUTER JOIN dbo.resourceUsage u ON u.event_id = e.event_id
LEFT OUTER JOIN dbo.siteEquipment se ON se.siteEquipmentKeyId = e.equipmentKeyId
LEFT OUTER JOIN dbo.equipmentCatalog ec ON ec.equipmentCatalogKeyId = se.equipmentCatalogKeyId
LEFT OUTER JOIN dbo.AspNetUsers a ON a.Id = e.user_id;
GO

CREATE PROCEDURE dbo.UserLogin @email NVARCHAR(256), @loginSuccess BIT
AS
BEGIN
    INSERT INTO dbo.userLogins (email, aspNetUsersId, loginSuccess, loginDate)
    SELECT @email, (SELECT MIN(Id) FROM dbo.AspNetUsers WHERE Email = @email), @loginSuccess, GETDATE();
END
GO

CREATE PROCEDURE dbo.GenerateSiteHours @site NVARCHAR(10), @term INT
AS
BEGIN
    INSERT INTO dbo.SiteHours (hoursType, days, dates, openTime, closeTime, comments, siteKeyId, termKeyId, lastUpdated)
    SELECT 'Normal', d.days, NULL, d.openTime, d.closeTime, d.comments, @site, @term, GETDATE()
    FROM (SELECT 0 AS days, '00:00:00' AS openTime, '00:00:00' AS closeTime, 'Sunday closed' AS comments
          UNION ALL SELECT 1, '08:00:00', '21:00:00', 'Monday'
          UNION ALL SELECT 2, '08:00:00', '21:00:00', 'Tuesday'
          UNION ALL SELECT 3, '08:00:00', '21:00:00', 'Wednesday'
          UNION ALL SELECT 4, '08:00:00', '21:00:00', 'Thursday'
          UNION ALL SELECT 5, '08:00:00', '21:00:00', 'Friday'
          UNION ALL SELECT 6, '09:00:00', '17:00:00', 'Saturday') d
    WHERE EXISTS (SELECT 1 FROM dbo.site WHERE siteKeyId = @site) AND EXISTS (SELECT 1 FROM dbo.term WHERE termKeyId = @term)
      AND NOT EXISTS (SELECT 1 FROM dbo.SiteHours h WHERE h.siteKeyId = @site AND h.termKeyId = @term AND h.days = d.days);
END
GO

CREATE PROCEDURE dbo.AddStudentEnrollment @email NVARCHAR(256), @crn NVARCHAR(20)
AS
BEGIN
    INSERT INTO dbo.courseEnrollment (AspNetUsersId, crn)
    SELECT u.Id, @crn FROM dbo.AspNetUsers u
    WHERE u.Email = @email
      AND NOT EXISTS (SELECT 1 FROM dbo.courseEnrollment ce WHERE ce.AspNetUsersId = u.Id AND ce.crn = @crn);
END
GO

CREATE PROCEDURE dbo.AddInstructorToCourse @email NVARCHAR(256), @crn NVARCHAR(20)
AS
BEGIN
    INSERT INTO dbo.courseInstructor (AspNetUsersId, crn)
    SELECT u.Id, @crn FROM dbo.AspNetUsers u
    WHERE u.Email = @email
      AND NOT EXISTS (SELECT 1 FROM dbo.courseInstructor ci WHERE ci.AspNetUsersId = u.Id AND ci.crn = @crn);
END
GO

CREATE PROCEDURE dbo.AddCrn @crn NVARCHAR(20), @course NVARCHAR(20), @section NVARCHAR(20), @term NVARCHAR(10),
    @instructorEmail NVARCHAR(256), @labKeyId INT
AS
BEGIN
    INSERT INTO dbo.course (course, courseDescription, isLabCourse, lastUpdated)
    SELECT @course, @course, 1, GETDATE()
    WHERE NOT EXISTS (SELECT 1 FROM dbo.course WHERE course = @course);
    INSERT INTO dbo.crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId, lastUpdated)
    SELECT @crn,
           (SELECT MIN(courseKeyId) FROM dbo.course WHERE course = @course),
           @section,
           (SELECT MIN(termKeyId) FROM dbo.term WHERE calvevanTermCode = @term),
           (SELECT MIN(Id) FROM dbo.AspNetUsers WHERE Email = @instructorEmail),
           @labKeyId, GETDATE()
    WHERE NOT EXISTS (SELECT 1 FROM dbo.crn WHERE crn = @crn);
END
GO

INSERT INTO dbo.AspNetRoles (Id, Name, RoleValue)
VALUES ('10000000-0000-0000-0000-000000000100', 'appAdmin', 100),
       ('10000000-0000-0000-0000-000000000050', 'admin', 50),
       ('10000000-0000-0000-0000-000000000010', 'maintenance', 10),
       ('10000000-0000-0000-0000-000000000005', 'instructor', 5),
       ('10000000-0000-0000-0000-000000000003', 'helpDesk', 3),
       ('10000000-0000-0000-0000-000000000001', 'authenticatedUser', 1);

INSERT INTO dbo.AspNetUsers (Id, Email, EmailConfirmed, PasswordHash, SecurityStamp, LockoutEndDateUtc, LockoutEnabled,
    AccessFailedCount, UserName)
VALUES ('00000000-0000-0000-0000-000000000001', 'appadmin@example.edu', 1,
    'PBKDF2$10000$WhwP/uDduhHA/+5aHKvN7w==$mauQdD4Jw/4Poo+KLvdZI4lSkIyn/eOMkHHvjR3PDQ4=',
    '6f1c2d3e-4a5b-4c6d-8e7f-9a0b1c2d3e4f', NULL, 1, 0, 'appadmin@example.edu');
INSERT INTO dbo.AspNetUserRoles (UserId, RoleId) VALUES ('00000000-0000-0000-0000-000000000001', '10000000-0000-0000-0000-000000000100');

INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
VALUES ('Dashboard', '~/Dashboard', 10, 'Your reservations and equipment usage', 0, 1, 100, 0),
       ('Reserve Equipment', '~/ReservationCalendar', 20, 'Book lab equipment on the calendar', 0, 1, 100, 0),
       ('Calendar', '~/Calendar', 30, 'Course calendar of reservations', 0, 1, 100, 0),
       ('Manage Reservations', '~/ManageReservations', 40, 'Record usage, comments and maintenance requests', 0, 1, 100, 0),
       ('Usage Recorder', '~/UsageRecorder', 50, 'Record start and end of equipment use', 0, 1, 100, 0),
       ('Site Equipment', '~/SiteEquipment', 60, 'Equipment available at the site', 0, 1, 100, 0),
       ('Site Admin', '~/SiteAdmin/AdminPage', 70, 'Site administration', 0, 3, 100, 0),
       ('App Admin', '~/ApplicationAdmin/AppAdminPage', 80, 'Application administration', 0, 10, 100, 0),
       ('About', '~/About', 90, 'About this site', 0, 0, 100, 0),
       ('Log in', '~/Account/Login', 100, 'Sign in to the lab site', 0, 0, 0, 0);

INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Room Hours', '~/SiteAdmin/AdminPage', 10, 'Room open hours and site information', menuItemsKeyId, 3, 5, 0 FROM dbo.menuItems WHERE menuText = 'Site Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Room Hours', '~/SiteAdmin/AdminPage', 10, 'Room open hours and site information', menuItemsKeyId, 50, 100, 0 FROM dbo.menuItems WHERE menuText = 'Site Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Course Admin', '~/SiteAdmin/CourseAdminPage', 20, 'Course equipment, instructors and enrollment', menuItemsKeyId, 5, 100, 0 FROM dbo.menuItems WHERE menuText = 'Site Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Sites, Terms and Hours', '~/ApplicationAdmin/AppAdminPage', 10, 'Sites, terms, default and special hours, rooms', menuItemsKeyId, 50, 100, 0 FROM dbo.menuItems WHERE menuText = 'App Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Equipment Admin', '~/ApplicationAdmin/AppEquipmentAdminPage', 20, 'Equipment groups, catalog and site inventory', menuItemsKeyId, 10, 100, 0 FROM dbo.menuItems WHERE menuText = 'App Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Application Log', '~/ApplicationAdmin/AppLog', 30, 'Application log entries', menuItemsKeyId, 100, 100, 0 FROM dbo.menuItems WHERE menuText = 'App Admin' AND menuItemParentId = 0;
INSERT INTO dbo.menuItems (menuText, menuTarget, menuItemOrder, menuItemDescription, menuItemParentId, userMinimumRole, userMaximumRole, inActive)
SELECT 'Roles', '~/ApplicationAdmin/AppUserAdminPage', 40, 'User roles and role values', menuItemsKeyId, 100, 100, 0 FROM dbo.menuItems WHERE menuText = 'App Admin' AND menuItemParentId = 0;

INSERT INTO dbo.site (siteKeyId, siteName, shortSiteName, siteAddress, siteCity, siteStateProv, sitePostalCode, siteContact, siteContactEmail, siteContactTelephone, lastUpdated)
VALUES ('0001', 'CALVEVAN Main Campus Lab', 'Main', '100 College Way', 'Riverbend', 'NS', 'B0B 1B0', 'Lab Coordinator', 'labsupport@example.edu', '555-0100', GETDATE());

INSERT INTO dbo.siteInformation (DescriptionKey, Value, ApplicationLocationInfo, siteKeyId, lastUpdated)
VALUES ('QAOApplicationUrl', 'https://qao.example.edu/', 'Quality assurance application link', '0001', GETDATE()),
       ('LabContactEmail', 'labsupport@example.edu', 'Contact address shown to lab users', '0001', GETDATE()),
       ('LabContactPhone', '555-0100', 'Contact telephone shown to lab users', '0001', GETDATE()),
       ('WelcomeMessage', 'Welcome to the CALVEVAN Lab Site.', 'Home page', '0001', GETDATE());

INSERT INTO dbo.Lab (siteKeyId, RoomNum, lastUpdated)
VALUES ('0001', '101', GETDATE()),
       ('0001', '102', GETDATE());

INSERT INTO dbo.term (calvevanTermCode, termDescription, termStart, termEnd)
VALUES ('CURRENT', 'Current Term', DATEADD(day, -30, GETDATE()), DATEADD(day, 90, GETDATE()));

INSERT INTO dbo.course (course, courseDescription, isLabCourse, lastUpdated)
VALUES ('MET101', 'Introduction to 3D Printing Lab', 1, GETDATE()),
       ('CAD210', 'Computer Aided Design Lab', 1, GETDATE()),
       ('ROB150', 'Robotics Fabrication Lab', 1, GETDATE()),
       ('ENG100', 'Technical Communication', 0, GETDATE());

INSERT INTO dbo.crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId, lastUpdated)
SELECT '10001', c.courseKeyId, 'L01', t.termKeyId, '00000000-0000-0000-0000-000000000001', l.LabKeyId, GETDATE()
FROM dbo.course c, dbo.term t, dbo.Lab l WHERE c.course = 'MET101' AND t.calvevanTermCode = 'CURRENT' AND l.siteKeyId = '0001' AND l.RoomNum = '101';
INSERT INTO dbo.crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId, lastUpdated)
SELECT '10002', c.courseKeyId, 'L02', t.termKeyId, '00000000-0000-0000-0000-000000000001', l.LabKeyId, GETDATE()
FROM dbo.course c, dbo.term t, dbo.Lab l WHERE c.course = 'MET101' AND t.calvevanTermCode = 'CURRENT' AND l.siteKeyId = '0001' AND l.RoomNum = '102';
INSERT INTO dbo.crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId, lastUpdated)
SELECT '10003', c.courseKeyId, 'L01', t.termKeyId, '00000000-0000-0000-0000-000000000001', l.LabKeyId, GETDATE()
FROM dbo.course c, dbo.term t, dbo.Lab l WHERE c.course = 'CAD210' AND t.calvevanTermCode = 'CURRENT' AND l.siteKeyId = '0001' AND l.RoomNum = '101';
INSERT INTO dbo.crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId, lastUpdated)
SELECT '10004', c.courseKeyId, 'L01', t.termKeyId, '00000000-0000-0000-0000-000000000001', l.LabKeyId, GETDATE()
FROM dbo.course c, dbo.term t, dbo.Lab l WHERE c.course = 'ROB150' AND t.calvevanTermCode = 'CURRENT' AND l.siteKeyId = '0001' AND l.RoomNum = '102';

INSERT INTO dbo.courseInstructor (AspNetUsersId, crn) SELECT '00000000-0000-0000-0000-000000000001', crn FROM dbo.crn;

INSERT INTO dbo.resourceGroups (resourceGroupName)
VALUES ('3D Printers'),
       ('Laser Cutters');

INSERT INTO dbo.equipmentCatalog (equipmentDescription, equipmentModelNumber, equipmentComments, equipmentWebPage, resourceGroupsKeyId, equipmentImageLink, equipmentDatasheetLink, lastUpdated, inActive)
SELECT 'FDM 3D Printer', 'FDM-220', 'PLA and PETG filament', '', resourceGroupsKeyId, '', '', GETDATE(), 0 FROM dbo.resourceGroups WHERE resourceGroupName = '3D Printers';
INSERT INTO dbo.equipmentCatalog (equipmentDescription, equipmentModelNumber, equipmentComments, equipmentWebPage, resourceGroupsKeyId, equipmentImageLink, equipmentDatasheetLink, lastUpdated, inActive)
SELECT 'Resin 3D Printer', 'SLA-150', 'Standard and tough resins', '', resourceGroupsKeyId, '', '', GETDATE(), 0 FROM dbo.resourceGroups WHERE resourceGroupName = '3D Printers';
INSERT INTO dbo.equipmentCatalog (equipmentDescription, equipmentModelNumber, equipmentComments, equipmentWebPage, resourceGroupsKeyId, equipmentImageLink, equipmentDatasheetLink, lastUpdated, inActive)
SELECT 'CO2 Laser Cutter', 'LC-40', 'Wood and acrylic up to 6 mm', '', resourceGroupsKeyId, '', '', GETDATE(), 0 FROM dbo.resourceGroups WHERE resourceGroupName = 'Laser Cutters';

INSERT INTO dbo.siteEquipment (equipmentSerialNumber, hourlyRate, description, equipmentCatalogKeyId, comments, localName, LabKeyId, lastUpdated, inActive)
SELECT 'FDM-0001', 0.0, 'FDM 3D Printer', ec.equipmentCatalogKeyId, '', 'Printer 1', l.LabKeyId, GETDATE(), 0
FROM dbo.equipmentCatalog ec, dbo.Lab l WHERE ec.equipmentModelNumber = 'FDM-220' AND l.siteKeyId = '0001' AND l.RoomNum = '101';
INSERT INTO dbo.siteEquipment (equipmentSerialNumber, hourlyRate, description, equipmentCatalogKeyId, comments, localName, LabKeyId, lastUpdated, inActive)
SELECT 'FDM-0002', 0.0, 'FDM 3D Printer', ec.equipmentCatalogKeyId, '', 'Printer 2', l.LabKeyId, GETDATE(), 0
FROM dbo.equipmentCatalog ec, dbo.Lab l WHERE ec.equipmentModelNumber = 'FDM-220' AND l.siteKeyId = '0001' AND l.RoomNum = '102';
INSERT INTO dbo.siteEquipment (equipmentSerialNumber, hourlyRate, description, equipmentCatalogKeyId, comments, localName, LabKeyId, lastUpdated, inActive)
SELECT 'SLA-0001', 0.0, 'Resin 3D Printer', ec.equipmentCatalogKeyId, '', 'Resin Printer', l.LabKeyId, GETDATE(), 0
FROM dbo.equipmentCatalog ec, dbo.Lab l WHERE ec.equipmentModelNumber = 'SLA-150' AND l.siteKeyId = '0001' AND l.RoomNum = '101';
INSERT INTO dbo.siteEquipment (equipmentSerialNumber, hourlyRate, description, equipmentCatalogKeyId, comments, localName, LabKeyId, lastUpdated, inActive)
SELECT 'LC-0001', 0.0, 'CO2 Laser Cutter', ec.equipmentCatalogKeyId, '', 'Laser Cutter', l.LabKeyId, GETDATE(), 0
FROM dbo.equipmentCatalog ec, dbo.Lab l WHERE ec.equipmentModelNumber = 'LC-40' AND l.siteKeyId = '0001' AND l.RoomNum = '102';

INSERT INTO dbo.courseEquipment (equipmentCatalogKeyId, crn)
SELECT ec.equipmentCatalogKeyId, c.crn FROM dbo.equipmentCatalog ec, dbo.crn c
WHERE ec.equipmentModelNumber IN ('FDM-220', 'SLA-150') AND c.crn IN ('10001', '10002');
INSERT INTO dbo.courseEquipment (equipmentCatalogKeyId, crn)
SELECT ec.equipmentCatalogKeyId, c.crn FROM dbo.equipmentCatalog ec, dbo.crn c
WHERE ec.equipmentModelNumber IN ('FDM-220', 'LC-40') AND c.crn IN ('10003', '10004');
GO

WITH d AS (
    SELECT CAST(DATEADD(day, -7, GETDATE()) AS DATE) AS dt, 0 AS n
    UNION ALL
    SELECT DATEADD(day, 1, dt), n + 1 FROM d WHERE n < 97
)
INSERT INTO dbo.RoomHours (hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, roomKeyId, lastUpdated)
SELECT 'Open', 0, d.dt, '08:00:00', '21:00:00', 'Open Lab', c.crn, c.termKeyId, c.LabKeyId, GETDATE()
FROM d, dbo.crn c WHERE DATEPART(weekday, d.dt) BETWEEN 2 AND 6
UNION ALL
SELECT 'Open', 0, d.dt, '09:00:00', '17:00:00', 'Open Lab', c.crn, c.termKeyId, c.LabKeyId, GETDATE()
FROM d, dbo.crn c WHERE DATEPART(weekday, d.dt) = 7;
GO
