using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using TimeAndAttendance.Classes;
using TimeAndAttendance.Forms;
using Xunit;

// Settings.json, the registry and the held Server Key are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeAndAttendance.Tests
{
    /// <summary>
    /// Runs the stand-in API of stubs/ on a free loopback port with its data file moved to a venue of
    /// the tests' own, and points Settings.json at it.
    /// </summary>
    public sealed class StandInApi : IDisposable
    {
        public const int VENUE_ID = 9101;
        public readonly string Url = "http://localhost:" + freePort();
        public readonly string Key;
        private readonly Process mProcess;

        public StandInApi()
        {
            JObject lData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordaliaData.json")));
            lData["VenueID"] = VENUE_ID;
            Key = (string)lData["ServerKey"];
            string lDataPath = Path.GetTempFileName();
            File.WriteAllText(lDataPath, lData.ToString());

            mProcess = Process.Start(new ProcessStartInfo("mono", "LordaliaApi.exe " + Url + "/ " + lDataPath)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints its first line once it listens.
            mProcess.StandardOutput.ReadLine();
            SettingsController.WriteToJsonFile(new SettingsController { VenueID = VENUE_ID, URL = Url });
        }

        public void Dispose()
        {
            mProcess.Kill();
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int freePort()
        {
            TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();
            return lPort;
        }

        /// <summary>
        /// Runs pAction, answering each sign in prompt that it shows with the next "user:password" of
        /// pAnswers, or with Cancel once they run out. Returns the text that each prompt showed.
        /// </summary>
        public static List<string> answerPrompts(Action pAction, params string[] pAnswers)
        {
            List<string> lShown = new List<string>();
            Queue<string> lAnswers = new Queue<string>(pAnswers);

            using (Timer lTimer = new Timer { Interval = 100 })
            {
                lTimer.Tick += (pSender, pArgs) =>
                {
                    CredentialsPrompt lPrompt = Application.OpenForms.OfType<CredentialsPrompt>().FirstOrDefault(pForm => pForm.Visible);
                    if (lPrompt == null)
                        return;

                    lShown.Add(string.Join("\n", lPrompt.Controls.OfType<Label>().Select(pLabel => pLabel.Text)));
                    if (lAnswers.Count == 0)
                    {
                        ((Button)lPrompt.CancelButton).PerformClick();
                        return;
                    }

                    string[] lAnswer = lAnswers.Dequeue().Split(':');
                    TextBox[] lBoxes = lPrompt.Controls.OfType<TextBox>().ToArray();
                    lBoxes[0].Text = lAnswer[0];
                    lBoxes[1].Text = lAnswer[1];
                    ((Button)lPrompt.AcceptButton).PerformClick();
                };
                lTimer.Start();
                pAction();
            }
            return lShown;
        }
    }
}
