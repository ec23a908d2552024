/*
 * Checks how the add-in tracks a project between exports. Each test starts from
 * OpenTrackedProject, which exports every member, acknowledges that export as SDS2 sequence 5,
 * then saves and reopens the sample. The project then carries the add-in's parameters and
 * RevitSentry.CurSequence is 2. The test then deletes, adds, undoes, redoes, closes or saves as
 * through the host. It reads the next ExportAllModifiedToSDS2 file with Sent and RevitSequence, or
 * the map saved in the SDS2_PROJ parameter with StoredMap.
 */
using System;
using System.Linq;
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
    /// Document tracking as the host drives it: the document events, the structural updater and
    /// what the next export sends.
    /// </summary>
    public class TrackingTests
    {
        /// <summary>
        /// UniqueIds of the sample members that the tests delete as element ids 1016 and 1017; Sent
        /// looks members up by them.
        /// </summary>
        private const string Beam1016 = "711e6e4d-678e-4946-991f-92b96c27b863-000003f8";
        private const string Beam1017 = "58bf16f7-097e-4c06-bddc-933820e1c367-000003f9";

        // The sample after one export, its acknowledgment (SDS2 sequence 5, Revit sequence 1) and a
        // save, opened again: a project that carries the add-in's parameters.
        private static void OpenTrackedProject(RevitSession s)
        {
            s.Open();
            // The first export answers the family check, and Acknowledge links the project to job
            // J1; the export is read back as Revit sequence 1.
            Acknowledge(s, Export(s, "ExportAllToSDS2", "first.xml", true), 5);
            s.Host.Save();
            Reopen(s);
        }

        private static string RevitSequence(XmlDocument export)
        {
            return export.SelectSingleNode("/RevitIntegration/Revit/Sequence").InnerText;
        }

        private static XmlElement Sent(XmlDocument export, string uniqueId)
        {
            // Matches on the text of the UniqueID child, so a member the export left out gives
            // null; the id goes between single quotes and must not contain one.
            return (XmlElement)export.SelectSingleNode("/RevitIntegration/Model/Element[UniqueID='" + uniqueId + "']");
        }

        private static FamilyInstance AddBeam(Document doc)
        {
            using (Transaction t = new Transaction(doc, "Beam"))
            {
                t.Start();
                // The casts assume the sample holds a family symbol at 1008 and a level at 1004;
                // any other element kind there throws InvalidCastException.
                FamilySymbol symbol = (FamilySymbol)doc.GetElement(new ElementId(1008));
                Level level = (Level)doc.GetElement(new ElementId(1004));
                // A bound line from x 0 to x 30 at y 10 and z 12, so each call places one more
                // beam.
                FamilyInstance beam = doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 10, 12), new XYZ(30, 10, 12)), symbol, level, StructuralType.Beam);
                t.Commit();
                return beam;
            }
        }

        // Closes the active project and opens the file again; the add-in shows no error on opening.
        private static void Reopen(RevitSession s)
        {
            s.Host.Close();
            // Reset before the open so that Seen holds only what the open shows. The queued OK
            // would answer an error box rather than block, and the last Reset drops it if unused.
            Dialogs.Reset();
            Dialogs.Press("OK");
            // The path is fixed, so this returns to the active project only while that project is
            // Sample.rvt.
            s.Host.Open(s.PathOf("Sample.rvt"));
            Assert.Empty(Dialogs.Seen);
            Dialogs.Reset();
        }

        private static string StoredMap(Document doc)
        {
            return doc.ProjectInformation.LookupParameter("SDS2_PROJ").AsString();
        }

        [Fact]
        public void ProjectWithTheParametersIsTrackedWhenOpenedAndNewProjectIsNot()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                // The acknowledgment's header holds job J1, SDS2 sequence 5 and the acknowledged
                // Revit sequence 1; the current sequence is one past that, 2.
                Assert.Equal("J1", RevitSentry.Sds2HeaderParms.m_job);
                Assert.Equal(5u, RevitSentry.Sds2HeaderParms.m_sequence);
                Assert.Equal(1u, RevitSentry.Sds2HeaderParms.m_revitSequence);
                Assert.Equal(2u, RevitSentry.CurSequence);

                s.Host.NewProject();
                // A new project without the parameters clears the header and starts the sequence
                // again at 1.
                Assert.Null(RevitSentry.Sds2HeaderParms);
                Assert.Equal(1u, RevitSentry.CurSequence);
            }
        }

        [Fact]
        public void MemberDeletedAfterSyncIsSentAsDeletedAlsoAfterReopening()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                // The SDS2 GUIDs are read while the members still exist, to compare with what the
                // deletions send.
                string guid1016 = s.Document.GetElement(new ElementId(1016)).LookupParameter("SDS2_GUID").AsString();
                string guid1017 = s.Document.GetElement(new ElementId(1017)).LookupParameter("SDS2_GUID").AsString();

                s.Host.Delete(1017);
                XmlDocument second = Export(s, "ExportAllModifiedToSDS2", "second.xml");
                // Member 1017 is sent as deleted with its SDS2 GUID, stamped with this export's
                // sequence, 2.
                Assert.Equal("deleted", Sent(second, Beam1017).GetAttribute("state"));
                Assert.Equal(guid1017, Sent(second, Beam1017)["SDS2_GUID"].InnerText);
                Assert.Equal("2", Sent(second, Beam1017)["Sequence"].InnerText);

                // not acknowledged yet, so 1017 goes again with 1016, deleted before a save
                s.Host.Delete(1016);
                s.Host.Save();
                Reopen(s);
                XmlDocument third = Export(s, "ExportAllModifiedToSDS2", "third.xml");
                // The second export was never acknowledged, so the third carries sequence 3. It
                // still sends 1017 with its stamp 2, while 1016 is stamped 3; the save kept both
                // deletions across the reopen.
                Assert.Equal("3", RevitSequence(third));
                Assert.Equal("deleted", Sent(third, Beam1016).GetAttribute("state"));
                Assert.Equal(guid1016, Sent(third, Beam1016)["SDS2_GUID"].InnerText);
                Assert.Equal("3", Sent(third, Beam1016)["Sequence"].InnerText);
                Assert.Equal("deleted", Sent(third, Beam1017).GetAttribute("state"));
                Assert.Equal("2", Sent(third, Beam1017)["Sequence"].InnerText);
            }
        }

        [Fact]
        public void MemberAddedInTheSessionIsStampedWithTheCurrentSequence()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                FamilyInstance beam = AddBeam(s.Document);
                // The member is stamped at creation with the current sequence, 2 after the
                // acknowledgment of Revit sequence 1.
                Assert.Equal(2, beam.LookupParameter("REVIT_SEQ").AsInteger());

                XmlDocument second = Export(s, "ExportAllModifiedToSDS2", "second.xml");
                Assert.Equal("added", Sent(second, beam.UniqueId).GetAttribute("state"));
                Assert.Equal("2", Sent(second, beam.UniqueId)["Sequence"].InnerText);

                FamilyInstance next = AddBeam(s.Document);
                // The export moved the current sequence on, so the next member is stamped 3.
                Assert.Equal(3, next.LookupParameter("REVIT_SEQ").AsInteger());
            }
        }

        [Fact]
        public void UndoOfAnExportStepsTrackingBackAndRedoStepsItForward()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                s.Host.Delete(1016);
                Assert.Equal("2", RevitSequence(Export(s, "ExportAllModifiedToSDS2", "second.xml")));
                // Undoing the export steps the sequence back, so the next export is 2 again.
                s.Host.Undo();
                Assert.Equal("2", RevitSequence(Export(s, "ExportAllModifiedToSDS2", "again.xml")));

                // This undo takes back the export just made and the redo restores it, so the
                // following export is 3.
                s.Host.Undo();
                s.Host.Redo();
                Assert.Equal("3", RevitSequence(Export(s, "ExportAllModifiedToSDS2", "third.xml")));
                // the second export of the session, named as the first
                s.Host.Undo();
                Assert.Equal("3", RevitSequence(Export(s, "ExportAllModifiedToSDS2", "third-again.xml")));
            }
        }

        [Fact]
        public void ClosingDropsTheProjectData()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                s.Host.Delete(1016);
                Assert.Equal("2", RevitSequence(Export(s, "ExportAllModifiedToSDS2", "second.xml")));

                // closed without saving: the file still holds sequence 2 and member 1016
                Reopen(s);
                s.Host.Delete(1017);
                XmlDocument again = Export(s, "ExportAllModifiedToSDS2", "again.xml");
                // Closing without saving dropped the step that export made, so this export is 2
                // again; 1016 is back in the file and is not sent.
                Assert.Equal("2", RevitSequence(again));
                Assert.Null(Sent(again, Beam1016));
                Assert.Equal("deleted", Sent(again, Beam1017).GetAttribute("state"));
            }
        }

        [Fact]
        public void ImportKeepsOnlyDeletionsNewerThanItsSyncThatHaveAnId()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                s.Host.Delete(1016);
                // the new member gets its SDS2 id from the import, so that takes the file in
                AddBeam(s.Document);
                XmlDocument second = Export(s, "ExportAllModifiedToSDS2", "second.xml");
                // after that export: one member known to the detailing program, one never sent
                s.Host.Delete(1017);
                FamilyInstance beam = AddBeam(s.Document);
                string beamId = beam.UniqueId;
                s.Host.Delete(beam.Id.IntegerValue);

                // Acknowledges the second export as SDS2 sequence 6 without linking the job again,
                // since the project is already linked to J1.
                Acknowledge(s, second, 6, linkJob: false);
                XmlDocument third = Export(s, "ExportAllModifiedToSDS2", "third.xml");
                // After the import, two members are dropped: 1016, deleted before the acknowledged
                // export, and the added-then-deleted beam, which never got an SDS2 id. 1017,
                // deleted after that export, is still sent.
                Assert.Null(Sent(third, Beam1016));
                Assert.Null(Sent(third, beamId));
                Assert.Equal("deleted", Sent(third, Beam1017).GetAttribute("state"));

                s.Host.Save();
                // The map saved in SDS2_PROJ keeps the same members as the export.
                string map = StoredMap(s.Document);
                Assert.DoesNotContain(Beam1016, map);
                Assert.DoesNotContain(beamId, map);
                Assert.Contains(Beam1017, map);
            }
        }

        [Fact]
        public void MapSavedWithTheProjectIsReadBackUnchanged()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                // a member with no SDS2 id yet, and a deleted one
                AddBeam(s.Document);
                s.Host.Delete(1016);
                s.Host.Save();
                string map = StoredMap(s.Document);
                // The saved map records a deleted member as an Element with its id and
                // deleted="True".
                Assert.Contains("<Element id=\"1016\" deleted=\"True\">", map);

                Reopen(s);
                s.Host.Save();
                // Reopening reads the map and saving writes it again; equal text shows the round
                // trip loses and adds nothing.
                Assert.Equal(map, StoredMap(s.Document));
            }
        }

        [Fact]
        public void ExportAfterSaveAsGoesOnFromTheProject()
        {
            using (var s = new RevitSession())
            {
                OpenTrackedProject(s);
                // After saving under a new path the tracking goes on: the next export is 2 and
                // sends the deletion of 1016.
                s.Host.SaveAs(s.PathOf("Copy.rvt"));
                s.Host.Delete(1016);
                XmlDocument second = Export(s, "ExportAllModifiedToSDS2", "second.xml");
                Assert.Equal("2", RevitSequence(second));
                Assert.Equal("deleted", Sent(second, Beam1016).GetAttribute("state"));
            }
        }
    }
}
