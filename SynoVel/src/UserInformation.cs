/*
 * Presents signer details over COM from an OwnerInformation object and a certificate. Name,
 * company, position and extra info come from Owner, and Ca is parsed from Certificate. Owner must
 * be set before those members or UserInfo are read, because each of them dereferences it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Gallera.Licence;
using Gx.Utility;
using UKeyInfo;

namespace SynoVel
{
    [Guid("1856B268-2446-4BCB-824D-4FA8C510AB89")]
    [ComVisible(true)]
    public class UserInformation : IUserInformation
    {
        /// <summary>
        /// 自定义的授权所有者信息
        /// </summary>
        [ComVisible(false)]
        public OwnerInformation Owner { get; set; }

        #region Internal Variables

        /// <summary>
        /// Recomputed from Owner on each read rather than stored.
        /// </summary>
        [ComVisible(false)]
        public UserInfo UserInfo => Owner.ToUserInfo();

        /// <summary>
        /// The setter is internal, so only this assembly assigns it, as Signature.UserInformation
        /// does.
        /// </summary>
        [ComVisible(false)]
        public X509Certificate2 Certificate { get; internal set; }

        #endregion

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName => Owner.UserName;

        /// <summary>
        /// 单位
        /// </summary>
        public string Department => Owner.Company;

        /// <summary>
        /// 职务
        /// </summary>
        public string Role => Owner.Position;

        /// <summary>
        /// 认证机构
        /// </summary>
        public string Ca => CertificateUtility.ParseCa(Certificate);

        /// <summary>
        /// 具体信息
        /// </summary>
        public string Detail => Owner.ExtraInfo;
    }
}
