/*
 * Drives the debugger box without a browser. Broadcasts go straight into a DebuggingService
 * registered in the renderer's services, the DebuggerBox component is rendered through an
 * HtmlRenderer, and its HTML is split into message paragraphs for the assertions. xUnit builds a
 * new instance for each test, so each test gets its own service, renderer and box.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalveTec.Dashboard.Pages;
using GalveTec.Dashboard.Services;
using GalveTec.ServerClient;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GalveTec.Tests
{
    public class DashboardTests : IAsyncDisposable
    {
        readonly DebuggingService _service = new DebuggingService();
        readonly HtmlRenderer _renderer;
        /// <summary>
        /// Stays default until the first Messages call renders the box; later calls reuse it, so
        /// its HTML shows every broadcast sent since.
        /// </summary>
        HtmlRootComponent _box;

        public DashboardTests()
        {
            var services = new ServiceCollection().AddSingleton(_service).BuildServiceProvider();
            _renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        }

        void Send(byte contentType, string content, int group = 6) =>
            _service.OnBroadcast(null, new ParserEventArgs<(int GroupId, byte ContentType)> { Message = (group, contentType), Payload = content });

        async Task<string[]> Messages()
        {
            var html = await _renderer.Dispatcher.InvokeAsync(async () => {
                _box = _box.Equals(default(HtmlRootComponent)) ? await _renderer.RenderComponentAsync<DebuggerBox>() : _box;
                return _box.ToHtmlString();
            });
            // Splits on the paragraph opening tag, drops what comes before the first one, and cuts
            // each piece at its closing tag. For example, <div><p class="debug-message">a</p><p
            // class="debug-message"></p></div> gives "a" and "".
            return html.Split("<p class=\"debug-message\">").Skip(1).Select(p => p.Substring(0, p.IndexOf("</p>"))).ToArray();
        }

        public ValueTask DisposeAsync() => _renderer.DisposeAsync();

        [Fact]
        public async Task MethodWatchMessagesAppearInTheBoxHtmlEncoded()
        {
            // Renders the box first, so the broadcasts below reach a box that already exists.
            await Messages();
            Send(ContentTypes.Inspector.MethodWatchStart, "12:00:01\nShop.Cart<T> Add\n\"a\", 1");
            Send(ContentTypes.Inspector.MethodWatch, "12:00:01\ncount < 3");
            Send(ContentTypes.Inspector.MethodWatchEnd, "12:00:02");
            // Other groups and content types are left alone.
            Send(ContentTypes.Inspector.MethodWatch, "12:00:03\nnot shown", BroadcastGroups.General);
            Send(ContentTypes.Inspector.InstanceUpdate, "12:00:03\nnot shown");

            // The end message gives an empty paragraph, and the two ignored broadcasts add none.
            Assert.Equal(new[] {
                "<span class='method-container'>Cart&lt;T&gt;.Add(&quot;a&quot;, 1)</span>",
                "&nbsp;&nbsp;<span class='method-watch'>count &lt; 3</span>",
                "",
            }, await Messages());
        }

        [Fact]
        public async Task MalformedMessagesAddNothing()
        {
            await Messages();
            Send(ContentTypes.Inspector.MethodWatchStart, "12:00:01\nNoMethodName\nargs");
            Send(ContentTypes.Inspector.MethodWatchStart, "12:00:01\nType Method");
            Send(ContentTypes.Inspector.MethodWatch, "no newline");

            Assert.Empty(await Messages());
        }

        [Fact]
        public async Task TheBoxKeepsTheNewest512()
        {
            await Messages();
            for (var i = 0; i < 520; i++)
                Send(ContentTypes.Inspector.MethodWatch, "t\n" + i);

            // Of 520 messages the oldest 8 are dropped, so the first kept is 8 and the last is
            // 519.
            var messages = await Messages();
            Assert.Equal(512, messages.Length);
            Assert.Contains(">8<", messages[0]);
            Assert.Contains(">519<", messages[^1]);
        }
    }
}
