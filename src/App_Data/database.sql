-- The database of the application: tables, seed rows, views, table types and stored procedures (T-SQL).
-- The first administrator: admin@bralenia.local, password Admin@123 (SHA-256 of it below, as Crypto.Hash stores it).

CREATE TABLE mst_role (role_id int primary key, role_name nvarchar(100), status_flag bit default 1)
GO
CREATE TABLE mst_group (group_id int identity(1,1) primary key, group_name nvarchar(100), status_flag bit default 1)
GO
CREATE TABLE mst_status (status_id int primary key, status_name nvarchar(50))
GO
CREATE TABLE mst_priority (priority_id int primary key, priority_name nvarchar(50))
GO
CREATE TABLE mst_brand (brand_id int identity(1,1) primary key, brand_name nvarchar(100), status_flag bit default 1)
GO
CREATE TABLE mst_user (
    row_id int identity(1,1) primary key,
    user_id nvarchar(200) not null,
    user_name nvarchar(200),
    password nvarchar(200),
    role_id int,
    group_id int,
    mobileno nvarchar(20),
    isgrouphead bit default 0,
    brand_id int default 0,
    status_flag bit default 1,
    IsEmailVerified bit default 0,
    IsActive bit default 0,
    ActivationCode nvarchar(50),
    ResetPasswordCode nvarchar(50),
    ChangePassword bit default 1,
    pagination int default 10,
    Sorting nvarchar(10) default 'desc',
    created datetime default getdate()
)
GO
CREATE TABLE mst_ticket (
    ticket_id int identity(1,1) primary key,
    subject nvarchar(500),
    generated_by nvarchar(200),
    assigned_to nvarchar(200),
    last_status int,
    priority int,
    brand_id int,
    ccs nvarchar(max),
    created datetime default getdate(),
    updated datetime default getdate()
)
GO
CREATE TABLE tbl_ticket_reply (
    reply_id int identity(1,1) primary key,
    ticket_id int,
    user_id nvarchar(200),
    comment nvarchar(max),
    status_id int,
    is_internalreply int default 0,
    created datetime default getdate()
)
GO
CREATE TABLE tbl_ticket_files (file_id int identity(1,1) primary key, ticket_id int, reply_id int, filename nvarchar(500), fileuniqueid nvarchar(100))
GO
CREATE TABLE tbl_assigned_permissions (user_id nvarchar(200), access_to nvarchar(200), status_flag char(1), is_oneway int default 0)
GO
CREATE TABLE tbl_TicketView_permissions (user_id nvarchar(200), access_to nvarchar(200), status_flag char(1))
GO
CREATE TABLE tbl_TicketAccess_Permissions_Client (brand_id int, access_to nvarchar(200), status_flag char(1))
GO

INSERT INTO mst_role (role_id, role_name, status_flag) VALUES (1, 'Administrator', 1), (2, 'Ticket Administrator', 1), (3, 'User', 1), (4, 'Client', 1), (5, 'Super User', 1)
GO
INSERT INTO mst_group (group_name, status_flag) VALUES ('Administration', 1), ('Support', 1), ('Sales', 1), ('Clients', 1)
GO
INSERT INTO mst_status (status_id, status_name) VALUES (1, 'Open'), (2, 'In Progress'), (3, 'On Hold'), (4, 'Resolved'), (5, 'Closed')
GO
INSERT INTO mst_priority (priority_id, priority_name) VALUES (1, 'Low'), (2, 'Medium'), (3, 'High'), (4, 'Urgent')
GO
INSERT INTO mst_brand (brand_name, status_flag) VALUES ('Alpha Stores', 1), ('Beta Foods', 1)
GO
INSERT INTO mst_user (user_id, user_name, password, role_id, group_id, IsEmailVerified, IsActive, ChangePassword)
VALUES ('admin@bralenia.local', 'Administrator', 'e86f78a8a3caf0b60d8e74e5942aa6d86dc150cd3c03338aef25b7d2d7e3acc7', 1, 1, 1, 1, 0)
GO

CREATE VIEW vw_Get_Brands AS
select brand_id, brand_name from mst_brand where status_flag = 1
GO
CREATE VIEW vw_ticket_list AS
select t.ticket_id, t.subject, t.generated_by as requester, r.user_name as requester_name, t.assigned_to as assignee,
    a.user_name as assignee_name, t.last_status as status_id, s.status_name, t.priority, p.priority_name, t.brand_id,
    b.brand_name, a.group_id as assignee_group_id, g.group_name, r.group_id as requester_group_id, t.ccs,
    convert(varchar, t.created, 106) as created, convert(varchar(10), t.created, 120) as created_date, t.created as created_on
