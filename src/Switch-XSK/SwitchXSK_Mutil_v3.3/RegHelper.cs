using Microsoft.Win32;

namespace EvmeTor.SwitchXSK
{
    public class SIRegHelper
    {
        /// <summary>
        /// 设置注册表项的值,项不存在时创建
        /// </summary>
        /// <param name="keyPath">完整的项路径,如 HKEY_LOCAL_MACHINE\SOFTWARE\...</param>
        /// <param name="name">值名称</param>
        /// <param name="value">值</param>
        public static void SetRegistryKey(string keyPath, string name, object value)
        {
            Registry.SetValue(keyPath, name, value);
        }
    }
}
