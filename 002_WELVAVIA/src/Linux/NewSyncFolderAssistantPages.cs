namespace WELVAVIA.Linux
{
	/// <summary>
	/// Pages of the new sync folder assistant, in the order they are appended.
	/// </summary>
	public enum NewSyncFolderAssistantPages
	{
		AssistantPageNewSyncFolderName = 0,
		AssistantPageSelectFolder,
		AssistantPageSelectLimitSize,
		AssistantPageInvitePeople,
		AssistantPageFinish
	}
}