from mst_ticket t
inner join mst_status s on s.status_id = t.last_status
left join mst_user r on r.user_id = t.generated_by
left join mst_user a on a.user_id = t.assigned_to
left join mst_group g on g.group_id = a.group_id
left join mst_priority p on p.priority_id = t.priority
left join mst_brand b on b.brand_id = t.brand_id
GO
CREATE VIEW vw_ticket_reply AS
select r.reply_id, r.ticket_id, r.user_id, u.user_name, r.comment, r.is_internalreply, s.status_name,
    convert(varchar, r.created, 106) as created
from tbl_ticket_reply r
left join mst_user u on u.user_id = r.user_id
left join mst_status s on s.status_id = r.status_id
GO

CREATE TYPE FileList AS TABLE (filename nvarchar(500), fileuniqueid nvarchar(100))
GO
CREATE TYPE PermissionList AS TABLE (access_to nvarchar(200), Per nvarchar(10), is_oneway nvarchar(10))
GO

CREATE PROCEDURE _sp_InsertUser
    @row_id nvarchar(20) = '', @user_id nvarchar(200), @password nvarchar(200), @user_name nvarchar(200), @role_id nvarchar(20),
    @group_id nvarchar(20), @mobileno nvarchar(20) = '', @isgrouphead nvarchar(10) = '0', @ActivationCode nvarchar(50), @brand_id nvarchar(20) = ''
AS
BEGIN
    insert into mst_user (user_id, user_name, password, role_id, group_id, mobileno, isgrouphead, brand_id, status_flag, IsEmailVerified, IsActive, ActivationCode, ChangePassword, created)
    values (@user_id, @user_name, @password, cast(@role_id as int), cast(@group_id as int), @mobileno, cast(@isgrouphead as int), cast(@brand_id as int), 1, 0, 0, @ActivationCode, 1, getdate());
END
GO
CREATE PROCEDURE _sp_UpdateUser
    @row_id nvarchar(20), @user_id nvarchar(200), @user_name nvarchar(200), @role_id nvarchar(20), @group_id nvarchar(20),
    @mobileno nvarchar(20) = '', @isgrouphead nvarchar(10) = '0', @brand_id nvarchar(20) = ''
AS
BEGIN
    update mst_user set user_id = @user_id, user_name = @user_name, role_id = cast(@role_id as int), group_id = cast(@group_id as int),
        mobileno = @mobileno, isgrouphead = cast(@isgrouphead as int), brand_id = cast(@brand_id as int)
    where row_id = cast(@row_id as int);
END
GO

CREATE PROCEDURE _sp_select_PermissionData
AS
BEGIN
    select u.user_id, u.user_name, g.group_name as [group] from mst_user u inner join mst_group g on g.group_id = u.group_id
    where u.role_id not in (1) and u.status_flag = 1 order by u.user_name;
    select group_id, group_name from mst_group where group_id not in (1) and status_flag = 1 order by group_name;
END
GO
CREATE PROCEDURE sp_InsertPermission @user_id nvarchar(200), @userlist PermissionList READONLY
AS
BEGIN
    update tbl_assigned_permissions
    set status_flag = (select case when l.Per = '1' then '1' else '0' end from @userlist l where l.access_to = tbl_assigned_permissions.access_to),
        is_oneway = (select cast(l.is_oneway as int) from @userlist l where l.access_to = tbl_assigned_permissions.access_to)
    where user_id = @user_id and access_to in (select access_to from @userlist);
    insert into tbl_assigned_permissions (user_id, access_to, status_flag, is_oneway)
    select @user_id, l.access_to, '1', cast(l.is_oneway as int) from @userlist l
    where l.Per = '1' and l.access_to not in (select access_to from tbl_assigned_permissions where user_id = @user_id);
END
GO
CREATE PROCEDURE _sp_TeamViewInsertPermission @user_id nvarchar(200), @userlist PermissionList READONLY
AS
BEGIN
    update tbl_TicketView_permissions
    set status_flag = (select case when l.Per = '1' then '1' else '0' end from @userlist l where l.access_to = tbl_TicketView_permissions.access_to)
    where user_id = @user_id and access_to in (select access_to from @userlist);
    insert into tbl_TicketView_permissions (user_id, access_to, status_flag)
    select @user_id, l.access_to, '1' from @userlist l
    where l.Per = '1' and l.access_to not in (select access_to from tbl_TicketView_permissions where user_id = @user_id);
