-- The tables Database.cs reads and writes. Plain SQL that SQL Server and SQLite both take.
create table CACconfig (ConfigName varchar(100), ConfigValue varchar(255));
create table EquipmentList (Name varchar(100), EndpointID varchar(100));
create table CommandTable (Command2Run varchar(100), TheParameter varchar(255));
create table CommandFeedback (FeedbackName varchar(100), FeedbackResult varchar(255));
create table SecurityStatus (Name varchar(100), EndpointID varchar(100), ScanStatus varchar(50), MalwareStatus varchar(10));
create table SecurityTaskList (TaskName varchar(255));
