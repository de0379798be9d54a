namespace WELVAVIA.Linux
{
	/// <summary>
	/// Translator of the Linux program, over the LanguageIO that AppManager holds.
	/// </summary>
	public static class L8n
	{
		/// <summary>
		/// Returns the text of langKey in the active language, or the key itself when it has no
		/// text or the languages are not loaded yet.
		/// </summary>
		public static string LocalizedString(string langKey)
		{
			LanguageIO langIO = AppManager.Instance.LangIO;
			if (langIO == null)
			{
				return langKey;
			}
			return langIO.TransMsg(langKey);
		}
	}
}
