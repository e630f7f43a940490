/*
 * Sets one key of an INI file by editing the file as a list of lines and then rewriting the whole
 * file, reading and writing it with Encoding.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EVMETOR.Core.Utils
{
    public static class IniFileHelper
    {
        /// <summary>
        /// 设置INI文件中 [section] 下的 key=value,文件、节或键不存在时创建,其余内容保留
        /// </summary>
        /// <param name="section">节</param>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <param name="iniFile">INI文件路径</param>
        public static void SetLocalSysParam(string section, string key, string value, string iniFile)
        {
            List<string> lines = File.Exists(iniFile) ? File.ReadAllLines(iniFile, Encoding.Default).ToList() : new List<string>();
            // The section header must match in full, ignoring case and surrounding whitespace; a
            // missing file or section ends up appended at the end.
            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                // The section body runs up to the next line that starts with "[" after leading
                // whitespace, or to the end of the file.
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                end = end < 0 ? lines.Count : end;
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                {
                    // A new key goes just before the next section, after any blank or comment
                    // lines that end the body.
                    lines.Insert(end, key + "=" + value);
                }
                else
                {
                    // The whole line is replaced, so any spacing around '=' or text after the
                    // value is lost.
                    lines[at] = key + "=" + value;
                }
            }
            File.WriteAllLines(iniFile, lines, Encoding.Default);
        }
    }
}
