/*
 * Tests for the transcription program, which pose as Google's speech service by listening on a
 * free local port and making it the default web proxy. Each test gets a fresh temporary working
 * folder holding a three-byte a.flac, with invariant culture set, and the folder is deleted
 * afterwards. The nested Speech listener records every request and replies from a scripted list.
 * The tests check the line appended to output.txt and the request sent, the usage printout, how
 * GetResults cuts the utterance out of the JSON, and how many requests are made for each kind of
 * answer.
 */
using System;
using Xunit;

namespace googleASR
{
    // The tests share the current folder and the default proxy, so they stay in one class and run one after another.
    public class GoogleASRTests : IDisposable
    {
        /// <summary>
        /// The utterance "hello world" is what the tests expect to find in output and results.
        /// </summary>
        const string Answer = "{\"status\":0,\"id\":\"x-1\",\"hypotheses\":[{\"utterance\":\"hello world\",\"confidence\":0.9}]}";

        string oldFolder = System.IO.Directory.GetCurrentDirectory();
        /// <summary>
        /// Field initializers run again for each test, since xUnit makes a new instance per test,
        /// so every test gets its own empty folder.
        /// </summary>
        string folder = System.IO.Directory.CreateTempSubdirectory().FullName;

        public GoogleASRTests()
        {
            // Keeps decimal points as dots, so expected text like 0022.5 matches on any machine.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.IO.Directory.SetCurrentDirectory(folder);
            // These bytes are later compared with the posted request body.
            System.IO.File.WriteAllBytes("a.flac", new Byte[] { 1, 2, 3 });
        }

        public void Dispose()
        {
            // The old folder is restored first, so the temporary one is no longer the working
            // directory when it is deleted together with output.txt and a.flac.
            System.IO.Directory.SetCurrentDirectory(oldFolder);
            System.IO.Directory.Delete(folder, true);
        }

        // Plays Google's speech service as the proxy: the n-th request gets the n-th answer, the last one over again.
        class Speech : IDisposable
        {
            public System.Collections.Generic.List<(string Url, string ContentType, Byte[] Body)> Requests = new();
            System.Net.HttpListener listener = new System.Net.HttpListener();

            public Speech(params (int Status, string Body)[] answers)
            {
                // Binding to port 0 lets the system pick a free port, which is read and released
                // so HttpListener can take it.
                System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://*:" + port + "/");
                listener.Start();
                // The program's web requests go through this proxy, so RawUrl holds the full
                // google URL checked in the first test.
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:" + port);

                System.Threading.Tasks.Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        System.Net.HttpListenerContext ctx = listener.GetContext();
                        System.IO.MemoryStream body = new System.IO.MemoryStream();
                        ctx.Request.InputStream.CopyTo(body);
                        (int status, string text) = answers[Math.Min(Requests.Count, answers.Length - 1)];
                        Requests.Add((ctx.Request.HttpMethod + " " + ctx.Request.RawUrl, ctx.Request.ContentType, body.ToArray()));
                        ctx.Response.StatusCode = status;
                        ctx.Response.Close(System.Text.Encoding.UTF8.GetBytes(text), false);
                    }
                });
            }

            public void Dispose() { listener.Stop(); }
        }

        [Fact]
        public void TranscribeAppendsOneLine()
        {
            using (Speech speech = new Speech((200, Answer)))
            {
                // Arguments follow the usage text: file, language, initial, duration, cluster,
                // number, digit; 1.5 and 2.25 turn up as 000015~ and 0022.5.
                MainClass.Main(new string[] { "a.flac", "en-US", "1.5", "2.25", "c1", "3", "7" });

                Assert.Equal("000015~ 0022.5 c1 3 7 hello world\n", System.IO.File.ReadAllText("output.txt"));
                var request = Assert.Single(speech.Requests);
                Assert.StartsWith("POST http://www.google.com/speech-api/v1/recognize?", request.Url);
                Assert.Contains("lang=en-US", request.Url);
                Assert.Equal("audio/x-flac;rate=16000", request.ContentType);
                Assert.Equal(new Byte[] { 1, 2, 3 }, request.Body);
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsThemAndUsage()
        {
            System.IO.TextWriter oldOut = Console.Out;
            System.IO.StringWriter printed = new System.IO.StringWriter();
            Console.SetOut(printed);
            MainClass.Main(new string[] { "a.flac", "en-US" });
            Console.SetOut(oldOut);

            // Each argument is echoed on its own line before the usage, and carriage returns are
            // removed so the check holds under either newline style.
            Assert.Equal("a.flac\nen-US\nUsage: thisapp + input_flac_file + languageid + initial + duration + cluster + number + digit\n",
                printed.ToString().Replace("\r", ""));
            Assert.False(System.IO.File.Exists("output.txt"));
        }

        [Fact]
        public void GetResultsCutsTheUtterance()
        {
            // No constructor runs, so GetResults is tested without sending any request.
            GoogleASR asr = (GoogleASR)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(GoogleASR));

            Assert.Equal("hello world", asr.GetResults(Answer));
            Assert.Equal("", asr.GetResults("{\"status\":5,\"id\":\"x-1\",\"hypotheses\":[]}"));
            Assert.Equal("", asr.GetResults("{\"status\":5,\"id\":\"x-1\"}"));
        }

        [Fact]
        public void RequestLoopRetriesOnlyOnServerError()
        {
            // A 500 repeated every time gives up after nine requests with the error message, a tab
            // and the file name.
            Assert.Equal((9, "The remote server returned an error: (500) Internal Server Error.\ta.flac\r\n"), Ask((500, "")));
            Assert.Equal((2, "hello world"), Ask((500, ""), (200, Answer)));
            Assert.Equal((1, "The remote server returned an error: (400) Bad Request.\ta.flac\r\n"), Ask((400, "")));
            // A 200 whose body isn't JSON is not retried; the result names a.wav and carries the
            // body.
            Assert.Equal((1, "a.wav\tno json\r\n"), Ask((200, "no json")));

            // The proxy still points at this stopped listener's port, so the request fails and the
            // result ends with the file name.
            new Speech((200, Answer)).Dispose();
            Assert.EndsWith("\ta.flac\r\n", new GoogleASR("a.flac", "en-US", "1", "1", "c1", "1", "1").FinalResult);
        }

        (int, string) Ask(params (int, string)[] answers)
        {
            using (Speech speech = new Speech(answers))
            {
                string result = new GoogleASR("a.flac", "en-US", "1", "1", "c1", "1", "1").FinalResult;
                // The constructor returns only after all requests, so the count is final here.
                return (speech.Requests.Count, result);
            }
        }
    }
}
