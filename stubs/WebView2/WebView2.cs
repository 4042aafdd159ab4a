// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms): a plain control that shows
// the text of the page it loaded, for machines without Edge's WebView2 runtime.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
        await Task.Yield();
        CoreWebView2 = new CoreWebView2(this);
    }

    protected override void OnPaint(PaintEventArgs e) {
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
    }
}
