// The host's part for one step: reads the step from an XML file, runs it through the plug-in's OCRPluginRuntime,
// and prints the log, the datasets and the variables. The step file names the activity and holds its binder's settings:
//   <Step Activity="ConvertActivity"><SourceImage>in</SourceImage><DestinationImage>out/*.*</DestinationImage>...</Step>
// Usage: Example STEP.xml [--continue-on-error]
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using BelveNex.Plugins.OCR.Runtime;

public static class Program
{
    public static int Main(string[] args)
    {
        string path = args.FirstOrDefault(a => !a.StartsWith("--"));
        if (path == null)
        {
            Console.Error.WriteLine("Usage: Example STEP.xml [--continue-on-error]");
            return 2;
        }
        XElement step = XDocument.Load(path).Root;
        var runtime = new OCRPluginRuntime();
        var activity = runtime.FindActivity((string)step.Attribute("Activity"));
        object binder = new XmlSerializer(activity.BinderType, new XmlRootAttribute(step.Name.LocalName)).Deserialize(step.CreateReader());

        var result = runtime.Execute(activity, binder, args.Contains("--continue-on-error"));

        result.Log.ForEach(line => Console.WriteLine("log: " + line));
        foreach (var dataset in result.Datasets)
        {
            Console.WriteLine("dataset {0}: {1}", dataset.Key, string.Join(" | ", dataset.Value.Columns));
            dataset.Value.Rows.ForEach(row => Console.WriteLine("  " + string.Join(" | ", row)));
        }
        foreach (var variable in result.Variables)
            Console.WriteLine("variable {0} = {1}", variable.Key, variable.Value);
        if (result.Error != null)
        {
            Console.Error.WriteLine("error: " + result.Error.Message);
            return 1;
        }
        return 0;
    }
}
