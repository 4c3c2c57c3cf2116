// Stand-in for Google's speech API v1 recognize (http://www.google.com/speech-api/v1/recognize),
// which can't be reached. The program reaches it through the ordinary proxy setting,
// http_proxy=http://127.0.0.1:8088, so its request arrives here with the full google URL.
// It recognizes for real: sox turns the posted FLAC into a WAV and pocketsphinx (en-us) listens to it.
using System;

namespace SpeechApi
{
    class SpeechApi
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8088";
            System.Net.HttpListener listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            System.Console.WriteLine("Speech API stand-in on port " + port);

            while (true)
            {
                System.Net.HttpListenerContext ctx = listener.GetContext();
                string answer = "";
                ctx.Response.StatusCode = Recognize(ctx.Request, ref answer);
                System.Console.WriteLine(ctx.Response.StatusCode + " " + answer);
                ctx.Response.Close(System.Text.Encoding.UTF8.GetBytes(answer), false);
            }
        }

        static int Recognize(System.Net.HttpListenerRequest request, ref string answer)
        {
            // Any lang not starting with "en" gets 400 here, while the real service accepts many
            // other languages.
            if (!(request.QueryString["lang"] ?? "").ToLower().StartsWith("en"))
                return 400;

            string name = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString());
            try
            {
                using (System.IO.FileStream flac = System.IO.File.Create(name + ".flac"))
                    request.InputStream.CopyTo(flac);

                string heard = "";
                if (Run("sox", ref heard, "-t", "flac", name + ".flac", "-r", "16000", "-c", "1", "-b", "16", name + ".wav") != 0)
                    return 400;
                if (Run("pocketsphinx_continuous", ref heard, "-infile", name + ".wav", "-time", "yes", "-logfn", "/dev/null") != 0)
                    return 500;

                // Each heard word comes as "word start end probability"; <s>, </s>, <sil> and [fillers] are left out.
                System.Collections.Generic.List<string> words = new System.Collections.Generic.List<string>();
                double sum = 0, probability;
                foreach (string line in heard.Split('\n'))
                {
                    string[] w = line.Trim().Split(' ');
                    if (w.Length == 4 && !w[0].StartsWith("<") && !w[0].StartsWith("[")
                        && double.TryParse(w[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out probability))
                    {
                        words.Add(w[0].Split('(')[0]);
                        sum += probability;
                    }
                }

                string id = System.Guid.NewGuid().ToString() + "-1";
                if (words.Count == 0)
                {
                    answer = "{\"status\":5,\"id\":\"" + id + "\",\"hypotheses\":[]}";
                }
                else
                {
                    // Confidence here is the mean of pocketsphinx's word probabilities rounded to
                    // two places, e.g. 0.8 and 0.95 give 0.88, not the real service's own score.
                    answer = "{\"status\":0,\"id\":\"" + id + "\",\"hypotheses\":[{\"utterance\":\"" + String.Join(" ", words) + "\",\"confidence\":"
                        + Math.Round(sum / words.Count, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + "}]}";
                }
                return 200;
            }
            finally
            {
                System.IO.File.Delete(name + ".flac");
                System.IO.File.Delete(name + ".wav");
            }
        }

        static int Run(string program, ref string output, params string[] arguments)
        {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(program, arguments);
            start.RedirectStandardOutput = true;
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(start);
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
