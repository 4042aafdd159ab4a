// Stand-in for the WebView2 browser's core (Microsoft.Web.WebView2.Core): raises WebResourceRequested for
// each request that matches a filter, then loads it with HttpWebRequest once no deferral holds it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public class CoreWebView2Environment {
    public static async Task<CoreWebView2Environment> CreateAsync() {
        await Task.Yield();
        return new CoreWebView2Environment();
    }
}

// What the real environment throws where no WebView2 runtime is installed; the stand-in never throws it.
public class WebView2RuntimeNotFoundException : Exception {
}

public class CoreWebView2 {
    private readonly WinForms.WebView2 view;
    private readonly List<Regex> filters = new();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    internal CoreWebView2(WinForms.WebView2 view) {
        this.view = view;
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
        filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
    }

    /// <summary>
    /// Unlike the real browser, which renders pages with their scripts and subresources, this stub
    /// only fetches the document, follows redirects itself, and raises WebResourceRequested for
    /// those URIs alone.
    /// </summary>
    public async void Navigate(string uri) {
        await Task.Yield();
        Request(uri);
    }

    private void Request(string uri) {
        var args = new CoreWebView2WebResourceRequestedEventArgs(uri);
        if (filters.Any(filter => filter.IsMatch(uri)))
            WebResourceRequested?.Invoke(this, args);
        if (args.Deferral == null)
            Load(uri);
        else
            args.Deferral.OnComplete(() => Load(uri));
    }

    private void Load(string uri) {
        string location, text;
        try {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            using var response = (HttpWebResponse)request.GetResponse();
            location = (int)response.StatusCode / 100 == 3 ? response.Headers["Location"] : null;
            using var reader = new StreamReader(response.GetResponseStream());
            text = reader.ReadToEnd();
        } catch (Exception e) {
            location = null;
            text = e.Message;
        }
        if (location != null) {
            Request(new Uri(new Uri(uri), location).ToString());
            return;
        }
        // The real control renders HTML or an error page, but the stub shows the raw body, or the
        // exception message, as plain text.
        view.Text = text;
        view.Invalidate();
    }
}

public class CoreWebView2WebResourceRequest {
    public string Uri { get; internal set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    internal CoreWebView2Deferral Deferral;

    internal CoreWebView2WebResourceRequestedEventArgs(string uri) {
        Request = new CoreWebView2WebResourceRequest { Uri = uri };
    }

    public CoreWebView2WebResourceRequest Request { get; }

    public CoreWebView2Deferral GetDeferral() {
        return Deferral ??= new CoreWebView2Deferral();
    }
}

public class CoreWebView2Deferral {
    private Action resume;
    private bool completed;

    internal void OnComplete(Action action) {
        resume = action;
        if (completed)
            action();
    }

    public void Complete() {
        completed = true;
        resume?.Invoke();
    }
}
