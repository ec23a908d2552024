/*
 * Drives the add-in's import command end to end against a sample project. Each test exports, turns
 * the export round into the detailing program's acknowledgment and imports it, then edits copies
 * of that file and imports them again. Import saves each file under a new name, queues one answer
 * for each expected dialog plus three padding answers, clicks the button, and then checks that no
 * unplanned message or change dialog appeared. The answers record what they read into the shared
 * s_messages list or into the caller's collections, which the tests compare with parameters,
 * locations and the undo history. Next clones before it edits, so one acknowledgment can seed
 * several variants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    /// <summary>
    /// The import button with files made from the project's own export, turned round and edited as
    /// the detailing program sends them. Sample.rvt: columns 1012-1015, beams 1016 (0,0)-(30,0),
    /// 1017 (30,0)-(30,20), 1018 and 1019 running back.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// The text an import reports when a file holds nothing new; tests compare it with the last
        /// message read.
        /// </summary>
        private static string Current => string.Format(RevitRoundtrip.DocumentIsCurrent, "Project Name");

        // Exports, then imports the detailing program's first answer (sequence 1, job J1), which
        // acknowledges the export and, after the user agrees, ties the project to the job.
        private static XmlDocument Acknowledged(RevitSession s)
        {
            XmlDocument ack = TransferFiles.TurnRound(Steps.Export(s, "ExportAllToSDS2", "export.xml", true), 1);
            // The "Yes" answers the association question, and its text lands in s_messages, which
            // the first test checks.
            Assert.Equal(Result.Succeeded, Import(s, ack, Message("Yes")));
            return ack;
        }

        // The detailing program's next file: the same members, stamped with a newer sequence.
        private static XmlDocument Next(XmlDocument file, uint sequence)
        {
            // Cloning leaves the caller's document untouched, so Changed(ack) can be called
            // several times without edits piling up.
            XmlDocument next = (XmlDocument)file.Clone();
            string seq = sequence.ToString(CultureInfo.InvariantCulture);
            next.DocumentElement["SDS2"]["Sequence"].InnerText = seq;
            // Each element carries its own sequence as well, and an import skips elements whose
            // sequence is already imported, so every element is stamped.
            foreach (XmlElement e in next.SelectNodes("RevitIntegration/Model/Element/Sequence"))
            {
                e.InnerText = seq;
            }
            return next;
        }

        // The file's element of a project member; a Revit unique id ends with the element id in hex.
        private static XmlElement Member(XmlDocument file, int id)
        {
            // Single throws unless exactly one element matches; "x8" gives eight lowercase hex
            // digits, so 1016 becomes "000003f8".
            return file.SelectNodes("RevitIntegration/Model/Element").Cast<XmlElement>()
                .Single(e => e["UniqueID"].InnerText.EndsWith(id.ToString("x8")));
        }

        /// <summary>
        /// Takes "name=value" pairs separated by single spaces; a pair without '=' makes
        /// Split('=')[1] throw IndexOutOfRangeException.
        /// </summary>
        private static void Set(XmlElement e, string attributes)
        {
            foreach (string a in attributes.Split(' '))
            {
                e.SetAttribute(a.Split('=')[0], a.Split('=')[1]);
            }
        }

        private static XmlElement NewMember(XmlDocument file, string size, string type, int y)
        {
            // A deep copy of beam 1016 keeps every child the import reads, and only the identity
            // and position are then changed.
            XmlElement e = (XmlElement)Member(file, 1016).CloneNode(true);
            // An empty unique id marks the member as new to the project; ChangeDialog then keys it
            // by section size.
            e["UniqueID"].InnerText = string.Empty;
            e["SDS2_GUID"].InnerText = Guid.NewGuid().ToString();
            Set(e["WorkPoint"]["Left"], "y=" + y);
            Set(e["WorkPoint"]["Right"], "y=" + y);
            e["Member"]["SectionSize"]["Name"].InnerText = size;
            e["Member"]["SectionSize"]["Type"].InnerText = type;
            file.DocumentElement["Model"].AppendChild(e);
            return e;
        }

        /// <summary>
        /// Counts the files saved, so each import writes a new name (import1.xml, import2.xml,
        /// ...).
        /// </summary>
        private static int s_files;
        /// <summary>
        /// Texts of the message boxes that Message answered; tests clear it before the part they
        /// check.
        /// </summary>
        private static readonly List<string> s_messages = new List<string>();
        /// <summary>
        /// Texts of dialogs no planned answer took, filled by Unexpected and cleared at the start
        /// of each import.
        /// </summary>
        private static readonly List<string> s_unexpected = new List<string>();

        // Saves the file, clicks the import button, chooses the file and answers the dialogs in
        // order; a message or change dialog other than those is noted and closed, so a fault fails
        // the test instead of blocking it.
        private static Result Import(RevitSession s, XmlDocument file, params Func<Form, bool>[] answers)
        {
            string path = s.PathOf("import" + (++s_files) + ".xml");
            file.Save(path);
            Dialogs.ChooseFile(path);
            s_unexpected.Clear();
            // Three padding answers that match nothing follow the given ones, so a dialog beyond
            // those planned still reaches Unexpected.
            foreach (Func<Form, bool> answer in answers.Concat(Enumerable.Repeat<Func<Form, bool>>(f => false, 3)))
            {
                // When the planned answer declines a form, Unexpected gets it, so a wrong dialog
                // at that place is noted and closed.
                Dialogs.Answer(f => answer(f) || Unexpected(f));
            }
            Result result = s.Host.Click("ImportAllToSDS2");
            // Dialogs may come after Click returns; this waits up to 50 × 100 ms = 5 s while more
            // than the padding answers remain.
            for (int i = 0; i < 50 && Dialogs.Pending > 3; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(s_unexpected);
            // Three left means every given answer was taken and no padding answer was needed.
            Assert.Equal(3, Dialogs.Pending);
            // Clears leftover answers so the next import or test starts with none queued.
            Dialogs.Reset();
            return result;
        }

        private static string MessageText(Form f)
        {
            // Message boxes are told apart by a private field read through reflection; any other
            // form gives null.
            return f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) as string;
        }

        private static bool Unexpected(Form f)
        {
            // Forms that are neither a change dialog nor a message box are left alone.
            if (!(f is MemberChangeForm) && MessageText(f) == null)
            {
                return false;
            }
            s_unexpected.Add(MessageText(f) ?? f.Text);
            // Cancel is tried first so that an unplanned change dialog applies nothing; OK closes
            // a box that has no Cancel.
            return Dialogs.Click(f, "Cancel") || Dialogs.Click(f, "OK");
        }

        // Reads a message box (the task dialog of the stand-in) and presses the button.
        private static Func<Form, bool> Message(string button)
        {
            return f =>
            {
                string text = MessageText(f);
                // Declining a form that has no message text or lacks the button leaves it to
                // Unexpected.
                if (text == null || !Dialogs.Click(f, button))
                {
                    return false;
                }
                // The text is recorded only after the click succeeds.
                s_messages.Add(text);
                return true;
            };
        }

        // The member change dialog: the change lines of each member (by unique id), the groups, and
        // a click on each member to untick before pressing the button.
        private static Func<Form, bool> ChangeDialog(Dictionary<string, List<string>> changes, List<string> groups, string button, params int[] untick)
        {
            return f =>
            {
                TreeView tree = Dialogs.AllControls(f).OfType<TreeView>().FirstOrDefault();
                // A visible Cancel is required, so the same form class shown without one is left
                // to the other answers.
                if (!(f is MemberChangeForm) || tree == null || !Dialogs.AllControls(f).Any(c => c.Text == "Cancel" && c.Visible))
                {
                    return false;
                }
                // The top nodes are the groups, their children the members with the file element
                // as Tag, and the grandchildren the change lines.
                foreach (TreeNode group in tree.Nodes)
                {
                    groups.Add(group.Text);
                    foreach (TreeNode member in group.Nodes)
                    {
                        DDXmlElement elem = (DDXmlElement)member.Tag;
                        // New members have an empty unique id and are keyed by section size, so
                        // two new members of one size would share a key.
                        changes[elem.UniqueID.Length > 0 ? elem.UniqueID : elem.SectionSize] = member.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
                        // Members are matched by the hex suffix of their unique id; new members
                        // never match.
                        if (untick.Any(id => elem.UniqueID.EndsWith(id.ToString("x8"))))
                        {
                            // Invokes the protected click handler, as a mouse click on the node
                            // would, to toggle the member's tick.
                            typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(member, MouseButtons.Left, 1, 0, 0) });
                        }
                    }
                }
                return Dialogs.Click(f, button);
            };
        }

        private static List<string> Changes(Dictionary<string, List<string>> changes, int id)
        {
            return changes.Single(c => c.Key.EndsWith(id.ToString("x8"))).Value;
        }

        private static string P(RevitSession s, int id, string name)
        {
            // AsValueString can return null, and this maps it to an empty string so tests can
            // compare with string.Empty.
            return s.Document.GetElement(new ElementId(id)).LookupParameter(name).AsValueString() ?? string.Empty;
        }

        private static XYZ Start(RevitSession s, int id)
        {
            // Only line-based members have a LocationCurve; the cast fails for any other location.
            return ((LocationCurve)s.Document.GetElement(new ElementId(id)).Location).Curve.GetEndPoint(0);
        }

        [Fact]
        public void MatchingFileReportsTheDocumentCurrent()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                using (Transaction t = new Transaction(s.Document, "Rotate"))
                {
                    t.Start();
                    // one beam that runs the detailing program's way and one that runs back
                    s.Document.GetElement(new ElementId(1017)).get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE).Set(0.5);
                    s.Document.GetElement(new ElementId(1019)).get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE).Set(0.5);
                    t.Commit();
                }
                s_messages.Clear();
                XmlDocument ack = Acknowledged(s);
                Assert.Equal(string.Format(RevitRoundtrip.AssociateProjectWith, "J1"), s_messages.Single());
                // the acknowledgment needs no review: it stores the detailing program's ids
                Assert.Equal(Member(ack, 1016)["SDS2_GUID"].InnerText, P(s, 1016, "SDS2_GUID"));
                // Taken after the acknowledgment so that the second import's undo steps can be
                // counted alone.
                int undoSteps = s.Document.GetUndoNames().Count;

                // the same members again, encrypted as the detailing program sends them
                XmlDocument encrypted = TwofishXmlEncryption.TwofishXmlEncrypt(Next(ack, 2), "SDS2 2022", "J1", "Sample",
                    "urn:x", new byte[16], new byte[16]);
                Assert.Equal(Result.Succeeded, Import(s, encrypted, Message("OK")));
                Assert.Equal(Current, s_messages.Last());
                // A file that matches the project adds no transaction.
                Assert.Equal(undoSteps, s.Document.GetUndoNames().Count);
                Assert.Equal("0.5", P(s, 1017, "Cross-Section Rotation"));
                Assert.Equal("0.5", P(s, 1019, "Cross-Section Rotation"));
            }
        }

        // A moved beam, a column's top, a size, a grade, a rotation, a camber and a stud count.
        private static XmlDocument Changed(XmlDocument ack)
        {
            XmlDocument next = Next(ack, 2);
            // Both ends move to y = 12 in the file's units; the test reads it back as 1.0 ft.
            Set(Member(next, 1016)["WorkPoint"]["Left"], "y=12");
            Set(Member(next, 1016)["WorkPoint"]["Right"], "y=12");
            // 2 in below the top work point
            Set(Member(next, 1012)["WorkPoint"]["Top"], "z=158 setback=2");
            XmlElement member = Member(next, 1017)["Member"];
            // The export writes beam rotations negated, so -0.5 here becomes 0.5 in the project.
            TransferFiles.Add(member, "Rotation", "-0.5");
            TransferFiles.Add(member, "Camber", "0.75");
            TransferFiles.Add(member, "StudCount", "12");
            Member(next, 1018)["Member"]["SectionSize"]["Name"].InnerText = "W14X30";
            foreach (int id in new[] { 1018, 1019 })
            {
                Member(next, id)["Member"]["Grade"].InnerText = "A992";
                // Both 1018 and 1019 get the new grade; the change test unticks 1019 so only
                // 1018's is applied.
                Set(Member(next, id)["Member"]["Grade"], "Name=A992 Fu=65 Fy=50 poisson=0.3 elasticity=29000");
            }
            return next;
        }

        [Fact]
        public void ChangesAreShownAndTheTickedOnesAppliedInOneUndoStep()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument ack = Acknowledged(s);
                using (Transaction t = new Transaction(s.Document, "Type"))
                {
                    // text a user typed counts as none
                    t.Start();
                    s.Document.GetElement(new ElementId(1017)).get_Parameter(BuiltInParameter.STRUCTURAL_NUMBER_OF_STUDS).Set("many");
                    s.Document.GetElement(new ElementId(1017)).get_Parameter(BuiltInParameter.STRUCTURAL_CAMBER).Set("1/2");
                    t.Commit();
                }
                int undoSteps = s.Document.GetUndoNames().Count;
                string members = s.Host.Members();
                var changes = new Dictionary<string, List<string>>();
                var groups = new List<string>();
                // 1019 is unticked, so its grade change is shown but not applied.
                Assert.Equal(Result.Succeeded, Import(s, Changed(ack), ChangeDialog(changes, groups, "OK", 1019)));

                Assert.Equal(new[] { RevitRoundtrip.Modifying }, groups);
                // Five members change: 1012, 1016, 1017, 1018 and 1019.
                Assert.Equal(5, changes.Count);
                Assert.Equal(new[] { RevitRoundtrip.ElemWorklineMoved }, Changes(changes, 1016));
                Assert.Equal(new[] { RevitRoundtrip.ColumnTopSetbackChange }, Changes(changes, 1012));
                Assert.Equal(new[] { RevitRoundtrip.ElemCamberChanged, RevitRoundtrip.ElemRotationChanged, RevitRoundtrip.ElemStudCountChanged }, Changes(changes, 1017));
                Assert.Equal(new[] { RevitRoundtrip.ElemSizeChanged, RevitRoundtrip.ElemGradeChanged }, Changes(changes, 1018));
                Assert.Equal(new[] { RevitRoundtrip.ElemGradeChanged }, Changes(changes, 1019));

                // y = 12 from the file arrives as 12 / 12 = 1.0 ft.
                Assert.Equal(1.0, Start(s, 1016).Y, 6);
                Assert.Equal("1", P(s, 1012, "Top Offset"));
                // the export sends the rotation of beams negated
                Assert.Equal("0.5", P(s, 1017, "Cross-Section Rotation"));
                Assert.Equal("0.75", P(s, 1017, "Camber Size"));
                Assert.Equal("12", P(s, 1017, "Number of studs"));
                Assert.Equal("W14X30", ((FamilyInstance)s.Document.GetElement(new ElementId(1018))).Symbol.Name);
                Assert.Contains("A992", P(s, 1018, "Structural Material"));
                // Unticked, 1019 keeps an empty material.
                Assert.Equal(string.Empty, P(s, 1019, "Structural Material"));
                // All ticked changes together add exactly one undo step.
                Assert.Equal(undoSteps + 1, s.Document.GetUndoNames().Count);

                // the applied changes are not changes any more
                s_messages.Clear();
                XmlDocument again = Next(Changed(ack), 3);
                // RemoveAll drops the grade's attributes and text, so 1019, whose grade was never
                // applied, now matches the project too.
                Member(again, 1019)["Member"]["Grade"].RemoveAll();
                Assert.Equal(Result.Succeeded, Import(s, again, Message("OK")));
                Assert.Equal(new[] { Current }, s_messages);

                // Undoing the single step restores 1016's position and the members' listing.
                s.Host.Undo();
                Assert.Equal(0.0, Start(s, 1016).Y, 6);
                Assert.Equal(members, s.Host.Members());

                // the undone import is taken back: its file shows the same changes again
                changes.Clear();
                // The file still carries sequence 2, yet its five changes show again, so undo also
                // takes back the record of that sequence.
                Assert.Equal(Result.Succeeded, Import(s, Changed(ack), ChangeDialog(changes, new List<string>(), "OK")));
                Assert.Equal(5, changes.Count);
            }
        }

        [Fact]
        public void NewMembersAreAddedWithTheirTypesAndDeletedOnesDeleted()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument next = Next(Acknowledged(s), 2);
                NewMember(next, "W14X30", "Wide Flange", 60);
                // a size the family file mapped to the material type lacks
                XmlElement made = NewMember(next, "W18X35", "Wide Flange", 180);
                // The dimensions let the import build the missing type: d = 17.7 in gives a height
                // of 17.7 / 12 = 1.475 ft.
                Set(made["Member"]["SectionSize"]["Dimensions"], "d=17.7 bf=6.0 tw=0.3 tf=0.425");
                Member(next, 1018).SetAttribute("state", "deleted");
                // A metric model makes the import switch the project's length units to
                // centimeters.
                next.DocumentElement["Model"].SetAttribute("units", "metric");
                var changes = new Dictionary<string, List<string>>();
                var groups = new List<string>();
                // "Yes" answers a message box shown before the change dialog.
                Assert.Equal(Result.Succeeded, Import(s, next, Message("Yes"), ChangeDialog(changes, groups, "OK")));
                Assert.Equal(UnitTypeId.Centimeters, s.Document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());

                // Ordering by "is Adding" puts Deleting first, whatever order the dialog used.
                Assert.Equal(new[] { RevitRoundtrip.Deleting, RevitRoundtrip.Adding }, groups.OrderBy(g => g == RevitRoundtrip.Adding));
                Assert.Null(s.Document.GetElement(new ElementId(1018)));
                // The sample's highest element id is 1019, so instances above it are the ones just
                // added.
                var added = new FilteredElementCollector(s.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(m => m.Id.IntegerValue > 1019).ToDictionary(m => m.Symbol.Name);
                Assert.Equal(new[] { "W14X30", "W18X35" }, added.Keys.OrderBy(k => k));
                Assert.All(added.Values, m => Assert.Equal("W-Wide Flange", m.Symbol.FamilyName));
                Assert.Equal(17.7 / 12.0, added["W18X35"].Symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT).AsDouble(), 4);
                // y = 180 in the file is 180 / 12 = 15.0 ft.
                Assert.Equal(15.0, Start(s, added["W18X35"].Id.IntegerValue).Y, 6);
                Assert.Equal(made["SDS2_GUID"].InnerText, P(s, added["W18X35"].Id.IntegerValue, "SDS2_GUID"));
            }
        }

        [Fact]
        public void FirstImportIntoANewProjectWritesTheSds2Ids()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                // a job's file that adds one member, for a project not saved yet
                XmlDocument file = TransferFiles.TurnRound(Steps.Export(s, "ExportAllToSDS2", "export.xml", true), 1);
                // An empty path stands for a project that has not been saved yet.
                file.SelectSingleNode("//Revit/Document/Path").InnerText = string.Empty;
                XmlElement added = NewMember(file, "W14X30", "Wide Flange", 60);
                // ToList copies the selection first, since removing nodes while iterating a live
                // node list would change it.
                foreach (XmlElement e in file.SelectNodes("RevitIntegration/Model/Element").Cast<XmlElement>().Where(e => e != added).ToList())
                {
                    e.ParentNode.RemoveChild(e);
                }
                s.Host.NewProject();
                // No answers are passed: an import that only adds members shows no dialog.
                Assert.Equal(Result.Succeeded, Import(s, file));

                // Single proves the new project holds only the imported member.
                FamilyInstance member = new FilteredElementCollector(s.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
                Assert.Equal(added["SDS2_GUID"].InnerText, member.LookupParameter("SDS2_GUID").AsString());
                Assert.NotEmpty(member.LookupParameter("SDS2_HASH").AsString());
            }
        }

        [Fact]
        public void AMemberThatFailsIsListedInTheErrorDialog()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument next = Next(Acknowledged(s), 2);
                // no family is mapped to channels
                NewMember(next, "C10X20", "Channel", 60);
                NewMember(next, "W14X30", "Wide Flange", 120);
                var errors = new List<string>();
                // new members alone need no review, so the error list is the only dialog
                Assert.Equal(Result.Succeeded, Import(s, next, f =>
                {
                    TreeView tree = Dialogs.AllControls(f).OfType<TreeView>().FirstOrDefault();
                    if (f.Text != RevitRoundtrip.ImportErrorList || tree == null)
                    {
                        return false;
                    }
                    // Flattens each top node and its children in order, parent first.
                    errors.AddRange(tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n.Text }.Concat(n.Nodes.Cast<TreeNode>().Select(c => c.Text))));
                    return Dialogs.Click(f, "OK");
                }));

                // One error heading and its single reason line.
                Assert.Equal(2, errors.Count);
                Assert.StartsWith(RevitRoundtrip.Error + ": Beam C10X20", errors[0]);
                Assert.Equal(RevitRoundtrip.MapFamilytoMaterialType, errors[1]);
                // the other member is added all the same
                Assert.Single(new FilteredElementCollector(s.Document).OfClass(typeof(FamilyInstance)), m => m.Id.IntegerValue > 1019);
            }
        }

        [Fact]
        public void HeaderChecksRefuseFilesNotMeantForThisProject()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument ack = Acknowledged(s);
                int undoSteps = s.Document.GetUndoNames().Count;
                s_messages.Clear();

                // the export itself, a file from Revit
                Dialogs.ChooseFile(s.PathOf("export.xml"));
                Dialogs.Answer(Message("OK"));
                Assert.Equal(Result.Failed, s.Host.Click("ImportAllToSDS2"));

                XmlDocument version = Changed(ack);
                // An unknown file version is refused with CannotReadVersion.
                version.DocumentElement.SetAttribute("fileVersion", "5");
                Assert.Equal(Result.Failed, Import(s, version, Message("OK")));

                XmlDocument job = Changed(ack);
                job.SelectSingleNode("//SDS2/Project/Job").InnerText = "J2";
                // The results of these imports are not asserted; only the messages and the
                // unchanged project are.
                Import(s, job, Message("OK"));

                XmlDocument project = Changed(ack);
                project.SelectSingleNode("//Revit/Document/Path").InnerText = s.PathOf("Other.rvt");
                Import(s, project, Message("OK"));

                XmlDocument again = Changed(ack);
                // A header sequence that is already imported is reported as current and not
                // applied.
                again.DocumentElement["SDS2"]["Sequence"].InnerText = "1";
                Import(s, again, Message("OK"));

                Assert.Equal(new[]
                {
                    RevitRoundtrip.AttemptToImportRevitIntoRevit,
                    RevitRoundtrip.CannotReadVersion,
                    string.Format(RevitRoundtrip.ThisTransferFileIsAssociatedToJob, "J2", "J1"),
                    string.Format(RevitRoundtrip.ThisTransferFileIsMeantFor, "Other.rvt"),
                    Current,
                }, s_messages);
                // None of the refused files added an undo step or moved beam 1016.
                Assert.Equal(undoSteps, s.Document.GetUndoNames().Count);
                Assert.Equal(0.0, Start(s, 1016).Y, 6);
            }
        }

        [Fact]
        public void ElementsOfAnOlderSequenceAreSkipped()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument next = Changed(Acknowledged(s));
                // the beam's change was made in the sequence already imported
                Member(next, 1016)["Sequence"].InnerText = "1";
                var changes = new Dictionary<string, List<string>>();
                // The other members' changes are still shown and applied.
                Assert.Equal(Result.Succeeded, Import(s, next, ChangeDialog(changes, new List<string>(), "OK")));

                Assert.DoesNotContain(changes.Keys, k => k.EndsWith(1016.ToString("x8")));
                Assert.Equal(0.0, Start(s, 1016).Y, 6);
                // The column's change in the same file was applied.
                Assert.Equal("1", P(s, 1012, "Top Offset"));
            }
        }

        [Fact]
        public void CancelInTheDialogLeavesTheProjectUnchanged()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                XmlDocument next = Changed(Acknowledged(s));
                int undoSteps = s.Document.GetUndoNames().Count;
                string members = s.Host.Members();
                var changes = new Dictionary<string, List<string>>();
                // Cancel returns Result.Cancelled after the dialog has listed all five members.
                Assert.Equal(Result.Cancelled, Import(s, next, ChangeDialog(changes, new List<string>(), "Cancel")));

                Assert.Equal(5, changes.Count);
                Assert.Equal(members, s.Host.Members());
                Assert.Equal(undoSteps, s.Document.GetUndoNames().Count);

                // the file is not taken as imported: it can be imported afterwards
                changes.Clear();
                // Because Cancel did not record the file's sequence, the same file imports in full
                // afterwards.
                Assert.Equal(Result.Succeeded, Import(s, next, ChangeDialog(changes, new List<string>(), "OK")));
                Assert.Equal(5, changes.Count);
                Assert.Equal(1.0, Start(s, 1016).Y, 6);
            }
        }
    }
}
