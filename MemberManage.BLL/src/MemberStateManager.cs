/*
 * Returns every member state by forwarding to the state data service that AbstractFactory creates
 * once for each manager.
 */
using MemberManage.DALFactory;
using MemberManage.IDAL;
using MemberManage.Model;
using System.Collections.Generic;

namespace MemberManage.BLL {
    public class MemberStateManager {
        private readonly IMemberState memberStateService = AbstractFactory.CreateMemberStateService();
        //查询会员状态
        public List<MemberState> SelectAll() {
            return memberStateService.SelectAll();
        }
    }
}