END
GO
CREATE PROCEDURE _sp_select_TicketAccessPermissionsClientData
AS
BEGIN
    select brand_id, brand_name from vw_Get_Brands order by brand_name;
END
GO
CREATE PROCEDURE _sp_SaveTicketAccessPermission @brand_id nvarchar(20), @userlist PermissionList READONLY
AS
BEGIN
    update tbl_TicketAccess_Permissions_Client
    set status_flag = (select case when l.Per = '1' then '1' else '0' end from @userlist l where l.access_to = tbl_TicketAccess_Permissions_Client.access_to)
    where brand_id = cast(@brand_id as int) and access_to in (select access_to from @userlist);
    insert into tbl_TicketAccess_Permissions_Client (brand_id, access_to, status_flag)
    select cast(@brand_id as int), l.access_to, '1' from @userlist l
    where l.Per = '1' and l.access_to not in (select access_to from tbl_TicketAccess_Permissions_Client where brand_id = cast(@brand_id as int));
END
GO

CREATE PROCEDURE _sp_select_TicketData @user_id nvarchar(200)
AS
BEGIN
    select u.user_id, u.user_name, g.group_name from mst_user u left join mst_group g on g.group_id = u.group_id
    where u.IsActive = 1 and u.user_id in (
        select access_to from tbl_assigned_permissions where user_id = @user_id and status_flag = '1'
        union select user_id from tbl_assigned_permissions where access_to = @user_id and status_flag = '1' and is_oneway = 0)
    order by u.user_name;
    select priority_id, priority_name from mst_priority order by priority_id;
    select brand_id, brand_name from vw_Get_Brands order by brand_name;
    select status_id, status_name from mst_status order by status_id;
END
GO
CREATE PROCEDURE _sp_select_TicketData_admin @user_id nvarchar(200)
AS
BEGIN
    select u.user_id, u.user_name, g.group_name from mst_user u left join mst_group g on g.group_id = u.group_id
    where u.IsActive = 1 and u.role_id not in (1) order by u.user_name;
    select priority_id, priority_name from mst_priority order by priority_id;
    select brand_id, brand_name from vw_Get_Brands order by brand_name;
    select status_id, status_name from mst_status order by status_id;
END
GO
CREATE PROCEDURE _sp_InsertTicket
    @ticket_id nvarchar(20) = '0', @generated_by nvarchar(200), @assigned_to nvarchar(200), @last_status nvarchar(20), @comment nvarchar(max),
    @subject nvarchar(500), @filelist FileList READONLY, @brand nvarchar(20) = '', @ccs nvarchar(max) = '', @priority nvarchar(20) = ''
AS
BEGIN
    insert into mst_ticket (subject, generated_by, assigned_to, last_status, priority, brand_id, ccs, created, updated)
    values (@subject, @generated_by, @assigned_to, cast(@last_status as int), cast(@priority as int), cast(@brand as int), @ccs, getdate(), getdate());
    insert into tbl_ticket_reply (ticket_id, user_id, comment, status_id, is_internalreply, created)
    select max(ticket_id), @generated_by, @comment, cast(@last_status as int), 0, getdate() from mst_ticket where generated_by = @generated_by;
    insert into tbl_ticket_files (ticket_id, reply_id, filename, fileuniqueid)
    select (select max(ticket_id) from mst_ticket where generated_by = @generated_by), (select max(reply_id) from tbl_ticket_reply where user_id = @generated_by), filename, fileuniqueid from @filelist;
    select ticket_id, status_name as last_status, requester as Requester, ccs as CCS, group_name as [Group], assignee as Assignee, requester_name, assignee_name
    from vw_ticket_list where ticket_id = (select max(ticket_id) from mst_ticket where generated_by = @generated_by);
END
GO
CREATE PROCEDURE _sp_UpdateTicket
    @ticket_id nvarchar(20), @generated_by nvarchar(200), @assigned_to nvarchar(200), @last_status nvarchar(20), @comment nvarchar(max),
    @subject nvarchar(500) = '', @filelist FileList READONLY, @ccs nvarchar(max) = '', @is_internalreply nvarchar(10) = '0', @priority nvarchar(20) = null
