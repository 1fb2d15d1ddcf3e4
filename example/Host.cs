// The start: does the host viewer's part and no more. Opens the document file named first on the
// command line (none: no document is open), selects the items whose names follow it, loads
// NavisToCadLib.dll from its own folder, prints the command's DisplayName and calls Execute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Document document = args.Length > 0 ? new Document(args[0]) : null;
            Application.ActiveDocument = document;
            foreach (string name in args.Skip(1))
                document.CurrentSelection.SelectedItems.Add(document.Models.SelectMany(m => Items(m.RootItem)).First(i => i.DisplayName == name));

            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Type command = Assembly.LoadFrom(Path.Combine(folder, "NavisToCadLib.dll")).GetTypes()
                .First(t => t.IsSubclassOf(typeof(AddInPlugin)) && t.GetCustomAttribute<PluginAttribute>() != null);
            Console.WriteLine(command.GetCustomAttribute<PluginAttribute>().DisplayName);
            return ((AddInPlugin)Activator.CreateInstance(command)).Execute();
        }

        static IEnumerable<ModelItem> Items(ModelItem item) => new[] { item }.Concat(item.Children.SelectMany(Items));
    }
}
