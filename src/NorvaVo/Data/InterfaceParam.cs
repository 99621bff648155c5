namespace NorvaVo.Data
{
    /// <summary>
    /// 接口配置(INTERFACE_PARAM)
    /// 801: Val1 销方税号，Val2 冲红接口身份，Val3 开放平台地址，Val4 授权token，Val5 "1"时上传手续费平台，Url 冲红接口地址
    /// </summary>
    public class InterfaceParam
    {
        public string Url;
        public string Appkey;
        public string Appsecret;
        public string Val1;
        public string Val2;
        public string Val3;
        public string Val4;
        public string Val5;
    }
}