AS
BEGIN
    update mst_ticket set assigned_to = @assigned_to, last_status = cast(@last_status as int), priority = isnull(cast(@priority as int), priority),
        ccs = @ccs, updated = getdate()
    where ticket_id = cast(@ticket_id as int);
    insert into tbl_ticket_reply (ticket_id, user_id, comment, status_id, is_internalreply, created)
    values (cast(@ticket_id as int), @generated_by, @comment, cast(@last_status as int), cast(@is_internalreply as int), getdate());
    insert into tbl_ticket_files (ticket_id, reply_id, filename, fileuniqueid)
    select cast(@ticket_id as int), (select max(reply_id) from tbl_ticket_reply where ticket_id = cast(@ticket_id as int)), filename, fileuniqueid from @filelist;
    select ticket_id, status_name as last_status, requester as Requester, ccs as CCS, group_name as [Group], assignee as Assignee, requester_name, assignee_name
    from vw_ticket_list where ticket_id = cast(@ticket_id as int);
END
GO
CREATE PROCEDURE _sp_select_ticket_by_ticketid @ticket_id int
AS
BEGIN
    select * from vw_ticket_list where ticket_id = @ticket_id;
    select * from vw_ticket_reply where ticket_id = @ticket_id and reply_id = (select min(reply_id) from tbl_ticket_reply where ticket_id = @ticket_id);
    select file_id, reply_id, filename, fileuniqueid from tbl_ticket_files where ticket_id = @ticket_id order by file_id;
    select * from vw_ticket_reply where ticket_id = @ticket_id and reply_id > (select min(reply_id) from tbl_ticket_reply where ticket_id = @ticket_id) order by reply_id desc;
END
GO

CREATE PROCEDURE _sp_select_dashboardTicket @assigned_to nvarchar(200), @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list where assignee = @assigned_to
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id and v.assignee = @assigned_to group by s.status_id, s.status_name order by s.status_id;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id and v.requester = @assigned_to group by s.status_id, s.status_name order by s.status_id;
    select * from vw_ticket_list where requester = @assigned_to
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id
        and v.brand_id in (select brand_id from tbl_TicketAccess_Permissions_Client where access_to = @assigned_to and status_flag = '1')
    group by s.status_id, s.status_name order by s.status_id;
    select * from vw_ticket_list
    where brand_id in (select brand_id from tbl_TicketAccess_Permissions_Client where access_to = @assigned_to and status_flag = '1')
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select user_name, pagination, Sorting from mst_user where user_id = @assigned_to;
END
GO
CREATE PROCEDURE _sp_select_dashboardTicket_myview @assigned_to nvarchar(200), @tickettype nvarchar(10), @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list
    where (@tickettype = 'a1' and assignee = @assigned_to) or (@tickettype = 'c1' and requester = @assigned_to)
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id
        and ((@tickettype = 'a1' and v.assignee = @assigned_to) or (@tickettype = 'c1' and v.requester = @assigned_to))
    group by s.status_id, s.status_name order by s.status_id;
END
GO
CREATE PROCEDURE _sp_select_dashboardTicket_group @group_id nvarchar(20), @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list where assignee_group_id = cast(@group_id as int)
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
END
GO
CREATE PROCEDURE _sp_select_dashboardTicket_group_myview @group_id nvarchar(20), @tickettype nvarchar(10), @user_id nvarchar(200), @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list
    where (@tickettype = 'a1' and assignee_group_id = cast(@group_id as int)
            and assignee in (select access_to from tbl_TicketView_permissions where user_id = @user_id and status_flag = '1'))
        or (@tickettype = 'c1' and requester_group_id = cast(@group_id as int)
            and requester in (select access_to from tbl_TicketView_permissions where user_id = @user_id and status_flag = '1'))
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
END
GO
CREATE PROCEDURE _sp_select_dashboardTicket_withdate @days nvarchar(10), @filtertype nvarchar(10) = '0', @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list
    where datediff(day, created_on, getdate()) < cast(@days as int) and (cast(@filtertype as int) = 0 or status_id = cast(@filtertype as int))
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
END
GO
CREATE PROCEDURE _sp_select_dashboardTicket_all @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select s.status_id, s.status_name as [type], count(t.ticket_id) as [Count] from mst_status s
    left join mst_ticket t on t.last_status = s.status_id group by s.status_id, s.status_name order by s.status_id;
END
GO
CREATE PROCEDURE _sp_select_dashboardsummary
AS
BEGIN
    select s.status_id, s.status_name as [type], count(t.ticket_id) as [Count] from mst_status s
    left join mst_ticket t on t.last_status = s.status_id group by s.status_id, s.status_name order by s.status_id;
