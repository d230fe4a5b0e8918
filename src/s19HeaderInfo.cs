/*
 * Reads the header of an S19 file. Each S0 record carries one ASCII entry "key=value"; s19Data
 * names the keys that the upgrade uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace fwupgrade
{
    public static class s19Data
    {
        public const string RELEASE_VERSION = "ReleaseVersion";
        public const string TARGET_FILE = "TargetFile";
        public const string FILE_MAPPING = "FileMapping";
        public const string INTEGRITY_KEY = "IntegrityKey";
    }

    public class s19HeaderInfo
    {
        private Dictionary<string, string> mValues = new Dictionary<string, string>();

        /// <summary>
        /// Reads from the stream when one is given, and leaves it open, else from the path. A bad
        /// record anywhere in the file throws with its line number.
        /// </summary>
        public void ReadHeaderInfo(string _path, Stream _stream)
        {
            mValues.Clear();
            foreach (s19Record rec in s19Record.ReadRecords(_path, _stream))
            {
                if (rec.RecordType != REC_TYPE.HEADER_16)
                {
                    continue;
                }
                string text = Encoding.ASCII.GetString(rec.Data);
                int index = text.IndexOf('=');
                if (index > 0)
                {
                    mValues[text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns string.Empty for a key the header does not hold.
        /// </summary>
        public string GetHeaderValue(string _key)
        {
            string value;
            if (mValues.TryGetValue(_key, out value))
            {
                return value;
            }
            return string.Empty;
        }
    }
}
