/*
 * Team kinds: file sharing as the zero default, or Outlook.
 */
namespace WELVAVIA.X
{
    public enum TeamConnectionType
    {
        TeamConnectionTypeFilesharing,
        TeamConnectionTypeOutlook
    }
}
