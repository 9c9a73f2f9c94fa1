/*
 * Fetches an INI text from a URL (http, https or file) and reads values by section and key, both
 * case-insensitive. Lines starting with ';' or '#' are comments. A failed fetch leaves it empty:
 * every GetSetting then gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Utility
{
    public class IniParser
    {
        private readonly Dictionary<string, Dictionary<string, string>> _dicSections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniParser(string strUrl)
        {
            string strText;
            try
            {
                using (WebClient client = new WebClient())
                    strText = client.DownloadString(strUrl);
            }
            catch (Exception)
            {
                return;
            }

            Dictionary<string, string> section = null;
            using (StringReader reader = new StringReader(strText))
            {
                string strLine;
                while ((strLine = reader.ReadLine()) != null)
                {
                    strLine = strLine.Trim();
                    if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                    {
                        string strSection = strLine.Substring(1, strLine.Length - 2).Trim();
                        if (!_dicSections.TryGetValue(strSection, out section))
                        {
                            section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            _dicSections[strSection] = section;
                        }
                    }
                    else if (section != null && !strLine.StartsWith(";") && !strLine.StartsWith("#"))
                    {
                        int pos = strLine.IndexOf('=');
                        if (pos > 0)
                            section[strLine.Substring(0, pos).Trim()] = strLine.Substring(pos + 1).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// The value of key in section; null when either is missing.
        /// </summary>
        public string GetSetting(string strSection, string strKey)
        {
            Dictionary<string, string> section;
            string strValue;
            if (_dicSections.TryGetValue(strSection, out section) && section.TryGetValue(strKey, out strValue))
                return strValue;
            return null;
        }
    }
}
