/*
 * Declares the file names of the four overlay XML files as constants: shared folders, unread
 * items, files checked out and files checked out by others.
 */
using System.Xml.Linq;

namespace WELVAVIA.X
{
  public class XmlFileNames
  {
    // file support
    public const string RootFolderXmlFilename = "SharedFolderOverlays.xml";

    public const string UnreadItemXmlFilename = "UnreadItemOverlays.xml";

    public const string CheckedOutXmlFilename = "CheckedOutOverlays.xml";

    public const string CheckedOutOtherXmlFilename = "CheckedOutOtherOverlays.xml";
  }
}
