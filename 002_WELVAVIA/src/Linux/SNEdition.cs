using System;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Represents WELVAVIA Edition.
	/// </summary>
    public struct SNEdition
	{
		/// <summary>
		/// Holds editions product ID
		/// </summary>
		public string ProductID;

        /// <summary>
        /// The type of time duration of the edition
        /// </summary>
        public DurationType DurationType;

		/// <summary>
		/// Holds editions name
		/// </summary>
		public string Name;

		/// <summary>
		/// Holds the number of days after which the trial expires
		/// </summary>
		public int DaysTrialExpiresAfter;

		/// <summary>
		/// Holds editions Folder limitation for Outlook synchronization
		/// </summary>
		public int MaxCountOfOLFolders;

		/// <summary>
		/// Holds editions Peers limitation for Outlook synchronization
		/// </summary>
		public int MaxCountOfOLPeers;

		/// <summary>
		/// Holds editions Networks limitation for Outlook synchronization
		/// </summary>
		public int MaxCountOfOLNetworks;

		/// <summary>
		/// Holds editions Folder limitation for file synchronization
		/// </summary>
		public int MaxCountOfFSFolders;

		/// <summary>
		/// Holds editions Peers limitation for file synchronization
		/// </summary>
		public int MaxCountOfFSPeers;

		/// <summary>
		/// Holds editions Networks limitation for file synchronization
		/// </summary>
		public int MaxCountOfFSNetworks;

		/// <summary>
		/// Holds edition length
		/// </summary>
		public int Length;

		/// <summary>
		/// Holds edition type (Personal, Business, Manager or FileSharing)
		/// </summary>
		public EditionType Type;

		/// <summary>
		/// Initializes a new instance of the <see cref="SNEdition"/> struct.
		/// </summary>
		/// <param name="type">Edition type.</param>
		/// <param name="durationType">Type of time duration of the edition</param>
        /// <param name="editionName">Name of edition</param>
		/// <param name="daysTrialExpiresAfter">Number of days after which the trial expires</param>
		/// <param name="maxCountOfOLFolders">Holds editions Folder limitation for Outlook synchronization</param>
		/// <param name="maxCountOfOLPeers">Holds editions Peers limitation for Outlook synchronization</param>
		/// <param name="maxCountOfOLNetworks">Holds editions Networks limitation for Outlook synchronization</param>
		/// <param name="maxCountOfFSFolders">Holds editions Folder limitation for file synchronization</param>
		/// <param name="maxCountOfFSPeers">Holds editions Peers limitation for file synchronization</param>
		/// <param name="maxCountOfFSNetworks">Holds editions Networks limitation for file synchronization</param>
		public SNEdition(EditionType type, DurationType durationType, string editionName, int daysTrialExpiresAfter, int maxCountOfOLFolders, int maxCountOfOLPeers, int maxCountOfOLNetworks,
			int maxCountOfFSFolders, int maxCountOfFSPeers, int maxCountOfFSNetworks)
		{
			// This is the default ID. It stays in place when no branch below matches, for example
			// Free with a non-perpetual duration.
			this.ProductID = "430";

            DurationType = durationType;

			Name = editionName;
			Type = type;
			DaysTrialExpiresAfter = daysTrialExpiresAfter;

			MaxCountOfOLFolders = maxCountOfOLFolders;
			MaxCountOfOLPeers = maxCountOfOLPeers;
			MaxCountOfOLNetworks = maxCountOfOLNetworks;

			MaxCountOfFSFolders = maxCountOfFSFolders;
			MaxCountOfFSPeers = maxCountOfFSPeers;
			MaxCountOfFSNetworks = maxCountOfFSNetworks;

			// Length is not taken from any constructor argument; it always starts at -1.
			Length = -1;

            // The product ID depends on both edition type and duration. For example, Business is
            // 430 when perpetual and 400 otherwise, while Personal is 434 in both cases.
            if (durationType == DurationType.Perpetual)
            {
                if (type == EditionType.Free)
                {
                    this.ProductID = "0";
                }
                if (type == EditionType.FileSharing)
                {
                    this.ProductID = "432";
                }
                if (type == EditionType.Manager)
                {
                    this.ProductID = "431";
                }
                if (type == EditionType.Business)
                {
                    this.ProductID = "430";
                }
                if (type == EditionType.Personal)
                {
                    this.ProductID = "434";
                }

            }
            else
            {
                if (type == EditionType.FileSharing)
                {
                    this.ProductID = "402";
                }
                if (type == EditionType.Personal)
                {
                    this.ProductID = "434";
                }
                if (type == EditionType.Business)
                {
                    this.ProductID = "400";
                }
                if (type == EditionType.Manager)
                {
                    this.ProductID = "404";
                }
            }
            
		}

	}
	
} //namespace WELVAVIA.Linux
