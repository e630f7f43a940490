/*
 * Copies directory trees recursively and collects every file below a directory.
 */
using System.Collections.Generic;
using System.IO;

namespace EVMETOR.Core.Utils
{
    public static class FileHelper
    {
        /// <summary>
        /// 复制目录及其子目录到目标目录
        /// </summary>
        /// <param name="fromDir">源目录</param>
        /// <param name="toDir">目标目录</param>
        public static void CopyDireToDire(string fromDir, string toDir)
        {
            Directory.CreateDirectory(toDir);
            foreach (string file in Directory.GetFiles(fromDir))
            {
                // A file of the same name in the target is overwritten; files that exist only in
                // the target are left alone.
                File.Copy(file, Path.Combine(toDir, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(fromDir))
            {
                CopyDireToDire(dir, Path.Combine(toDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// 把目录下(含子目录)的所有文件加入列表
        /// </summary>
        /// <param name="dir">目录</param>
        /// <param name="files">文件列表</param>
        public static void GetFileList(DirectoryInfo dir, List<FileInfo> files)
        {
            // Appends to the caller's list without clearing it, so two calls on the same list add
            // every file twice.
            files.AddRange(dir.GetFiles("*", SearchOption.AllDirectories));
        }
    }
}
