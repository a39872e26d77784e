/*
 * Shows a conversion item in a WebView2, which ConversionService later prints. AttachWebView must
 * come first, since the other public methods throw without a control. If a fixed WebView2 runtime
 * ships beside the app, both AttachWebView and EnsureInitializedAsync point the control at it and
 * at a per-user data folder; otherwise the default runtime is used. URLs and HTML files are
 * navigated to directly. Text, scripts, Markdown and images are wrapped in one generated HTML page
 * and loaded as a string.
 */
using System.IO;
using System.Net;
using System.Text;
using Markdig;
using Microsoft.Web.WebView2.Wpf;
using PDFify.Windows.Models;

namespace PDFify.Windows.Services;

public sealed class PreviewService
{
    // Pages made by NavigateToString may not load file:// URLs; local images are served under this host instead.
    private const string LocalFilesHost = "pdfify-local.example";

    private readonly MarkdownPipeline _markdownPipeline;
    private WebView2? _webView;

    public PreviewService()
    {
        _markdownPipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();
    }

    public void AttachWebView(WebView2 webView)
    {
        _webView = webView;
        // CreationProperties take effect only if set before the control creates its CoreWebView2,
        // so this must run before initialization.
        var runtimePath = RuntimeLocator.TryGetFixedRuntimePath();
        if (runtimePath != null)
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFify", "WebView2");

            _webView.CreationProperties = new CoreWebView2CreationProperties
            {
                BrowserExecutableFolder = runtimePath,
                UserDataFolder = userDataFolder
            };
        }
    }

    public async Task EnsureInitializedAsync()
    {
        if (_webView == null)
        {
            throw new InvalidOperationException("WebView2 is not attached.");
        }

        // Already initialized, whether here, by the control itself, or by ConversionService.
        if (_webView.CoreWebView2 != null)
        {
            return;
        }

        var runtimePath = RuntimeLocator.TryGetFixedRuntimePath();
        if (runtimePath != null)
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFify", "WebView2");
            // Builds the environment explicitly from the bundled runtime and the same data folder
            // that AttachWebView sets.
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(runtimePath, userDataFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            return;
        }

        await _webView.EnsureCoreWebView2Async();
    }

    public async Task RenderAsync(ConversionItem item)
    {
        if (_webView == null)
        {
            throw new InvalidOperationException("WebView2 is not attached.");
        }

        await EnsureInitializedAsync();

        if (item.InputType == InputType.Url)
        {
            // Navigate only starts loading; callers that need the finished page wait for
            // NavigationCompleted.
            _webView.CoreWebView2.Navigate(new Uri(item.FilePath).AbsoluteUri);
            return;
        }

        if (item.InputType == InputType.Image)
        {
            // Remaps the virtual host to this image's folder on every image render, so the page
            // can reference the file by name over https.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(LocalFilesHost, Path.GetDirectoryName(item.FilePath)!,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
            var html = BuildImageHtml(item.FilePath);
            _webView.NavigateToString(html);
            return;
        }

        if (item.InputType == InputType.Html)
        {
            _webView.CoreWebView2.Navigate(new Uri(item.FilePath).AbsoluteUri);
            return;
        }

        if (item.InputType == InputType.Text || item.InputType == InputType.Script)
        {
            // The whole file is read into memory and HTML-encoded, so markup in it shows as text.
            var text = File.ReadAllText(item.FilePath);
            var html = BuildTextHtml(text);
            _webView.NavigateToString(html);
            return;
        }

        if (item.InputType == InputType.Markdown)
        {
            var markdown = File.ReadAllText(item.FilePath);
            // Markdig output is inserted unescaped, so raw HTML in the Markdown is rendered.
            var htmlBody = Markdown.ToHtml(markdown, _markdownPipeline);
            var html = BuildHtmlShell(htmlBody, isMarkdown: true);
            _webView.NavigateToString(html);
            return;
        }

        // Word, Excel and Unknown items get a placeholder page, since they are exported through
        // Office instead.
        _webView.NavigateToString(BuildTextHtml("Preview not available for this type."));
    }

    private static string BuildImageHtml(string filePath)
    {
        var imageUri = new Uri($"https://{LocalFilesHost}/{Uri.EscapeDataString(Path.GetFileName(filePath))}");
        var body = $"<div class='image-wrap'><img src='{imageUri.AbsoluteUri}' alt='Image preview' /></div>";
        return BuildHtmlShell(body);
    }

    private static string BuildTextHtml(string text)
    {
        var escaped = WebUtility.HtmlEncode(text);
        var body = $"<pre class='code-block'>{escaped}</pre>";
        return BuildHtmlShell(body);
    }

    /// <summary>
    /// Wraps body in one page with shared styles; Markdown adds heading spacing and boxed code
    /// blocks.
    /// </summary>
    private static string BuildHtmlShell(string body, bool isMarkdown = false)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!DOCTYPE html>");
        builder.AppendLine("<html>");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset='utf-8'/>");
        builder.AppendLine("<style>");
        builder.AppendLine("body{font-family: 'Segoe UI', Arial, sans-serif; margin:24px; color:#0f172a;}");
        builder.AppendLine(".code-block{font-family:'Cascadia Mono',Consolas,monospace; font-size:14px; line-height:1.5; white-space:pre-wrap;}");
        builder.AppendLine(".image-wrap{display:flex; align-items:center; justify-content:center; min-height:60vh;}");
        builder.AppendLine("img{max-width:100%; height:auto; border-radius:12px; box-shadow:0 12px 30px rgba(15,23,42,0.12);}");
        if (isMarkdown)
        {
            builder.AppendLine("h1,h2,h3{margin-top:1.2em;}");
            builder.AppendLine("pre{background:#f8fafc; padding:12px; border-radius:10px; overflow:auto;}");
        }
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine(body);
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");
        return builder.ToString();
    }
}
