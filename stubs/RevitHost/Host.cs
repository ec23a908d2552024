// Stand-in of Revit itself: a host example that loads add-ins by their .addin manifests, opens projects and runs ribbon buttons.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part for add-ins and no more: starts them, opens and saves documents, edits
    /// elements in transactions and presses ribbon buttons as Revit does.
    /// </summary>
    public class Host
    {
        // An add-in started from its manifest.
        private class LoadedAddIn
        {
            public string Folder;
            public IExternalApplication Application;
            public UIControlledApplication UIControlledApplication;
        }

        private readonly List<LoadedAddIn> m_addIns = new List<LoadedAddIn>();
        private bool m_resolving;

        public Host(string versionNumber = "2022")
        {
            Application = new Application(versionNumber);
            UIApplication = new UIApplication(Application);
        }

        public Application Application { get; }

        public UIApplication UIApplication { get; }

        public UIDocument ActiveUIDocument => UIApplication.ActiveUIDocument;

        public Document ActiveDocument => ActiveUIDocument?.Document;

        // The active document for a command that needs one.
        private Document Current => ActiveDocument ?? throw new InvalidOperationException("No project is open.");

        // Reads the manifest and starts each external application it names.
        public Result Load(string manifestPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            XmlDocument xml = new XmlDocument();
            xml.Load(manifestPath);
            Result result = Result.Succeeded;
            // Only entries of type Application are started here. Revit also reads entries of type
            // Command and lists them under External Tools, so such commands can never be run
            // through this host.
            foreach (XmlElement addIn in xml.SelectNodes("/RevitAddIns/AddIn[@Type='Application']"))
            {
                string assemblyPath = addIn.SelectSingleNode("Assembly").InnerText.Trim();
                if (!Path.IsPathRooted(assemblyPath))
                {
                    assemblyPath = Path.Combine(folder, assemblyPath);
                }
                Guid addInId = new Guid(addIn.SelectSingleNode("AddInId").InnerText.Trim());
                string className = addIn.SelectSingleNode("FullClassName").InnerText.Trim();

                LoadedAddIn loaded = new LoadedAddIn { Folder = Path.GetDirectoryName(assemblyPath) };
                m_addIns.Add(loaded);
                if (!m_resolving)
                {
                    // The add-in's own folder resolves its dependencies.
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddInFolders;
                    m_resolving = true;
                }
                // Mono knows no pack URIs; the ribbon images of add-ins are named by them.
                if (!UriParser.IsKnownScheme("pack"))
                {
                    UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
                }

                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                loaded.Application = (IExternalApplication)assembly.CreateInstance(className, false);
                if (loaded.Application == null)
                {
                    // A class that cannot be found ends the whole call with an exception, so later
                    // entries in the same manifest are never started. Revit instead reports the
                    // failing add-in and goes on loading the rest.
                    throw new InvalidOperationException("The add-in's class " + className + " is not in " + assemblyPath + ".");
                }
                loaded.UIControlledApplication = new UIControlledApplication(Application, new AddInId(addInId));
                Result started = loaded.Application.OnStartup(loaded.UIControlledApplication);
                if (started != Result.Succeeded)
                {
                    // The value returned is the last result that was not Succeeded. For example,
                    // entries starting with Succeeded, Failed and Succeeded give Failed. Revit has
                    // no such return value and tells the user about a failed startup instead.
                    result = started;
                }
            }
            return result;
        }

        private Assembly ResolveFromAddInFolders(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            foreach (LoadedAddIn addIn in m_addIns)
            {
                string path = Path.Combine(addIn.Folder, fileName);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }

        public Document Open(string path)
        {
            return UIApplication.OpenAndActivateDocument(Path.GetFullPath(path)).Document;
        }

        public Document NewProject()
        {
            return UIApplication.NewProjectAndActivate().Document;
        }

        // Every push button on the ribbon panels the add-ins made, those in pulldowns too.
        public List<PushButton> Buttons()
        {
            List<PushButton> buttons = new List<PushButton>();
            foreach (LoadedAddIn addIn in m_addIns)
            {
                foreach (RibbonPanel panel in Panels(addIn.UIControlledApplication))
                {
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        if (item is PushButton push)
                        {
                            buttons.Add(push);
                        }
                        else if (item is PulldownButton pulldown)
                        {
                            buttons.AddRange(pulldown.GetItems());
                        }
                    }
                }
            }
            return buttons;
        }

        // Revit knows its ribbon tabs; the API offers no list of them, so the host reads the
        // stand-in's own record of the tabs an add-in created.
        private static IEnumerable<RibbonPanel> Panels(UIControlledApplication application)
        {
            return application.m_tabs.Keys.ToList().SelectMany(application.GetRibbonPanels);
        }

        private PushButton Button(string buttonName)
        {
            PushButton button = Buttons().FirstOrDefault(b => b.Name == buttonName);
            if (button == null)
            {
                throw new ArgumentException("There is no button named " + buttonName + ".");
            }
            return button;
        }

        public bool IsAvailable(string buttonName)
        {
            PushButton button = Button(buttonName);
            if (string.IsNullOrEmpty(button.AvailabilityClassName))
            {
                return true;
            }
            IExternalCommandAvailability availability = (IExternalCommandAvailability)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.AvailabilityClassName, false);
            return availability.IsCommandAvailable(UIApplication, SelectedCategories());
        }

        private CategorySet SelectedCategories()
        {
            CategorySet categories = new CategorySet();
            UIDocument uidoc = ActiveUIDocument;
            if (uidoc != null)
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Category category = uidoc.Document.GetElement(id).Category;
                    if (category != null)
                    {
                        categories.Insert(category);
                    }
                }
            }
            return categories;
        }

        // As Revit does: the availability class first, then the command's Execute.
        public Result Click(string buttonName)
        {
            PushButton button = Button(buttonName);
            // Revit greys out a button whose availability class says no, so it cannot be pressed.
            // Here the press is still accepted and ends as Failed with a console line.
            if (!IsAvailable(buttonName))
            {
                Console.WriteLine(buttonName + " is not available now.");
                return Result.Failed;
            }
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName, false);
            string message = string.Empty;
            Result result = command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
            if (result == Result.Failed)
            {
                // On Failed, the command's message is only printed to the console, whereas Revit
                // shows it to the user in an error dialog.
                Console.WriteLine(buttonName + " failed: " + message);
            }
            return result;
        }

        public void Select(params int[] ids)
        {
            new UIDocument(Current).Selection.SetElementIds(ids.Select(i => new ElementId(i)).ToList());
        }

        // Moves an element by a distance in feet.
        public void Move(int id, double dx, double dy, double dz)
        {
            Document doc = Current;
            Element element = doc.GetElement(new ElementId(id));
            if (element?.Location == null)
            {
                throw new ArgumentException("Element " + id + " has no location to move.");
            }
            using (Transaction t = new Transaction(doc, "Move"))
            {
                t.Start();
                element.Location.Move(new XYZ(dx, dy, dz));
                t.Commit();
            }
        }

        public void Delete(int id)
        {
            Document doc = Current;
            using (Transaction t = new Transaction(doc, "Delete"))
            {
                t.Start();
                doc.Delete(new ElementId(id));
                t.Commit();
            }
        }

        public void Undo()
        {
            Current.Undo();
        }

        public void Redo()
        {
            Current.Redo();
        }

        public void Save()
        {
            Current.Save();
        }

        public void SaveAs(string path)
        {
            Current.SaveAs(Path.GetFullPath(path), new SaveAsOptions { OverwriteExistingFile = true });
        }

        // Closes the active document without saving it.
        public void Close()
        {
            Current.Close(false);
        }

        // The structural framing and columns: id, family:type, level and every parameter.
        public string Members()
        {
            Document doc = Current;
            StringBuilder text = new StringBuilder();
            IEnumerable<Element> members = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements()
                .Where(e => e.Category != null && (e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralFraming
                                                || e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralColumns));
            foreach (FamilyInstance member in members.Cast<FamilyInstance>())
            {
                Element level = doc.GetElement(member.LevelId);
                List<string> values = new List<string>();
                foreach (Parameter p in member.Parameters)
                {
                    values.Add(p.Definition.Name + "=" + (p.AsValueString() ?? string.Empty));
                }
                text.Append(member.Id.IntegerValue.ToString(CultureInfo.InvariantCulture)).Append(" | ")
                    .Append(member.Symbol.FamilyName).Append(':').Append(member.Symbol.Name).Append(" | ")
                    .Append(level != null ? level.Name : string.Empty).Append(" | ")
                    .Append(string.Join("; ", values)).AppendLine();
            }
            return text.ToString();
        }

        // Closes the open documents and shuts the add-ins down.
        public void Quit()
        {
            foreach (Document doc in Application.Documents.Cast<Document>().ToList())
            {
                doc.Close(false);
            }
            foreach (LoadedAddIn addIn in m_addIns)
            {
                addIn.Application.OnShutdown(addIn.UIControlledApplication);
            }
            m_addIns.Clear();
            if (m_resolving)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= ResolveFromAddInFolders;
                m_resolving = false;
            }
        }

        private const string Help =
            "help                 this list\n" +
            "buttons              the ribbon buttons: name, text, available or not\n" +
            "click NAME           press a button by its name\n" +
            "select ID...         select elements by id\n" +
            "move ID DX DY DZ     move an element (feet)\n" +
            "delete ID            delete an element\n" +
            "undo, redo           undo or redo the last transaction\n" +
            "save, saveas PATH    save the active project\n" +
            "close                close the active project (without saving)\n" +
            "open PATH, new       open a project, start a new one\n" +
            "members              the structural framing and columns with their parameters\n" +
            "quit                 close everything and shut the add-ins down";

        // RevitHost.exe ADDIN... [PROJECT.rvt], then commands from standard input.
        [STAThread]
        public static int Main(string[] args)
        {
            Host host = new Host();
            foreach (string arg in args)
            {
                if (arg.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                {
                    Result started = host.Load(arg);
                    Console.WriteLine("Loaded " + arg + ": " + started);
                }
                else
                {
                    host.Open(arg);
                    Console.WriteLine("Opened " + host.ActiveDocument.PathName);
                }
            }
            while (true)
            {
                Console.Write("> ");
                Console.Out.Flush();
                string line = Console.ReadLine();
                if (line == null)
                {
                    break;
                }
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    Run(host, words[0], words.Skip(1).ToArray(), line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            host.Quit();
            return 0;
        }

        private static void Run(Host host, string command, string[] args, string line)
        {
            switch (command)
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "buttons":
                    foreach (PushButton button in host.Buttons())
                    {
                        Console.WriteLine(button.Name + " | " + button.ItemText + " | " + (host.IsAvailable(button.Name) ? "available" : "not available"));
                    }
                    break;
                case "click":
                    Console.WriteLine(host.Click(Rest(line)));
                    break;
                case "select":
                    host.Select(args.Select(a => int.Parse(a, CultureInfo.InvariantCulture)).ToArray());
                    break;
                case "move":
                    host.Move(int.Parse(args[0], CultureInfo.InvariantCulture), Number(args[1]), Number(args[2]), Number(args[3]));
                    break;
                case "delete":
                    host.Delete(int.Parse(args[0], CultureInfo.InvariantCulture));
                    break;
                case "undo":
                    host.Undo();
                    break;
                case "redo":
                    host.Redo();
                    break;
                case "save":
                    host.Save();
                    break;
                case "saveas":
                    host.SaveAs(Rest(line));
                    break;
                case "close":
                    host.Close();
                    break;
                case "open":
                    host.Open(Rest(line));
                    break;
                case "new":
                    host.NewProject();
                    break;
                case "members":
                    Console.Write(host.Members());
                    break;
                default:
                    Console.WriteLine("Unknown command " + command + "; type help.");
                    break;
            }
        }

        // What follows the command word (a name or a path, which may hold spaces).
        private static string Rest(string line)
        {
            string trimmed = line.Trim();
            int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0)
            {
                throw new ArgumentException("The command needs an argument.");
            }
            return trimmed.Substring(space + 1).Trim();
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
