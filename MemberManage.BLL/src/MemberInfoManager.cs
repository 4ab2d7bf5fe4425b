/*
 * Business rules for members, forwarding each call to the member data service made once per
 * manager by AbstractFactory. Integer results from that service become booleans: a positive count
 * means success. AddMember checks for an existing member before inserting and reports the outcome
 * through its message.
 */
using System.Collections.Generic;
using MemberManage.DALFactory;
using MemberManage.IDAL;
using MemberManage.Model;

namespace MemberManage.BLL {
    public class MemberInfoManager {
        private readonly IMemberInfo memberInfoService = AbstractFactory.CreateMemberInfoService();
        /// <summary>
        /// 获取会员总数
        /// </summary>
        public int dataCount { get { return memberInfoService.SelectCount(); } }
     
        /// <summary>
        /// 添加数据
        /// </summary>
        public bool AddMember(MemberInfo member, out string msg) {
            // Any positive count from the existence check stops the insert before it is tried.
            if (memberInfoService.ExistsMember(member) > 0) {
                //判断是否存在
                msg = "该会员已经存在！";
                return false;
            }
            // Only a negative result counts as failure here, so an insert returning zero still
            // reports success; the update and delete methods require a positive count instead.
            if (memberInfoService.AddMember(member) < 0) {
                msg = "添加失败！";
                return false;
            } else {
                msg = "添加成功！";
                return true;
            }
        }
        /// <summary>
        /// 修改数据
        /// </summary>
        public bool UpdateMember(MemberInfo member) {
            return memberInfoService.UpdateMember(member) > 0;
        }
        /// <summary>
        /// 批量修改数据
        /// </summary>
        public bool UpdateMembers(int[] states, string[] userNames, string[] pwds, string[] emails, int[] ids) {
            return memberInfoService.UpdateMembers(states, userNames, pwds, emails, ids) > 0;


        }
        /// <summary>
        /// 删除数据
        /// </summary>
        public bool DelMember(int id) {
            return memberInfoService.DelMember(id) > 0;
        }
        /// <summary>
        /// 删除数据
        /// </summary>
        public bool DelMembers(int[] ids) {
            return memberInfoService.DelMembers(ids) > 0;
        }
        /// <summary>
        /// 判断存在
        /// </summary>
        public bool ExistsMember(MemberInfo member) {
            return memberInfoService.ExistsMember(member) > 0;
        }

        //查询会员
        /// <summary>
        /// 查询记录
        /// </summary>
        public List<MemberInfo> SelectByPage(int startIndex, int count, string order) {
            // A null or empty order falls back to sorting by "Id"; any other string is passed
            // through as given.
            order = string.IsNullOrEmpty(order) ? "Id" : order;
            return memberInfoService.SelectByPage(startIndex, count, order);
        }
    }

}
