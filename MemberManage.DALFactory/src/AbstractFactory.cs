using System.Reflection;
using System.Configuration;
namespace MemberManage.DALFactory
{
    /// <summary>
    /// 数据工厂类:通过反射生成我们一开始创建的类的实例。
    /// </summary>
    public class AbstractFactory
    {
       //在工厂里，首先要读出配置文件里数据库工程名字
        private static readonly string path = ConfigurationManager.AppSettings["ProgramValue"];
        /// <summary>
        /// The assembly name in AppSettings["ProgramValue"] must also be the middle namespace
        /// segment, e.g. "SQLserverDAL" gives "MemberManage.SQLserverDAL.MemberInfoService".
        /// </summary>
        public static IDAL.IMemberInfo CreateMemberInfoService()
        {
            // Path和TypeName分别表示数据库工程的名字和类的名字
            string typename = string.Format("MemberManage.{0}.MemberInfoService", path);
            // "as" returns null rather than throwing when the type is not found or does not
            // implement IMemberInfo.
            return Assembly.Load(path).CreateInstance(typename) as IDAL.IMemberInfo;
        }
        public static IDAL.IMemberState CreateMemberStateService()
        {
            // Path和TypeName分别表示数据库工程的名字和类的名字
            string typename = string.Format("MemberManage.{0}.MemberStateService", path);
            return Assembly.Load(path).CreateInstance(typename) as IDAL.IMemberState;
        }
    }
}
