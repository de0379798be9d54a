/*
 * Starts the Mac app by initializing AppKit, storing a preferred-language list in user defaults
 * when none exists, then running the main loop; a delegate lets notifications display.
 */
using System;
using Foundation;
using AppKit;
using System.Linq;

namespace WELVAVIA.Mac
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            SetAppLanguage();
            NSApplication.Main(args);
        }

        static void SetAppLanguage()
        {
            var supportedLanguages = new string[] { "en", "de", "fr", "es", "pt", "ru" };
            // The first entry is replaced by the system language if it is supported: system "fr"
            // gives ["fr","en"], while an unsupported language leaves ["en","en"].
            var userDefaultLanguage = new string[] { "en", "en" };
            var appLanguages = NSUserDefaults.StandardUserDefaults["AppleLanguages"] as NSArray;
            var systemLanguage = NSLocale.PreferredLanguages[0];
            // Keeps the two-letter code, so "de-DE" becomes "de".
            systemLanguage = systemLanguage.Substring(0, 2);
            // Only writes when no stored language list exists, so an existing choice is kept.
            if (appLanguages == null || appLanguages.Count < 1)
            {
                if (supportedLanguages.Contains(systemLanguage))
                {
                    userDefaultLanguage[0] = systemLanguage;
                }
                NSUserDefaults.StandardUserDefaults["AppleLanguages"] = NSArray.FromStrings(userDefaultLanguage);
                NSUserDefaults.StandardUserDefaults.Synchronize();
            }
        }
    }

    [Register("AppUserNotificationCenterDelegate")]
    public class AppUserNotificationCenterDelegate : NSUserNotificationCenterDelegate
    {
        public override bool ShouldPresentNotification(NSUserNotificationCenter center, NSUserNotification notification)
        {
            // Returning true shows notifications even while the app is frontmost.
            return true;
        }
    }
}
