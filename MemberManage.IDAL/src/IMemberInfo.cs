/*
 * Lists the member operations the data layer provides: add, update one member or a batch given as
 * parallel arrays, delete one or many, an existence check, a paged select and a row count.
 */
using System.Collections.Generic;
using MemberManage.Model;

namespace MemberManage.IDAL
{
    /// <summary>
    /// 会员数据访问接口
    /// </summary>
    public interface IMemberInfo
    {
        int AddMember(MemberInfo member);
        int UpdateMember(MemberInfo member);
        int UpdateMembers(int[] states, string[] userNames, string[] pwds, string[] emails, int[] ids);
        int DelMember(int id);
        int DelMembers(int[] ids);
        int ExistsMember(MemberInfo member);
        List<MemberInfo> SelectByPage(int startIndex, int count, string order);
        int SelectCount();
    }
}
