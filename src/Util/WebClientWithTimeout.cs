/*
 * Makes WebClient requests give up after Timeout milliseconds. The per-request timeout is set when
 * each request is created. The two async methods race the download against a delay and cancel it
 * when the delay finishes first.
 */
using System.Net;
using System.Threading.Tasks;
using System;

namespace Fine.Proxima.GuiTest.Util {
    class WebClientWithTimeout : WebClient {
        /// <summary>
        /// The default is always replaced by the constructor argument.
        /// </summary>
        public int Timeout { get; set; } = 10000;

        public WebClientWithTimeout (int timeout) {
            Timeout = timeout;
        }

        /// <summary>
        /// WebRequest.Timeout covers synchronous calls, and RunWithTimeout covers the async
        /// wrappers below.
        /// </summary>
        protected override WebRequest GetWebRequest (Uri uri) {
            var w = base.GetWebRequest (uri);
            w.Timeout = Timeout;
            return w;
        }

        /// <summary>
        /// These methods hide rather than override the base ones, so the timeout applies only when
        /// the call goes through this type.
        /// </summary>
        public new async Task<string> DownloadStringTaskAsync (Uri address) {
            return await RunWithTimeout (base.DownloadStringTaskAsync (address));
        }

        public new async Task<string> UploadStringTaskAsync (string address, string data) {
            return await RunWithTimeout (base.UploadStringTaskAsync (address, data));
        }

        async Task<T> RunWithTimeout<T> (Task<T> task) {
            if (task == await Task.WhenAny (task, Task.Delay (Timeout)))
                return await task;
            // Cancels the pending operation before reporting the timeout to the caller.
            CancelAsync ();
            throw new TimeoutException ();
        }
    }
}
