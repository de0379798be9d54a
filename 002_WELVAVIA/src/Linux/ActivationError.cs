namespace WELVAVIA.Linux
{
	/// <summary>
	/// Results of LicenseInfo.Activate, returned as int. LicenseWrapper.ActivateKey maps them: 1
	/// locked, 2 and 6 wrong product, everything else an invalid key. -1 (no answer from the
	/// activation server) and 5 (rejected for another reason) are returned as plain numbers.
	/// </summary>
	public enum ActivationError
	{
		Parsing = -2,
		OK = 0,
		Locked = 1,
		WrongProduct = 2,
		LessThan3Days = 3,
		Overuse = 4,
		DifferentProduct = 6
	}
}
