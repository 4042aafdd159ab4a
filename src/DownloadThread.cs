/*
 * File helpers and HTTP transfers used by DownLoad. Static methods read local version text files
 * and the installed publish.txt JSON, fetch the server JSON, and measure a remote file's size. The
 * instance method RunMethod streams a zip to disk, resuming a shorter partial file with an HTTP
 * Range request, and raises eventDownloadIng per chunk and eventDownloadDone at the end. DownLoad
 * builds the URL and size from the static calls, subscribes to both events, then calls RunMethod
 * on a task.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace LanmeTor;

/// <summary>
/// 下载线程类
/// </summary>
internal class DownloadThread
{
    /// <summary>
    /// 下载开始委托
    /// </summary>
    /// <param name="totalSize"></param>
    public delegate void EventDownloadStart(long totalSize);

    /// <summary>
    /// 下载进行委托
    /// </summary>
    /// <param name="curDownloadSize"></param>
    public delegate void EventDownloadIng(long curDownloadSize);

    /// <summary>
    /// Receives the total bytes now in the file, including any resumed part. It is invoked with no
    /// null check, so a handler must be attached before RunMethod.
    /// </summary>
    public event EventDownloadIng eventDownloadIng;

    /// <summary>
    /// 下载完成委托
    /// </summary>
    public delegate void EventDownloadDone();

    /// <summary>
    /// Raised once, after the stream has been copied and closed.
    /// </summary>
    public event EventDownloadDone eventDownloadDone;

    /// <summary>
    /// md5校验中
    /// </summary>
    public delegate void EventCheckingMd5();

    /// <summary>
    /// 计算给定文件的MD5值
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string GetMD5FromFile(string filename) {
        // FileMode.Open throws if the file is missing.
        FileStream inputFile = new FileStream(filename, FileMode.Open);
        MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
        byte[] hashBytes = md5Provider.ComputeHash(inputFile);
        inputFile.Close();

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < hashBytes.Length; i++)
        {
            // "X2" gives two uppercase hex digits per byte, so a 16-byte MD5 becomes 32
            // characters.
            sb.Append(hashBytes[i].ToString("X2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// 读取计算的版本
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string ReadVersion(string filename)
    {
        FileStream fileStream = new FileStream(filename, FileMode.Open);
        StreamReader streamReader = new StreamReader(fileStream);
        //page_version = ?
        string text = streamReader.ReadLine();
        if (text != null)
            text = text.Replace("PageVersoin=", "");
        //current_version = ?
        string text2 = streamReader.ReadLine();
        if (text2 != null)
            text2 = text2.Replace("CurVersion=", "");
        streamReader.Close();
        fileStream.Close();
        if (text2 == null && text != null)
            text2 = text;
        return text2;
    }

    /// <summary>
    /// 读取本地版本.txt，初始化页面版本
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string[] InitPageVersion(string filename)
    {
        FileStream fileStream = new FileStream(filename, FileMode.Open);
        StreamReader streamReader = new StreamReader(fileStream);
        //page_version = 0
        string[] array = new string[5] { "", "", "", "", "" };
        int num = 0;
        while (true)
        {
            string text = streamReader.ReadLine();
            if (text == null)
                break;
            // The first matching Contains wins, so a line holding two keys is stored under the
            // earlier one.
            if (text.Contains("PageVersoin"))
            {
                string text3 = text.Replace("PageVersoin=", "");
                array[num] = "PageVersoin:" + text3;
            }
            else if (text.Contains("CurVersion"))
            {
                string text4 = text.Replace("CurVersion=", "");
                array[num] = "CurVersion:" + text4;
            }
            else if (text.Contains("PageName"))
            {
                string text5 = text.Replace("PageName=", "");
                array[num] = "PageName:" + text5;
            }
            else if (text.Contains("DeBugTest"))
            {
                string text6 = text.Replace("DeBugTest=", "");
                array[num] = "DeBugTest:" + text6;
            }
            else if (text.Contains("EnableSize"))
            {
                string text7 = text.Replace("EnableSize=", "");
                array[num] = "EnableSize:" + text7;
            }
            else if (text.Contains("Locatin"))
            {
                string text8 = text.Replace("Locatin=", "");
                array[num] = "Locatin:" + text8;
            }
            num++;
        }
        streamReader.Close();
        fileStream.Close();
        return array;
    }

    /// <summary>
    /// 读取本任版本配置
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string InitPublishVersion(string filename, string filetempname)
    {
        string text = "0";
        string name = "";
        bool flag = false;
        // The main publish.txt is preferred over the xx_tmp copy. With neither present, "0" is
        // returned, which CheckVersion treats as nothing installed.
        if (File.Exists(filename))
        {
            name = filename;
            flag = true;
        }
        else if (File.Exists(filetempname))
        {
            name = filetempname;
            flag = true;
        }
        if (flag)
        {
            FileStream fileStream = new FileStream(name, FileMode.Open);
            StreamReader streamReader = new StreamReader(fileStream);
            var publishContent = new PublishJson();
            if (streamReader != null)
            {
                string Response = streamReader.ReadToEnd();
                publishContent = JsonConvert.DeserializeObject<PublishJson>(Response);
            }
            streamReader.Close();
            fileStream.Close();
            text = publishContent.appVersion;
        }
        return text;
    }

    /// <summary>
    /// 获取CDN版本信息
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string ReadCDNVersion(string filename)
    {
        FileStream fileStream = new FileStream(filename, FileMode.Open);
        StreamReader streamReader = new StreamReader(fileStream);
        // First line only, minus "version="; an empty file yields "0".
        string text = streamReader.ReadLine();
        if (text != null)
            text = text.Replace("version=", "");
        streamReader.Close();
        fileStream.Close();
        if (text == null)
            text = "0";
        return text;
    }

    /// <summary>
    /// 重新刷新index版本.txt
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="oldVersion"></param>
    /// <param name="newVersion"></param>
    /// <param name="bDebug"></param>
    public static void WriteVersion(string filename, string oldVersion, string newVersion, string pageName, bool bDebug = false)
    {
        // FileMode.Truncate requires an existing file and throws FileNotFoundException otherwise.
        // The written lines match what ReadVersion and InitPageVersion parse; e.g. (10, 12, name,
        // true) writes PageVersoin=10, CurVersion=12, PageName=name, DeBugTest=1.
        FileStream fileStream = new FileStream(filename, FileMode.Truncate);
        StreamWriter streamWriter = new StreamWriter(fileStream);
        string text = $"PageVersoin={oldVersion}\nCurVersion={newVersion}\nPageName={pageName}";
        if (bDebug)
            text += "\nDeBugTest=1";
        streamWriter.WriteLine(text);
        streamWriter.Close();
        fileStream.Close();
    }

    /// <summary>
    /// 下载计算的版本
    /// </summary>
    /// <param name="url"></param>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string DownLoadVersion(string url, string filename)
    {
        //创建请求对象
        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
        //超时
        request.Timeout = 10000;
        //流对象=Stream(new FileSream(文件名称,FileMode.打开))
        Stream outStream = new FileStream(filename, FileMode.Create);
        //当前已经下载的长度
        long tempSize = outStream.Length;
        //获取响应对象
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        //获取响应的字节流
        Stream inStream = response.GetResponseStream();

        // Copies in 1 KB chunks until Read returns 0.
        byte[] buffer = new byte[1024];
        //实际读取到的长度
        int readLength = inStream.Read(buffer, 0, buffer.Length);

        while (readLength > 0)
        {
            //累计读到的文件长度
            tempSize += readLength;
            //写入文件
            outStream.Write(buffer, 0, readLength);
            //继续读取下一个
            readLength = inStream.Read(buffer, 0, buffer.Length);
        }
        outStream.Close();
        inStream.Close();
        if (response != null)
            response.Close();
        if (request != null)
            request.Abort();
        // The file is recreated on each call, so this returns the first line of the body just
        // downloaded.
        return ReadCDNVersion(filename);
    }


    /// <summary>
    /// 实际下载方法
    /// </summary>
    /// <param name="url">下载地址</param>
    /// <param name="filename">保存路径</param>
    public void RunMethod(string url, string filename, long totalSize, string md5) {
        //创建请求对象
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        //超时
        request.Timeout = 10000;
        // Timeout covers GetResponse and ReadWriteTimeout covers each read, so a 10-second stall
        // raises a WebException with status Timeout.
        request.ReadWriteTimeout = 10000;
        Stream outStream;
        //如果文件已经存在
        if (File.Exists(filename))
        {
            // Resume case. OpenWrite leaves the position at 0, so seeking Length from Current
            // lands at the end. Example: total 104,857,600 bytes with 41,943,040 on disk requests
            // bytes=41943040- and tempSize starts at 41,943,040.
            outStream = File.OpenWrite(filename);
            if (outStream.Length < totalSize)
            {
                outStream.Seek(outStream.Length, SeekOrigin.Current);
                request.AddRange(outStream.Length);
            }
            else
            {
                // A file as long as or longer than expected, including when totalSize is 0 or -1,
                // is discarded and downloaded again from the start.
                outStream.Close();
                //流对象=Stream(new FileSream(文件名称,FileMode.打开))
                outStream = new FileStream(filename, FileMode.Create);
            }
        }
        else
        {
            //流对象=Stream(new FileSream(文件名称,FileMode.打开))
            outStream = new FileStream(filename, FileMode.Create);
        }
        //当前已经下载的长度
        long tempSize = outStream.Length;
        try
        {
            //获取响应对象
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            //获取响应的字节流
            Stream inStream = response.GetResponseStream();

            byte[] buffer = new byte[1024];
            //实际读取到的长度
            int readLength = inStream.Read(buffer, 0, buffer.Length);

            while (readLength > 0)
            {
                //累计读到的文件长度
                tempSize += readLength;
                //写入文件
                outStream.Write(buffer, 0, readLength);
                //继续读取下一个
                readLength = inStream.Read(buffer, 0, buffer.Length);
                //触发下载进行事件
                eventDownloadIng(tempSize);
            }
            outStream.Close();
            inStream.Close();
            if (response != null)
                response.Close();
            if (request != null)
                request.Abort();
        }
        catch (WebException ex)
        {
            outStream.Close();
            // Both branches show a message and end the process with Environment.Exit(0), so
            // eventDownloadDone is not raised.
            if (ex.Status == WebExceptionStatus.Timeout)
            {
                Console.WriteLine("读写操作超时");
                MessageBox.Show("文件读写操作超时，请确保有足够空间后再次尝试。");
                Environment.Exit(0);
            }
            else
            {
                Console.WriteLine("发生其他类型的Web异常");
                MessageBox.Show("文件下载失败，请检查网络后再次尝试。");
                Environment.Exit(0);
            }
        }
        finally
        {
            // Closing an already closed stream has no effect, so this is harmless after the closes
            // above.
            outStream.Close();
        }

        // Reached only when the copy finished. Other exceptions, such as disk errors, leave
        // through the finally and skip it.
        eventDownloadDone();
    }


    /// <summary>
    /// 获取下载量
    /// </summary>
    /// <param name="URL"></param>
    /// <returns></returns>
    public static long GetDownLoadSize(string URL)
    {
        Console.WriteLine("URL=" + URL);
        try
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(URL);
            // Follows at most four redirects. MaximumResponseHeadersLength is in kilobytes, so
            // headers may total 4 KB.
            httpWebRequest.MaximumAutomaticRedirections = 4;
            httpWebRequest.MaximumResponseHeadersLength = 4;
            httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
            // A normal GET, but only headers are used. ContentLength is -1 when the header is
            // missing.
            HttpWebResponse resp = (HttpWebResponse)httpWebRequest.GetResponse();
            long downloadSize = resp.ContentLength;
            resp.Close();
            if (httpWebRequest != null)
                httpWebRequest.Abort();
            return downloadSize;
        }
        catch (Exception)
        {
            // Any failure gives 0, which makes RunMethod restart rather than resume.
            return 0;
        }
    }

    /// <summary>
    /// 加载下载MD5
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static MD5Json DownServerMD5(string url)
    {
        // GET with the body decoded as UTF-8 JSON into MD5Json; exceptions are not caught here.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "GET";
        Stream streamReceive = request.GetResponse().GetResponseStream();
        Encoding encoding = Encoding.GetEncoding("utf-8");
        StreamReader streamReader = new StreamReader(streamReceive, encoding);
        string strResult = streamReader.ReadToEnd();
        streamReader.Close();
        streamReceive.Close();
        return JsonConvert.DeserializeObject<MD5Json>(strResult);
    }
}
