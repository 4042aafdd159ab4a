/*
 * Prepares and launches a packaged client for a signed-in user. Start reads the embedded version
 * resource and config.txt to choose an install root, fetches the CDN base and server version, and
 * compares the larger of server and page version with the appVersion in the installed publish.txt.
 * When the install is current, it moves a pending xx_tmp folder over xx and launches the exe.
 * Otherwise it downloads the zip on a task, reports progress to Form1, extracts the zip and then
 * launches. All paths live in instance fields that ReLocation rewrites together, so the root must
 * be chosen before any path is used.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ionic.Zip;
using Newtonsoft.Json;

namespace LanmeTor;

internal class DownLoad
{
    /// <summary>
    /// Zip address template. {0} is the CDN base from the server JSON, joined with no separator
    /// added, and {1} is the chosen pack version; for example, version 12 gives
    /// .../SWPack/12/sw_game.zip.
    /// </summary>
    private const string m_url = "{0}Resources/Windows/Pack/SWPack/{1}/sw_game.zip";

    /// <summary>
    /// Address of the server JSON that supplies cdn and version; {0} is the PlatformUrl app setting
    /// and {1} is the PageName line of the embedded version resource.
    /// </summary>
    private const string m_downPackVersionUrl =
        "{0}/static/md5/{1}.json";

    private static readonly string m_qqPlatformUrl =
        ConfigurationManager.AppSettings["PlatformUrl"];


    /// <summary>
    /// Expected zip size in bytes from the Content-Length check; RunMethod uses it to decide
    /// between resuming a partial file and starting over.
    /// </summary>
    private long m_totalSize;
    private const string m_md5 = "";
    private DateTime dateTime;
    private string m_CdnUrl = "";
    private string m_zipDownUrl = "";
    /// <summary>
    /// Versions are held as strings but compared through int.Parse in CheckVersion, so each must
    /// parse as a plain integer or the comparison throws.
    /// </summary>
    private string m_serverVersion = "0";
    /// <summary>
    /// Version actually downloaded: the larger of server and page version, set by CheckVersion and
    /// placed into the zip URL.
    /// </summary>
    private string mDown_packVersion = "0";
    private string m_curPageVersion = "0";
    private string m_pageName = "";


    /// <summary>
    /// Defaults under the launcher folder. The xx_tmp copies hold an install that was extracted
    /// there when xx could not be overwritten.
    /// </summary>
    private string m_saveFile = Application.StartupPath + "/xx_swgame.zip";
    private string m_unzipFile = Application.StartupPath + "/xx";
    private string m_unzipFile_tmp = Application.StartupPath + "/xx_tmp";

    private string m_exePath = Application.StartupPath + "/xx/swwmhy.exe";

    private string m_exePath_tmp = Application.StartupPath + "/xx_tmp/swwmhy.exe";
    private string m_exePath_temp = Application.StartupPath + "/xx/swwmhy.exe.tmp";
    private string m_exePath_temp2 = Application.StartupPath + "/xx_tmp/swwmhy.exe.tmp";

    /// <summary>
    /// The installed build's publish.txt is JSON, and its appVersion is the local version used in
    /// CheckVersion.
    /// </summary>
    private string m_publishFilePath = Application.StartupPath + "/xx/swwmhy_Data/StreamingAssets/Windows/publish.txt";

    private string m_publishTempFilePath =
        Application.StartupPath + "/xx_tmp/swwmhy_Data/StreamingAssets/Windows/publish.txt";

    private string localCfgPath = Application.StartupPath + "/config.txt";
    private string mUserId;
    private readonly Form1 mForm;

    public DownLoad(string userId, Form1 form)
    {
        mForm = form;
        mUserId = userId;
    }


    public void Start()
    {
        // Must run first: it fixes the install root and fills the server version and CDN base that
        // CheckVersion and the download read.
        InitPageVersion();
        if (CheckVersion())
        {
            // An exe in xx_tmp means the last extraction fell back there. Deleting xx and moving
            // xx_tmp into its place makes it the main install. Any failure, such as a missing xx
            // or a locked file, is swallowed, and the launch below can still find the tmp exe.
            if (File.Exists(m_exePath_tmp))
            {
                try
                {
                    DeleteFolder(m_unzipFile);
                    Directory.Move(m_unzipFile_tmp, m_unzipFile);
                }
                catch (Exception)
                {
                }
            }

            // An up-to-date check with no exe in either folder falls through to a fresh download.
            if (TryOpenUnityDemoExe())
            {
                start_process();
                return;
            }
        }
        StartDownload();
    }

    /// <summary>
    /// Returns true when the installed build is at least the target. Example: server 12 and page 10
    /// give target 12; an installed appVersion of 11 is lower, so it returns false and a download
    /// follows. With no publish.txt the installed version is 0. Also sets mDown_packVersion, which
    /// InitSize relies on.
    /// </summary>
    private bool CheckVersion()
    {
        bool bDown = false;
        mDown_packVersion = m_curPageVersion;
        if (int.Parse(m_serverVersion) > int.Parse(m_curPageVersion))
        {
            mDown_packVersion = m_serverVersion;
        }

        string packVersion = DownloadThread.InitPublishVersion(m_publishFilePath, m_publishTempFilePath);
        if (int.Parse(mDown_packVersion) > int.Parse(packVersion))
        {
            bDown = true;
        }

        return !bDown;
    }

    private void InitPageVersion()
    {
        string[] content = GetVersionContent();
        if (content == null)
        {
            return;
        }

        for (int i = 0; i < content.Length; i++)
        {
            string item = content[i];
            // Only the first PageVersoin line is taken, because the field must still be "0".
            if (item.Contains("PageVersoin") && m_curPageVersion == "0")
            {
                m_curPageVersion = item.Replace("PageVersoin=", "").Replace("\r", "");
            }
            else if (item.Contains("PageName"))
            {
                m_pageName = item.Replace("PageName=", "").Replace("\r", "");
            }
            else if (item.Contains("EnableSize") && !File.Exists(m_publishFilePath))
            {
                double enableSize = double.Parse(item.Replace("EnableSize=", "").Replace("\r", ""));
                // getDriveInfo returns 0 on error, so any positive EnableSize then triggers
                // relocation.
                if (enableSize > getDriveInfo(Application.ExecutablePath))
                {
                    // Picks the fixed, ready drive with the most free space.
                    DriveInfo cLargestDrive = DriveInfo.GetDrives()
                        .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0)
                        .OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
                    if (cLargestDrive != null)
                    {
                        if (enableSize > (double)cLargestDrive.AvailableFreeSpace / 1024 / 1024 / 1024)
                        {
                            MessageBox.Show("磁盘空间不足请及时清理。");
                        }

                        // Persisted as Locatin=<root> so later runs pick the same root through
                        // GetVersionContent and start_process. The move happens even after the
                        // low-space warning.
                        string localConfig = "Locatin=" + cLargestDrive.Name;
                        using (StreamWriter writer = File.CreateText(
                                   localCfgPath))
                        {
                            writer.WriteLine(localConfig);
                        }

                        ReLocation(cLargestDrive.Name);
                    }
                    else
                    {
                        Console.WriteLine("No suitable drives found.");
                    }
                }
            }
        }

        // Runs after the loop so m_pageName is set; request and parse errors propagate to the
        // caller.
        var downServerMd5 = DownloadThread.DownServerMD5(string.Format(m_downPackVersionUrl, m_qqPlatformUrl, m_pageName));
        m_CdnUrl = downServerMd5.cdn;
        m_serverVersion = downServerMd5.version;
    }

    /// <summary>
    /// Splits the resource on '\n' only, so callers strip a trailing '\r'. Any Locatin root from
    /// config.txt is applied here, before InitPageVersion checks publish.txt. On an exception it
    /// shows the message and returns what was split, or null if the resource read failed.
    /// </summary>
    private string[] GetVersionContent()
    {
        string[] content = null;
        try
        {
            content = lanmetor.Properties.Resources.version.Split('\n');
            if (File.Exists(localCfgPath))
            {
                string[] lines = File.ReadAllLines(localCfgPath);
                foreach (string line in lines)
                {
                    if (line.Contains("Locatin"))
                    {
                        string path = line.Replace("Locatin=", "").Replace("\r", "");
                        ReLocation(path);
                    }
                }
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message);
        }

        return content;
    }

    /// <summary>
    /// Rebases every path field on the given root by plain concatenation. Start, UnZipFile and
    /// DeleteZip read these fields, so all must move together.
    /// </summary>
    public void ReLocation(string path)
    {
        m_saveFile = path + "/xx_swgame.zip";
        m_unzipFile = path + "/xx";
        m_unzipFile_tmp = path + "/xx_tmp";
        m_exePath = path + "/xx/swwmhy.exe";
        m_exePath_tmp = path + "/xx_tmp/swwmhy.exe";
        m_exePath_temp = path + "/xx/swwmhy.exe.tmp";
        m_exePath_temp2 = path + "/xx_tmp/swwmhy.exe.tmp";
        m_publishFilePath = path + "/xx/swwmhy_Data/StreamingAssets/Windows/publish.txt";
        m_publishTempFilePath = path + "/xx_tmp/swwmhy_Data/StreamingAssets/Windows/publish.txt";
    }

    public double getDriveInfo(string path)
    {
        try
        {
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(path));
            // Bytes to gigabytes, e.g. 53,687,091,200 bytes gives 50.0.
            return driveInfo.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message, "Error");
        }

        return 0;
    }

    /// <summary>
    /// Recursive delete. The read-only attribute is cleared because File.Delete fails on read-only
    /// files. Throws if dirPath does not exist.
    /// </summary>
    public static void DeleteFolder(string dirPath)
    {
        //Delete all files from the Directory
        foreach (string file in Directory.GetFileSystemEntries(dirPath))
        {
            if (File.Exists(file))
            {
                FileInfo fi = new FileInfo(file);
                if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                    fi.Attributes = FileAttributes.Normal;
                File.Delete(file);
            }
            else
            {
                DeleteFolder(file);
            }
        }

        //Delete the Directory
        Directory.Delete(dirPath);
    }


    private bool TryOpenUnityDemoExe()
    {
        //启动之前删除压缩文件（之前的压缩文件存在，解压时会有提示，窗口阻塞）
        DeleteZip();
        return File.Exists(m_exePath) || File.Exists(m_exePath_tmp);
    }

    //开始下载
    private void StartDownload()
    {
        // Must come before the URL is built: InitSize reruns CheckVersion to set mDown_packVersion
        // and stores m_totalSize for RunMethod.
        long num = InitSize();
        //开启下载线程
        DownloadThread downloadThread = new DownloadThread();
        downloadThread.eventDownloadIng += OnEventDownloadIng;
        downloadThread.eventDownloadDone += OnEventDownloadDone;
        m_zipDownUrl = string.Format(m_url, m_CdnUrl, mDown_packVersion);
        //当前用最新版本
        mForm.UpdateProgressBarMaximum(num / 1024);
        dateTime = DateTime.Now;
        mForm.SetProgressBarVisible(true);
        mForm._webView.Visible = false;
        try
        {
            // The download runs on a task so the form stays responsive; OnEventDownloadDone
            // continues once it finishes.
            Task t = new Task(() =>
            {
                //下载方法
                downloadThread.RunMethod(m_zipDownUrl, m_saveFile, m_totalSize, "");
            });
            t.Start();
        }
        catch (Exception)
        {
            Task t = new Task(() =>
            {
                //下载方法
                downloadThread.RunMethod(m_zipDownUrl, m_saveFile, m_totalSize, "");
            });
            t.Start();
        }
    }

    private void start_process() {
        // Resolves the exe on its own, without the path fields: the xx_tmp exe is preferred over
        // xx under the startup folder, then the first Locatin line in config.txt overrides it with
        // the same preference. The user id is passed as the command-line arguments.
        string exePath = Application.StartupPath + "/xx/swwmhy.exe";
        if (File.Exists(Application.StartupPath + "/xx_tmp/swwmhy.exe"))
        {
            exePath = Application.StartupPath + "/xx_tmp/swwmhy.exe";
        }

        string localCfg = Application.StartupPath + "/config.txt";
        if (File.Exists(localCfg))
        {
            string[] file = File.ReadAllLines(localCfg);
            foreach (string cfg in file)
            {
                if (cfg.Contains("Locatin"))
                {
                    string path = cfg.Replace("Locatin=", "").Replace("\r", "");
                    if (File.Exists(path + "/xx_tmp/swwmhy.exe"))
                    {
                        exePath = path + "/xx_tmp/swwmhy.exe";
                    }
                    else
                    {
                        exePath = path + "/xx/swwmhy.exe";
                    }

                    break;
                }
            }
        }

        //启动exe
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                Arguments = mUserId,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
            };
            
            var m_process = new System.Diagnostics.Process
            {
                StartInfo = info
            };
            // A false return shows a message and exits; a successful start also exits the
            // launcher.
            if (!m_process.Start())
            {
                MessageBox.Show("启动失败");
                Application.Exit();
            }
            m_process.StartInfo.UseShellExecute = true;
            Application.Exit();
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动错误: " + ex.Message);
            Application.Exit();
        }
    }

    //删除zip
    private void DeleteZip()
    {
        if (File.Exists(m_saveFile))
        {
            File.Delete(m_saveFile);
        }
    }

    //获取下载总大小
    private long InitSize()
    {
        // Returns Content-Length: 0 when the request fails and -1 when the header is absent.
        CheckVersion();
        m_zipDownUrl = string.Format(m_url, m_CdnUrl, mDown_packVersion);
        string downLoadUrl = String.Format(m_zipDownUrl, mDown_packVersion);
        m_totalSize = DownloadThread.GetDownLoadSize(downLoadUrl);
        return m_totalSize;
    }


    //下载完成处理
    private void OnEventDownloadDone()
    {
        //测试下载时间
        TimeSpan timeSpan = DateTime.Now - dateTime;
        double num = timeSpan.TotalSeconds;
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary.Add("download_time", Convert.ToInt32(num));

        //解压文件

        UnZipFile(m_saveFile);

        //解压后删除zip

        DeleteZip();

        // If extraction fell back to xx_tmp, start_process picks the tmp exe there.
        start_process();
    }

    //下载进度
    private void OnEventDownloadIng(long curDownloadSize)
    {
        //更新进度条的值
        mForm.UpdateProgressBarCurValue((int)(curDownloadSize / 1024));
    }

    //解压zip
    private void UnZipFile(string file)
    {
        // Stale .exe.tmp files are removed from both folders before extracting.
        if (File.Exists(m_exePath_temp))
        {
            File.Delete(m_exePath_temp);
        }
        if (File.Exists(m_exePath_temp2))
        {
            File.Delete(m_exePath_temp2);
        }
        using (ZipFile zip = new ZipFile(file))
        {
            try
            {
                // Overwrites in place. On any failure, such as files in use, the whole zip is
                // extracted into xx_tmp instead, and Start moves that over xx on a later
                // up-to-date run.
                zip.ExtractAll(m_unzipFile, ExtractExistingFileAction.OverwriteSilently);
            }
            catch (Exception)
            {
                zip.ExtractAll(m_unzipFile_tmp, ExtractExistingFileAction.OverwriteSilently);
            }
        }
    }
}
