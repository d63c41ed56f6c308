/*
 * Wraps System.IO and WebRequest for file and folder checks, creation, writing, reading, deletion,
 * size counting, renaming, copying and moving, and for two HTTP POST helpers. The class holds no
 * state and its constructor does nothing, so instances can be created freely per call. The
 * CreateFile overloads build on one another and on CreateFolder, so parent folders are created
 * before a file is. Many methods catch exceptions and rethrow a plain Exception carrying only the
 * original message; others return false or an error string instead, so callers must check each
 * method's style. The sales upload uses FolderExists, CreateFolder and RestfulPostWebRequest.
 */
namespace BRARINO.Queue.BusinessLogic
{
    using Cloud.Public.Entity;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;

    /// <summary>
    /// 实现文件的一些操作
    /// </summary>
    public class FileIO
    {
        #region 构　造　函　数
        public FileIO()
        { }
        #endregion

        #region 读取文件到字符串
        /// <summary>
        /// 文件是否存在
        /// </summary>
        /// <param name="FilePath">物理路径</param>
        /// <returns>是否存在布尔值</returns>
        public bool FileExists(string FilePath)
        {
            return File.Exists(FilePath);
        }

        public bool FolderExists(string FolderPath)
        {
            return Directory.Exists(FolderPath);
        }

        #endregion

