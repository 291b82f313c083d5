// Does Revit's part in starting the add-in: loads it through its manifest, calls OnStartup, lists
// the ribbon's buttons, and runs one button's command on a stand-in project when its name is given.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevLink.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var addIn = XElement.Load(Path.Combine(AppContext.BaseDirectory, "RevLink.addin")).Element("AddIn");
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")));
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

            var ribbon = new UIControlledApplication();
            try
            {
                application.OnStartup(ribbon);
            }
            catch (FileNotFoundException e)
            {
                // The icons are WPF images, which need the Windows desktop runtime.
                Console.WriteLine("OnStartup stopped: " + e.Message);
                return 1;
            }

            var buttons = ribbon.GetRibbonPanels().SelectMany(p => p.GetItems())
                .SelectMany(item => item is PulldownButton pulldown ? pulldown.GetItems() : new[] { item }.OfType<PushButton>())
                .ToList();
            foreach (var button in buttons)
            {
                Console.WriteLine($"{button.Name}: {button.ItemText} -> {button.ClassName}");
            }
            if (args.Length == 0) return 0;

            var pressed = buttons.Single(b => b.Name == args[0]);
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(pressed.ClassName, true));
            var uiApp = StandInHost.StartWithProject("Example", Path.Combine(AppContext.BaseDirectory, "templates"));
            string message = string.Empty;
            var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine($"{pressed.ClassName}: {result} {message}");
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
