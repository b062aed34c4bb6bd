// Part of the stand-in host: the phone's web view behind a Forms WebView, on AngleSharp with
// AngleSharp.Js. Not a browser: it loads pages, submits forms, runs scripts and raises Navigating
// and Navigated, one page and one script at a time.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Scripting;
using System.Text.Encodings.Web;
using System.Text.Json;
using Xamarin.Forms;

namespace CarInfo.Host
{
    public sealed class WebViewEngine : IWebViewDelegate
    {
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly WebView _view;
        readonly IBrowsingContext _context;
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        int _pending;
        IDocument _document;

        public WebViewEngine(WebView view)
        {
            _view = view;
            var config = Configuration.Default
                .WithDefaultLoader(new LoaderOptions { IsNavigationDisabled = false })
                .WithJs()
                .Without<INavigationHandler>()
                .With<INavigationHandler>(context => new NavigationHandler(this));
            _context = BrowsingContext.New(config);

            var controller = (IWebViewController)view;
            controller.EvaluateJavaScriptRequested += EvaluateAsync;
            controller.ReloadRequested += (s, e) => Load();
            view.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                {
                    Load();
                }
            };
            Load();
        }

        public bool IsIdle => Volatile.Read(ref _pending) == 0;

        void Load() => _view.Source?.Load(this);

        public void LoadUrl(string url) => Navigate(url, () => Fetch(DocumentRequest.Get(Url.Create(url))));

        /// <summary>
        /// HTML with no base URL raises neither Navigating nor Navigated, as on Android, where it
        /// loads under file:///android_asset/.
        /// </summary>
        public void LoadHtml(string html, string baseUrl) => Navigate(baseUrl, () => _context.OpenAsync(response => response.Content(html)));

        async Task<IDocument> Fetch(DocumentRequest request)
        {
            var response = await _context.GetService<IDocumentLoader>().FetchAsync(request).Task;
            return await _context.OpenAsync(response, CancellationToken.None);
        }

        /// <summary>
        /// Navigating is raised at once, so scripts that its handlers ask for still run on the
        /// current page; the load waits its turn behind them. With no url, neither event is raised.
        /// </summary>
        void Navigate(string url, Func<Task<IDocument>> open)
        {
            var controller = (IWebViewController)_view;
            if (url != null)
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, _view.Source, url);
                controller.SendNavigating(navigating);
                if (navigating.Cancel)
                {
                    return;
                }
            }
            _ = Enqueue(async () =>
            {
                var result = WebNavigationResult.Success;
                try
                {
                    var document = await open();
                    _document = document;
                    if (document.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        result = WebNavigationResult.Failure;
                    }
                }
                catch (Exception)
                {
                    result = WebNavigationResult.Failure;
                }
                if (url != null)
                {
                    controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, _view.Source, url, result));
                }
                return (string)null;
            });
        }

        /// <summary>
        /// Runs after the caller has gone on, as the phone's web view answers in a later callback.
        /// </summary>
        async Task<T> Enqueue<T>(Func<Task<T>> action)
        {
            Interlocked.Increment(ref _pending);
            try
            {
                await Task.Yield();
                await _gate.WaitAsync();
                try
                {
                    return await action();
                }
                finally
                {
                    _gate.Release();
                }
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        }

        /// <summary>
        /// Answers as Android's web view does: the JSON text of the completion value, with "&lt;"
        /// as \u003C; "null" for undefined, null or a script error.
        /// </summary>
        string Evaluate(string script)
        {
            if (_document == null)
            {
                return "null";
            }
            try
            {
                var value = _context.GetService<JsScriptingService>().EvaluateScript(_document, script);
                var json = value is string || value is bool || value is double ? JsonSerializer.Serialize(value, JsonOptions) : value == null ? "null" : "{}";
                return json.Replace("<", "\\u003C");
            }
            catch (Exception)
            {
                return "null";
            }
        }

        /// <summary>
        /// Runs the script in its turn, for the app and for the user's own touch on the page.
        /// </summary>
        public Task<string> EvaluateAsync(string script) => Enqueue(() => Task.FromResult(Evaluate(script)));

        public string Describe()
        {
            var text = new StringBuilder();
            var document = _document;
            if (document == null)
            {
                return "";
            }
            text.AppendLine($"  web view: {document.Url}");
            var body = string.Join(" ", (document.Body?.TextContent ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (body.Length > 0)
            {
                text.AppendLine($"  | {body}");
            }
            foreach (var field in document.QuerySelectorAll("input, select, textarea, button"))
            {
                var name = field.Id ?? field.GetAttribute("name");
                switch (field)
                {
                    case IHtmlInputElement input when input.Type == "submit" || input.Type == "button":
                        text.AppendLine($"  | [button {name}: {input.Value}]");
                        break;
                    case IHtmlInputElement input when input.Type == "checkbox" || input.Type == "radio":
                        text.AppendLine($"  | {input.Type} {name} = {input.Value} {(input.IsChecked ? "(checked)" : "(not checked)")}");
                        break;
                    case IHtmlInputElement input:
                        text.AppendLine($"  | {input.Type} {name} = {input.Value}");
                        break;
                    case IHtmlButtonElement button:
                        text.AppendLine($"  | [button {name}: {button.TextContent.Trim()}]");
                        break;
                    case IHtmlSelectElement select:
                        text.AppendLine($"  | select {name} = {select.Value}");
                        break;
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Form submissions and link navigations that scripts start.
        /// </summary>
        class NavigationHandler : INavigationHandler
        {
            readonly WebViewEngine _engine;

            public NavigationHandler(WebViewEngine engine)
            {
                _engine = engine;
            }

            public bool SupportsProtocol(string protocol) => protocol == "http" || protocol == "https";

            public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken cancel)
            {
                _engine.Navigate(request.Target.Href, () => _engine.Fetch(request));
                return Task.FromResult(_engine._document);
            }
        }
    }
}
