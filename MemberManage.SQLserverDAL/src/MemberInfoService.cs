/*
 * Gives SQL Server data access to member records in TBL_MemberInfo through the IMemberInfo
 * contract. Single-row calls pass a parameterized statement and its parameters to SQLHelper, which
 * runs it. The batch update and batch delete instead open their own connection and transaction and
 * pass both to SQLHelper. They commit only after every statement succeeds. Reads turn each row of
 * a SqlDataReader into a MemberInfo through its reader constructor, and the methods share no
 * state, so callers may use them in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using MemberManage.Model;
using MemberManage.IDAL;
using MemberManage.DBUtility;

namespace MemberManage.SQLserverDAL
{
    public class MemberInfoService : IMemberInfo
    {
        /// <summary>
        ///  添加会员
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        public int AddMember(MemberInfo member)
        {
            // The insert names no columns, so values go in by position and the parameter order
            // must match the table's column order. The last value is always the constant 1,
            // whatever member holds.
            StringBuilder sb = new StringBuilder("insert TBL_MemberInfo values (");
            sb.Append("@uname,@pwd,@email,@rname,@gender,@phone,@address,");
            sb.Append("@post,@ctype,@cnumber,@prc,@city,@issub,@remark,1)");

            SqlParameter[] sp={
             new SqlParameter("@uname", member.UserName),
             new SqlParameter("@pwd", member.Password),
             new SqlParameter("@email", member.Email),
             new SqlParameter("@rname", member.RealityName),
             new SqlParameter("@gender", member.Gender),
             new SqlParameter("@phone", member.Phone),
             new SqlParameter("@address", member.Address),
             new SqlParameter("@post", member.PostNumber),
             new SqlParameter("@ctype", member.CertificateType),
             new SqlParameter("@cnumber", member.CertificateNumber),
             new SqlParameter("@prc", member.Province),
             new SqlParameter("@city", member.City),
             new SqlParameter("@issub", member.IsSubscription),
             new SqlParameter("@remark", member.Remark)
            };
            // Returns the affected row count reported by SQLHelper, which is 1 for a successful
            // insert.
            return SQLHelper.ExecuteNonQuery(sb.ToString(),sp);
        }
        /// <summary>
        /// 更新会员数据
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        public int UpdateMember(MemberInfo member)
        {
            // Only UserName, Password, Email and StateId are written, and all other properties of
            // member are ignored.
            StringBuilder sb = new StringBuilder("update TBL_MemberInfo set ");
            sb.Append("UserName = @userName,Password = @pwd,Email = @email,StateId = @sid ");
            sb.Append("where Id = @id");

            SqlParameter[] sp = {
             new SqlParameter("@userName", member.UserName),
             new SqlParameter("@pwd", member.Password),
             new SqlParameter("@email", member.Email),
             new SqlParameter("@sid", member.StateId),
             new SqlParameter("@id", member.Id)
            };

            // Returns 0 when no row has member.Id, so callers can tell a missing record from a
            // successful update.
            return SQLHelper.ExecuteNonQuery(sb.ToString(),sp);
        }
        /// <summary>
        /// 批量更新
        /// </summary>
        /// <param name="states"></param>
        /// <param name="userNames"></param>
        /// <param name="pwds"></param>
        /// <param name="emails"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public int UpdateMembers(int[] states, string[] userNames,
            string[] pwds, string[] emails, int[] ids)
        {
            // The four arrays run in parallel with ids: index p of each describes one row, and
            // ids.Length drives the loop. An array shorter than ids raises an index error inside
            // the try, which rolls back the rows already updated.
            SqlConnection conn = new SqlConnection(SQLHelper.connectionString);
            conn.Open();

            // One transaction spans every update so the batch either fully applies or leaves the
            // table unchanged.
            SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadCommitted);
            int i = 0;
            try
            {
                for (int p = 0; p < ids.Length; p++)
                {
                    string sqlText = "update TBL_MemberInfo set StateId = @sid"
                        + ",UserName = @uname"
                        + ",Password = @pwd"
                        + ",Email = @email"
                        + " where Id = @id";
                    SqlParameter[] sp = {
                     new SqlParameter("@sid", states[p]),
                     new SqlParameter("@uname", (object)userNames[p] ?? DBNull.Value),
                     new SqlParameter("@pwd", (object)pwds[p] ?? DBNull.Value),
                     new SqlParameter("@email", (object)emails[p] ?? DBNull.Value),
                     new SqlParameter("@id", ids[p])
                    };
                    // Sums the affected counts. For example, ids {3,5,8} where only 3 and 8 exist
                    // gives 1+0+1 = 2.
                    i +=SQLHelper.ExecuteNonQuery(tran, conn, sqlText, sp);
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Undoes every update in the batch. Only the message of the original exception is
                // carried in the ApplicationException thrown to the caller.
                tran.Rollback();
                i = 0;
                throw new ApplicationException(ex.Message);
            }
            finally
            {
                // Runs on both commit and failure, so the connection opened above is closed either
                // way.
                conn.Close();
            }
            return i;
        }
        /// <summary>
        /// 删除一个会员
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int DelMember(int id)
        {
            string sqlText = "delete from TBL_MemberInfo where Id = @id";
            SqlParameter sp=new SqlParameter("@id",id);
            return SQLHelper.ExecuteNonQuery(sqlText,sp);
        }
        /// <summary>
        /// 删除选择的所有会员
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public int DelMembers(int[] ids)
        {
            // An empty array returns 0 before any connection is opened, which also avoids building
            // the invalid clause "in ()".
            if (ids.Length == 0) return 0;
            // delete from TBL_MemberInfo where Id in (@id0,@id1,@id2)
            StringBuilder sb = new StringBuilder("delete from TBL_MemberInfo where Id in (");
            SqlParameter[] sps = new SqlParameter[ids.Length];
            for (int p = 0; p < ids.Length; p++)
            {
                // Each id gets its own numbered parameter. For ids {7,9} the text becomes "... in
                // (@id0,@id1," and the parameters are @id0=7 and @id1=9.
                sb.Append("@id" + p + ",");
                sps[p] = new SqlParameter("@id" + p, ids[p]);
            }
            string sqlText=sb.ToString();
            // Drops the trailing comma left by the loop, so "(@id0,@id1," becomes "(@id0,@id1"
            // before the closing parenthesis is added.
            sqlText = sqlText.Substring(0, sqlText.Length-1);
            sqlText += ")";

            SqlConnection conn = new SqlConnection(SQLHelper.connectionString);
            conn.Open();

            SqlTransaction tran = conn.BeginTransaction(IsolationLevel.ReadCommitted);
            int i = 0;
            try
            {
                // All ids are deleted by a single statement, and the returned count can be lower
                // than ids.Length when some ids do not exist.
                i = SQLHelper.ExecuteNonQuery(tran, conn, sqlText, sps);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                i = 0;
                throw new ApplicationException(ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return i;
        }
        /// <summary>
        /// 判断账户名是否存在
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        public int ExistsMember(MemberInfo member)
        {
            string sqlText = "select count(*) from TBL_MemberInfo where UserName = @uname";
            SqlParameter sp=new SqlParameter("@uname",member.UserName);
            // Returns the number of rows with that user name rather than a flag, so 0 means the
            // name is unused.
            return (int)SQLHelper.ExecuteScalar(sqlText, sp);
        }

        /// <summary>
        /// 分页查询数据
        /// </summary>
        /// <param name="startIndex">从哪一个下标集开始</param>
        /// <param name="count">一共拿几个数据</param>
        /// <returns></returns>
        public List<MemberInfo> SelectByPage(int startIndex, 
            int count,string order)
        {
            // Paging is done by the stored procedure. The order text is sent as a VarChar of up to
            // 50 characters.
            string procName = "exec proc_TBL_MemberInfoPabe @start,@count,@order";
            SqlParameter[] sp = {
                                new SqlParameter("@start",SqlDbType.Int,10),
                                new SqlParameter("count",SqlDbType.Int,10),
                                new SqlParameter("@order",SqlDbType.VarChar,50)
                                };
            sp[0].Value = startIndex;
            sp[1].Value = count;
            sp[2].Value = order;
            List<MemberInfo> memberList = new List<MemberInfo>();
            using (SqlDataReader reader = SQLHelper.ExecuteReader(procName, sp))
            {
                // When the procedure returns no rows, the method returns an empty list and never
                // null.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        memberList.Add(new MemberInfo(reader));
                    }
                }
                reader.Close();
            }
            return memberList;
        }
        /// <summary>
        /// 统计会员个数
        /// </summary>
        /// <returns></returns>
        public int SelectCount()
        {
            // Counts the rows of view_InfoAndState, not TBL_MemberInfo directly.
            return (int)SQLHelper.ExecuteScalar(
                "select count(*) from view_InfoAndState");
        }
    }
}
