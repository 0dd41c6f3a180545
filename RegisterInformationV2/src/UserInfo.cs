/*
 * Plain serializable data holder for a registered user's details, together with the UKEY serial
 * number as raw bytes.
 */
using System;

namespace UKeyInfo
{
    /// <summary>
    /// 用户信息：注册信息中 user 节点的内容及 UKEY 序列号。
    /// </summary>
    [Serializable()]
    public class UserInfo
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }
        public string Direction { get; set; }
        public string ExtraInfo { get; set; }
        public byte[] SerialID { get; set; }
    }
}
