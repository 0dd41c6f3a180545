using UKeyInfo;

namespace Gallera.Licence
{
    /// <summary>
    /// 授权所有者信息
    /// </summary>
    public class OwnerInformation
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }
        public string Direction { get; set; }
        public string ExtraInfo { get; set; }

        public static OwnerInformation FromUserInfoS(UserInfo userInfo)
        {
            return new OwnerInformation
            {
                UserId = userInfo.UserID,
                UserName = userInfo.UserName,
                Company = userInfo.Company,
                Position = userInfo.Position,
                Direction = userInfo.Direction,
                ExtraInfo = userInfo.ExtraInfo
            };
        }

        public UserInfo ToUserInfo()
        {
            return new UserInfo
            {
                UserID = UserId,
                UserName = UserName,
                Company = Company,
                Position = Position,
                Direction = Direction,
                ExtraInfo = ExtraInfo
            };
        }
    }

    public class RegisterInformationParseException : System.Exception
    {
        public RegisterInformationParseException(string message, System.Exception inner = null) : base(message, inner)
        {
        }
    }
}
