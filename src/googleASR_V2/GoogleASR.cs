/*
 * Posts a FLAC audio file to the Google speech recognition endpoint and stores a text line derived
 * from the reply in FinalResult. The constructor does all the work. It sends the request, reads
 * the body and passes the part from the first brace onward to GetResults, which cuts out the text
 * between the utterance and confidence keys. Web failures are turned into an error line instead.
 * Only an HTTP 500 reply makes the constructor send the request again.
 */
using System;
using System.Linq;
using System.Net;

namespace googleASR
{
    class GoogleASR
    {
        /// <summary>
        /// Set only after a reply has been read, to the input path with ".flac" replaced by ".wav"
        /// (for example "a.flac" becomes "a.wav"). It starts the result line when the reply has no
        /// brace.
        /// </summary>
        public string WavFilename;

        String result_only;
        public String ResultOnly
        {
            get { return result_only; }
            set { result_only = value; }
        }

        String final_result;
        public String FinalResult
        {
            get { return final_result; }
            set { final_result = value; }
        }

        /// <summary>
        /// Returns the utterance text. It returns "" when there is no "hypotheses" key or when
        /// "utterance" does not come before "confidence". If the cut throws, it returns the
        /// exception message, a tab and the input.
        /// </summary>
        public string GetResults(string input) {

            string result = "";
            try
            {
                if (input.Contains("hypotheses"))
                {
                    string hypo = input.Substring(input.IndexOf("hypotheses"));
                    int start_idx = hypo.IndexOf("utterance");
                    int end_idx = hypo.IndexOf("confidence");

                    // For utterance":"hello","confidence, the start skips the 12 characters of
                    // utterance":" and the length also drops the 3 characters of ",". Here
                    // confidence sits 20 characters past start_idx, so the length is 20 - 15 = 5,
                    // which gives hello.
                    if (end_idx > start_idx)
                        return hypo.Substring(start_idx + 12, end_idx - start_idx - 15);
                }
                else
                    return "";
            }
            catch(Exception ex)
            {
                result += ex.Message + "\t" + input + "\r\n";
            }

            return result;
        }


        public GoogleASR(string flacFilename, string language, string initial, string duration, string cluster, string number, string digit)
        {
            // status 1 tells the loop to send again, and count tallies server errors across tries.
            int status = 0;
            int count = 0;

            do
            {
                #region Web Session
                System.Net.WebRequest myReq = System.Net.WebRequest.Create("http://www.google.com/speech-api/v1/recognize?xjerr=1&client=chromium&lang=" + language + "&maxresults=1");

                // Reset on each pass so that only a new server error can cause another try.
                status = 0;

                myReq.Method = "POST";
                ((System.Net.HttpWebRequest)myReq).UserAgent = "Mozilla/5.0 (compatible; MSIE 5.01; Windows NT 5.0)";
                // The body is the raw file bytes, declared as FLAC sampled at 16000 Hz.
                myReq.ContentType = "audio/x-flac;rate=16000";

                try
                {
                    System.IO.Stream oStrm = myReq.GetRequestStream();

                    Byte[] byteArr = System.IO.File.ReadAllBytes(flacFilename);
                    oStrm.Write(byteArr, 0, byteArr.Length);
                    oStrm.Close();

                    System.Net.WebResponse rsp = myReq.GetResponse();
                    System.Console.WriteLine(((System.Net.HttpWebResponse)rsp).StatusDescription);

                    oStrm = rsp.GetResponseStream();

                    System.IO.StreamReader SR = new System.IO.StreamReader(oStrm);
                    string rtn = SR.ReadToEnd();
                    System.Console.WriteLine(rtn);

                    WavFilename = flacFilename.Replace(".flac", ".wav");

                    // Only the text from the first brace onward is parsed. A reply with no brace
                    // is stored whole after the .wav name.
                    if (rtn.Contains("{"))
                    {
                        FinalResult = GetResults(rtn.Substring(rtn.IndexOf('{')));
                    }
                    else
                    {
                        FinalResult = WavFilename + "\t" + rtn + "\r\n";
                    }

                    SR.Close();
                    oStrm.Close();
                    rsp.Close();
                }
                #endregion
                #region Web Exception
                catch (System.Net.WebException webEx)
                {
                    // Each web failure leaves this message-and-filename line, unless a later retry
                    // succeeds and overwrites it.
                    FinalResult = webEx.Message + "\t" + flacFilename + "\r\n";

                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            break;
                        case WebExceptionStatus.ReceiveFailure:
                            break;
                        case WebExceptionStatus.Timeout:
                            break;
                        case WebExceptionStatus.ConnectionClosed:
                            break;
                        case WebExceptionStatus.ProtocolError:
                            HttpWebResponse httpResponse = (HttpWebResponse)webEx.Response;
                            System.IO.StreamReader SR = new System.IO.StreamReader(httpResponse.GetResponseStream());
                            string rtn = SR.ReadToEnd();

                            switch (httpResponse.StatusCode)
                            {
                                case System.Net.HttpStatusCode.BadRequest:
                                    break;
                                case System.Net.HttpStatusCode.InternalServerError:
                                    // Only a 500 reply retries. When count reaches 9 the loop
                                    // stops, so at most nine requests are sent.
                                    status = 1;
                                    count++;

                                    if (count > 8) { status = 0; count = 0; }

                                    myReq.Abort();
                                    break;
                            }
                            httpResponse.Close();

                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            break;
                        case WebExceptionStatus.SendFailure:
                            break;
                        case WebExceptionStatus.PipelineFailure:
                            break;
                        case WebExceptionStatus.RequestCanceled:
                            break;
                    }
                }
                #endregion


            } while (status == 1);

        }

    }
}
