// Runs ABSConvert's commands through the host example on its sample drawing, typed as a user types
// them; the Save dialog is answered with xdotool, so the tests need a display (xvfb-run).
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ABSConvert.Tests
{
    public class CommandTests
    {
        /// <summary>Starts the host example on the sample drawing, types the input and returns what it printed.</summary>
        private static string Run(string input)
        {
            // Runs the host under mono from the test's output folder, so AutoCADHost.exe and
            // Sample.txt must be found there.
            var start = new ProcessStartInfo("mono", "AutoCADHost.exe Sample.txt")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process host = Process.Start(start))
            {
                host.StandardInput.Write(input);
                // Closing standard input makes the host's next ReadLine return null once the typed
                // lines run out, which ends its loop; left open, the host would wait until the
                // 60-second timeout killed it.
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEndAsync();
                if (!host.WaitForExit(60000))
                {
                    host.Kill();
                }

                return output.Result;
            }
        }

        /// <summary>Once the Save dialog shows, types the file name and presses Return, or presses Escape for none.</summary>
        private static void AnswerSaveDialog(string fileName)
        {
            // With a name, ctrl+a first selects the dialog's text so the typed name replaces it,
            // and a second xdotool call presses Return; with none, Escape closes the dialog.
            string answer = fileName == null ? "key Escape" : "type " + fileName + "; xdotool key Return";
            // Started without waiting and before Run, so it runs beside the host: search --sync
            // blocks until a visible window with that title exists, and timeout stops it after 60
            // seconds if none appears.
            Process.Start(new ProcessStartInfo("bash", "-c 'timeout 60 xdotool search --sync --onlyvisible --name \"Select Location to Save Data\" windowfocus --sync key ctrl+a " + answer + "'")
            {
                UseShellExecute = false,
            });
        }

        [Fact]
        public void ExportABSWritesOneLinePerSelectedPart()
        {
            // A new file name in the temp folder each run, so a file left by an earlier run can't
            // pass the check.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            AnswerSaveDialog(path);

            // Nine handles are typed on one line but eight lines are expected; 300, which the test
            // with esc shows is not a Member, gives no line.
            string output = Run("ExportABS\n100 101 102 103 200 201 202 203 300\n");

            Assert.Contains("\nFinshed", output);
            Assert.Equal(new[]
            {
                "Duct,Rectangular Duct 300x200,Supply Air,2,Rectangular,300x200,(0,0,0),(-1,0,0),(0,-1,0),Rectangular,300x200,(1000,0,0),(1,0,0),(0,1,0)",
                "Elbow,Rectangular Elbow 90,Supply Air,2,Rectangular,300x200,(1000,0,0),(-1,0,0),(0,-1,0),Rectangular,300x200,(1300,300,0),(0,1,0),(-1,0,0)",
                "Flex Duct,,Supply Air,2,Rectangular,300x200,(1300,300,0),(0,-1,0),(1,0,0),Rectangular,300x200,(1300,1300,0),(0,1,0),(-1,0,0)",
                "Diffuser,Supply Diffuser,Supply Air,1,Rectangular,300x200,(1300,1300,0),(0,-1,0),(1,0,0)",
                "Pipe,Copper Pipe 50,Domestic Cold Water,2,Round,50x50,(0,2000,0),(-1,0,0),(0,-1,0),Round,50x50,(1000,2000,0),(1,0,0),(0,1,0)",
                "Elbow,Copper Elbow 90,Domestic Cold Water,2,Round,50x50,(1000,2000,0),(-1,0,0),(0,-1,0),Round,50x50,(1000,2000,100),(0,0,1),(0,1,0)",
                "Pipe,Copper Pipe 50,Domestic Cold Water,2,Round,50x50,(1000,2000,100),(0,0,-1),(0,-1,0),Round,50x50,(1000,2000,1100),(0,0,1),(0,1,0)",
                "Valve,Ball Valve,Domestic Cold Water,1",
            }, File.ReadAllLines(path));
        }

        [Fact]
        public void ExportABSWritesNoFileWhenTheSaveDialogIsCancelled()
        {
            AnswerSaveDialog(null);

            string output = Run("ExportABS\n100\n");

            // After the cancelled dialog the command prints nothing more before the next prompt,
            // and no ABSDATA file appears in the test folder.
            Assert.EndsWith("Select objects: \nCommand: \n", output);
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ABSDATA")));
        }

        [Fact]
        public void ShowConnectedPartsHighlightsTheConnectedPartsUntilEnter()
        {
            // The empty line after 201 answers the Press enter to continue prompt, which comes
            // after the highlight lines and before the unhighlight ones.
            string output = Run("ShowConnectedParts\n201\n\n");

            Assert.Contains(
                "\n\tConnection name: Elbow End 1\n\tConnection domain: Pipe\n\tConnection style id: (C1)\n\tConnection type: Threaded"
                + "\n\tDirection: (-1,0,0)\n\tFlow type: In\n\tGender: Female\n\tIs Curve connector: False\n\tSystem type: DomesticColdWater"
                + "\n\tPosition: (1000,2000,0)\nConnector Size = 50, 50\nLibrary = Round\n\tConnection name: Elbow End 2",
                output);
            Assert.EndsWith(
                "\nPipe 200 highlighted\nPipe 202 highlighted\nPress enter to continue\nPipe 200 unhighlighted\nPipe 202 unhighlighted\nCommand: \n",
                output);
        }

        [Fact]
        public void ListConnectedPartsListsTheConnectedParts()
        {
            string output = Run("ListConnectedParts\n101\n");

            Assert.EndsWith(
                "\nDuct  Handle = 100\n  Part type: Duct\n  System: Supply Air\n  Description: Rectangular Duct 300x200"
                + "\nDuctFlex  Handle = 102\n  Part type: Flex Duct\n  System: Supply Air\n  Description: \nCommand: \n",
                output);
        }

        [Fact]
        public void PickingANonMemberAsksAgainAndEscEndsTheCommand()
        {
            // 300 names an object that is not a Member, so the reject message prints and the
            // prompt repeats; esc then cancels, and the command ends with no output of its own.
            string output = Run("ShowConnectedParts\n300\nesc\n");

            Assert.EndsWith(
                "\nSelect object to highlight connected objects:\nObject must be of type Member."
                + "\nSelect object to highlight connected objects:\nCommand: \n",
                output);
        }

        [Fact]
        public void AMultiViewPartPrintsItsConnectorsDirectionAndAConnectorWithNoProfileNoSize()
        {
            // Two commands run in one session; the direction (0,-2,0) is expected as stored, not
            // made unit length, and a connector with no profile prints no size line, so its
            // position runs straight into the next part's listing.
            string output = Run("ListConnectedParts\n103\nListConnectedParts\n203\n");

            Assert.Contains("\n\tDirection: (0,-2,0)", output);
            Assert.Contains("\n\tPosition: (1000,2000,1100)\nPipe  Handle = 202", output);
        }
    }
}
