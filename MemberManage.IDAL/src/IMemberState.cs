/*
 * Declares the single read the data layer offers for member states.
 */
using System.Collections.Generic;
using MemberManage.Model;

namespace MemberManage.IDAL
{
    /// <summary>
    /// 会员状态数据访问接口
    /// </summary>
    public interface IMemberState
    {
        List<MemberState> SelectAll();
    }
}
