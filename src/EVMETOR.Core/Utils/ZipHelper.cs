/*
 * Writes a list of files into one zip with SharpZipLib. Each entry is named by its path below the
 * deepest folder that holds every file. The method reports failure as false instead of throwing.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EVMETOR.Core.Utils
{
    public static class ZipHelper
    {
        /// <summary>
        /// 压缩文件,条目保留其在共同上级目录下的相对路径
        /// </summary>
        /// <param name="files">文件列表</param>
        /// <param name="zipFile">压缩文件路径</param>
        /// <param name="password">密码,为空时不加密</param>
        /// <returns>是否成功</returns>
        public static bool ZipFiles(List<string> files, string zipFile, string password)
        {
            try
            {
                string baseDir = files.Count == 0 ? "" : Path.GetDirectoryName(files[0]);
                while (files.Any(f => !f.StartsWith(baseDir + Path.DirectorySeparatorChar)))
                {
                    baseDir = Path.GetDirectoryName(baseDir);
                }
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFile)))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        // Entries written after this are encrypted with the password; an empty or
                        // null password leaves them plain.
                        zip.Password = password;
                    }
                    foreach (string file in files)
                    {
                        // CleanName turns the relative path into zip form with '/' separators.
                        ZipEntry entry = new ZipEntry(ZipEntry.CleanName(file.Substring(baseDir.Length + 1)));
                        entry.DateTime = File.GetLastWriteTime(file);
                        zip.PutNextEntry(entry);
                        using (FileStream stream = File.OpenRead(file))
                        {
                            stream.CopyTo(zip);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception gives false, and the zip file created so far may remain on disk,
                // partly written.
                return false;
            }
        }
    }
}
