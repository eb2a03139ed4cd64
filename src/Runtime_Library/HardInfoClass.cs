/*
 * Reads machine details. The processor id comes from the WMI class Win32_Processor, and the MAC
 * address from the first network interface that is up and not loopback. Text compressed by
 * Helper.StringCompress is expanded again.
 */
namespace Runtime_Library
{
    using System.Linq;
    using System.Management;
    using System.Net.NetworkInformation;
    using GARLAZA;

    /// <summary>
    /// 读取机器的硬件信息
    /// </summary>
    internal sealed class HardInfoClass
    {
        /// <summary>
        /// CPU序列号（Win32_Processor.ProcessorId）
        /// </summary>
        public string GetCpuID()
        {
            using (ManagementClass mc = new ManagementClass("Win32_Processor"))
            {
                // Returns null when WMI lists no processor. A null ProcessorId becomes an empty
                // string through the + "" concatenation.
                return mc.GetInstances().Cast<ManagementObject>().Select(mo => mo.Properties["ProcessorId"].Value + "").FirstOrDefault();
            }
        }

        /// <summary>
        /// 第一块工作中的非回环网卡的MAC地址
        /// </summary>
        public string GetNetCardMAC()
        {
            // First throws InvalidOperationException when no interface is up apart from loopback.
            return NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .GetPhysicalAddress().ToString();
        }

        /// <summary>
        /// 解压Helper.StringCompress压缩的字符串
        /// </summary>
        public string unzipstring(string str)
        {
            // The round trip "cpu|mac|3" comes back unchanged in ConnectionTests.
            return Helper.StringDeCompress(str);
        }
    }
}
