/*
 * Every member has an explicit value, so casting to int gives these exact numbers. For example,
 * (int)EnWOToolStatus.完工 is 9 and (int)EnWOToolStatus.调网单 is 0, and the values 2 to 8 are
 * unassigned in that enum.
 */
namespace DataService.Entity
{
    public enum EnBrand
    {
        Haier = 1
    }

    public enum EnMerchantSystemType
    {
        工单采集 = 1
    }

    public enum EnGetInfoLogTypeOld
    {
        登录失败 = 1,
        登录成功 = 2,
        采集时间 = 3,
        未知异常 = 4,
        传输出错 = 5
    }

    public enum EnBool
    {
        False = 0,
        True = 1
    }

    public enum EnIfImportErrorType
    {
        服务类型未匹配 = 1,
        服务方式未匹配 = 2,
        用户存在同型号未处理工单 = 3,
        设备大类信息未匹配 = 4
    }

    /// <summary>
    /// 工单状态，完工为最后的状态
    /// </summary>
    public enum EnWOToolStatus
    {
        调网单 = 0,
        初始 = 1,
        完工 = 9
    }

    public enum EnWOType
    {
        单机 = 1,
        机组 = 2
    }

    public enum EnWOInfoSource
    {
        自动采集 = 1
    }
}
