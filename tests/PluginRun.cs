using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the host program as a user does, in a folder of its own that holds the document and
    /// the database; the test answers the dialogs in the order they open.
    /// </summary>
    public abstract class PluginRun : IDisposable
    {
        protected const string Triangle = "<fragment><triangles>0 0 0 1 0 0 0 1 0</triangles></fragment>";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected string Output;
        protected List<string> Messages;

        protected PluginRun() => Directory.CreateDirectory(Folder);

        public void Dispose() => Directory.Delete(Folder, true);

        protected string DatabaseFile => Path.Combine(Folder, "db.xml");

        protected string WriteDocument(string models)
        {
            string fileName = Path.Combine(Folder, "document.xml");
            File.WriteAllText(fileName, "<document>" + models + "</document>");
            return fileName;
        }

        protected string Document(string units, string items) =>
            WriteDocument("<model name='Модель' units='" + units + "'>" + items + "</model>");

        protected void Database(string content) => File.WriteAllText(DatabaseFile, "<database>" + content + "</database>");

        protected const string ProjectAndBuilding =
            "<object id='1' owner='-1' project='-1' category='Project' name='Проект'/>" +
            "<object id='2' owner='1' project='1' category='Building' name='Здание'/>";

        protected Action<Form> Login => dialog =>
        {
            dialog.Controls["server"].Text = Folder;
            dialog.Controls["database"].Text = "db";
            dialog.DialogResult = DialogResult.OK;
        };

        protected static readonly Action<Form> Cancel = dialog => dialog.DialogResult = DialogResult.Cancel;

        /// <summary>
        /// Chooses the first entry of each list named and checks each check box named.
        /// </summary>
        protected static Action<Form> Options(params string[] choices) => dialog =>
        {
            foreach (string name in choices)
                if (dialog.Controls[name] is ComboBox list)
                    list.SelectedIndex = 0;
                else
                    ((CheckBox)dialog.Controls[name]).Checked = true;
            dialog.DialogResult = DialogResult.OK;
        };

        protected void Start(Action<Form>[] answers, params string[] args)
        {
            var pending = new Queue<Action<Form>>(answers);
            var messages = new List<string>();
            Form answered = null;
            EventHandler answer = (sender, e) =>
            {
                Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (dialog == null || dialog == answered)
                    return;
                answered = dialog;
                if (dialog.GetType().Name == "MessageBoxForm")
                {
                    messages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                    dialog.Close();
                }
                else
                    (pending.Count > 0 ? pending.Dequeue() : Cancel)(dialog);
            };
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            System.Windows.Forms.Application.Idle += answer;
            try
            {
                Host.Program.Main(args);
            }
            finally
            {
                System.Windows.Forms.Application.Idle -= answer;
                Console.SetOut(console);
            }
            Output = output.ToString();
            Messages = messages;
            Assert.Empty(pending);
        }

        protected List<XElement> Objects(string category) =>
            XElement.Load(DatabaseFile).Elements("object").Where(o => (string)o.Attribute("category") == category).ToList();

        protected static List<string> Names(IEnumerable<XElement> elements) =>
            elements.Select(e => (string)e.Attribute("name")).ToList();

        protected static string Param(XElement published, string name, string attribute = "value") =>
            (string)published.Elements("param").Single(p => (string)p.Attribute("name") == name).Attribute(attribute);
    }
}
