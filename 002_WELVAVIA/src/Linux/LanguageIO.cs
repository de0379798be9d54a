/*
 * Loads UI translations from .lang text files and looks them up by key. The constructor first
 * copies the embedded Lang_ resources into resourcePath. It then scans every *.lang file there to
 * build the table of available languages, keyed by lowercased English name. Last, it loads the
 * key/value pairs for the active language, falling back to english. Loading turns an English name
 * into a short name through that table and reads Lang_<short>.lang from resourcePath, so the three
 * steps must run in that order. The language table, the loaded translations and the active
 * description are static, so every instance shares them, and each constructor replaces the
 * language table.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;


namespace WELVAVIA.Linux
{
    public sealed class LanguageIO
    {
        /// <summary>
        /// Holds a name as returned by CorrectName, for example "german". It is matched against the
        /// lowercased English names in availableLanguages, and LoadResources may overwrite it with
        /// defaultLanguage.
        /// </summary>
        private string activeLanguage;
        private string defaultLanguage;
        /// <summary>
        /// Translations for the active language, keyed by strings starting with Key_. Each load
        /// replaces the whole table, and TransMsg reads it.
        /// </summary>
        private static Hashtable activeLanguageResources;
        /// <summary>
        /// Maps a lowercased EnglishName to its LanguageDescription for each complete header found
        /// by CollectAvailableLanguages. It is static, so the static GetLanguageShortName can read
        /// it.
        /// </summary>
        private static Hashtable availableLanguages;
        private static LanguageDescription activeLanguageDescription;

        /// <summary>
        /// Directory that the embedded language files are extracted into and that every .lang file
        /// is later read from.
        /// </summary>
        private string resourcePath;

        private LogIO log;

        public LanguageIO(string activeLanguage, string resourcePath, LogIO guiLog)
        {
            // CorrectName maps native spellings such as "deutsch" to the English names used as
            // table keys.
            this.activeLanguage = CorrectName(activeLanguage);
            this.defaultLanguage = "english";
            
            this.resourcePath = resourcePath;
            this.log = guiLog;

            // Recreated by each constructor; because the field is static, instances built earlier
            // now see this new, empty table as well.
            availableLanguages = new Hashtable();

            // The bool result is ignored; if extraction fails, collection and loading work with
            // whatever files are already in resourcePath.
            ExtractLanguageFiles();
            CollectAvailableLanguages();
            // Throws ArgumentException when neither the active language nor english can be loaded,
            // so the constructor then throws too.
            LoadLanguage();
        }

        //---------------------------------------------------------------------
        public bool ExtractLanguageFiles()
        {
            // Any exception ends the loop and returns false; files written before the failure stay
            // on disk.
            try
            {
                if (!Directory.Exists(resourcePath))
                {
                    Directory.CreateDirectory(resourcePath);
                }

                Assembly currentAssembly;

                currentAssembly = Assembly.GetAssembly(this.GetType());

                String[] resourcesList = currentAssembly.GetManifestResourceNames();
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

                for(int i = 0; i < resourcesList.Length; i++)
                {
                    // Only resources named <assembly>.Resources.Lang_… are copied. The prefix up
                    // to "Resources." is cut off, so a resource A.Resources.Lang_de.lang becomes
                    // the file Lang_de.lang.
                    if (resourcesList[i].StartsWith(assemblyName + ".Resources.Lang_"))
                    {
                        Stream resourceStream = currentAssembly.GetManifestResourceStream(resourcesList[i]);
                        string filename = resourcesList[i].Substring((assemblyName + ".Resources.").Length);
                        string filePath = Path.Combine(resourcePath, filename);

                        BinaryReader binaryReader = new System.IO.BinaryReader(resourceStream);
                        // The full resource length serves both as the expected size of an existing
                        // file and as the byte count to copy; the stream length is converted to
                        // int here.
                        int nSize = Convert.ToInt32(binaryReader.BaseStream.Length);

                        if (X.IOFile.Exists(filePath))
                        {
                            long fileSize = X.IOFile.GetSize(filePath);

                            // Delete corrupt file and recreate it
                            if (fileSize == 0 || fileSize != nSize)
                            {
                                X.IOFile.Delete(filePath, true, false);
                            }
                            else
                            {
                                // A file whose size already equals the resource length is left as
                                // it is, even if its bytes differ.
                                continue;
                            }
                        }

                        // Reached for a missing file, or after a wrongly sized one was deleted;
                        // the whole resource is written in one call.
                        FileStream binaryWriter = File.Create (filePath);

                        binaryWriter.Write(binaryReader.ReadBytes(nSize),0,nSize);
                        binaryWriter.Close();

                        binaryReader.Close();
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        //---------------------------------------------------------------------
        private void LoadLanguage()
        {
            // On a reload, a lock on the current translation table is held while it is replaced.
            // The first load has no table to lock yet.
            if (activeLanguageResources != null)
            {
                lock(activeLanguageResources)
                {
                    LoadResources();
                }
            }
            else
            {
                LoadResources();
            }
        }

        //---------------------------------------------------------------------
        private void LoadResources()
        {
            // First tries the active language. On failure it logs, switches activeLanguage to
            // english and tries once more, and a second failure throws. An unknown name is not a
            // failure here: GetLanguageShortName turns it into "en", so Lang_en.lang is loaded
            // while activeLanguage keeps the unknown name.
            if (!GetLanguageResources(activeLanguage, out activeLanguageResources))
            {
                log.WriteTrace("Could not load active language resources. Try to use default language resources...", true);
                activeLanguage = defaultLanguage;

                if (!GetLanguageResources(defaultLanguage, out activeLanguageResources))
                {
                    throw new ArgumentException("defaultLanguage");
                }
            }
        }

        //---------------------------------------------------------------------
        private void CollectAvailableLanguages()
        {
            // Only the top level of resourcePath is scanned. A file's header is the block of
            // name=value lines before the first line starting with key_, in any case.
            string[] langFiles = Directory.GetFiles(resourcePath, "*.lang");

            for(int i = 0; i < langFiles.Length; i++)
            {
                LanguageDescription desc;
                desc = new LanguageDescription();

                // All fields start empty, so the completeness check below passes only once all
                // five header values have been read.
                desc.LanguageCode = string.Empty;
                desc.ShortName = string.Empty;
                desc.NativeName = string.Empty;
                desc.EnglishName = string.Empty;
                desc.PicCreateNewPath = string.Empty;
                desc.PicUseExistingPath = string.Empty;

                // A file that can't be read is skipped by the empty catch; languages collected
                // from earlier files are kept.
                try
                {
                    // Get the values from the file
                    using (StreamReader sReader = new StreamReader(langFiles[i]))
                    {
                        while (sReader.Peek() != -1)
                        {
                            string currentLine = sReader.ReadLine();

                            if (!string.IsNullOrEmpty(currentLine))
                            {
                                // Reached beginning of translations, there will be no more langdesc markers
                                if (currentLine.ToLower().StartsWith("key_"))
                                {
                                    break;
                                }

                                string[] kpv = currentLine.Split('=');
                                
                                // Invalid key=pair format
                                if (kpv.Length != 2)
                                {
                                    // A line with no '=' or with more than one '=' ends this
                                    // file's header, so a header value containing '=' stops
                                    // parsing of that file.
                                    break;
                                }

                                // Header names are compared case-sensitively; an unknown name is
                                // ignored and reading goes on.
                                if (kpv[0] == "langShort")
                                {
                                    desc.ShortName = kpv[1];
                                }
                                else if (kpv[0] == "langNative")
                                {
                                    desc.NativeName = kpv[1];
                                }
                                else if (kpv[0] == "langEnglish")
                                {
                                    desc.EnglishName = kpv[1];
                                }
                                else if (kpv[0] == "picCreateNew")
                                {
                                    desc.PicCreateNewPath = kpv[1];
                                }
                                else if (kpv[0] == "picUseExisting")
                                {
                                    desc.PicUseExistingPath = kpv[1];
                                }

                                // This check runs after every line, so the entry is added as soon
                                // as the fifth value arrives. Later header lines re-enter here,
                                // but the Contains check below keeps the entry from being added
                                // twice.
                                if(!string.IsNullOrEmpty(desc.ShortName) && !string.IsNullOrEmpty(desc.NativeName) 
                                    && !string.IsNullOrEmpty(desc.EnglishName) 
                                    && !string.IsNullOrEmpty(desc.PicCreateNewPath) 
                                    && !string.IsNullOrEmpty(desc.PicUseExistingPath))
                                {
                                    // Defaults to 1033 and is replaced for one of five short
                                    // names, compared after ToLower. For example, ShortName "DE"
                                    // gives 1031, while "it" keeps 1033.
                                    desc.LanguageCode = "1033";
                                    if(desc.ShortName.ToLower() == "de")
                                    {
                                        desc.LanguageCode = "1031";
                                    }
                                    if(desc.ShortName.ToLower() == "es")
                                    {
                                        desc.LanguageCode = "3082";
                                    }
                                    if(desc.ShortName.ToLower() == "pt")
                                    {
                                        desc.LanguageCode = "2070";
                                    }
                                    if(desc.ShortName.ToLower() == "fr")
                                    {
                                        desc.LanguageCode = "1036";
                                    }
                                    if(desc.ShortName.ToLower() == "ru")
                                    {
                                        desc.LanguageCode = "1049";
                                    }

                                    // When two files share an English name, the first one returned
                                    // by Directory.GetFiles wins.
                                    string key = desc.EnglishName.ToLower();

                                    if (!availableLanguages.Contains(key))
                                    {
                                        availableLanguages.Add(key, desc);

                                        // activeLanguage is compared as stored, without ToLower,
                                        // so it matches only if already lowercase;
                                        // LoadLanguageResourcesFromFile repeats this lookup with
                                        // ToLower.
                                        if (activeLanguage == key)
                                        {
                                            activeLanguageDescription = desc;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
		/// Translate langKey, return langKey if no translation was found
		/// </summary>
		/// <param name="langKey"></param>
		/// <returns></returns>
		public string TransMsg(string langKey)
		{
			// For a missing key the Hashtable returns null and ToString throws; the error is
			// logged, and the finally block returns the key itself. For example,
			// TransMsg("Key_Unknown") returns "Key_Unknown". An empty translation also yields the
			// key.
			string translatedMsg = string.Empty;

			try
			{
				translatedMsg = activeLanguageResources[langKey].ToString();
			}
			catch (Exception ex)
			{
                log.WriteTrace("Error loading translation from hashtable: " + ex, true);
			}
			finally
			{
				if (string.IsNullOrEmpty(translatedMsg))
				{
					translatedMsg = langKey;
				}
			}

			return translatedMsg;
		}

		public bool SetActiveLanguage(string language)
		{
            // The name is stored before loading. If this returns false, neither the new language
            // nor english loaded, and activeLanguage has already been set to english by
            // LoadResources.
            this.activeLanguage = CorrectName(language);

			try
			{
				LoadLanguage();
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Bypass errors with UI
		/// </summary>
		/// <param name="lang"></param>
		/// <returns></returns>
		public string CorrectName(string lang)
		{
			// Null or empty becomes empty, which GetLanguageShortName then maps to "en". The
			// listed spellings are compared after ToLower, except the chinese case, which needs an
			// exact match. Any other name is returned unchanged, case included.
			if (string.IsNullOrEmpty(lang))
			{
				return string.Empty;
			}

			if (lang.ToLower() == "deutsch")
			{
				return "german";
			}

			if (lang.ToLower() == "espanol")
			{
				return "spanish";
			}

			if (lang.ToLower() == "portugues")
			{
				return "portuguese";
			}

			if (lang == "sŽ")
			{
				return "chinese";
			}

			if (lang.ToLower() == "francais")
			{
				return "french";
			}

			if (lang.ToLower() == "russian")
			{
				return "russian";
			}

			return lang;
		}

        public string GetActiveLanguageShort()
        {
            // Returns "en" when activeLanguage matches no key in the language table.
            return GetLanguageShortName(this.activeLanguage);
        }

		/// <summary>
		/// ISO Short name for the language
		/// </summary>
		/// <param name="languageEnglishName"></param>
		/// <returns></returns>
		public static string GetLanguageShortName(string languageEnglishName)
		{
			// Walks the table comparing keys case-insensitively; for example, "German" matches the
			// key "german" and returns its ShortName. An empty name, no match, or a value that
			// fails the cast all end at "en". It needs a constructor to have created the static
			// table first.
			foreach (DictionaryEntry entry in availableLanguages)
			{
				if (!string.IsNullOrEmpty(languageEnglishName) 
					&& entry.Key.ToString().ToLower() == languageEnglishName.ToLower())
				{
					try
					{
						LanguageDescription langDesc = (LanguageDescription)entry.Value;
						return langDesc.ShortName;
					}
					catch (Exception)
					{ }
				}
			}

			return "en";
		}

		private string GetLanguageResourceFilePath(string langShortName)
		{
			// For short name "de" this is resourcePath/Lang_de.lang; the result is an empty string
			// when that file doesn't exist.
			string resourceFilePath = Path.Combine(resourcePath, "Lang_" + langShortName + ".lang");

			if (File.Exists(resourceFilePath))
			{
				return resourceFilePath;
			}
			else
			{
				return string.Empty;
			}
		}

		private bool GetLanguageResources(string lng, out Hashtable res)
		{
			Hashtable langRes = new Hashtable();
			bool bSuccess = false;

			// There are three outcomes: no file gives false with res null; a successful read gives
			// true with the loaded table; a read failure or exception gives false with the empty
			// or partly filled table.
			try
			{
				string langShortName = GetLanguageShortName(lng);				// i.e. en for English
				string langFilePath = GetLanguageResourceFilePath(langShortName);	// i.e. \resource\Dir\lang_en.lang

				if (!string.IsNullOrEmpty(langFilePath))
				{
					if (LoadLanguageResourcesFromFile(langFilePath, out langRes))
					{
						bSuccess = true;
					}
				}
				else
				{
					res = null;
					return false;
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
                log.WriteTrace("Error loading languages resources: " + ex, true);
			}

			res = langRes;

			return bSuccess;
		}

		private bool LoadLanguageResourcesFromFile(string langFilePath, out Hashtable res)
		{
			res = new Hashtable();

			try
			{
				using (StreamReader readRes = new StreamReader(langFilePath))
				{
					while (readRes.Peek() != -1)
					{
						string resLine = readRes.ReadLine();
						if (!string.IsNullOrEmpty(resLine))
						{
							// The line is split at the first '=', so a value may itself contain
							// '='; for example, Key_A=x=y gives key Key_A and value x=y. A
							// non-empty line with no '=' makes Substring throw, and the whole load
							// then returns false.
							int posEqualSign = resLine.IndexOf('=');

							string langKey = resLine.Substring(0, posEqualSign);
							string langValue = resLine.Substring(posEqualSign + 1);

							if (langKey == null || langValue == null)
							{
								break;
							}

							// Only keys starting exactly with Key_ (case-sensitive) are stored, so
							// header lines are skipped; for a repeated key the first value wins.
							if (langKey.StartsWith("Key_")
								&& !res.Contains(langKey))
							{
								// #quot# becomes a double quote, and the two characters backslash
								// and n become a newline.
								langValue = langValue.Replace("#quot#", "\"");
								langValue = langValue.Replace("\\n", "\n");

								res.Add(langKey, langValue);
							}
						}
					}
				}

				// Save LanguageDescription
				object langDescHash = availableLanguages[activeLanguage.ToLower()];
				// After a successful read, the description stored for activeLanguage (lowercased)
				// becomes active; if that name isn't in the table, the previous description stays.
				// The lookup uses activeLanguage rather than the file just read, so during the
				// english fallback it picks english's description.
				if (langDescHash != null)
				{
					activeLanguageDescription = (LanguageDescription)langDescHash;
				}

				return true;
			}
			catch (Exception ex)
			{
                log.WriteTrace("Error loading language resources: " + ex, true);
				return false;
			}
		}

		public string ActiveLanguage
		{
			get { return activeLanguage; }
			// The setter only stores the name and loads nothing; SetActiveLanguage is what reloads
			// translations.
			set { activeLanguage = value; }
		}

        /// <summary>
        /// Returns the shared static table itself, keyed by lowercased English name with
        /// LanguageDescription values.
        /// </summary>
        public Hashtable AvailableLanguages
		{
			get { return availableLanguages; }
		}

		public LanguageDescription ActiveLanguageDescription
		{
			get { return activeLanguageDescription; }
		}
    }
}