        #region 创建文件,1,创建一个空文件,2,指定文本创建有内容的文件,默认为不覆盖
        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="FilePathName"></param>
        public void CreateFile(string FilePathName)
        {
            // Forward slashes are turned into backslashes, and the text before the last backslash
            // is created as a folder. For example, "logs/a.txt" becomes "logs\a.txt" and creates
            // "logs". A path with no backslash, or only one at index 0, skips folder creation.
            try
            {
                //检验路径是否有附加的反斜杠,如果有，去掉   
                FilePathName = FilePathName.Replace("/", "\\");
                if ((FilePathName.LastIndexOf("\\") > 0))
                {
                    CreateFolder(FilePathName.Remove(FilePathName.LastIndexOf("\\")));
                }
                FileInfo newFile = new FileInfo(FilePathName);
                // An existing file is left as it is; it is not truncated.
                if (!newFile.Exists)
                {
                    FileStream newFileStream = newFile.Create();
                    newFileStream.Close();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }

        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="FilePathName">路径</param>
        /// <param name="WriteWord">有内容的文本</param>
        /// <param name="textcode">文本编码格式</param>
        public void CreateFile(string FilePathName, string WriteWord, Encoding textcode)
        {
            // After CreateFile, the StreamWriter opens with append=false, so any existing content
            // is replaced by WriteWord.
            try
            {
                CreateFile(FilePathName);
                StreamWriter sw = new StreamWriter(FilePathName, false, textcode);
                sw.Write(WriteWord);
                sw.Close();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }
        }
        /// <summary>
        /// 创建文件指定是否覆盖
        /// </summary>
        /// <param name="FilePathName">路径</param>
        /// <param name="WriteWord">有内容的文本</param>
        /// <param name="textcode">编码格式</param>
        /// <param name="isCover">是否覆盖</param>
        public void CreateFile(string FilePathName, string WriteWord, Encoding textcode, bool isCover)
        {
            try
            {
                // With isCover true, the single-argument overload only ensures the file exists.
                // With isCover false, the two-argument overload throws "file already exists" when
                // the file is present, so nothing is written. In every case that reaches the
                // writer, the content is replaced.
                if (isCover)
                    this.CreateFile(FilePathName);
                else
                    this.CreateFile(FilePathName, isCover);
                StreamWriter newStreamWriter = new StreamWriter(FilePathName, false, textcode);
                newStreamWriter.Write(WriteWord);
                newStreamWriter.Close();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="FilePathName">路径</param>
        /// <param name="isCover">是否覆盖</param>
        public void CreateFile(string FilePathName, bool isCover)
        {
            try
            {
                //检验路径是否有附加的反斜杠,如果有，去掉   
                FilePathName = FilePathName.Replace("/", "\\");
                if ((FilePathName.LastIndexOf("\\") > 0))
                {
                    CreateFolder(FilePathName.Remove(FilePathName.LastIndexOf("\\")));
                }
                FileInfo newFile = new FileInfo(FilePathName);
                // With isCover true, FileInfo.Create truncates an existing file to zero length.
                // With isCover false, an existing file raises "file already exists", which this
                // method's own catch rethrows with the same message.
                if (isCover)
                {
                    FileStream newFileStream = newFile.Create();
                    newFileStream.Close();
                }
                else
                {
                    if (!newFile.Exists)
                    {
                        FileStream newFileStream = newFile.Create();
                        newFileStream.Close();
                    }
                    else
                    {
                        throw new Exception("文件已存在！");
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }
        }
        #endregion

        #region 创建模板文件

        //创建模板文件
        public bool CreateTemplateFile(string TemplateContent, string PathName)
        {
            StreamWriter fs = null;
            string _path = PathName;
            // ".html" is appended only when there is no '.' anywhere in the path. A dot in a
            // folder name, as in "site.v2\page", therefore stops the extension from being added.
            if (_path.IndexOf('.') < 0) _path += ".html";
            bool IsOK = false;
            try
            {
                // The lock serializes writes made through the same FileIO instance only; separate
                // instances do not block each other.
                lock (this)
                {
                    CreateFile(_path);
                    fs = new StreamWriter(_path, false, Encoding.Default);
                    fs.Write(TemplateContent);
                    fs.Flush();
                    IsOK = true;
                    fs.Close();
                    fs.Dispose();

                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }
            // Any failure is rethrown, so whenever the method returns, the value is true.
            return IsOK;
        }
        #endregion

        #region 创建文件夹
        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="FolderPathName">物理文件夹路径</param>
        public void CreateFolder(string FolderPathName)
        {
            // A blank or whitespace-only path is silently ignored. Directory.CreateDirectory
            // creates every missing level of the path, and the rethrown error includes the path.
            if (FolderPathName.Trim().Length > 0)
            {
                try
                {
                    if (!Directory.Exists(FolderPathName))
                    {
                        Directory.CreateDirectory(FolderPathName);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("创建文件夹失败,路径:" + FolderPathName + ",错误信息:" + e.Message.ToString());
                }
            }
        }
        #endregion

        #region 从URL获取HTML
        /// <summary>
        /// 从URL获取HTML
        /// </summary>
        /// <returns></returns>
        public string GetUrlHtml(string Url)
        {
            StreamReader sr = null;
            // Creating the request and getting the response happen outside the try, so their
            // exceptions propagate as thrown. Only reading the body is wrapped, and it is decoded
            // with Encoding.Default.
            WebRequest wrt = WebRequest.Create(Url);
            WebResponse wrse = wrt.GetResponse();
            string str;
            bool ok = false;
            try
            {
                sr = new StreamReader(wrse.GetResponseStream(), Encoding.Default);
                str = sr.ReadToEnd();
                ok = true;
            }
            catch (Exception err)
            {
                throw new Exception(err.Message.ToString());
            }
            finally
            {
                // The reader is closed only after a successful read; on failure the exception is
                // rethrown without closing it here.
                if (ok)
                {
                    sr.Close();
                }
            }
            return str;
        }

        /// <summary>
        /// 从URL获取HTML,指定编码
        /// </summary>
        /// <param name="Url"></param>
        /// <param name="code">编码格式</param>
        /// <returns></returns>
        public string GetUrlHtml(string Url, Encoding code)
        {
            StreamReader sr = null;
            // Same flow as the other overload, except that the body is decoded with the caller's
            // encoding.
            WebRequest wrt = WebRequest.Create(Url);
            WebResponse wrse = wrt.GetResponse();
            string str;
            bool ok = false;
            try
            {
                sr = new StreamReader(wrse.GetResponseStream(), code);
                str = sr.ReadToEnd();
                ok = true;
            }
            catch (Exception err)
            {
                throw new Exception(err.Message.ToString());
            }
            finally
            {
                if (ok)
                {
                    sr.Close();
                }
            }
            return str;
        }

        public string ReadFromFile(string FilePath)
        {
            // A missing file yields the literal text "undefined" rather than null or an exception.
            // An existing file whose content is exactly "undefined" cannot be told apart from a
            // missing one.
            string content = "undefined";
            if (File.Exists(FilePath))
            {
                FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                content = sr.ReadToEnd().ToString();
                sr.Close();
                fs.Close();
            }
            return content;
        }

        #endregion

        #region 删除文件或文件夹
        public void DeleteFile(string FilePathName)
        {
            try
            {
                // A missing file is a no-op; only a failed delete raises an exception.
                FileInfo delFile = new FileInfo(FilePathName);
                if (delFile.Exists)
                {
                    delFile.Delete();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message.ToString());
            }
        }
        /// <summary>
        /// 删除一批文件，逗号间隔
        /// </summary>
        /// <param name="ArrayFile"></param>
        public void DelecteFiles(string ArrayFile)
        {
            // Paths are split on commas without trimming, so "a.txt, b.txt" looks for " b.txt"
            // with a leading space. Missing entries are skipped, and File.Delete failures
            // propagate unwrapped.
            string[] delFile = ArrayFile.Split(',');
            for (int i = 0; i < delFile.Length; i++)
            {
                if (File.Exists(delFile[i]))
                {
                    File.Delete(delFile[i]);
                }
            }

        }
        /// <summary>
        /// Deletes the given folder itself, together with all its files and subfolders. A blank
        /// path or a missing folder does nothing.
        /// </summary>
        public void DeleteChildFolder(string FolderPathName)
        {
            if (FolderPathName.Trim().Length > 0)
            {
                try
                {
                    if (Directory.Exists(FolderPathName))
                    {
                        Directory.Delete(FolderPathName, true);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message.ToString());
                }
            }
        }
        /// <summary>
        /// 删除文件或者文件夹
        /// </summary>
        /// <param name="FileFolderName"></param>
        /// <returns></returns>
        public bool DeleteFileFolder(string FileFolderName)
        {
            // Returns true when the path exists as neither a folder nor a file. It returns false
            // only when a delete attempt throws.
            if (Directory.Exists(FileFolderName))
            {
                try
                {
                    //获得文件夹对象
                    DirectoryInfo dirObj = new DirectoryInfo(FileFolderName);
                    if (dirObj.Exists)
                    {
                        dirObj.Delete(true);
                    }
                }
                catch { return false; }

            }
            else if (File.Exists(FileFolderName))
            {
                try
                {
                    //获得文件对象
                    FileInfo fileObj = new FileInfo(FileFolderName);
                    fileObj.Delete();
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// Counts only ".xml" files, compared case-insensitively, that sit directly inside
        /// immediate subfolders of dirPath, skipping a subfolder named exactly "bak". Files in
        /// dirPath itself or deeper down are not counted. For example, sub\a.XML counts, but a.xml
        /// and sub\x\b.xml do not.
        /// </summary>
        public int GetDirectoryFileCount(string dirPath)
        {
            int fileCount = 0;
            if (!Directory.Exists(dirPath))
                return fileCount;

            DirectoryInfo dir = new DirectoryInfo(dirPath);
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                if (di.Name != "bak")
                {
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        if (fi.Extension.ToLower() == ".xml")
                            fileCount++;
                    }
                }
            }
            return fileCount;
        }

        /// <summary>
        /// Recursively sums the byte sizes of every file under dirPath; a missing folder gives 0.
        /// An inaccessible subfolder throws out of the recursion.
        /// </summary>
        public long GetDirectoryLength(string dirPath)
        {
            long length = 0;
            if (!Directory.Exists(dirPath))
                return length;
            DirectoryInfo dir = new DirectoryInfo(dirPath);
            foreach (FileInfo fi in dir.GetFiles())
            {
                length += fi.Length;
            }
            DirectoryInfo[] dis = dir.GetDirectories();
            if (dis.Length > 0)
            {
                for (int i = 0; i < dis.Length; i++)
                {
                    length += GetDirectoryLength(dis[i].FullName);
                }
            }
            return length;
        }

        /// <summary>
        /// Uses integer division with strict greater-than tests. For example, 1,572,864 bytes gives
        /// "1 MB", 1,048,576 gives "1024 KB" and 1024 gives "1024 B".
        /// </summary>
        protected string GetFileLengthWithUnit(long FileLength)
        {
            long MB = (long)1024 * (long)1024;
            long KB = (long)1024;
            long newFileLength = (long)0;

            if (FileLength > MB)
            {
                newFileLength = (FileLength / MB);
                return newFileLength.ToString() + " MB";
            }
            else if (FileLength > KB)
            {
                newFileLength = (FileLength / KB);
                return newFileLength.ToString() + " KB";
            }
            else
                return FileLength.ToString() + " B";
        }

        /// <summary>
        /// 文件或文件夹重命名
        /// </summary>
        public bool ReName(string NewPathName, string OldPathName)
        {
            // The arguments are new path first and old path second. A source that does not exist
            // returns true. A MoveTo failure, such as a target that already exists, returns false.
            if (Directory.Exists(OldPathName))
            {
                try
                {
                    //获得文件夹对象
                    DirectoryInfo dirObj = new DirectoryInfo(OldPathName);
                    if (dirObj.Exists)
                    {
                        dirObj.MoveTo(NewPathName);
                    }
                }
                catch { return false; }
            }
            else if (File.Exists(OldPathName))
            {
                try
                {
                    //获得文件对象
                    FileInfo fileObj = new FileInfo(OldPathName);
                    fileObj.MoveTo(NewPathName);
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// 递归复制文件夹以及文件
        /// </summary>
        /// <param name="OldDirectory">原始目录</param>
        /// <param name="NewDirectory">新目录</param>
        private static void CopyDirectory(DirectoryInfo OldDirectory, DirectoryInfo NewDirectory)
        {
            // Creates the target folder if needed, copies the files with overwrite, and then
            // recurses into each subfolder under the same name inside the target.
            string temppath = NewDirectory.FullName;
            //在目标目录下，建立原始目录
            if (!Directory.Exists(temppath))
                Directory.CreateDirectory(temppath);

            FileInfo[] fileArray = OldDirectory.GetFiles();
            foreach (FileInfo file in fileArray)
                File.Copy(file.FullName, temppath + "\\" + file.Name, true);

            DirectoryInfo[] directoryArray = OldDirectory.GetDirectories();
            foreach (DirectoryInfo directory in directoryArray)
            {
                DirectoryInfo NewPerDirectory = new DirectoryInfo(temppath + "\\" + directory.Name);
                CopyDirectory(directory, NewPerDirectory);
            }
        }

        /// <summary>
        /// 复制文件或文件夹
        /// </summary>
        /// <param name="OldDirectoryStr"></param>
        /// <param name="NewDirectoryStr"></param>
        public void CopyDirectoryFile(string OldDirectoryStr, string NewDirectoryStr)
        {
            // Copies a folder tree or a single file with overwrite. When the source exists as
            // neither, nothing happens and no error is raised.
            if (Directory.Exists(OldDirectoryStr))
            {
                DirectoryInfo myOldDir = new DirectoryInfo(OldDirectoryStr);
                DirectoryInfo myNewDir = new DirectoryInfo(NewDirectoryStr);

                CopyDirectory(myOldDir, myNewDir);
            }
            else if (File.Exists(OldDirectoryStr))
            {
                FileInfo sourceFile = new FileInfo(OldDirectoryStr);
                File.Copy(sourceFile.FullName, NewDirectoryStr, true);
            }
        }
        /// <summary>
        /// 移动文件或文件夹
        /// </summary>
        /// <param name="OldDirectoryStr"></param>
        /// <param name="NewDirectoryStr"></param>
        public string MoveDirectoryFile(string OldDirectoryStr, string NewDirectoryStr)
        {
            try
            {
                // An existing target file is deleted first so that File.Move does not fail on it.
                // An existing target folder is not removed.
                if (File.Exists(NewDirectoryStr))
                {
                    File.Delete(NewDirectoryStr);
                }
                if (Directory.Exists(OldDirectoryStr))
                {
                    Directory.Move(OldDirectoryStr, NewDirectoryStr);
                }
                else if (File.Exists(OldDirectoryStr))
                {
                    FileInfo sourceFile = new FileInfo(OldDirectoryStr);
                    File.Move(sourceFile.FullName, NewDirectoryStr);
                }
            }
            catch (Exception ex)
            {
                // Never throws. Success and failure both return a message string, so callers tell
                // them apart by its text.
                return "文件移动出错,源文件路径：" + OldDirectoryStr + ",目标文件夹路径：" + NewDirectoryStr + ",错误信息：" + ex.Message;
            }
            return "源文件路径：" + OldDirectoryStr + ",目标文件夹路径：" + NewDirectoryStr;
        }
        #endregion

        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="postUrl">接口对应的URL请求地址</param>
        /// <param name="paramData">要发送的数据</param>
        /// <param name="dataEncode">编码方式</param>
        /// <returns></returns>
        public string PostWebRequest(string postUrl, string paramData, Encoding dataEncode)
        {
            // Sends the body as form-urlencoded and uses dataEncode for both the request bytes and
            // the response. The timeout is 1000*60*10 = 600,000 ms. An exception becomes "Error:"
            // followed by its message.
            string ret = string.Empty;

            HttpWebResponse response = null;
            StreamReader reader = null;
            Stream reqStream = null;
            try
            {
                byte[] byteData = dataEncode.GetBytes(paramData);
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(postUrl));

                webReq.Method = "POST";
                webReq.ContentType = "application/x-www-form-urlencoded";
                webReq.Accept = "text/html";
                webReq.Timeout = 1000 * 60 * 10;//超时时间：10分钟

                webReq.ContentLength = byteData.Length;
                reqStream = webReq.GetRequestStream();
                reqStream.Write(byteData, 0, byteData.Length);
                reqStream.Close();

                response = (HttpWebResponse)webReq.GetResponse();
                reader = new StreamReader(response.GetResponseStream(), dataEncode);
                ret = reader.ReadToEnd();

            }
            catch (Exception ex)
            {
                ret = "Error:" + ex.Message;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
                if (reqStream != null) reqStream.Close();
            }
            // A blank or whitespace-only reply is replaced by a fixed message, so this method
            // never returns an empty string.
            if (ret.Trim() == "")
            {
                ret = "POST请求异常:未返回任何信息！";
            }

            return ret;
        }

        /// <summary>
        /// Restful接口的Post请求
        /// </summary>
        /// <param name="postUrl">接口对应的URL请求地址</param>
        /// <param name="paramData">要发送的数据</param>
        /// <param name="dataEncode">编码方式</param>
        /// <returns></returns>
        public string RestfulPostWebRequest(string postUrl, string paramData, Encoding dataEncode)
        {
            string ret = string.Empty;

            try
            {
                // Posts a JSON body encoded as UTF-8. A non-success HTTP status raises
                // WebException inside GetResponse and comes back as "Error:" plus its message,
                // without the server's response body. An empty reply is returned as an empty
                // string.
                HttpWebRequest request = WebRequest.Create(postUrl) as HttpWebRequest;
                request.Method = "post"; // 提交方式为POST
                request.ContentType = "application/json";

                //序列化数据
                String json = paramData;
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(json.ToString());

                // 设置Request的长度
                request.ContentLength = payload.Length;

                //// 取出要POST的数据，发送请求
                using (Stream stream_resquest = request.GetRequestStream())
                {
                    stream_resquest.Write(payload, 0, payload.Length);
                }

                // 获取响应返回的内容
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // The StreamReader is created without an explicit encoding, so the reply is
                    // decoded as UTF-8 unless a byte order mark says otherwise.
                    StreamReader stream_response = new StreamReader(response.GetResponseStream());
                    ret = stream_response.ReadToEnd(); // 最终的返回結果
                }
            }
            catch (Exception ex)
            {
                ret = "Error:" + ex.Message;
            }

            return ret;
        }
    }
}
