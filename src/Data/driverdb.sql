-- The driver database: device models by USB ids, vendors, drivers and their setup steps.
-- Columns the code reads with (int) are declared int, which SQLite reads back as Int32.
-- osplatform: 0 Unknown, 1 Android, 2 iOS, 3 Symbian, 4 Windows, 5 BlackBerry, 6 MTK.
-- vid and pid: four lowercase hex digits; an empty pid matches every pid of the vendor.
create table t_version (version varchar(32) not null);

create table t_deviceinfo (vid varchar(4) not null, pid varchar(4) not null, manufacturer varchar(256),
    model varchar(256), alias varchar(256), osplatform int not null, smallicon varchar(256),
    largeicon varchar(256), namepatten varchar(256), sort int not null default 0);

create table t_devicebaseinfo (vid varchar(4) not null, manufacturer varchar(256), model varchar(256),
    osplatform int not null, smallicon varchar(256), largeicon varchar(256), driverurl varchar(512));

create table t_devicedriver (driverid int not null primary key, vid varchar(4) not null, pid varchar(4),
    driverurl varchar(512), driverlocation int not null, pcosversion int not null default 0,
    pcosbit int not null default 0, drivertype int not null default 0);

create table t_devicesetupstep (driverid int not null, step int not null, driverfilename varchar(256),
    driverargs varchar(512), needreboot int not null default 0);

insert into t_version values ('1.0.0');
insert into t_deviceinfo values ('18d1', '4ee2', 'Google', 'Nexus 5', 'Nexus 5', 1, 'icons/nexus5_s.png', 'icons/nexus5.png', '', 0);
insert into t_deviceinfo values ('04e8', '6860', 'Samsung', 'Galaxy S4', 'Galaxy S4', 1, 'icons/galaxys4_s.png', 'icons/galaxys4.png', '', 0);
insert into t_devicebaseinfo values ('05ac', 'Apple', 'iPhone', 2, 'icons/iphone_s.png', 'icons/iphone.png', '');
insert into t_devicedriver values (1, '18d1', '', 'drivers/google/android_winusb.inf', 0, 0, 0, 0);
insert into t_devicesetupstep values (1, 1, 'android_winusb.inf', '', 0);
