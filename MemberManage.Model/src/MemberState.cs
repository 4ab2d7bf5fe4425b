/*
 * Holds a member status's id and name, which can only be filled from the current row of a data
 * reader, since both properties are read-only.
 */
using System;
using System.Data;

namespace MemberManage.Model
{
    #region 会员状态

    /// <summary>
    /// 会员状态
    /// </summary>
    [Serializable]
    public class MemberState
    {
        #region 成员
        private int _id;
        private string _statename;
        #endregion
        #region 构造函数
        /// <summary>
        /// 新建一个会员状态对象
        /// </summary>
        public MemberState()
        { }
        /// <summary>
        /// 列数据构造实体
        /// </summary>
        public MemberState(IDataReader reader)
        {
            // Needs the reader positioned on a row, and a DBNull Id throws; an object from the
            // parameterless constructor keeps Id 0 and a null name.
            _id = Convert.ToInt32(reader["Id"]);
            _statename = reader["StateName"].ToString();
        }
        #endregion
        #region 属性
        /// <summary>
        /// 状态ID
        /// </summary>
        public int Id
        {
            get { return _id; }

        }
        /// <summary>
        /// 状态名称
        /// </summary>
        public string StateName
        {
            get { return _statename; }
        }
        #endregion
    }
    #endregion
}
