using System;
using System.IO;
using System.Text;

namespace WELRALIX
{
    /// <summary>
    /// 文件操作公共类
    /// </summary>
    internal class FilesOperation
    {
        private static object lockHelper = new object();
        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="fileName">文件名</param>
        /// <param name="content">文件内容</param>
        /// <param name="encoding">编码</param>
        /// <returns>布尔值</returns>
        public bool SaveFile(string path, string fileName, string content, string encoding = "UTF-8")
        {
            try
            {
                Boolean success = false;
                // The lock is shared by every instance, so the separate instances Log creates for
                // each write never write at once.
                lock (lockHelper)
                {
                    try
                    {
                        CreateDirectory(path);
                        // Append mode creates the file when it is missing and otherwise adds to
                        // its end.
                        using (FileStream fs = new FileStream(path + fileName, FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(fs, Encoding.GetEncoding(encoding)))
                            {
                                sw.Write(content);
                            }
                        }
                        success = true;
                    }
                    catch (Exception)
                    {
                        //不做任何处理
                    }
                }
                // False means the write failed; the cause is swallowed and not reported.
                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        ///新建目录
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns></returns>
        public bool CreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // False here only means the directory already existed; SaveFile ignores the
                    // result.
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
