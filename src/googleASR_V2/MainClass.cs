/*
 * Runs one recognition per invocation from seven command-line arguments and appends a
 * space-separated line to output.txt. With any other argument count it echoes the arguments and
 * prints usage.
 */
using System;

using System.Web;
using System.IO;
using System.Runtime.Serialization.Json;

namespace googleASR
{
    class MainClass
    {
        public static void Main(string[] args)
        {

            if (args.Length == 7)
            {
                GoogleASR gaSR = new GoogleASR(args[0], args[1],args[2],args[3],args[4],args[5],args[6]);

                // The seconds value times ten, padded with zeros to six digits: 1.5 becomes
                // 000015, and then "~" is added.
                string initial = (Convert.ToDouble(args[2]) * 10).ToString().PadLeft(6, '0');
                initial += "~";

                string duration = (Convert.ToDouble(args[3]) * 10).ToString().PadLeft(6, '0');
                // The constructor has already finished the request, so FinalResult is set. The
                // output.txt path is relative to the working directory.
                System.IO.File.AppendAllText("output.txt", initial + " " + duration + " " + args[4] + " " + args[5] + " " + args[6] + " " + gaSR.FinalResult + "\n");
            }
            else
            {
                foreach(string s in args){
                    System.Console.WriteLine(s);
                }

                System.Console.WriteLine("Usage: thisapp + input_flac_file + languageid + initial + duration + cluster + number + digit");
            }
        }
    }
}
