/*
 * Drives the connection-design round trip end to end inside a Revit session that loads the add-in
 * from its manifest. A model is exported through a button, an answer from the detailing program is
 * built from that export, and the answer is imported with every dialog answered in advance.
 * FromDetailer builds each answer and Import feeds it through the queued dialogs.
 * OpenDesignedProject chains the two, so most tests start from a project already linked to job J1
 * and carrying designs. The tests then read the results back from extensible storage, member
 * parameters, the change dialog's tree and the next export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using DormeNex;
using Xunit;

using static CalreDex.Tests.Steps;

namespace CalreDex.Tests
{
    /// <summary>
    /// The connection-design round trip with the stand-in of the connection-design add-in loaded by
    /// its own manifest, as the host loads it.
    /// </summary>
    public class ConnDesignTests
    {
        private const string Beam1016 = "711e6e4d-678e-4946-991f-92b96c27b863-000003f8";
        private const string Beam1017 = "58bf16f7-097e-4c06-bddc-933820e1c367-000003f9";
        private const string Fab1 = "fab.one=1\n";
        private const string Job1 = "design.design_mthd=3\njob.one=1\n";

        /// <summary>
        /// Turns an export into an answer for round sequence, then adds what a connection-designing
        /// detailer sends: file version 4, the Fab and Job setup texts in Base64, one material file
        /// and one grade map entry. Each Model/Element gets a fresh ConnDesign. connection(part,
        /// uniqueId) gives the text of each part, and null leaves that part out, so a test can give
        /// a member one end but not the other. Fab carries fabSequence while Job and the parts
        /// carry sequence, which lets a test send a Fab setup no newer than the one already stored.
        /// </summary>
        private static XmlDocument FromDetailer(XmlDocument export, uint sequence, string fab, uint fabSequence, string job,
            Func<string, string, string> connection, string version = "2022.10")
        {
            XmlDocument doc = TransferFiles.TurnRound(export, sequence, "J1", version);
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("fileVersion", "4");
            // Each block goes in after the one before it, so the root reads Timestamp,
            // SetupOptions, ConnDesignMtrlList, ConnDesignGradeMap in that order.
            XmlElement setup = (XmlElement)root.InsertAfter(doc.CreateElement("SetupOptions"), root["Timestamp"]);
            TransferFiles.Add(setup, "Fab", Base64(fab)).SetAttribute("sequence", fabSequence.ToString());
            TransferFiles.Add(setup, "Job", Base64(job)).SetAttribute("sequence", sequence.ToString());
            XmlElement mtrl = (XmlElement)root.InsertAfter(doc.CreateElement("ConnDesignMtrlList"), setup);
            XmlElement item = TransferFiles.Add(mtrl, "MtrlItem", null);
            item.SetAttribute("Index", "1");
            item.SetAttribute("Name", "bolts.mtrl");
            XmlElement grade = TransferFiles.Add((XmlElement)root.InsertAfter(doc.CreateElement("ConnDesignGradeMap"), mtrl), "GradeItem", null);
            grade.SetAttribute("Index", "3");
            grade.SetAttribute("Name", "A992");
            grade.SetAttribute("Fu", "65");
            grade.SetAttribute("Fy", "50");
            grade.SetAttribute("poisson", "0.3");
            grade.SetAttribute("elasticity", "29000");
            foreach (XmlElement el in root.SelectNodes("Model/Element"))
            {
                // An answer built from an export that already carries designs would otherwise end
                // with two ConnDesign children on one element.
                if (el["ConnDesign"] != null)
                {
                    el.RemoveChild(el["ConnDesign"]);
                }
                XmlElement connDesign = TransferFiles.Add(el, "ConnDesign", null);
                foreach (string part in new[] { "MemberOptions", "ConnectionLeft", "ConnectionRight" })
                {
                    string text = connection(part, el["UniqueID"].InnerText);
                    if (text != null)
                    {
                        TransferFiles.Add(connDesign, part, text).SetAttribute("sequence", sequence.ToString());
                    }
                }
            }
            return doc;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        // Imports the file. changes gets the texts of the member change dialog, whose OK is pressed;
        // each press answers the next message box.
        private static Result Import(RevitSession s, XmlDocument file, string name, List<string> changes, params string[] presses)
        {
            file.Save(s.PathOf(name));
            // Clearing Seen here makes its indices count from this import: Seen[0] is the file
            // dialog and Seen[1] the first press.
            Dialogs.Reset();
            Dialogs.ChooseFile(s.PathOf(name));
            // Answers are taken in queue order, one form each, so presses must be listed in the
            // order their message boxes appear, after the file dialog.
            foreach (string press in presses)
            {
                Dialogs.Press(press);
            }
            if (changes != null)
            {
                // Queued last. The answer declines any form that is not the change form or has no
                // tree, so a message box shown here instead would stay unanswered and Pending
                // would not reach 0.
                Dialogs.Answer(f =>
                {
                    TreeView tree = Dialogs.AllControls(f).OfType<TreeView>().FirstOrDefault();
                    if (!(f is MemberChangeForm) || tree == null)
                    {
                        return false;
                    }
                    changes.AddRange(All(tree.Nodes).Select(n => n.Text));
                    return Dialogs.Click(f, "OK");
                });
            }
            Result result = s.Host.Click("ImportAllToSDS2");
            // 0 shows that each queued answer met its form; a leftover press means the import
            // asked fewer questions than the test expected.
            Assert.Equal(0, Dialogs.Pending);
            return result;
        }

        /// <summary>
        /// Depth first, each node before its children, so a change list reads heading, member,
        /// change: for example Modifying, the beam's GUID, then ElemConnDesignLeftChanged.
        /// </summary>
        private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in All(node.Nodes))
                {
                    yield return child;
                }
            }
        }

        // The sample, exported once and given connection designs and setup by the detailing
        // program's answer (SDS2 sequence 5, acknowledging Revit sequence 1); the first import
        // links the project to the job.
        private static XmlDocument OpenDesignedProject(RevitSession s, Func<string, string, string> connection)
        {
            s.Open();
            XmlDocument first = Export(s, "ExportAllToSDS2", "first.xml", true);
            // The single Yes answers the one message box of this first import. The export from
            // before the import is returned, so a test can check what it lacked or build a second
            // answer from it.
            Assert.Equal(Result.Succeeded, Import(s, FromDetailer(first, 5, Fab1, 5, Job1, connection), "back.xml", null, "Yes"));
            return first;
        }

        private static DataStorage ProjectStorage(Document doc)
        {
            // Null when no storage carries a valid project-info entity, in which case ProjectData
            // throws.
            return new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .FirstOrDefault(d => d.GetEntity(RoundTripConnection.StorageSchemaForProjectInfo).IsValid());
        }

        private static string ProjectData(Document doc, string name)
        {
            return ProjectStorage(doc).GetEntity(RoundTripConnection.StorageSchemaForProjectInfo).Get<string>(name);
        }

        private static Element Member(RevitSession s, string uniqueId)
        {
            return s.Document.GetElement(uniqueId);
        }

        private static XmlElement Sent(XmlDocument export, string uniqueId)
        {
            // Null when the export leaves the member out, which is how the tests show a member was
            // not sent.
            return (XmlElement)export.SelectSingleNode("/RevitIntegration/Model/Element[UniqueID='" + uniqueId + "']");
        }

        [Fact]
        public void ExportWritesTheConnectionDesignsAndSetup()
        {
            using (var s = new RevitSession("2022", "DormeNex.addin"))
            {
                // Every part text is "part uniqueId", for example "ConnectionLeft " followed by
                // the beam's id, so any stored or exported value shows which member and end it
                // came from.
                XmlDocument first = OpenDesignedProject(s, (part, id) => part + " " + id);
                // before the project carried connection design the export had none
                Assert.Equal("3", first.DocumentElement.GetAttribute("fileVersion"));
                Assert.Null(first.DocumentElement["ConnDesignMtrlList"]);

                // the designer edits the job setup
                using (Transaction t = new Transaction(s.Document, "Job setup"))
                {
                    t.Start();
                    DataStorage storage = ProjectStorage(s.Document);
                    Entity entity = storage.GetEntity(RoundTripConnection.StorageSchemaForProjectInfo);
                    // Writing DD_jsetup straight into project storage gives the next export a job
                    // setup that differs from the one the round stored; the area_beam line is
                    // there to be dropped when the setup is reduced.
                    entity.Set<string>("DD_jsetup", "design.design_mthd=3\narea_beam.x=1\njob.two=2\n");
                    storage.SetEntity(entity);
                    t.Commit();
                }

                XmlElement root = Export(s, "ExportAllToSDS2", "second.xml").DocumentElement;
                Assert.Equal("4", root.GetAttribute("fileVersion"));
                // Both versions follow the imported answer, whose version defaulted to 2022.10.
                Assert.Equal("2022.10", root["SDS2"].GetAttribute("version"));
                Assert.Equal("2022.10.0", root["SDS2"].GetAttribute("data_version"));
                XmlElement mtrl = (XmlElement)root.SelectSingleNode("ConnDesignMtrlList/MtrlItem");
                Assert.Equal(new[] { "1", "bolts.mtrl" }, new[] { mtrl.GetAttribute("Index"), mtrl.GetAttribute("Name") });
                XmlElement grade = (XmlElement)root.SelectSingleNode("ConnDesignGradeMap/GradeItem");
                Assert.Equal("3", grade.GetAttribute("Index"));
                Assert.Contains("A992", grade.GetAttribute("Name"));
                Assert.Equal(new[] { "65", "50" }, new[] { grade.GetAttribute("Fu"), grade.GetAttribute("Fy") });

                // only the changed setup goes out, reduced, with the sequence of this export
                Assert.Null(root["SetupOptions"]["Fab"]);
                XmlElement job = root["SetupOptions"]["Job"];
                // The sent text has the area_beam line dropped and EOF appended:
                // "design.design_mthd=3\narea_beam.x=1\njob.two=2\n" becomes
                // "design.design_mthd=3\njob.two=2\nEOF\n".
                Assert.Equal("design.design_mthd=3\njob.two=2\nEOF\n", Encoding.UTF8.GetString(Convert.FromBase64String(job.InnerText)));
                Assert.Equal(root["Revit"]["Sequence"].InnerText, job.GetAttribute("sequence"));

                XmlNodeList elements = root.SelectNodes("Model/Element");
                // Eight sample members. The answer had tagged every part with 5, yet each part
                // below comes back with 1.
                Assert.Equal(8, elements.Count);
                foreach (XmlElement el in elements)
                {
                    string id = el["UniqueID"].InnerText;
                    foreach (string part in new[] { "MemberOptions", "ConnectionLeft", "ConnectionRight" })
                    {
                        // the sequence of the Revit round the detailing program acknowledged
                        Assert.Equal(part + " " + id, el["ConnDesign"][part].InnerText);
                        Assert.Equal("1", el["ConnDesign"][part].GetAttribute("sequence"));
                    }
                }
            }
        }

        [Fact]
        public void ImportStoresConnectionDesignsReportsChangesAndKeepsOnlyNewerSetup()
        {
            using (var s = new RevitSession("2022", "DormeNex.addin"))
            {
                OpenDesignedProject(s, (part, id) => part + " " + id);
                Document doc = s.Document;
                // Designs are read back through RoundTripConnection, while MemberOptions is read
                // from the member's own entity.
                var designs = new RoundTripConnection(doc);
                Assert.True(RoundTripConnection.DocumentIsReady(doc));
                foreach (string id in new[] { Beam1016, Beam1017 })
                {
                    Element member = Member(s, id);
                    Assert.Equal("MemberOptions " + id, member.GetEntity(RoundTripConnection.StorageSchemaForMemberInfo).Get<string>("MemberOptions"));
                    // End index 0 is the left end and 1 the right end.
                    Assert.Equal("ConnectionLeft " + id, designs.GetConnectionFor(member, 0));
                    Assert.Equal("ConnectionRight " + id, designs.GetConnectionFor(member, 1));
                    // The stored left hash equals one recomputed from the same options text, left
                    // text and end index, so the import hashes exactly what it stored.
                    Assert.Equal(designs.MapAndComputeConnectionHash("MemberOptions " + id, "ConnectionLeft " + id, 0),
                        member.LookupParameter("SDS2_ConnLeft_Hash").AsString());
                    // 1 is the Revit round that the answer acknowledged, not the 5 the answer
                    // carried.
                    Assert.Equal(1, member.LookupParameter("SDS2_ConnRight_Seq").AsInteger());
                }
                Assert.Equal(Fab1, ProjectData(doc, "DD_fsetup"));
                Assert.Equal(Job1, ProjectData(doc, "DD_jsetup"));
                Assert.Equal(new[] { "bolts.mtrl" }, designs.GetMtrlFileList());
                // Grade index 3 maps to the id of a Material whose name holds the grade name A992.
                Assert.Contains("A992", ((Material)doc.GetElement(designs.GetGradeMapping()[3])).Name);

                // the next round changes one end; its Fab setup is of the round already imported
                // (sequence 5), its Job setup new
                var changes = new List<string>();
                XmlDocument next = FromDetailer(Export(s, "ExportAllToSDS2", "second.xml"), 6, "fab.two=2\n", 5, "design.design_mthd=3\njob.two=2\n",
                    (part, id) => part + " " + id + (id == Beam1016 && part == "ConnectionLeft" ? " redesigned" : ""));
                // Only the change form is answered, so this import must show no other dialog after
                // the file dialog.
                Assert.Equal(Result.Succeeded, Import(s, next, "back2.xml", changes));
                // changes[0] is the tree's heading and changes[2] the change under beam 1016; beam
                // 1017 is unchanged, which leaves three entries in all.
                Assert.Equal(new[] { RevitRoundtrip.Modifying, RevitRoundtrip.ElemConnDesignLeftChanged }, new[] { changes[0], changes[2] });
                Assert.Contains(Member(s, Beam1016).LookupParameter("SDS2_GUID").AsString(), changes[1]);
                Assert.Equal(3, changes.Count);
                Assert.Equal("ConnectionLeft " + Beam1016 + " redesigned", designs.GetConnectionFor(Member(s, Beam1016), 0));
                // Fab1 stays because the new Fab setup's sequence, 5, is not newer than the stored
                // round 5, while the Job setup at 6 replaces Job1. Both are stored as received,
                // without EOF.
                Assert.Equal(Fab1, ProjectData(doc, "DD_fsetup"));
                Assert.Equal("design.design_mthd=3\njob.two=2\n", ProjectData(doc, "DD_jsetup"));
            }
        }

        [Fact]
        public void ConnectionEndsAreAddedChangedOrUnchanged()
        {
            using (var s = new RevitSession("2022", "DormeNex.addin"))
            {
                // beam 1016 gets both ends, beam 1017 its left end only
                XmlDocument first = OpenDesignedProject(s, (part, id) =>
                    id == Beam1016 || (id == Beam1017 && part == "ConnectionLeft") ? part + " " + id : null);

                // then, answering the same export again, 1016's left end changes and its right end
                // stays; 1017 gets a right end
                foreach (XmlElement el in first.SelectNodes("/RevitIntegration/Model/Element"))
                {
                    // Writes the GUIDs the first import gave the members into the reused export,
                    // so the second answer names the members by those GUIDs.
                    el["SDS2_GUID"].InnerText = Member(s, el["UniqueID"].InnerText).LookupParameter("SDS2_GUID").AsString();
                }
                var changes = new List<string>();
                // Beam 1016 gets all three parts with its left end redesigned; beam 1017 gets both
                // ends but no MemberOptions.
                XmlDocument next = FromDetailer(first, 6, Fab1, 6, Job1, (part, id) =>
                    id == Beam1016 ? part + " " + id + (part == "ConnectionLeft" ? " redesigned" : "")
                    : id == Beam1017 && part != "MemberOptions" ? part + " " + id : null);
                Assert.Equal(Result.Succeeded, Import(s, next, "back2.xml", changes));
                string guid1016 = Member(s, Beam1016).LookupParameter("SDS2_GUID").AsString();
                string guid1017 = Member(s, Beam1017).LookupParameter("SDS2_GUID").AsString();
                // Only new or different ends are reported: 1016's unchanged right end and options,
                // and 1017's unchanged left end, add nothing. Each text holding a GUID is mapped
                // to the bare GUID so the order can be compared.
                Assert.Equal(new[] { RevitRoundtrip.Modifying, guid1016, RevitRoundtrip.ElemConnDesignLeftChanged,
                    guid1017, RevitRoundtrip.ElemConnDesignRightAdded },
                    changes.Select(c => c.Contains(guid1016) ? guid1016 : c.Contains(guid1017) ? guid1017 : c));

                // ends that came from the detailing program are not sent back; the designer then
                // changes 1017's right end, and the next export sends that end alone
                XmlDocument export = Export(s, "ExportAllModifiedToSDS2", "second.xml");
                // Designs that arrived by import do not count as modifications.
                Assert.Null(Sent(export, Beam1016));
                Assert.Null(Sent(export, Beam1017));
                var designs = new RoundTripConnection(s.Document);
                using (Transaction t = new Transaction(s.Document, "Design"))
                {
                    t.Start();
                    // Set inside a transaction, as any change to the document needs one.
                    designs.SetConnectionFor(Member(s, Beam1017), 1, "designed right");
                    t.Commit();
                }
                export = Export(s, "ExportAllModifiedToSDS2", "third.xml");
                Assert.Null(Sent(export, Beam1016));
                XmlElement connDesign = Sent(export, Beam1017)["ConnDesign"];
                // Only the end the designer changed is sent; the unchanged left end is left out.
                Assert.Null(connDesign["ConnectionLeft"]);
                Assert.Equal("designed right", connDesign["ConnectionRight"].InnerText);
                Assert.Equal(export.SelectSingleNode("/RevitIntegration/Revit/Sequence").InnerText, connDesign["ConnectionRight"].GetAttribute("sequence"));
            }
        }

        [Fact]
        public void UnsupportedDesignMethodOrIncompatibleVersionAsksToGoOnWithout()
        {
            using (var s = new RevitSession("2022", "DormeNex.addin"))
            {
                s.Open();
                XmlDocument first = Export(s, "ExportAllToSDS2", "first.xml", true);
                // Every element gets all three parts, so designs are always on offer.
                Func<string, string, string> all = (part, id) => part + " " + id;

                // a design method the designer lacks: Cancel stops the import
                Assert.Equal(Result.Cancelled, Import(s, FromDetailer(first, 5, Fab1, 5, "design.design_mthd=9\n", all),
                    "method.xml", null, "Yes", "Cancel"));
                // Seen[2] is the third answered form: the file dialog, the Yes, then this message.
                Assert.Contains(RevitRoundtrip.ConnDesignMethodInvalid, Dialogs.Seen[2]);
                // After Cancel the document stays without connection design.
                Assert.False(RoundTripConnection.DocumentIsReady(s.Document));

                // a version of the detailing program the designer can't read: OK goes on without
                // connection design
                Assert.Equal(Result.Succeeded, Import(s, FromDetailer(first, 5, Fab1, 5, Job1, all, "2019.05"),
                    "version.xml", null, "Yes", "OK"));
                Assert.Contains(RevitRoundtrip.ConnDesignMismatch, Dialogs.Seen[2]);
                Assert.False(RoundTripConnection.DocumentIsReady(s.Document));
                // An end that was never stored reads as an empty string.
                Assert.Equal("", new RoundTripConnection(s.Document).GetConnectionFor(Member(s, Beam1016), 0));
                // The GUID shows the member import went ahead even though connection design was
                // skipped.
                Assert.False(string.IsNullOrEmpty(Member(s, Beam1016).LookupParameter("SDS2_GUID").AsString()));
            }
        }
    }
}
