/*
 * The languages a program offers (en-US, ja-JP) and the one it shows. LoadLanguage puts the program's
 * own Language/<name>.xaml dictionary into the application's resources, in place of the
 * previous language's, and stores the name in the registry (HKCU\<path>, value "Language"), where
 * the next start reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Microsoft.Win32;

namespace Utility
{
    public class Languagedata
    {
        /// <summary>
        /// Culture name, e.g. "en-US"; also the dictionary's file name.
        /// </summary>
        public string name { get; private set; }
        public string displayName { get; private set; }

        public Languagedata(string strName, string strDisplayName)
        {
            name = strName;
            displayName = strDisplayName;
        }

        public override string ToString()
        {
            return displayName;
        }
    }

    public class LanguageControl
    {
        private const string REG_VALUE_LANGUAGE = "Language";

        private readonly string _strRegPath;
        private ResourceDictionary _dicLanguage;

        public List<Languagedata> languages { get; } = new List<Languagedata>
        {
            new Languagedata("en-US", "English"),
            new Languagedata("ja-JP", "日本語"),
        };

        public Languagedata currentLanguage { get; private set; }

        /// <summary>
        /// bUseStored: start with the language stored under strRegPath; else, or when none is
        /// stored, the UI culture's when offered, else English.
        /// </summary>
        public LanguageControl(bool bUseStored, string strRegPath)
        {
            _strRegPath = strRegPath;

            string strName = null;
            if (bUseStored)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(strRegPath))
                    strName = key?.GetValue(REG_VALUE_LANGUAGE) as string;
            }
            currentLanguage = Find(strName) ?? Find(CultureInfo.CurrentUICulture.Name) ?? languages[0];
        }

        public Languagedata Get_Lang_Data(int index)
        {
            return languages[index];
        }

        public void LoadLanguage(string strName)
        {
            Languagedata lang = Find(strName) ?? languages[0];
            ResourceDictionary dic = new ResourceDictionary
            {
                Source = new Uri(string.Format("pack://application:,,,/Language/{0}.xaml", lang.name))
            };

            ICollection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
            if (_dicLanguage != null)
                merged.Remove(_dicLanguage);
            merged.Add(dic);
            _dicLanguage = dic;
            currentLanguage = lang;

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_strRegPath))
                key.SetValue(REG_VALUE_LANGUAGE, lang.name);
        }

        /// <summary>
        /// The string of the key in the current language; the key itself when there is none.
        /// </summary>
        public static string Get_String(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        private Languagedata Find(string strName)
        {
            return languages.Find(lang => string.Equals(lang.name, strName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