END
GO
CREATE PROCEDURE _sp_select_dashboardDet @days int
AS
BEGIN
    select s.status_id, s.status_name as [type], count(t.ticket_id) as [Count] from mst_status s
    left join mst_ticket t on t.last_status = s.status_id and datediff(day, t.created, getdate()) < @days
    group by s.status_id, s.status_name order by s.status_id;
END
GO
CREATE PROCEDURE _sp_search_Ticket @search nvarchar(200), @assigned_to nvarchar(200), @level nvarchar(10) = '', @sorting nvarchar(10) = 'desc'
AS
BEGIN
    select * from vw_ticket_list
    where (charindex(lower(@search), lower(subject)) > 0 or cast(ticket_id as nvarchar(20)) = @search)
        and ((@level <> 'c1' and (assignee = @assigned_to or assignee in (select access_to from tbl_TicketView_permissions where user_id = @assigned_to and status_flag = '1')))
            or (@level <> 'a1' and (requester = @assigned_to or requester in (select access_to from tbl_TicketView_permissions where user_id = @assigned_to and status_flag = '1'))))
    order by case when @sorting = 'asc' then ticket_id else -ticket_id end;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id
        and (charindex(lower(@search), lower(v.subject)) > 0 or cast(v.ticket_id as nvarchar(20)) = @search)
        and ((@level <> 'c1' and (v.assignee = @assigned_to or v.assignee in (select access_to from tbl_TicketView_permissions where user_id = @assigned_to and status_flag = '1')))
            or (@level <> 'a1' and (v.requester = @assigned_to or v.requester in (select access_to from tbl_TicketView_permissions where user_id = @assigned_to and status_flag = '1'))))
    group by s.status_id, s.status_name order by s.status_id;
END
GO

CREATE PROCEDURE _sp_select_TicketAnalytics @type nvarchar(20), @from nvarchar(10) = '', @to nvarchar(10) = ''
AS
BEGIN
    select cast(status_id as nvarchar(20)) as ID, status_name as name, count(*) as [Count] from vw_ticket_list
    where @type = 'status' and (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to) group by status_id, status_name
    union all
    select cast(priority as nvarchar(20)), priority_name, count(*) from vw_ticket_list
    where @type = 'priority' and (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to) group by priority, priority_name
    union all
    select cast(brand_id as nvarchar(20)), brand_name, count(*) from vw_ticket_list
    where @type = 'brand' and (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to) group by brand_id, brand_name
    union all
    select cast(assignee_group_id as nvarchar(20)), group_name, count(*) from vw_ticket_list
    where @type = 'group' and (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to) group by assignee_group_id, group_name
    union all
    select assignee, assignee_name, count(*) from vw_ticket_list
    where @type = 'assignee' and (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to) group by assignee, assignee_name;
END
GO
CREATE PROCEDURE _sp_select_TicketAnalyticsDet @type nvarchar(20), @ID nvarchar(200), @from nvarchar(10) = '', @to nvarchar(10) = ''
AS
BEGIN
    select * from vw_ticket_list
    where (@from = '' or created_date >= @from) and (@to = '' or created_date <= @to)
        and ((@type = 'status' and cast(status_id as nvarchar(20)) = @ID) or (@type = 'priority' and cast(priority as nvarchar(20)) = @ID)
            or (@type = 'brand' and cast(brand_id as nvarchar(20)) = @ID) or (@type = 'group' and cast(assignee_group_id as nvarchar(20)) = @ID)
            or (@type = 'assignee' and assignee = @ID))
    order by ticket_id desc;
    select s.status_id, s.status_name as [type], count(v.ticket_id) as [Count] from mst_status s
    left join vw_ticket_list v on v.status_id = s.status_id and (@from = '' or v.created_date >= @from) and (@to = '' or v.created_date <= @to)
        and ((@type = 'status' and cast(v.status_id as nvarchar(20)) = @ID) or (@type = 'priority' and cast(v.priority as nvarchar(20)) = @ID)
            or (@type = 'brand' and cast(v.brand_id as nvarchar(20)) = @ID) or (@type = 'group' and cast(v.assignee_group_id as nvarchar(20)) = @ID)
            or (@type = 'assignee' and v.assignee = @ID))
    group by s.status_id, s.status_name order by s.status_id;
    select case @type when 'status' then 'Status' when 'priority' then 'Priority' when 'brand' then 'Brand'
        when 'group' then 'Team' when 'assignee' then 'Assignee' else @type end as type_name;
END
GO
