using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Opbill_Export
{
    static class Program
    {
        /// <summary>
        /// One export run: Opbill_Export.exe Program_id visitList, for example 2 "101,102". Writes
        /// BILLTRAN, BILLDISP and OPServices into cache_ssop and prints the path of each.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Opbill_Export.exe <Program_id> <visit list>");
                return 1;
            }
            sysConf conf = new sysConf();
            String dirPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\cache_ssop";
            Directory.CreateDirectory(dirPath);

            DateTime Now = DateTime.Now;
            String NowFile = Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // The header element is left open: GetFileExport writes RECCOUNT and closes it.
            String Header = "<?xml version=\"1.0\" encoding=\"windows-874\"?>\r\n" +
                            "<ClaimRec System=\"OP\" PayPlan=\"SS\" Version=\"0.93\">\r\n" +
                            "<Header>\r\n" +
                            "<HCODE>" + conf.GetSetting("hospcode") + "</HCODE>\r\n" +
                            "<DATETIME>" + Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "</DATETIME>\r\n" +
                            "<SESSNO>" + NowFile + "</SESSNO>\r\n";

            foreach (String FileType in new String[] { "BILLTRAN", "BILLDISP", "OPServices" })
            {
                ExportData.GetFileExport(FileType, args[1], Header, NowFile, args[0]);
                Console.WriteLine(dirPath + "\\" + FileType + NowFile + ".TXT");
            }
            return 0;
        }
    }
}
