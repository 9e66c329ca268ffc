/*
 * Runs the example host as a separate dotnet process on a throwaway config folder and checks what
 * it prints. Each flag has one Lazy run, so the three tests that read the trace log share one host
 * process and the dispatch test gets another. RunHost builds the folder first: the flag file, a
 * trait JSON and a subclass JSON that names that trait. It then starts the host and returns all of
 * its output, and fails the test if the host hangs or exits with a non-zero code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The flag files are read once a process, so each flag gets a process of its own: the example
    /// host on a folder made here, which plays one battle turn after the import.
    /// </summary>
    public class BattleTests
    {
        /// <summary>
        /// Lazy defaults to thread-safe execution, so the host for a flag starts only once in this
        /// test process even when tests read Value at the same time.
        /// </summary>
        private static readonly Lazy<string> TraceRun = new Lazy<string>(() => RunHost("battle_trace.on"));
        private static readonly Lazy<string> DispatchRun = new Lazy<string>(() => RunHost("trait_dispatch_fix.on"));

        private static string RunHost(string flag)
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps the runs for the two
            // flags in separate folders.
            string root = Path.Combine(Path.GetTempPath(), "contentcompat-" + Guid.NewGuid().ToString("N"));
            string mod = Path.Combine(root, "config", "Obeliskial_importing", "m");
            Directory.CreateDirectory(Path.Combine(mod, "trait"));
            Directory.CreateDirectory(Path.Combine(mod, "subclass"));
            File.WriteAllText(Path.Combine(root, "config", flag), "");
            File.WriteAllText(Path.Combine(mod, "trait", "eagleeye.json"), "{ \"ID\": \"eagleeye\", \"Activation\": \"BeginTurn\" }");
            // Trait0 names the eagleeye trait written above, so the import has to link the two
            // files.
            File.WriteAllText(Path.Combine(mod, "subclass", "ranger.json"), "{ \"Trait0\": \"eagleeye\" }");
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(root);
            using (Process p = Process.Start(psi))
            {
                // All output is read before WaitForExit, so the host can't block on a full stdout
                // pipe while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void TraitDispatchRunsThroughCachedDelegatesAndKeepsTheRestrictedCheck()
        {
            string log = DispatchRun.Value;
            Assert.Contains("[trait] Trait.DoTrait dispatch replaced with cached delegates", log);
            Assert.Contains("trait fired again=True powerful=1 fired since last card=[warmaidenranger]", log);
            // The dispatch run has no trace flag, so no line may carry the [trace] prefix.
            Assert.DoesNotContain("[trace]", log);
        }

        [Fact]
        public void RestrictedTraitFiresOnceAndATraitWithoutAMethodIsSkipped()
        {
            string log = TraceRun.Value;
            // There must be exactly one match, because the restricted warmaiden trait may fire
            // only once in the turn.
            Assert.Single(Regex.Matches(log, @"trait< warmaiden ok"));
            Assert.Equal(2, Regex.Matches(log, @"\[battle\]   Trait< ranger BeginTurn ret=True").Count);
            // eagleeye must leave neither a trait< line nor a trait!! failure line, which means it
            // was skipped rather than run or failed.
            Assert.DoesNotContain("trait< eagleeye", log);
            Assert.DoesNotContain("trait!!", log);
        }

        [Fact]
        public void BattleTraceWritesTheTurn()
        {
            string log = TraceRun.Value;
            foreach (string line in new[] {
                "[trace] battle trace hooks attached (active=True)", "[trace] [jit] Trait methods ok=2 fail=0", "[trace] [il] scanned 2/2 methods",
                "[trace] [probe] Sanitize=warmaiden", "[trace] [probe2] canonical=warmaiden", "[trace] [battle] > MM.NewGame",
                "[trace] [battle] before decks heroCards 4->0 | npcCards 2->0", "[trace] [battle] after npc decks heroCards 4->4 | npcCards 2->2",
                "[trace] [battle] > NewTurn.CantDraw(ranger)", "[trace] [co] <Start>", "[trace] [co] Character.SetEvent ranger BeginTurn",
                "[trace] [iso] P5 warmaiden ok", "[trace] [gd:trace] DealNewCard for ranger: deck empty", "[trace] [unity:Error] sample engine error" })
                Assert.True(log.Contains(line), line);
            Assert.DoesNotContain("[il] warmaiden token", log);
            Assert.Single(Regex.Matches(log, @"\[iso\] probing"));
            // Exactly three [hb] status lines must appear with the trace prefix.
            Assert.Equal(3, Regex.Matches(log, @"\[trace\] \[hb\] status=").Count);
        }

        [Fact]
        public void TraceKeepsKeyedAndBracketLinesButNotDoItemAndCutsLongOnes()
        {
            string log = TraceRun.Value;
            Assert.DoesNotContain("[DoItem] quiver fired", log);
            Assert.DoesNotContain("a line without a key", log);
            // The shortened line must end in the ellipsis followed directly by the newline, so no
            // part of the long text is kept past the cut.
            Assert.Contains("[trace] [gd] [turn] " + new string('x', 293) + "..." + Environment.NewLine, log);
        }
    }
}
