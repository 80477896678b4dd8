// Stand-in for the product's Framework assembly: the object factory wrapper that ObjectFactoryTools creates by name in
// a new AppDomain based at the target folder. While it is constructed it reads the domain's data TargetDirectoryPath,
// OrderedCategories and OutputToConsole, writes the object factory configuration for those categories, in their
// order, to ObjectFactory.config in the target folder, and stores Result: true when it failed.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Framework.Common.Factory.Support
{
    public class ObjectFactoryWrapper
    {
        public const string ConfigurationFileName = "ObjectFactory.config";

        public ObjectFactoryWrapper()
        {
            var domain = AppDomain.CurrentDomain;
            try
            {
                var target = (string)domain.GetData("TargetDirectoryPath");
                var categories = (string[])domain.GetData("OrderedCategories");
                var path = Path.Combine(target, ConfigurationFileName);
                new XDocument(new XElement("objectFactory",
                    categories.Select((name, order) => new XElement("category", new XAttribute("name", name), new XAttribute("order", order))))).Save(path);
                if ((bool)domain.GetData("OutputToConsole"))
                    Console.WriteLine("Object factory configuration written to " + path);
                domain.SetData("Result", false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Object factory configuration failed: " + ex.Message);
                domain.SetData("Result", true);
            }
        }
    }
}
