/*
 * Result codes: Ok is zero, failures are distinct negative values, and Unknown uses int.MinValue
 * so it matches none of the listed codes.
 */
namespace LocalWebSocketService
{
    public enum ErrorCode
    {
        Ok = 0,
        Unknown = int.MinValue,
        Ukey未插入 = -1,
        Ukey未授权 = -2,
        PIN码错误 = -3,
        获取UKEY证书错误 = -4,
        获取UKEY印章图片错误 = -5,
        签名失败 = -6,
        不支持的算法 = -7,
        用户取消 = -8,
        文件写入失败 = -9,
        解密失败 = -16,
        计算哈希失败 = -17,
        计算印章数据失败 = -18,
        获取印章信息失败 = -19,
        印章数据验证错误 = -20,
        文件读取失败 = -21,
        签名验证失败 = -22,
        接口异常 = -10,
    }
}
