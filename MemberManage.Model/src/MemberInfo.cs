/*
 * Holds one member's account, contact and status data as a serializable object. It is filled
 * either through its settable properties or in one pass from the current row of a data reader. The
 * reader constructor copies each column by name into the matching property. The state name can
 * come only from that row, since its property has no setter.
 */
using System;
using System.Data;

namespace MemberManage.Model
{
    #region 会员信息
    /// <summary>
    /// 会员信息Entity类
    /// </summary>
    [Serializable]
    public class MemberInfo
    {
        #region 成员
        /// <summary>
        /// With the parameterless constructor these backing fields keep their defaults, 0 or null,
        /// until the properties are set.
        /// </summary>
        private int _id;
        private string _username;
        private string _password;
        private string _email;
        private string _realityname;
        private int _gender;
        private string _phone;
        private string _address;
        private string _postnumber;
        private string _certificatetype;
        private string _certificatenumber;
        private string _province;
        private string _city;
        private int _issubscription;
        private string _remark;
        private int _stateid;
        private string _statename;
        #endregion
        #region 构造函数
        /// <summary>
        /// 新建一个会员对象
        /// </summary>
        public MemberInfo()
        { }
        /// <summary>
        /// 列数据构造实体
        /// </summary>
        public MemberInfo(IDataReader reader)
        {
            // Reads the reader's current row, so the caller must already have advanced it with
            // Read; Convert.ToInt32 throws if Id is DBNull, as it also does for StateId.
            Id = Convert.ToInt32(reader["Id"]);
            // ToString on a DBNull column yields an empty string, so null text columns other than
            // Remark arrive as empty strings rather than null.
            UserName = reader["UserName"].ToString();
            Password = reader["Password"].ToString();
            Email = reader["Email"].ToString();
            RealityName = reader["RealityName"].ToString();
            // Converted through a 16-bit integer and then widened to int, so a stored value
            // outside -32768..32767 throws an overflow error instead of being kept, and a DBNull
            // value throws as well.
            Gender = Convert.ToInt16(reader["Gender"]);
            Phone = reader["Phone"].ToString();
            Address = reader["Address"].ToString();
            PostNumber = reader["PostNumber"].ToString();
            CertificateType = reader["CertificateType"].ToString();
            CertificateNumber = reader["CertificateNumber"].ToString();
            Province = reader["Province"].ToString();
            City = reader["City"].ToString();
            // Takes the same 16-bit path as Gender: a stored 1 becomes 1, while a stored 40000
            // would overflow.
            IsSubscription = Convert.ToInt16(reader["IsSubscription"]);
            // Only Remark is checked for DBNull, so a null remark leaves the property null instead
            // of turning it into an empty string.
            if (reader["Remark"] != DBNull.Value) Remark = reader["Remark"].ToString();
            StateId = Convert.ToInt32(reader["StateId"]);
            // Written to the field directly because StateName has no setter; this constructor is
            // the only place it gets a value, so an object built with the parameterless
            // constructor keeps it null.
            _statename = reader["StateName"].ToString();
        }
        #endregion
        #region 属性
        /// <summary>
        /// 会员ID
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// 会员用户名
        /// </summary>
        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }
        /// <summary>
        /// 会员密码
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
        /// <summary>
        /// 会员邮箱
        /// </summary>
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        /// <summary>
        /// 会员真实姓名
        /// </summary>
        public string RealityName
        {
            get { return _realityname; }
            set { _realityname = value; }
        }
        /// <summary>
        /// 性别(1-男/2-女)
        /// </summary>
        public int Gender
        {
            get { return _gender; }
            set { _gender = value; }
        }
        /// <summary>
        /// 手机号码
        /// </summary>
        public string Phone
        {
            get { return _phone; }
            set { _phone = value; }
        }
        /// <summary>
        /// 联系地址
        /// </summary>
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }
        /// <summary>
        /// 邮编
        /// </summary>
        public string PostNumber
        {
            get { return _postnumber; }
            set { _postnumber = value; }
        }
        /// <summary>
        /// 证件类型
        /// </summary>
        public string CertificateType
        {
            get { return _certificatetype; }
            set { _certificatetype = value; }
        }
        /// <summary>
        /// 证件号码
        /// </summary>
        public string CertificateNumber
        {
            get { return _certificatenumber; }
            set { _certificatenumber = value; }
        }
        /// <summary>
        /// 所在省份
        /// </summary>
        public string Province
        {
            get { return _province; }
            set { _province = value; }
        }
        /// <summary>
        /// 所在城市
        /// </summary>
        public string City
        {
            get { return _city; }
            set { _city = value; }
        }
        /// <summary>
        /// 是否订阅推荐书单(0-否/1-是)
        /// </summary>
        public int IsSubscription
        {
            get { return _issubscription; }
            set { _issubscription = value; }
        }
        /// <summary>
        /// 备注信息
        /// </summary>
        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }
        /// <summary>
        /// 状态ID
        /// </summary>
        public int StateId
        {
            get { return _stateid; }
            set { _stateid = value; }
        }
        /// <summary>
        /// 状态名称
        /// </summary>
        public string StateName
        {
            // Read-only, so changing StateId afterwards does not update this name, and the two can
            // disagree until the object is rebuilt from a row.
            get { return _statename; }
        }

        #endregion
    }
    #endregion
}
