namespace WELRALIX
{
    /// <summary>
    /// 构造客户端需要设置的参数
    /// </summary>
    public class ClientOptions
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public int port { get; set; }

        /// <summary>
        /// 服务器设备标识
        /// </summary>
        public string clientId { get; set; }

        /// <summary>
        /// 服务器链接用户名
        /// </summary>
        public string uid { get; set; }

        /// <summary>
        /// 服务器链接密码
        /// </summary>
        public string pwd { get; set; }
    }
}
