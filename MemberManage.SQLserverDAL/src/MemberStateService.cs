/*
 * Reads every row of TBL_MemberState and builds each MemberState from the reader's current row.
 * The result is an empty list, never null, when the table has no rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using MemberManage.Model;
using MemberManage.IDAL;
using MemberManage.DBUtility;

namespace MemberManage.SQLserverDAL
{
    public class MemberStateService : IMemberState
    {
        /// <summary>
        /// 获取全部的会员状态信息
        /// </summary>
        /// <returns></returns>
        public List<MemberState> SelectAll()
        {
            string sqlText = "select * from TBL_MemberState";
            List<MemberState> memberStateList=new List<MemberState>();
            using(SqlDataReader reader=SQLHelper.ExecuteReader(sqlText))
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Each MemberState is filled from the columns of the current row, as
                        // returned by select *.
                        memberStateList.Add(new MemberState(reader));
                    }
                }
                reader.Close();
            }
            return memberStateList;
        }
    }
}
