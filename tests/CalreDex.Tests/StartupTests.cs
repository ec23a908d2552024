/*
 * Checks what starting the add-in through RevitSession leaves in the host. It covers the start
 * result and ribbon buttons per host version, RevitSentry.DormeNexParms following the active
 * document, which buttons are available for each document and selection, and the About box text.
 * Each test holds its own session in a using block. Dialog answers are queued with Dialogs.Press
 * before the action that shows them, and afterwards Dialogs.Seen and Dialogs.Pending tell what
 * appeared and what went unused.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    /// <summary>
    /// The add-in as the host starts it from CalreDex.addin: its ribbon, its document events, the
    /// availability of its buttons and its About box.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void StartsWithItsButtonsInRevit2022Only()
        {
            using (var s = new RevitSession())
            {
                Assert.Equal(Result.Succeeded, s.StartResult);
                // Each button becomes its name, command class and availability class joined by
                // spaces; About has no availability class, so its line ends in a space.
                var buttons = s.Host.Buttons().Select(b => b.Name + " " + b.ClassName + " " + b.AvailabilityClassName).ToArray();
                // Assert.Equal compares the arrays element by element, so the ribbon order is part
                // of the check.
                Assert.Equal(new[]
                {
                    "ExportAllModifiedToSDS2 CalreDex.RevitExportAllModified CalreDex.RevitExportAllAccessibilityCheck",
                    "ExportSelectedModifiedToSDS2 CalreDex.RevitExportSelectedModified CalreDex.RevitExportSelectedAccessibilityCheck",
                    "ExportAllToSDS2 CalreDex.RevitExportAll CalreDex.RevitExportAllAccessibilityCheck",
                    "ExportSelectedToSDS2 CalreDex.RevitExportSelected CalreDex.RevitExportSelectedAccessibilityCheck",
                    "ExportAllResetToSDS2 CalreDex.RevitExportAllReset CalreDex.RevitExportAllAccessibilityCheck",
                    "About CalreDex.RevitAbout ",
                    "ImportAllToSDS2 CalreDex.RevitImport CalreDex.RevitImportAccessibilityCheck",
                    "SetupMtrlMapping CalreDex.RevitMtrlSetup CalreDex.RevitMtrlSetupAccessibilityCheck",
                }, buttons);
            }

            using (var s = new RevitSession("2023"))
            {
                // Under "2023" start-up reports Failed and leaves no buttons behind.
                Assert.Equal(Result.Failed, s.StartResult);
                Assert.Empty(s.Host.Buttons());
            }
        }

        [Fact]
        public void DocumentEventsTrackOnlyProjectsWithTheParameters()
        {
            using (var s = new RevitSession())
            {
                Document doc = s.Open();
                // The freshly opened sample is not tracked yet.
                Assert.Null(RevitSentry.DormeNexParms);

                // a project that carries the add-in's parameters, as an export leaves it
                using (var t = new Transaction(doc, "Parameters"))
                {
                    t.Start();
                    // Setup writes the add-in's parameters, so it runs inside a started
                    // transaction and must return true.
                    Assert.True(new DormeNexSharedParameters().Setup(doc));
                    t.Commit();
                }
                s.Host.SaveAs(s.PathOf("Tracked.rvt"));
                s.Host.Close();

                // Reopening from disk lets the open event, rather than the Setup call, fill
                // DormeNexParms.
                s.Host.Open(s.PathOf("Tracked.rvt"));
                Assert.NotNull(RevitSentry.DormeNexParms);

                // a new project is not tracked
                s.Host.NewProject();
                Assert.Null(RevitSentry.DormeNexParms);

                // after shut-down the handlers are gone: a tracked project opened then raises no
                // error box from a handler left behind
                s.Host.Quit();
                // OK is queued so that an error box from a leftover handler would be answered
                // instead of blocking; Seen staying empty shows that none appeared.
                Dialogs.Press("OK");
                s.Host.Open(s.PathOf("Tracked.rvt"));
                Assert.Empty(Dialogs.Seen);
                Assert.Null(RevitSentry.DormeNexParms);
            }
        }

        [Fact]
        public void ButtonsAreAvailableWithTheDocumentAndSelectionTheyNeed()
        {
            string[] names = { "ExportAllModifiedToSDS2", "ExportSelectedModifiedToSDS2", "ExportAllToSDS2", "ExportSelectedToSDS2",
                               "ExportAllResetToSDS2", "About", "ImportAllToSDS2", "SetupMtrlMapping" };
            using (var s = new RevitSession())
            {
                // One digit per button in the order of names, for example "00000100" when only the
                // sixth, About, is available.
                string Available() => string.Concat(names.Select(n => s.Host.IsAvailable(n) ? "1" : "0"));

                Assert.Equal("00000100", Available());

                s.Open();
                // With a project open but nothing selected, the two Selected exports stay off.
                Assert.Equal("10101111", Available());

                // The first '|'-separated field of Members() is taken, trimmed, as an element id.
                int member = int.Parse(s.Host.Members().Split('|')[0].Trim());
                s.Host.Select(member);
                Assert.Equal("11111111", Available());

                s.Host.Open(s.PathOf(@"Families/W-Wide Flange.rfa"));
                Assert.True(s.Document.IsFamilyDocument);
                // A family document turns every button but About off again.
                Assert.Equal("00000100", Available());
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndCommit()
        {
            using (var s = new RevitSession())
            {
                // Queued before the click so the About box gets closed; Pending 0 afterwards shows
                // the answer was used.
                Dialogs.Press("OK");
                Assert.Equal(Result.Succeeded, s.Host.Click("About"));
                Assert.Equal(0, Dialogs.Pending);
                Assert.StartsWith("About", Dialogs.Seen[0]);
                Assert.Contains("CalreDex " + GitVersion.Version + "\nCommit " + GitVersion.Commit, Dialogs.Seen[0]);
            }
        }
    }
}
