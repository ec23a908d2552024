using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreDex.Tests
{
    /// <summary>
    /// Answers the dialogs a command opens as a person would: a background thread waits for the
    /// next open form that the given answer accepts, and runs the answer on that form's thread.
    /// Answers queue up in order, one form each.
    /// </summary>
    internal static class Dialogs
    {
        private static readonly Queue<Func<Form, bool>> s_answers = new Queue<Func<Form, bool>>();
        private static readonly List<string> s_seen = new List<string>();
        private static Thread s_thread;

        /// <summary>The titles and texts of the forms answered so far, in order.</summary>
        internal static List<string> Seen => s_seen;

        internal static void Reset()
        {
            lock (s_answers)
            {
                s_answers.Clear();
                s_seen.Clear();
            }
        }

        internal static int Pending
        {
            get { lock (s_answers) return s_answers.Count; }
        }

        internal static void Answer(Func<Form, bool> answer)
        {
            lock (s_answers)
            {
                s_answers.Enqueue(answer);
            }
            if (s_thread == null)
            {
                s_thread = new Thread(Run) { IsBackground = true };
                s_thread.Start();
            }
        }

        /// <summary>Presses the button with this text on the next form that has one.</summary>
        internal static void Press(string buttonText)
        {
            Answer(f => Click(f, buttonText));
        }

        /// <summary>Types the path into the next file dialog and presses its Open or Save button.</summary>
        internal static void ChooseFile(string path)
        {
            Answer(f =>
            {
                var name = AllControls(f).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                if (name == null)
                {
                    return false;
                }
                name.Text = path;
                return Click(f, "Save") || Click(f, "Open");
            });
        }

        internal static bool Click(Form f, string buttonText)
        {
            var button = AllControls(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == buttonText && b.Enabled && b.Visible);
            if (button == null)
            {
                return false;
            }
            button.PerformClick();
            return true;
        }

        internal static string Describe(Form f)
        {
            // Mono's message box draws its text itself, so its text is read from the form's fields.
            var texts = AllControls(f).Where(c => !(c is Button)).Select(c => c.Text)
                .Concat(f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(field => field.FieldType == typeof(string)).Select(field => (string)field.GetValue(f)));
            return f.Text + ": " + string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
        }

        internal static IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var grandChild in AllControls(child))
                {
                    yield return grandChild;
                }
            }
        }

        private static void Run()
        {
            var answered = new HashSet<Form>();
            while (true)
            {
                Thread.Sleep(100);
                Func<Form, bool> answer;
                lock (s_answers)
                {
                    if (s_answers.Count == 0)
                    {
                        continue;
                    }
                    answer = s_answers.Peek();
                }

                Form[] forms;
                try
                {
                    forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answered.Contains(f)).ToArray();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                foreach (var form in Enumerable.Reverse(forms))
                {
                    bool done = false;
                    try
                    {
                        form.Invoke((Action)(() =>
                        {
                            string text = Describe(form);
                            done = answer(form);
                            if (done)
                            {
                                // dequeued on the form's thread, before the command goes on, so
                                // Pending is 0 as soon as the command returns
                                lock (s_answers)
                                {
                                    s_seen.Add(text);
                                    s_answers.Dequeue();
                                }
                            }
                        }));
                    }
                    catch (Exception)
                    {
                        // the form closed before the answer reached it
                    }
                    if (done)
                    {
                        answered.Add(form);
                        break;
                    }
                }
            }
        }
    }
}
