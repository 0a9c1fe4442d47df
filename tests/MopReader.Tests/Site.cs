/*
 * A loopback HTTP server installed as the default web proxy, so every WebRequest the app makes
 * arrives here with its absolute URL in the request line. It answers from Pages or with 404 and
 * logs each URL in Requests. Both collections are shared with the server thread and guarded by
 * locking Pages. The assembly attribute turns off parallel tests because this state, the app's
 * static view model and the isolated store are shared by all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using MopReader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MopReader.Tests
{
    /// <summary>
    /// A loopback web proxy that answers each absolute URL with the page a test put in Pages, or 404.
    /// </summary>
    public static class Site
    {
        /// <summary>
        /// Keys are absolute URLs with query, exactly as a proxy receives them.
        /// </summary>
        public static readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
        /// <summary>
        /// Every requested URL in arrival order; nothing here clears it, so tests count only URLs
        /// they alone request.
        /// </summary>
        public static readonly List<string> Requests = new List<string>();

        static Site()
        {
            // Port 0 lets the system pick a free port, read back when the proxy is set.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                // Connections are served one at a time; each reply closes its connection.
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        string url = reader.ReadLine().Split(' ')[1];
                        // Skips the headers up to the blank line; request bodies are not read.
                        while (reader.ReadLine() != "")
                        {
                        }
                        string page;
                        // Logging and lookup share Serve's lock, so a page registered before the
                        // request is always found.
                        lock (Pages)
                        {
                            Requests.Add(url);
                            Pages.TryGetValue(url, out page);
                        }
                        byte[] body = Encoding.UTF8.GetBytes(page ?? "");
                        // Content-Length counts UTF-8 bytes, not characters; a Chinese character
                        // takes three bytes, so "热" alone gives a length of 3.
                        byte[] head = Encoding.ASCII.GetBytes((page == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                            + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head);
                        stream.Write(body);
                    }
                }
            }) { IsBackground = true }.Start();
            // The proxy is set only after the listener starts, so its port is known.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        public static void Serve(string url, string page)
        {
            // Serving a URL again replaces its page, which lets a test change a board's answer
            // between refreshes.
            lock (Pages)
                Pages[url] = page;
        }

        public static string LastRequest
        {
            get
            {
                // Null before any request.
                lock (Pages)
                    return Requests.Count == 0 ? null : Requests[Requests.Count - 1];
            }
        }

        /// <summary>
        /// Runs the action on the UI thread, then waits until the app is idle.
        /// </summary>
        public static void OnUI(Action action)
        {
            Deployment.Current.Dispatcher.Post(action);
            // Tests assert right after OnUI returns, so it waits until the dispatcher is idle.
            Deployment.Current.Dispatcher.WaitIdle();
        }

        /// <summary>
        /// A new process as far as the app can tell: no view model yet, and nothing saved in the isolated store.
        /// </summary>
        public static void Reset(bool keepStore = false)
        {
            // Clears App's private static viewModel field by reflection, so the earlier instance
            // is gone.
            typeof(App).GetField("viewModel", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Restart tests keep the saved files so the next start or activation has something to
            // load.
            if (keepStore)
                return;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Deletes every file in the store's root.
                foreach (string file in store.GetFileNames())
                    store.DeleteFile(file);
            }
        }
    }
}
