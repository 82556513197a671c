/*
 * Tests Update against a notice served from a free loopback port, where the serving thread answers
 * with the current notice text, records the user agent and counts the requests. Each test gets its
 * own registry subkey, deleted in Dispose, so stored enable, skip and news state starts out empty.
 * Test bodies run through OnUiThread on one shared STA thread, and PumpUntil keeps that thread's
 * messages moving while waiting. Tests find update windows by form name and buttons by control
 * name, and assert on the message box texts collected in boxes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using info.daldelin.Update;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    // The notice is served on 127.0.0.1 by an HttpListener. Each test runs on the UI thread below,
    // pumps messages while it waits, and closes every message box, keeping its text in boxes.
    public class UpdateTests : IDisposable {
        const string OFFER = "UPDATE\nVERSION 2.1.0.7\nURL http://127.0.0.1/app.zip\nNOTE Faster\nSIZE 100\n" +
                             "CHANGELOG\nCards move faster.\nENDCHANGELOG\nENDUPDATE\n";
        readonly string keyName = @"Software\info.daldelin.Update.Tests\" + Guid.NewGuid().ToString("N");
        readonly HttpListener listener = new HttpListener();
        readonly string url;
        readonly List<string> boxes = new List<string>();
        /// <summary>
        /// notice is written by the test thread and read by the serving thread.
        /// </summary>
        volatile string notice = "";
        volatile string userAgent;
        /// <summary>
        /// requests is incremented with Interlocked on the serving thread and read during PumpUntil
        /// on the UI thread.
        /// </summary>
        int requests;

        public UpdateTests() {
            url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() {
            listener.Close();
            // The false argument avoids an exception when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
        }

        static int FreePort() {
            // Binding port 0 lets the system pick an unused port, which is released again for the
            // listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Answers one request at a time, and requests rises only after the response is closed, so
        /// a count of n means n full answers were sent.
        /// </summary>
        void Serve() {
            try {
                while (true) {
                    HttpListenerContext context = listener.GetContext();
                    userAgent = context.Request.UserAgent;
                    byte[] body = Encoding.UTF8.GetBytes(notice);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    Interlocked.Increment(ref requests);
                }
            }
            catch (Exception) {
                // the listener was closed
            }
        }

        /// <summary>
        /// The defaults point at the local listener with no home page.
        /// </summary>
        Update NewUpdate(string noticeUrl = null, string homePage = null) {
            return new Update(new UpdateData {
                AppName = "TestApp", URL = noticeUrl ?? url, HomePage = homePage,
                RegistryKey = keyName, Version = 2, Revision = 0, Release = 5, Build = 0,
            });
        }

        // Mono's Windows Forms posts every synchronization context's work to the first thread that
        // used it, so all tests share one UI thread.
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static UpdateTests() {
            Thread thread = new Thread(() => {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Runs queued actions in order and blocks while the queue is empty.
                foreach (Action action in uiWork.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs body on the UI thread with a 50 ms timer closing message boxes, then closes every
        /// open form so the next test starts with none. An exception is caught there and thrown
        /// again here, wrapped, so xUnit reports it.
        /// </summary>
        void OnUiThread(Action body) {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim()) {
                uiWork.Add(() => {
                    using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 }) {
                        closer.Tick += (s, e) => CloseMessageBoxes();
                        closer.Start();
                        try {
                            body();
                        }
                        catch (Exception e) {
                            error = e;
                        }
                        // Copied first, because closing a form changes Application.OpenForms.
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) throw new Exception("on the UI thread", error);
        }

        // Mono's message box is a form that keeps its text in the field msgbox_text.
        void CloseMessageBoxes() {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) {
                // The text is kept before the box closes so tests can assert on it after the call.
                boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        }

        /// <summary>
        /// Runs DoEvents every 10 ms so timers and posted callbacks run on this thread, and fails
        /// after 10 seconds.
        /// </summary>
        static void PumpUntil(Func<bool> done) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Waits for the given number of downloads, then a little longer for what they would show.
        void PumpAfterRequests(int count) {
            PumpUntil(() => requests >= count);
            Stopwatch watch = Stopwatch.StartNew();
            // With count 0 the first wait passes at once, leaving only the 500 ms pause.
            PumpUntil(() => watch.ElapsedMilliseconds > 500);
        }

        /// <summary>
        /// Update windows are recognised by the form name UpdateForm.
        /// </summary>
        static Form[] Windows() => Application.OpenForms.Cast<Form>().Where(f => f.Name == "UpdateForm").ToArray();

        static Form WaitForWindow() {
            PumpUntil(() => Windows().Length == 1);
            return Windows()[0];
        }

        static void Click(Form form, string button) => ((Button)form.Controls[button]).PerformClick();

        [Fact]
        public void AutoCheckShowsUnseenNewsAndTheOfferWithItsChanges() {
            // This notice uses CRLF line endings where the other tests use LF.
            notice = "MOTD 3\r\nBig news\r\nENDMOTD\r\n" + OFFER.Replace("\n", "\r\n");
            OnUiThread(() => {
                Update update = NewUpdate();
                update.CheckUpdate(Update.Flags.Auto);
                Form form = WaitForWindow();
                // The user agent was recorded by Serve when the notice was fetched.
                Assert.Equal("info.daldelin.Update/1.0 (TestApp)", userAgent);
                Assert.Equal("Update - TestApp", form.Text);
                string text = form.Controls["rtfMessage"].Text;
                Assert.Contains("TestApp News", text);
                Assert.Contains("Big news", text);
                Assert.Contains("Version 2.1 (release 0, build 7) of TestApp is available.", text);
                Assert.Contains("Cards move faster.", text);
                Assert.True(form.Controls["btSkipUpdate"].Visible);

                // The second check closes the first window; news 3 is seen now.
                update.CheckUpdate(Update.Flags.Auto);
                // Waits for the second download and for one window that is not the first.
                PumpUntil(() => requests == 2 && Windows().Length == 1 && Windows()[0] != form);
                text = Windows()[0].Controls["rtfMessage"].Text;
                Assert.DoesNotContain("Big news", text);
                Assert.Contains("Version 2.1", text);

                // CleanUp is expected to close the window left open.
                update.CleanUp();
                Assert.Empty(Windows());
            });
            // An automatic check that finds an offer shows no message box.
            Assert.Empty(boxes);
        }

        [Fact]
        public void NothingNewSaysUpToDateOnlyWhenManual() {
            // The same version as the application, so there is nothing newer.
            notice = OFFER.Replace("2.1.0.7", "2.0.5.0");
            OnUiThread(() => {
                Update update = NewUpdate();
                update.CheckUpdate(Update.Flags.Auto);
                PumpAfterRequests(1);
                // An automatic check with nothing new stays silent.
                Assert.Empty(Windows());
                Assert.Empty(boxes);

                update.CheckUpdate(Update.Flags.Manual);
                PumpUntil(() => boxes.Count == 1);
                Assert.Equal("You are up-to-date.", boxes[0]);
                Assert.Empty(Windows());
            });
        }

        [Fact]
        public void DisabledAutoCheckDownloadsNothingButManualRuns() {
            notice = OFFER;
            OnUiThread(() => {
                Update update = NewUpdate();
                Assert.True(update.IsEnabled());
                update.Enable(false);
                // A new Update on the same key reads false, so Enable stored the switch.
                Assert.False(NewUpdate().IsEnabled());
                update.CheckUpdate(Update.Flags.Auto);
                PumpAfterRequests(0);
                // The disabled automatic check made no request at all.
                Assert.Equal(0, requests);

                update.CheckUpdate(Update.Flags.Manual);
                WaitForWindow();
                // The manual check still downloads once and shows the window.
                Assert.Equal(1, requests);
            });
        }

        [Fact]
        public void SkipHidesThatVersionButNotANewerOne() {
            notice = OFFER;
            OnUiThread(() => {
                Update update = NewUpdate();
                update.CheckUpdate(Update.Flags.Auto);
                Click(WaitForWindow(), "btSkipUpdate");
                Assert.Empty(Windows());

                update.CheckUpdate(Update.Flags.Auto);
                // The second check downloads but must not show the skipped version.
                PumpAfterRequests(2);
                Assert.Empty(Windows());

                // Build 8 is newer than the skipped build 7, so it is offered again.
                notice = OFFER.Replace("2.1.0.7", "2.1.0.8");
                update.CheckUpdate(Update.Flags.Auto);
                Form form = WaitForWindow();
                Assert.Contains("Version 2.1 (release 0, build 8)", form.Controls["rtfMessage"].Text);
                Click(form, "btClose");
                Assert.Empty(Windows());
            });
            Assert.Empty(boxes);
        }

        [Fact]
        public void DownloadErrorShowsTheErrorBox() {
            OnUiThread(() => {
                // A newly chosen free port has no listener, so the download fails.
                NewUpdate("http://127.0.0.1:" + FreePort() + "/").CheckUpdate(Update.Flags.Auto);
                PumpUntil(() => boxes.Count == 1);
                Assert.StartsWith("An error occurred while checking for new updates:", boxes[0]);
                Assert.Empty(Windows());
            });
        }

        // Mono cannot start a URL, so the home page here is a program that leaves a mark.
        [Fact]
        public void VisitWebSiteStartsTheHomePageAndCloses() {
            // The script takes its name from the Guid part of the key, making it unique per run.
            string script = Path.Combine(Path.GetTempPath(), keyName.Substring(keyName.LastIndexOf('\\') + 1) + ".sh");
            string mark = script + ".visited";
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + mark + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            notice = OFFER;
            try {
                OnUiThread(() => {
                    NewUpdate(homePage: script).CheckUpdate(Update.Flags.Auto);
                    Click(WaitForWindow(), "btVisitWebSite");
                    Assert.Empty(Windows());
                    // Waits until the script has created its mark file, which shows it was
                    // started.
                    PumpUntil(() => File.Exists(mark));
                });
            }
            finally {
                // Runs even when the test fails, so no script or mark is left behind.
                File.Delete(script);
                File.Delete(mark);
            }
        }
    }
}
