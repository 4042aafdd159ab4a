/*
 * Borderless window that hosts a sign-in page in WebView2 and turns a successful login into a
 * download. Every web request passes through one handler, which intercepts the login-check URL
 * carrying a code. The launcher then fetches that URL itself for a token, fetches user info with
 * the token, rejects unverified users, and hands the user id to DownLoad. DownLoad drives the
 * progress bar and label through the public methods here. If the WebView2 runtime is missing, a
 * bundled installer runs and the app restarts.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace LanmeTor;

public class Form1 : Form {
    public Microsoft.Web.WebView2.WinForms.WebView2 _webView;
    private System.ComponentModel.IContainer components;
    private Label label1;
    private ProgressBar progressBar1;
    private Button button1;

    public Form1() {
        // Controls must exist before SetProgressBarVisible. InitializeForm then resizes to
        // 1340x800, replacing the designer's 800x450. InitializeWebView must precede
        // InitializeWebViewAsync, which uses _webView.
        InitializeComponent();
        SetProgressBarVisible(false);
        // 在构造函数中调用InitializeWebView
        InitializeForm();
        InitializeWebView();
        InitializeWebViewAsync();
    }
    private void InitializeForm() {
        this.Size = new System.Drawing.Size(1340, 800);
        this.StartPosition = FormStartPosition.CenterScreen; // 让窗口在屏幕中央显示
        this.FormBorderStyle = FormBorderStyle.None; // 去掉窗口标题栏
        this.MinimizeBox = false; // 禁止窗口最小化
        this.MaximizeBox = false; // 禁止窗口最大化
        this.ControlBox = true; // 显示窗口的控制按钮
        this.ShowIcon = false; // 不显示窗口图标
        this.BackgroundImage = lanmetor.Properties.Resources.bg; //设置背景图片
        this.BackgroundImageLayout = ImageLayout.Stretch;
        BackColor = System.Drawing.Color.Gray;
        // Gray equals the TransparencyKey, so gray areas become transparent and only the
        // background image and controls show.
        TransparencyKey = System.Drawing.Color.Gray;
    }

    private async void InitializeWebView() {
        // 创建并配置WebView2控件
        _webView = new Microsoft.Web.WebView2.WinForms.WebView2();
        _webView.Dock = DockStyle.None;
        // A 760 x 443 view placed at x 487 ((800-6)/2+85+5) and y 225.
        _webView.Size = new System.Drawing.Size(300*2+160, 443);
        _webView.Location = new System.Drawing.Point((800-6)/2+85+5, 225);
        // 将WebView2添加到窗体控件中
        this.Controls.Add(_webView);
    }

    private async void InitializeWebViewAsync() {
        try {
            var url = ConfigurationManager.AppSettings["SignInUrl"];
            CoreWebView2Environment cwe = await CoreWebView2Environment.CreateAsync();
            await _webView.EnsureCoreWebView2Async(cwe);
            // 添加请求过滤器
            _webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // 注册事件处理器
            _webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            _webView.CoreWebView2.Navigate(url);
        } catch (WebView2RuntimeNotFoundException) {
            // Runs the installer from the startup folder, waits on a thread-pool thread so the UI
            // thread is not blocked, then restarts.
            string path = Application.StartupPath + "/MicrosoftEdgeWebview2Setup.exe";
            Process process = new Process();
            process.StartInfo.FileName = path;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            if (!process.Start()) {
                MessageBox.Show("安装失败");
                Application.Exit();
                return;
            }
            process.StartInfo.UseShellExecute = true;
            await Task.Run(() =>
            {
                process.WaitForExit();
            });
            Application.Restart();
            return;
        }
    }


    private void CoreWebView2_WebResourceRequested(Object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The request stays paused until deferral.Complete is called.
        CoreWebView2Deferral deferral = e.GetDeferral();
        bool bComplete = true;
        try
        {
            // 获取请求的URI
            string requestUri = e.Request.Uri;
            // A substring test for the LoginCheckUrl setting followed by "?code=".
            if (requestUri.Contains(ConfigurationManager.AppSettings["LoginCheckUrl"] + "?code="))
            {
                // For this request the deferral is left open, even on error, so the view's own
                // load stays pending while the same URI is fetched here.
                bComplete = false;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(e.Request.Uri);
                httpWebRequest.Method = "GET";
                using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
                TokenInfo tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(streamReader.ReadToEnd());
                // A non-zero Code shows the server's Msg and closes the form.
                if (tokenInfo.Code != 0)
                {
                    MessageBox.Show(tokenInfo.Msg);
                    Close();
                    return;
                }

                GetUserInfo(tokenInfo.AccessToken);
            }
        }
        catch (Exception ex)
        {
            // Also catches what GetUserInfo rethrows, including errors from DownLoad.Start, so
            // such errors show two messages.
            MessageBox.Show("处理请求时出错: " + ex.Message);
        }
        finally
        {
            // Complete the deferral so the on-going navigation can continue
            if (bComplete)
                deferral.Complete();
        }
    }

    private void GetUserInfo(string token)
    {
        try
        {
            HttpWebRequest httpWebRequest =
                (HttpWebRequest)WebRequest.Create(
                    $"{ConfigurationManager.AppSettings["UserInfoUrl"]}?accessToken={token}");
            httpWebRequest.Method = "GET";
            using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
            // Three rejections: a non-zero code with no message of its own, fcm set, or cardState
            // 0. Any of them, or an empty userId, shows the userId message and closes.
            bool bError = false;
            UserInfo userInfo = JsonConvert.DeserializeObject<UserInfo>(streamReader.ReadToEnd());
            if (userInfo.code != 0)
            {
                bError = true;
            }
            else
            {
                if (userInfo.fcm)
                {
                    bError = true;
                    MessageBox.Show("未成年或者身份信息不完善");
                }
                else if (userInfo.cardState == 0)
                {
                    bError = true;
                    MessageBox.Show("未实名认证");
                }
            }

            if (bError || string.IsNullOrEmpty(userInfo.userId))
            {
                MessageBox.Show("userId is Null");
                Close();
                return;
            }
            StartDownload(userInfo.userId);
        }
        catch (Exception ex)
        {
            MessageBox.Show("获取用户信息出错：" + ex.Message); // 添加错误处理
            // Rethrown to the request handler's catch.
            throw;
        }
    }


    /// <summary>
    /// 开始下载
    /// </summary>
    /// <param name="userId"></param>
    private void StartDownload(string userId)
    {
        if (string.IsNullOrEmpty(userId)) {
            Close();
            return;
        }
        DownLoad downLoad = new DownLoad(userId, this);
        downLoad.Start();
    }


    public void UpdateProgressBarCurValue(int value) {
        progressBar1.Value = value;
        // Example: Maximum 512,000 and value 256,000 give "50.00". The value must lie within
        // 0..Maximum, or ProgressBar throws ArgumentOutOfRangeException.
        label1.Text = "正在下载资源：" + $"{(float)value / progressBar1.Maximum * 100f:F}" + "%";
    }
    public void UpdateProgressBarMaximum(long value) {
        // Cast to int. Kilobyte units keep totals up to 2,147,483,647 KB, about 2 TB, in range.
        progressBar1.Maximum = (int)value;
    }
    public void SetProgressBarVisible(bool isVisible) {
        progressBar1.Visible = isVisible;
        label1.Visible = isVisible;
    }

    private void button1_Click(object sender, EventArgs e) {
        Application.Restart();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout; InitializeForm later overrides the form size.
    /// </summary>
    private void InitializeComponent() {
        label1 = new Label();
        progressBar1 = new ProgressBar();
        button1 = new Button();
        this.SuspendLayout();
        // label1
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(800, 450);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(77, 12);
        label1.TabIndex = 0;
        label1.Text = "正在下载资源";
        // progressBar1
        progressBar1.Location = new System.Drawing.Point(750, 400);
        progressBar1.Name = "progressBar1";
        progressBar1.Size = new System.Drawing.Size(227, 23);
        progressBar1.TabIndex = 1;
        // button1
        button1.Click += button1_Click;
        // Form1
        this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(800, 450);
        this.Controls.Add(button1);
        this.Controls.Add(progressBar1);
        this.Controls.Add(label1);
        this.Name = "Form1";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
