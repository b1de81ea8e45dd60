using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using Opbill_Export;
using Xunit;

// Every run of the start writes into the same cache_ssop folder, named by the second it starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Opbill_Export.Tests
{
    public static class Export
    {
        /// <summary>
        /// Puts the rows into the stand-in database of the shipped settings, after emptying the tables.
        /// </summary>
        public static void Load(String database, String[] tables, String rows)
        {
            String sql = "";
            foreach (String table in tables)
            {
                sql += "DELETE FROM " + table + ";";
            }
            using (MySqlConnection conn = new MySqlConnection("server=localhost;user id=opbill;password=opbill;database=" + database + ";charset=utf8mb4"))
            {
                conn.Open();
                new MySqlCommand(sql + rows, conn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs Opbill_Export.exe as a user does and returns the UTF-8 text of each file it printed,
        /// after checking that the TIS-620 file holds the same text in TIS-620.
        /// </summary>
        public static Dictionary<String, String> Run(String Program_id, String visitList)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Opbill_Export.exe " + Program_id + " \"" + visitList + "\"");
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process process = Process.Start(start);
            String[] printed = process.StandardOutput.ReadToEnd().Trim().Split('\n');
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);

            Dictionary<String, String> files = new Dictionary<String, String>();
            foreach (String FileType in new String[] { "BILLTRAN", "BILLDISP", "OPServices" })
            {
                String path = Array.Find(printed, line => line.Contains("cache_ssop\\" + FileType)).Trim().Replace('\\', '/');
                String text = File.ReadAllText(Path.GetDirectoryName(path) + "/_utf8_" + Path.GetFileName(path), Encoding.UTF8);
                Assert.Equal(Encoding.GetEncoding(874).GetBytes(text), File.ReadAllBytes(path));
                files[FileType] = text;
            }
            return files;
        }
    }

    public class ConnectionTests
    {
        [Fact]
        public void EachExportGivesItsConnectionBack()
        {
            // With a pool of one connection, the BILLDISP export can only connect once the BILLTRAN
            // export has given its connection back.
            String config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Opbill_Export.exe.config");
            String shipped = File.ReadAllText(config);
            try
            {
                File.WriteAllText(config, shipped.Replace("charset=utf8mb4", "charset=utf8mb4;max pool size=1;connection timeout=2"));
                Export.Run("2", "999");
            }
            finally
            {
                File.WriteAllText(config, shipped);
            }
        }
    }

    public class RuleTests
    {
        [Theory]
        [InlineData("1", "12345", "3100100000099", "ว12345")]
        [InlineData("2", "12345", "3100100000099", "ท12345")]
        [InlineData("3", "12345", "3100100000099", "ภ12345")]
        [InlineData("4", "12345", "3100100000099", "พ12345")]
        [InlineData("9", "12345", "3100100000099", "12345")]
        [InlineData("1", "", "3100100000099", "3100100000099")]
        public void LicenceIsLetterOfProfessionAndLicenceOrElsePrescbID(String PrescbType, String license, String PrescbID, String written)
        {
            Assert.Equal(written, new UtilFunction().getLicenseNo_Hos(PrescbType, license, PrescbID));
        }

        [Fact]
        public void ReservedLettersBecomeSpaces()
        {
            Assert.Equal("a b c d e f g", new UtilFunction().ClearReservedLetter("a|b<c>d&e\rf\ng"));
        }
    }
}
