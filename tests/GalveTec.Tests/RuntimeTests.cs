/*
 * Exercises runtime pieces on their own and then end to end. The unit cases run an UpdatedMethod
 * over several instances, start a DynamicStateMachine through an async builder, look names up
 * through nested Scope levels, and bind a method to a delegate type with DelayedTyping. The last
 * test starts a RelayServer on a free loopback port and joins a LiveServerClient. It then checks
 * that an update raised by the inspector passed to GalveTecRuntime.Start reaches that client with
 * the inspector group, the instance-update type and the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalveTec.DevServer;
using GalveTec.Runtime;
using GalveTec.ServerClient;
using Xunit;

namespace GalveTec.Tests
{
    public class RuntimeTests
    {
        class Counter { public int N; }

        [Fact]
        public void UpdatedMethodRunsOnEveryInstance()
        {
            var instances = new[] { new Counter { N = 1 }, new Counter { N = 2 }, new Counter { N = 3 } };
            // The fourth argument yields a value per instance and the fifth changes the instance;
            // both run over the instances array in order.
            var method = new UpdatedMethod(typeof(Counter), null, "Bump ", o => ((Counter)o).N * 10, o => ((Counter)o).N++, instances);

            // ExecuteVoid runs the action on each instance, so N goes from 1,2,3 to 2,3,4.
            method.ExecuteVoid();
            Assert.Equal(new[] { 2, 3, 4 }, Array.ConvertAll(instances, c => c.N));

            var results = new List<int>();
            // Runs after the bump, so the func sees 2,3,4 and the callback receives 20,30,40.
            method.ExecuteWithResult<Counter, int>((c, r) => results.Add(r));
            Assert.Equal(new[] { 20, 30, 40 }, results);
        }

        [Fact]
        public async Task DynamicStateMachineRunsItsActionWhenTheBuilderStartsIt()
        {
            var builder = AsyncTaskMethodBuilder<int>.Create();
            // The lambda captures the builder variable itself, so SetResult completes the same
            // builder whose Task is awaited.
            var stateMachine = new DynamicStateMachine(() => builder.SetResult(42));
            // Start calls MoveNext at once on this thread, which runs the action and sets the
            // result.
            builder.Start(ref stateMachine);
            Assert.Equal(42, await builder.Task);
        }

        [Fact]
        public void ScopeLooksUpFromInnerToOuter()
        {
            var root = Scope.Init;
            root.AddElement("x", "outer");
            var inner = root.AppendScope();
            inner.AddElement("x", 1);
            // scopesToSkip: 1 stores y one level out, in root, which is why root can find it.
            inner.AddElement("y", "shared", scopesToSkip: 1);

            Assert.Equal(1, inner.GetObject("x"));
            Assert.Equal("outer", root.GetObject("x"));
            // A match of the wrong type goes on to the outer scope.
            Assert.Equal("outer", inner.GetObject<string>("x"));
            Assert.Equal("shared", root.GetObject("y"));
            // y holds a string, so the lookup typed as int fails.
            Assert.False(inner.TryGetObject<int>("y", out _));
            // A missing name gives null here, while GetObject throws.
            Assert.Null(inner.GetTopmostObject<string>("z"));
            Assert.Throws<KeyNotFoundException>(() => inner.GetObject("z"));
        }

        [Fact]
        public void DelayedTypingBindsAStaticMethodToTheGivenDelegateType()
        {
            // ApplyType turns the stored Math.Abs MethodInfo into an expression of the delegate
            // type; invoking it with -3 gives 3.
            var abs = new DelayedTyping(typeof(Math).GetMethod(nameof(Math.Abs), new[] { typeof(int) })).ApplyType(typeof(Func<int, int>));
            Assert.Equal(typeof(Func<int, int>), abs.Type);
            Assert.Equal(3, Expression.Lambda<Func<int>>(Expression.Invoke(abs, Expression.Constant(-3))).Compile()());
            // When given something other than a method, ApplyType throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => new DelayedTyping("not a method").ApplyType(typeof(Action)));
        }

        class OneUpdateInspector : IGalveTecInspector
        {
            public event EventHandler<string> SerializedInstanceUpdate;
            /// <summary>
            /// Raises one update with a fixed payload when started, so the test has a single known
            /// message to wait for.
            /// </summary>
            public void StartInspector() => SerializedInstanceUpdate?.Invoke(this, "<Instance Key=\"a\" />");
        }

        [Fact]
        public async Task InspectorUpdateReachesAnotherClientThroughTheServer()
        {
            // Port 0 lets the OS pick a free port, which is read back from server.Port.
            var server = new RelayServer(IPAddress.Loopback, 0);
            // RunContinuationsAsynchronously keeps the awaiting test code from running on the
            // thread that calls TrySetResult.
            var relayed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.Relayed = (group, type, content) => relayed.TrySetResult(content);
            var received = new TaskCompletionSource<ParserEventArgs<(int GroupId, byte ContentType)>>(TaskCreationOptions.RunContinuationsAsynchronously);

            using var receiver = new LiveServerClient("127.0.0.1", server.Port);
            receiver.BroadcastReceived += (sender, e) => received.TrySetResult(e);
            // Once its own broadcast is relayed, the server holds the receiver.
            receiver.SendBroadcast("ping", ContentTypes.General.Ping, BroadcastGroups.General);
            // The timeout turns a lost message into a test failure instead of a hang.
            await relayed.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // The update the inspector raises on start must reach the receiver through the same
            // server.
            using var app = GalveTecRuntime.Start(new OneUpdateInspector(), "127.0.0.1", server.Port);

            var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The message carries the group and content type as a tuple, and the payload is the
            // inspector's XML unchanged.
            Assert.Equal((BroadcastGroups.Inspector, ContentTypes.Inspector.InstanceUpdate), message.Message);
            Assert.Equal("<Instance Key=\"a\" />", message.Payload);
        }
    }
}
