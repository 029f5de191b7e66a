// Stand-in for the maker's utility library VZUtils, which can't be had: machine facts and the
// machine's id.
using System;
using System.IO;
using System.Text;

namespace VZUtils.Setting
{
    public static class HardwareUtil
    {
        /// <summary>
        /// Machine facts that the runtime offers, one per line.
        /// </summary>
        public static string GetAllHardwareInfo()
        {
            var sb = new StringBuilder();
            sb.Append("操作系统：").Append(Environment.OSVersion.VersionString).AppendLine();
            sb.Append("操作系统位数：").Append(Environment.Is64BitOperatingSystem ? "64bit" : "32bit").AppendLine();
            sb.Append("计算机名：").Append(Environment.MachineName).AppendLine();
            sb.Append("处理器个数：").Append(Environment.ProcessorCount).AppendLine();
            sb.Append("运行时版本：").Append(Environment.Version).AppendLine();
            sb.Append("进程占用内存：").Append(Environment.WorkingSet / 1024 / 1024).Append("M");
            return sb.ToString();
        }
    }

    public static class ComputeUtil
    {
        /// <summary>
        /// The machine's id where the system has one, else "".
        /// </summary>
        public static string GetMachineGuid()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var guid = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid))
                    {
                        return guid;
                    }
                }
                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
