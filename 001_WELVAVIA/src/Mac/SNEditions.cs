/*
 * Defines the table of license editions as SNEdition objects, one public field each. Every entry
 * is built from the same positional arguments: an EditionType, a DurationType, a display name and
 * seven integers. LicenseLogic receives an SNEdition, builds its LicenseRestrictions from it, and
 * handles DurationType.Perpetual editions differently from limited ones when deciding on expiry
 * reminders. Several fields share an EditionType, a name or a whole row of numbers, so a field
 * differs from its neighbours only in the combination of values it holds.
 */
namespace WELVAVIA.Mac
{
    #region " Imports .."

    using System.Security.Cryptography;
    using System.Xml.XPath;

	#endregion
	/// <summary>
	/// The fields are instance members with initializers, so every SNEditions object creates its
	/// own full set and two instances never share SNEdition objects. None is readonly, so callers
	/// can reassign them.
	/// </summary>
	public class SNEditions

	#region " Parameter .."

	{
		/// <summary>
		/// The only entry with DurationType.Empty, and the only one with -1 in every numeric
		/// position.
		/// </summary>
		public SNEdition Empty					= new SNEdition(EditionType.Empty, DurationType.Empty,      "",                           -1, -1, -1, -1, -1, -1, -1);
        /// <summary>
        /// The name comes from EditionType.ToString(), as for FileSharing below, so renaming that
        /// enum member changes the display name.
        /// </summary>
        public SNEdition Unknown				= new SNEdition(EditionType.Unknown, DurationType.Limited,  EditionType.Unknown.ToString(),             -1, 0, 0, 0, 1, 2, 1);
		/// <summary>
		/// Perpetual: LicenseLogic skips the 15-day and 5-day reminders for perpetual editions
		/// unless the license is a trial.
		/// </summary>
		public SNEdition Free					= new SNEdition(EditionType.Free, DurationType.Perpetual,   "Free Edition",                               -1, 5, 2, 1, 1, 2, 1);
		public SNEdition Special                = new SNEdition(EditionType.Special, DurationType.Perpetual, "Special Edition",                           -1, 5, 2, 1, 25, 2, 1);
        public SNEdition ExtendedTrial          = new SNEdition(EditionType.ExtendedTrial, DurationType.Limited, "Extended Trial Edition",                14, 3000, 50, 25, 25, 50, 25);
		public SNEdition Press                  = new SNEdition(EditionType.Press, DurationType.Limited,    "Press Edition",                              30, 3000, 50, 25, 25, 50, 25);
		public SNEdition FileSharing            = new SNEdition(EditionType.FileSharing, DurationType.Limited, EditionType.FileSharing.ToString(),       -1, 0, 0, 0, 50, 50, 50);
        /// <summary>
        /// Same duration and numbers as Special; only EditionType and name differ, as for three
        /// later entries.
        /// </summary>
        public SNEdition CTEdition              = new SNEdition(EditionType.CTEdition, DurationType.Perpetual, "c't Edition Outlook",                     -1, 5, 2, 1, 25, 2, 1);
        /// <summary>
        /// Begins a second shared row whose second to fourth numbers are 0; the next two entries
        /// use it too.
        /// </summary>
        public SNEdition CTKollaborationEdition = new SNEdition(EditionType.CTKollaborationEdition, DurationType.Perpetual, "c't Edition Kollaboration",   -1, 0, 0, 0, 25, 3, 2);
        public SNEdition ChipEdition            = new SNEdition(EditionType.ChipEdition, DurationType.Perpetual, "CHIP Edition",                          -1, 0, 0, 0, 25, 3, 2);
		public SNEdition PCPraxisEdition        = new SNEdition(EditionType.PCPraxis, DurationType.Perpetual, "PC Praxis Edition",                        -1, 0, 0, 0, 25, 3, 2);
        public SNEdition ComputerHoyEdition     = new SNEdition(EditionType.ComputerHoyEdition, DurationType.Perpetual, "Edición Computer Hoy",           -1, 5, 2, 1, 25, 2, 1);
        public SNEdition PCActualEdition        = new SNEdition(EditionType.PCActualEdition, DurationType.Perpetual, "Edición PC Actual",                  -1, 5, 2, 1, 25, 2, 1);
		public SNEdition PCMagazinEdition       = new SNEdition(EditionType.PCMagazinEdition, DurationType.Perpetual, "PC Magazin-Edition",                -1, 5, 2, 1, 25, 2, 1);
		/// <summary>
		/// This entry and the next share both display name and numbers and differ only in
		/// EditionType.
		/// </summary>
		public SNEdition ComputerBildEdition    = new SNEdition(EditionType.ComputerBild, DurationType.Perpetual, "Computerbild-Edition",                  -1, 5, 3, 1, 1, 3, 1);
		public SNEdition ComputerBild0908Edition= new SNEdition(EditionType.ComputerBild0908, DurationType.Perpetual, "Computerbild-Edition",               -1, 5, 3, 1, 1, 3, 1);
		public SNEdition WindowsIntern0908Edition=new SNEdition(EditionType.WindowsIntern0908, DurationType.Perpetual, "Windows Intern Edition",              -1, 5, 2, 1, 1, 2, 1);
		public SNEdition InternetIntern0908Edition=new SNEdition(EditionType.InternetIntern0908, DurationType.Perpetual, "Internet Intern Edition",            -1, 5, 2, 1, 1, 2, 1);
		/// <summary>
		/// The Manager, Business and Personal entries here are perpetual; the entries after them
		/// reuse these EditionTypes with DurationType.Limited.
		/// </summary>
		public SNEdition ManagerEdition         = new SNEdition(EditionType.Manager, DurationType.Perpetual, "Manager Edition",                           14, 3000, 100, 100, 100, 100, 100);
		public SNEdition BusinessEdition        = new SNEdition(EditionType.Business, DurationType.Perpetual, "Business Edition",                         14, 3000, 50, 50, 50, 50, 50);
		public SNEdition PersonalEdition        = new SNEdition(EditionType.Personal, DurationType.Perpetual, "Personal Edition",                         14, 300, 3, 2, 10, 3, 10);
        /// <summary>
        /// Matches PersonalEdition in name and every number and differs only in DurationType, so
        /// neither EditionType nor name tells them apart.
        /// </summary>
        public SNEdition PersonalEditionSylavik   = new SNEdition(EditionType.Personal, DurationType.Limited,  "Personal Edition",                        14, 300, 3, 2, 10, 3, 10);
        public SNEdition Personal2EditionSylavik  = new SNEdition(EditionType.Personal, DurationType.Limited,  "Personal 2 Edition",                      14, 300, 2, 2, 10, 2, 10);
		public SNEdition Personal5EditionSylavik  = new SNEdition(EditionType.Personal, DurationType.Limited,  "Personal 5 Edition",                      14, 1000, 5, 5, 20, 5, 20);
		/// <summary>
		/// Likewise matches BusinessEdition except for DurationType.
		/// </summary>
		public SNEdition BusinessEditionSylavik   = new SNEdition(EditionType.Business, DurationType.Limited,  "Business Edition",                       14, 3000, 50, 50, 50, 50, 50);
		/// <summary>
		/// These repeat the numbers of the entry above; only the display name differs.
		/// </summary>
		public SNEdition Business2EditionSylavik  = new SNEdition(EditionType.Business, DurationType.Limited,  "Business 2 Edition",                     14, 3000, 50, 50, 50, 50, 50);
		public SNEdition Business3EditionSylavik  = new SNEdition(EditionType.Business, DurationType.Limited,  "Business 3 Edition",                     14, 3000, 50, 50, 50, 50, 50);
		public SNEdition Business5EditionSylavik  = new SNEdition(EditionType.Business, DurationType.Limited,  "Business 5 Edition",                     14, 3000, 50, 50, 50, 50, 50);
		public SNEdition ManagerEditionSylavik    = new SNEdition(EditionType.Manager, DurationType.Limited,   "Manager Edition",                         14, 3000, 100, 100, 100, 100, 100);
		/// <summary>
		/// Limited entries that share EditionType.FileSharing with the FileSharing entry above but
		/// use different numbers, keeping 0 in the second to fourth positions.
		/// </summary>
		public SNEdition FileSharingPersonalSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Personal Edition",            14, 0, 0, 0, 10, 3, 10);
		public SNEdition FileSharingPersonal5Sylavik= new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Personal 5 Edition",          14, 0, 0, 0, 20, 5, 20);
		public SNEdition FileSharingBisunessSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Business Edition",            14, 0, 0, 0, 50, 10, 50);
		public SNEdition FileSharingManagerSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Manager Edition",             14, 0, 0, 0, 100, 20, 100);        

		#endregion
		

	}
}
