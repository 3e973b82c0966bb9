// Stand-in for the app and property list types of the iOS device wrapper that EDSExport was built
// with, with only the members that the program uses.
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using imobileDeviceiDevice;

namespace MK.MobileDevice
{
    public class iOSApplication
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
    }
}

namespace MK.Plist
{
    /// <summary>
    /// The keys of a plist dict with the text of their values.
    /// </summary>
    public class PList : Dictionary<string, string>
    {
        /// <param name="data">The plist XML when isXml is true, else the name of a plist file.</param>
        public PList(string data, bool isXml)
        {
            var doc = LibiMobileDevice.ParseXml(isXml ? data : File.ReadAllText(data));
            foreach (var key in doc.Root.Element("dict").Elements("key"))
                this[key.Value] = (key.NextNode as XElement)?.Value;
        }
    }
}
