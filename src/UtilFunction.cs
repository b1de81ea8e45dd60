using System;
using System.IO;
using System.Text;

namespace Opbill_Export
{
    public class UtilFunction
    {
        /// <summary>
        /// Each Program_id has its own connection setting: connection0, connection1 or connection2.
        /// </summary>
        public String ConnectionString(String Program_id)
        {
            sysConf conf = new sysConf();
            return conf.GetSetting("connection" + Program_id);
        }

        /// <summary>
        /// Replaces every character that would break a pipe-delimited, tag-framed line with a space.
        /// </summary>
        public String ClearReservedLetter(String text)
        {
            foreach (char letter in "|<>&\r\n")
            {
                text = text.Replace(letter, ' ');
            }
            return text;
        }

        /// <summary>
        /// The licence is written with the letter of the prescriber's profession in front. A
        /// prescriber without a licence is written by PrescbID instead.
        /// </summary>
        public String getLicenseNo_Hos(String PrescbType, String license, String PrescbID)
        {
            if (license == "")
            {
                return PrescbID;
            }
            switch (PrescbType)
            {
                case "1": return "ว" + license;
                case "2": return "ท" + license;
                case "3": return "ภ" + license;
                case "4": return "พ" + license;
                default: return license;
            }
        }

        /// <summary>
        /// Writes dirPath\fileName in TIS-620 from the UTF-8 file dirPath\_utf8_fileName, which stays.
        /// </summary>
        public void CreateTIS620(String dirPath, String fileName)
        {
            String FileText = File.ReadAllText(dirPath + "\\_utf8_" + fileName, Encoding.UTF8);
            File.WriteAllText(dirPath + "\\" + fileName, FileText, Encoding.GetEncoding(874));
        }
    }
}
