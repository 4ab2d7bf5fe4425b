-- Member-management database used by SQLserverDAL (T-SQL; runs on SQL Server and on the stand-in
-- in stubs/SqlServer). Batches are separated by GO lines.

create table TBL_MemberState (
    Id int not null primary key,
    StateName nvarchar(50) not null
)
GO
insert into TBL_MemberState values (1, N'正常')
GO
insert into TBL_MemberState values (2, N'冻结')
GO
-- The DAL inserts without a column list: after the identity Id, exactly these 15 columns in this order.
create table TBL_MemberInfo (
    Id int identity(1,1) primary key,
    UserName nvarchar(50) not null,
    Password nvarchar(50) not null,
    Email nvarchar(100) not null,
    RealityName nvarchar(50) null,
    Gender smallint not null,
    Phone nvarchar(20) null,
    Address nvarchar(200) null,
    PostNumber nvarchar(10) null,
    CertificateType nvarchar(20) null,
    CertificateNumber nvarchar(50) null,
    Province nvarchar(50) null,
    City nvarchar(50) null,
    IsSubscription smallint not null,
    Remark nvarchar(500) null,
    StateId int not null references TBL_MemberState (Id)
)
GO
create view view_InfoAndState as
select i.Id, i.UserName, i.Password, i.Email, i.RealityName, i.Gender, i.Phone, i.Address, i.PostNumber,
    i.CertificateType, i.CertificateNumber, i.Province, i.City, i.IsSubscription, i.Remark, i.StateId,
    s.StateName
from TBL_MemberInfo i inner join TBL_MemberState s on i.StateId = s.Id
GO
-- Rows @start+1 ... @start+@count of the view, in the order of the column named by @order
-- (then by Id); @order only picks a column, no SQL text is built from it.
create procedure proc_TBL_MemberInfoPabe
    @start int,
    @count int,
    @order varchar(50)
as
select * from (
    select row_number() over (order by
        case when @order = 'Id' then Id end,
        case when @order = 'UserName' then UserName end,
        case when @order = 'Password' then Password end,
        case when @order = 'Email' then Email end,
        case when @order = 'RealityName' then RealityName end,
        case when @order = 'Gender' then Gender end,
        case when @order = 'Phone' then Phone end,
        case when @order = 'Address' then Address end,
        case when @order = 'PostNumber' then PostNumber end,
        case when @order = 'CertificateType' then CertificateType end,
        case when @order = 'CertificateNumber' then CertificateNumber end,
        case when @order = 'Province' then Province end,
        case when @order = 'City' then City end,
        case when @order = 'IsSubscription' then IsSubscription end,
        case when @order = 'Remark' then Remark end,
        case when @order = 'StateId' then StateId end,
        case when @order = 'StateName' then StateName end,
        Id) as RowNumber, *
    from view_InfoAndState) as page
where RowNumber between @start + 1 and @start + @count
order by RowNumber
GO
