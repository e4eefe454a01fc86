using System;
using GalveTec.ServerClient;

namespace GalveTec.Dashboard.Services {
    /// <summary>
    /// Hands the app's method-watch broadcasts on to the debugger box; other groups and content
    /// types are left alone.
    /// </summary>
    public class DebuggingService {
        public event EventHandler<string> MethodStart;
        public event EventHandler<string> MethodWatch;
        public event EventHandler<string> MethodEnd;

        public void OnBroadcast(object sender, ParserEventArgs<(int GroupId, byte ContentType)> e) {
            if (e.Message.GroupId != BroadcastGroups.Inspector)
                return;

            var content = (string)e.Payload;
            if (e.Message.ContentType == ContentTypes.Inspector.MethodWatchStart)
                MethodStart?.Invoke(this, content);
            else if (e.Message.ContentType == ContentTypes.Inspector.MethodWatch)
                MethodWatch?.Invoke(this, content);
            else if (e.Message.ContentType == ContentTypes.Inspector.MethodWatchEnd)
                MethodEnd?.Invoke(this, content);
        }
    }
}
