/*
 * Tests the export buttons on the sample project: each test opens it, clicks buttons through the
 * host with dialogs answered in advance, and checks the written export and RevitSentry's current
 * sequence. After Acknowledge feeds back an answer, members export as unmodified until they are
 * moved, placed or deleted. The selection and the reset question decide which members go out and
 * with what state. The last test calls the setup reductions directly, without a session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

using static CalreDex.Tests.Steps;

namespace CalreDex.Tests
{
    /// <summary>
    /// The five export buttons on the sample project (columns 1012-1015, beams 1016-1019) and the
    /// rules the export rests on.
    /// </summary>
    public class ExportTests
    {
        // The export finds nothing to send: it says so, writes nothing and keeps the sequence.
        private static void AssertCurrent(RevitSession s, string button)
        {
            // Captured so that an export which finds nothing to send can be shown to leave the
            // sequence unchanged.
            uint sequence = RevitSentry.CurSequence;
            Dialogs.Reset();
            // a save dialog shown by mistake is cancelled rather than left blocking
            Dialogs.Answer(f => !(f is ProgressForm) && (Dialogs.Click(f, "OK") || Dialogs.Click(f, "Cancel")));
            // The ProgressForm exclusion keeps a progress window from taking the one answer meant
            // for the notice.
            Assert.Equal(Result.Cancelled, s.Host.Click(button));
            Assert.Equal(0, Dialogs.Pending);
            // Single also proves only one form was answered, so no save dialog followed.
            Assert.Equal("Revit To SDS/2: The document is current and does not need to be updated again.", Dialogs.Seen.Single());
            Assert.Equal(sequence, RevitSentry.CurSequence);
        }

        internal static string Uid(RevitSession s, int id)
        {
            return s.Document.GetElement(new ElementId(id)).UniqueId;
        }

        // UniqueID to state of every Element of the export.
        internal static Dictionary<string, string> States(XmlDocument export)
        {
            // ToDictionary throws on a repeated UniqueID, so an export listing a member twice
            // fails here.
            return export.SelectNodes("/RevitIntegration/Model/Element").Cast<XmlElement>()
                .ToDictionary(e => e["UniqueID"].InnerText, e => e.GetAttribute("state"));
        }

        private static XmlElement Member(XmlDocument export, string uid)
        {
            // Single fails when the member is missing or listed more than once.
            return export.SelectNodes("/RevitIntegration/Model/Element").Cast<XmlElement>().Single(e => e["UniqueID"].InnerText == uid);
        }

        [Fact]
        public void ExportAllChecksTheFamiliesAndWritesEveryMemberAsAdded()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument export = Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true);

                // the family check lists both families, with a column for their files
                Assert.Contains("| Family File | W-Wide Flange | Imperial | WideFlange | W-Wide Flange-Column |", Dialogs.Seen[0]);
                // The file on disk is an EncryptedData envelope whose origin and project name are
                // readable outside the cipher, while the returned document has RevitIntegration at
                // its root.
                var envelope = new XmlDocument();
                envelope.Load(s.PathOf("all.xml"));
                Assert.Equal("EncryptedData", envelope.DocumentElement.Name);
                var cipherData = (XmlElement)envelope.GetElementsByTagName("CipherData")[0];
                Assert.Equal("Autodesk Revit 2022", cipherData.GetAttribute("ExportedFrom"));
                Assert.Equal("Sample", cipherData["ProjectName"].InnerText);
                Assert.NotNull(cipherData["CipherValue"]);

                Assert.Equal("1", export.SelectSingleNode("/RevitIntegration/Revit/Sequence").InnerText);
                var states = States(export);
                // Ids 1012 through 1019: the eight columns and beams.
                Assert.Equal(Enumerable.Range(1012, 8).Select(id => Uid(s, id)).OrderBy(u => u), states.Keys.OrderBy(u => u));
                Assert.All(states.Values, v => Assert.Equal("added", v));
                XmlElement column = Member(export, Uid(s, 1013));
                Assert.Equal("1", column["Sequence"].InnerText);
                Assert.Equal("Column", column["Member"]["Type"].InnerText);
                Assert.Equal("Wide Flange", column.SelectSingleNode("Member/SectionSize/Type").InnerText);
                Assert.Equal("W12X40", column.SelectSingleNode("Member/SectionSize/Name").InnerText);
                Assert.Equal("Beam", Member(export, Uid(s, 1016))["Member"]["Type"].InnerText);
                // Writing round 1 moves the current sequence on to 2.
                Assert.Equal(2u, RevitSentry.CurSequence);

                // after the sync: the family files are known, so only the file is asked for, and
                // every member goes out as unmodified
                Acknowledge(s, export);
                // Reset so Seen holds only this export's dialogs.
                Dialogs.Reset();
                states = States(Export(s, "ExportAllToSDS2", "all2.xml"));
                Assert.Single(Dialogs.Seen);
                Assert.StartsWith("Save As", Dialogs.Seen[0]);
                Assert.Equal(8, states.Count);
                Assert.All(states.Values, v => Assert.Equal("unmodified", v));
            }
        }

        [Fact]
        public void ExportAllModifiedAfterTheSyncCarriesOnlyTheMovedMember()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument first = Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true);
                Acknowledge(s, first);
                AssertCurrent(s, "ExportAllModifiedToSDS2");

                s.Host.Move(1017, 0, 2, 0);
                XmlDocument export = Export(s, "ExportAllModifiedToSDS2", "modified.xml");
                var states = States(export);
                Assert.Equal(new[] { Uid(s, 1017) }, states.Keys);
                Assert.Equal("modified", states[Uid(s, 1017)]);
                XmlElement beam = Member(export, Uid(s, 1017));
                Assert.True(Guid.TryParse(beam["SDS2_GUID"].InnerText, out _)); // given by the detailing program
                // The beam carries the round it went out in: 2, the value the current sequence
                // reached after the first export.
                Assert.Equal("2", beam["Sequence"].InnerText);
                Assert.Equal("J1", export.SelectSingleNode("/RevitIntegration/SDS2/Project/Job").InnerText);
                var envelope = new XmlDocument();
                envelope.Load(s.PathOf("modified.xml"));
                // The job is readable in the envelope as well, outside the cipher.
                Assert.Equal("J1", envelope.GetElementsByTagName("Job")[0].InnerText);
            }
        }

        [Fact]
        public void ExportSelectedModifiedKeepsToTheSelection()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                Acknowledge(s, Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true));
                s.Host.Move(1016, 0, 1, 0);
                s.Host.Move(1017, 0, 1, 0);
                // 1016 is moved but not selected and 1018 is selected but not moved, so only 1017
                // is both.
                s.Host.Select(1017, 1018);
                var states = States(Export(s, "ExportSelectedModifiedToSDS2", "selected.xml"));
                Assert.Equal(new[] { Uid(s, 1017) }, states.Keys);
                Assert.Equal("modified", states[Uid(s, 1017)]);
            }
        }

        [Fact]
        public void ExportSelectedKeepsToTheSelection()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                // With no sync before it, every selected member is new and goes out as added.
                s.Host.Select(1012, 1016);
                var states = States(Export(s, "ExportSelectedToSDS2", "selected.xml", familyCheck: true));
                Assert.Equal(new[] { Uid(s, 1012), Uid(s, 1016) }.OrderBy(u => u), states.Keys.OrderBy(u => u));
                Assert.All(states.Values, v => Assert.Equal("added", v));
            }
        }

        [Fact]
        public void ExportAllResetAsksToDropTheHistoryThenCarriesEveryMemberAsAdded()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                Acknowledge(s, Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true));
                s.Host.Move(1016, 0, 1, 0);

                // No keeps the history: nothing is written and the sequence stays
                uint sequence = RevitSentry.CurSequence;
                Dialogs.Press("No");
                Assert.Equal(Result.Cancelled, s.Host.Click("ExportAllResetToSDS2"));
                Assert.Equal(0, Dialogs.Pending);
                Assert.Equal(sequence, RevitSentry.CurSequence);
                // The history is kept: the earlier move still exports as modified.
                Assert.Equal("modified", States(Export(s, "ExportAllModifiedToSDS2", "modified.xml")).Values.Single());

                Dialogs.Reset();
                Dialogs.Press("Yes");
                XmlDocument export = Export(s, "ExportAllResetToSDS2", "reset.xml");
                Assert.StartsWith("Reset Roundtripping Information", Dialogs.Seen[0]);
                // The reset starts the sequence again at 1, and every member goes out as added
                // with an empty SDS2_GUID.
                Assert.Equal("1", export.SelectSingleNode("/RevitIntegration/Revit/Sequence").InnerText);
                var states = States(export);
                Assert.Equal(8, states.Count);
                Assert.All(states.Values, v => Assert.Equal("added", v));
                Assert.All(export.SelectNodes("/RevitIntegration/Model/Element/SDS2_GUID").Cast<XmlElement>(), g => Assert.Equal(string.Empty, g.InnerText));

                // the new job takes the project
                Acknowledge(s, export, 1, job: "J2");
                Assert.Equal("J2", RevitSentry.Sds2HeaderParms.m_job);
            }
        }

        [Fact]
        public void ExportStatesFollowTheChangesSinceTheLastSync()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument first = Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true);
                Acknowledge(s, first);
                // Taken before the delete, while element 1019 can still be looked up.
                string deleted = Uid(s, 1019);

                Document doc = s.Document;
                ElementId placed;
                using (var t = new Transaction(doc, "Place beam"))
                {
                    t.Start();
                    placed = doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 10, 12), new XYZ(30, 10, 12)),
                        (FamilySymbol)doc.GetElement(new ElementId(1007)), (Level)doc.GetElement(new ElementId(1004)), StructuralType.Beam).Id;
                    t.Commit();
                }
                s.Host.Move(1017, 0, 2, 0);
                s.Host.Delete(1019);

                XmlDocument export = Export(s, "ExportAllToSDS2", "changes.xml");
                var states = States(export);
                // Nine: the eight sample members, including the deleted one, plus the placed beam.
                Assert.Equal(9, states.Count);
                Assert.Equal("added", states[doc.GetElement(placed).UniqueId]);
                Assert.Equal("modified", states[Uid(s, 1017)]);
                Assert.Equal("deleted", states[deleted]);
                foreach (int id in new[] { 1012, 1013, 1014, 1015, 1016, 1018 })
                {
                    Assert.Equal("unmodified", states[Uid(s, id)]);
                }
                XmlElement gone = Member(export, deleted);
                // A deleted member carries only these three children, in this order, with its GUID
                // from the detailing program.
                Assert.Equal(new[] { "UniqueID", "SDS2_GUID", "Sequence" }, gone.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
                Assert.True(Guid.TryParse(gone["SDS2_GUID"].InnerText, out _));
            }
        }

        [Fact]
        public void ACancelledDialogRollsTheExportBack()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                // the family check cancelled: nothing happens, and it is asked again
                Dialogs.Answer(f => f is BaseTypeSelect && Dialogs.Click(f, "Cancel"));
                // Cancelling the family check cancels the whole command before any file is asked
                // for.
                Assert.Equal(Result.Cancelled, s.Host.Click("ExportAllToSDS2"));
                Assert.Equal(0, Dialogs.Pending);

                // the save dialog cancelled: the sequence stays and no member counts as sent
                AnswerFamilyCheck(s);
                Dialogs.Answer(f => f.Text == "Save As" && Dialogs.Click(f, "Cancel"));
                Assert.Equal(Result.Cancelled, s.Host.Click("ExportAllToSDS2"));
                Assert.Equal(0, Dialogs.Pending);
                // A cancelled save leaves the sequence at 1.
                Assert.Equal(1u, RevitSentry.CurSequence);

                // Nothing counted as sent, so the modified export carries all eight as added, in
                // round 1 again.
                XmlDocument export = Export(s, "ExportAllModifiedToSDS2", "all.xml");
                Assert.Equal("1", export.SelectSingleNode("/RevitIntegration/Revit/Sequence").InnerText);
                var states = States(export);
                Assert.Equal(8, states.Count);
                Assert.All(states.Values, v => Assert.Equal("added", v));
                Assert.All(export.SelectNodes("/RevitIntegration/Model/Element/Sequence").Cast<XmlElement>(), e => Assert.Equal("1", e.InnerText));
            }
        }

        private static string Decode(string reduced)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(reduced));
        }

        [Fact]
        public void ReduceSetupStringsDropTheExcludedOptionLines()
        {
            string fab = "abm.layout=1\r\nbolt.dia=0.75\r\npcmk_prefix=B\nAbm.x=2\n\nx.pcmk_y=3\ncrane.load=9\n";
            // As these cases show, the lines abm.layout, pcmk_prefix and crane.load are dropped
            // while Abm.x and x.pcmk_y are kept, so matching depends on case and on the start of
            // the line. Empty lines go, "\r\n" becomes "\n", and EOF is appended.
            Assert.Equal("bolt.dia=0.75\nAbm.x=2\nx.pcmk_y=3\nEOF\n", Decode(RevitElementToXml.ReduceFabSetupString(fab)));
            // When no line is kept, only EOF remains.
            Assert.Equal("EOF\n", Decode(RevitElementToXml.ReduceFabSetupString("dim.a=1\nkiss.b=2\n")));

            string job = "rebar.size=4\nseq_info[1]=a\ndesign.design_mthd=9\nzone_info[0]=z\nabm.layout=1\n";
            // The job reduction keeps abm.layout, which the fab reduction drops, and drops rebar,
            // seq_info and zone_info lines.
            Assert.Equal("design.design_mthd=9\nabm.layout=1\nEOF\n", Decode(RevitElementToXml.ReduceJobSetupString(job)));
        }
    }
}
