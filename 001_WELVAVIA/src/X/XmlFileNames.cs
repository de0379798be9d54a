/*
 * Groups four string constants, each an XML file name ending in Overlays.xml, so callers share a
 * single spelling of each name.
 */
namespace WELVAVIA.X
{
    public class XmlFileNames
    {
        public const string RootFolderXmlFilename = "SharedFolderOverlays.xml";
        public const string UnreadItemXmlFilename = "UnreadItemOverlays.xml";
        public const string CheckedOutXmlFilename = "CheckedOutOverlays.xml";
        public const string CheckedOutOtherXmlFilename = "CheckedOutOtherOverlays.xml";
    }
}
