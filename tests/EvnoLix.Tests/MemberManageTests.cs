/*
 * Tests the member business layer and SQLHelper against a live SQL Server database named in
 * App.config. Each test creates its own uniquely named members through Add, which inserts through
 * AddMember and reads the stored row back with its database Id. Tests therefore depend neither on
 * each other nor on rows left by earlier runs. Checks read through All, which lists every row by
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using MemberManage.BLL;
using MemberManage.DBUtility;
using MemberManage.Model;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>
    /// Member management through the business layer, AbstractFactory and SQLserverDAL against
    /// the SQL Server stand-in that scripts/test.sh starts (App.config: ProgramValue and connection string).
    /// </summary>
    public class MemberManageTests
    {
        /// <summary>
        /// Created fresh for every test, since xUnit makes a new test class instance per test.
        /// </summary>
        private readonly MemberInfoManager members;

        public MemberManageTests()
        {
            // Under Mono, once a test has started System.Web's HttpRuntime (HttpUtility does), ConfigurationManager
            // reads the web configuration instead of this assembly's .config file; put the client one back.
            if (ConfigurationManager.AppSettings["ProgramValue"] == null)
            {
                // Replaces ConfigurationManager's private static configSystem with a fresh
                // ClientConfigurationSystem, so AppSettings and ConnectionStrings come from this
                // assembly's .config again. Both are non-public, so they are reached by
                // reflection.
                Type client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
                typeof(ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.NonPublic).SetValue(null, Activator.CreateInstance(client, true));
            }
            members = new MemberInfoManager();
        }

        private static string UniqueName(string prefix)
        {
            // Appends 12 hex digits of a new GUID to the prefix, so names don't collide between
            // tests or runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static MemberInfo NewMember(string name)
        {
            return new MemberInfo
            {
                UserName = name, Password = "pw", Email = name + "@example.com", RealityName = "Real " + name,
                Gender = 2, Phone = "123", Address = "Road 1", PostNumber = "100000", CertificateType = "ID",
                CertificateNumber = "42", Province = "P", City = "C", IsSubscription = 1, Remark = "r"
            };
        }

        private List<MemberInfo> All()
        {
            // Using dataCount as the page size with offset 0 returns all rows, ordered by Id.
            return members.SelectByPage(0, members.dataCount, "Id");
        }

        private MemberInfo Add(string name)
        {
            string msg;
            Assert.True(members.AddMember(NewMember(name), out msg), msg);
            // Single throws unless exactly one row has the name, which also proves the name was
            // unique.
            return All().Single(m => m.UserName == name);
        }

        [Fact]
        public void AddMember_StoresNewMemberWithState1()
        {
            string name = UniqueName("add"), msg;
            Assert.True(members.AddMember(NewMember(name), out msg));
            // The success message is compared exactly as the business layer returns it.
            Assert.Equal("添加成功！", msg);
            MemberInfo stored = All().Single(m => m.UserName == name);
            Assert.Equal(name + "@example.com", stored.Email);
            Assert.Equal(2, stored.Gender);
            // New members start in state 1, whose name is 正常.
            Assert.Equal(1, stored.StateId);
            Assert.Equal("正常", stored.StateName);
            Assert.True(members.ExistsMember(stored));
        }

        [Fact]
        public void AddMember_RefusesTakenNameAndInsertsNothing()
        {
            string name = UniqueName("dup"), msg;
            Add(name);
            // The count before the refused add, used to prove that nothing was inserted.
            int count = members.dataCount;
            Assert.False(members.AddMember(NewMember(name), out msg));
            Assert.Equal("该会员已经存在！", msg);
            Assert.Equal(count, members.dataCount);
        }

        [Fact]
        public void UpdateMember_AndUpdateMembers_ChangeTheColumns()
        {
            MemberInfo one = Add(UniqueName("upd")), two = Add(UniqueName("upd")), three = Add(UniqueName("upd"));
            one.UserName += "x";
            one.Email = "one@example.com";
            one.StateId = 2;
            Assert.True(members.UpdateMember(one));
            Assert.True(members.UpdateMembers(new[] { 2, 1 }, new[] { two.UserName + "y", three.UserName + "z" },
                new[] { "p2", "p3" }, new[] { "two@example.com", "three@example.com" }, new[] { two.Id, three.Id }));
            List<MemberInfo> all = All();
            MemberInfo a = all.Single(m => m.Id == one.Id), b = all.Single(m => m.Id == two.Id), c = all.Single(m => m.Id == three.Id);
            // State 2 is named 冻结, and the name comes back with the row as StateName.
            Assert.Equal(new object[] { one.UserName, "one@example.com", 2, "冻结" }, new object[] { a.UserName, a.Email, a.StateId, a.StateName });
            // two gets state 2 and three gets state 1, matching their positions in the arrays.
            Assert.Equal(new object[] { two.UserName + "y", "p2", "two@example.com", 2 }, new object[] { b.UserName, b.Password, b.Email, b.StateId });
            Assert.Equal(new object[] { three.UserName + "z", "p3", "three@example.com", 1 }, new object[] { c.UserName, c.Password, c.Email, c.StateId });
        }

        [Fact]
        public void UpdateMembers_FailingRowRollsBackTheWholeBatch()
        {
            MemberInfo one = Add(UniqueName("tx")), two = Add(UniqueName("tx"));
            // The second row sets UserName to NULL, which the column refuses, after the first row was updated.
            Assert.Throws<ApplicationException>(() => members.UpdateMembers(new[] { 2, 2 },
                new[] { one.UserName + "changed", null }, new[] { "p", "p" }, new[] { "e@example.com", "e@example.com" },
                new[] { one.Id, two.Id }));
            MemberInfo a = All().Single(m => m.Id == one.Id);
            // one still has its old name, its old email and its starting state 1, so the first
            // row's update was undone along with the failing row.
            Assert.Equal(new object[] { one.UserName, one.Email, 1 }, new object[] { a.UserName, a.Email, a.StateId });
        }

        [Fact]
        public void DelMember_AndDelMembers_RemoveTheRows()
        {
            MemberInfo one = Add(UniqueName("del")), two = Add(UniqueName("del")), three = Add(UniqueName("del"));
            Assert.True(members.DelMember(one.Id));
            // Deleting the same id again reports false, and so does the repeated batch below.
            Assert.False(members.DelMember(one.Id));
            Assert.True(members.DelMembers(new[] { two.Id, three.Id }));
            Assert.False(members.DelMembers(new[] { two.Id, three.Id }));
            Assert.DoesNotContain(All(), m => m.Id == one.Id || m.Id == two.Id || m.Id == three.Id);
        }

        [Fact]
        public void SelectByPage_GivesTheAskedRowsInTheAskedOrder_AndDataCountMatches()
        {
            string prefix = UniqueName("page");
            foreach (string suffix in new[] { "c", "a", "b" })
                Add(prefix + suffix);
            // An empty order gives Id order, which the next assert checks.
            List<MemberInfo> byId = members.SelectByPage(0, members.dataCount, "");
            Assert.Equal(members.dataCount, byId.Count);
            Assert.Equal(byId.Select(m => m.Id).OrderBy(id => id), byId.Select(m => m.Id));
            // Offset 1 with count 2 and a null order matches the second and third rows of the full
            // list, so the offset is zero-based.
            Assert.Equal(byId.Skip(1).Take(2).Select(m => m.Id), members.SelectByPage(1, 2, null).Select(m => m.Id));
            List<MemberInfo> byName = members.SelectByPage(0, members.dataCount, "UserName");
            // Inserted as c, a, b, the names come back as a, b, c when ordered by UserName.
            Assert.Equal(new[] { prefix + "a", prefix + "b", prefix + "c" },
                byName.Where(m => m.UserName.StartsWith(prefix)).Select(m => m.UserName));
            // Every row also carries its state name when ordered by name.
            Assert.All(byName, m => Assert.False(string.IsNullOrEmpty(m.StateName)));
        }

        [Fact]
        public void SelectAll_ListsEveryState()
        {
            List<MemberState> states = new MemberStateManager().SelectAll();
            // Exactly two states exist, listed by Id.
            Assert.Equal(new[] { 1, 2 }, states.Select(s => s.Id));
            Assert.Equal(new[] { "正常", "冻结" }, states.Select(s => s.StateName));
        }

        [Fact]
        public void BadStatement_RaisesSqlException()
        {
            // The SqlException from ExecuteScalar reaches the caller unwrapped and names the
            // missing table.
            SqlException e = Assert.Throws<SqlException>(() => SQLHelper.ExecuteScalar("select count(*) from TBL_NoSuchTable"));
            Assert.Contains("TBL_NoSuchTable", e.Message);
        }
    }
}
