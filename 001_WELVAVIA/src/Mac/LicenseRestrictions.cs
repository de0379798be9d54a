namespace WELVAVIA.Mac
{
	/**
	 * \~English 
	 * \brief This class holds provides methods handling license restrictions.
	 * \~German 
	 * \brief Diese Klasse bietet Methoden an, die mit Lizenzrestriktionen zu tun haben.
	 */
	public class LicenseRestrictions
	{
		/// <summary>
		/// Stays null when the default constructor is used. In that case every limit getter throws
		/// until Edition is set.
		/// </summary>
		private SNEdition edition;

		/** 
		 * \brief Default constructor.
		 */
		public LicenseRestrictions ()
		{
		}
		
		/** 
		 * \brief An object of this type can be constructed using a parameter of type \see SNEdition.
		 * \param "SNEdition" an \see SNEdition object.
		*/
		public LicenseRestrictions (SNEdition ed)
		{
			edition = ed;
		}
		
		/**
		 * \brief The maximum number of OL folders allowed.
		 * \return "int" the maximum number of OL folders allowed.
		 */
		public int MaxOLFolders
		{
			// Each limit is read from the current edition each time, so replacing Edition changes
			// all of the limits at once.
			get { return edition.MaxCountOfOLFolders; }
		}
				
		/**
		 * \brief The maximum number of OL peers allowed.
		 * \return "int" the maximum number of OL peers allowed.
		 */
		public int MaxOLPeers
		{
			get { return edition.MaxCountOfOLPeers; }
		}

		/**
		 * \brief The maximum number of OL networks allowed.
		 * \return "int" the maximum number of OL networks allowed.
		 */
		public int MaxOLNetworks
		{
			get { return edition.MaxCountOfOLNetworks; }
		}

		/**
		 * \brief The maximum number of FS folders allowed.
		 * \return "int" the maximum number of FS folders allowed.
		 */
		public int MaxFSFolders
		{
			get { return edition.MaxCountOfFSFolders; }
		}
		
		/**
		 * \brief The maximum number of FS peers allowed.
		 * \return "int" the maximum number of FS peers allowed.
		 */
		public int MaxFSPeers
		{
			get { return edition.MaxCountOfFSPeers; }
		}

		/**
		 * \brief The maximum number of FS networks allowed.
		 * \return "int" the maximum number of FS networks allowed.
		 */
		public int MaxFSNetworks
		{
			get { return edition.MaxCountOfFSNetworks; }
		}

		/**
		 * \brief A reference to the \see SNEdition object.
		 * \return "SNEdition" a reference to the \see SNEdition object.
		 */
		public SNEdition Edition
		{
			get { return edition; }
			set { edition = value; }
		}
	}
}
