/*
 * Renders a log box fed by the injected DebuggingService. OnInitialized subscribes three handlers
 * to its MethodStart, MethodEnd and MethodWatch events, and Dispose removes them. Each handler
 * runs on the component's dispatcher, parses its newline-separated message, appends an HTML
 * snippet to a shared list capped at 512 entries, and calls StateHasChanged so BuildRenderTree
 * redraws every entry as a paragraph.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using GalveTec.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

// ReSharper disable ArrangeAttributes

// ReSharper disable ArrangeRedundantParentheses

// ReSharper disable AssignNullToNotNullAttribute

namespace GalveTec.Dashboard.Pages
{
    public class DebuggerBox : ComponentBase, IDisposable
    {
        /// <summary>
        /// Holds prebuilt HTML snippets, oldest first, so once the count passes 512 the box shows a
        /// rolling window of recent entries.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        [Inject]
        DebuggingService DebuggingService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "box");
            __builder.AddMarkupContent(2, "\r\n    ");
            __builder.AddMarkupContent(3, "<h3>Debugger</h3>\r\n    \r\n    ");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "debug-messages");
            __builder.AddMarkupContent(6, "\r\n");
            foreach (string s in _messages) {
                __builder.AddContent(7, "            ");
                __builder.OpenElement(8, "p");
                __builder.AddAttribute(9, "class", "debug-message");
                // Entries are emitted as raw markup, so the handlers HTML-encode the parsed text
                // pieces themselves and add only their own span wrappers around them.
                __builder.AddContent(10, (MarkupString)s);
                __builder.CloseElement();
                __builder.AddMarkupContent(11, " \r\n");
            }
            __builder.AddContent(12, "    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n");
            __builder.CloseElement();
        
        }

        protected override void OnInitialized()
        {
            DebuggingService.MethodStart += MethodStart;
            DebuggingService.MethodEnd   += MethodEnd;
            DebuggingService.MethodWatch += MethodWatch;
            base.OnInitialized();
        }

        private void MethodWatch(object sender, string message)
        {
            // InvokeAsync runs the list change and the re-render on the component's dispatcher
            // rather than on whatever thread raised the event.
            InvokeAsync(() =>
            {
                // Splits at the first newline only, so for "t\nx = a\nb" the shown text is "x =
                // a\nb"; a message with no newline adds nothing but still re-renders.
                var components = message.Split('\n', 2);
                if (components.Length == 2) {
                    var time = components[0];

                    AppendMessage($"&nbsp;&nbsp;<span class='method-watch'>{WebUtility.HtmlEncode(components[1])}</span>");
                }

                StateHasChanged();
            });
        }

        void MethodStart(object sender, string message)
        {
            InvokeAsync(() =>
            {
                var components = message.Split('\n', 3);
                if (components.Length == 3) {
                    var time    = components[0];
                    var start   = components[1];
                    var methods = components[2];

                    // The middle part's first two space-separated tokens are a dotted name and a
                    // method name: for "A.B.C Run" with a third part "x", the entry reads
                    // C.Run(x).
                    var methodComponents = start.Split(' ');
                    if (methodComponents.Length < 2) {
                        // Returning here skips StateHasChanged, so a malformed start message adds
                        // nothing and causes no redraw.
                        return;
                    }

                    var method = methodComponents[0];

                    var methodName = methodComponents[1];
                    var dotIndex   = method.LastIndexOf('.');
                    var className  = dotIndex != -1 ? method.Substring(dotIndex + 1) : method;

                    AppendMessage($"<span class='method-container'>{WebUtility.HtmlEncode(className)}.{WebUtility.HtmlEncode(methodName)}({WebUtility.HtmlEncode(methods)})</span>");
                }

                StateHasChanged();
            });
        }

        void MethodEnd(object sender, string message)
        {
            InvokeAsync(() =>
            {
                var time = message;

                // The empty entry renders as a blank paragraph that separates one call's output
                // from the next.
                AppendMessage("");
                StateHasChanged();
            });
        }

        void AppendMessage(string message)
        {
            _messages.Add(message);

            // One removal is enough because each call adds exactly one entry.
            if (_messages.Count > 512) {
                _messages.RemoveAt(0);
            }
        }

        public void Dispose()
        {
            DebuggingService.MethodStart -= MethodStart;
            DebuggingService.MethodEnd   -= MethodEnd;
            DebuggingService.MethodWatch -= MethodWatch;
        }
    }
}
