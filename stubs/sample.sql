-- Sample data for a new database made by start.sh; @PORT@ is the service stand-in's port.
insert into CACconfig (ConfigName, ConfigValue) values ('API_URL', 'http://127.0.0.1:@PORT@/api/');
insert into CACconfig (ConfigName, ConfigValue) values ('API_KEY', 'sample-key');
insert into CACconfig (ConfigName, ConfigValue) values ('SCAN_TYPE', '1');
insert into CACconfig (ConfigName, ConfigValue) values ('REPORT_TYPE', '12');
insert into CACconfig (ConfigName, ConfigValue) values ('SERVER_CHOICE', 'Cloud');
insert into EquipmentList (Name, EndpointID) values ('FrontDesk01', 'stale01');
insert into EquipmentList (Name, EndpointID) values ('Lab02', null);
insert into EquipmentList (Name, EndpointID) values ('Printer09', 'p9');
