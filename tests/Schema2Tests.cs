/*
 * Checks the export for program "2", whose visit, visitdrug and cdrug tables differ from the
 * hospital schema. The same once-only fixture loads the opbill_pcu database, exports visits 101
 * and 102, and shares the resulting files among the tests. The last test reruns the export with a
 * visit id that matches nothing.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Opbill_Export.Tests
{
    /// <summary>
    /// Program_id "2": the visit/visitdrug schema, visits 101 and 102.
    /// </summary>
    public class Schema2Tests
    {
        static readonly Lazy<Dictionary<String, String>> Files = new Lazy<Dictionary<String, String>>(() =>
        {
            // Visit 102's drug row has a nonzero sixth column, and user doc2 has a second license
            // code; the tests below show how each comes out.
            Export.Load("opbill_pcu", new String[] { "visit", "visitdrug", "cdrug", "person", "cright", "ctitle", "user", "visitdiag", "cdisease", "sysdrugdose" },
                "INSERT INTO visit VALUES ('07001',101,'2026-01-05','09:30:00','10:00:00','07001',1),('07001',102,'2026-01-06','13:00:00','13:20:00','07001',2);" +
                "INSERT INTO person VALUES ('07001',1,'1100100000011','003','สมชาย','ใจดี','10669','10'),('07001',2,'1100100000022','004','Jane','Doe','10669','10');" +
                "INSERT INTO cright VALUES ('10');" +
                "INSERT INTO ctitle VALUES ('003','นาย'),('004','Ms.');" +
                "INSERT INTO cdrug VALUES ('D1','Paracetamol 500 mg','01','','tab'),('D2','ยาแก้ไอ|น้ำเชื่อม','11','',''),('D3','Dressing','07','','');" +
                "INSERT INTO visitdrug VALUES ('07001',101,'D1',10,2.00,NULL,'1 tab เช้า','doc1'),('07001',101,'D2',1,30.00,NULL,'','doc1')," +
                "('07001',101,'D3',1,50.00,NULL,NULL,'doc1'),('07001',102,'D1',4,2.00,1.00,'1 tab เช้า','doc1');" +
                "INSERT INTO sysdrugdose VALUES ('D1',1,'1 tab เช้า');" +
                "INSERT INTO user VALUES ('doc1','12-345',NULL,'3100100000099','1'),('doc2','x','9-99','3100100000088','2');" +
                "INSERT INTO visitdiag VALUES (101,'J00','01','2026-01-19','doc2'),(101,'R05.0','02','2026-01-19','doc2');" +
                "INSERT INTO cdisease VALUES ('J00','ไข้หวัด'),('R05.0','Cough');");
            // Visit ids are plain numbers here, with no quotes.
            return Export.Run("2", "101,102");
        });

        [Fact]
        public void BillTran()
        {
            String text = Files.Value["BILLTRAN"];
            Assert.Contains("<RECCOUNT>2</RECCOUNT>", text);
            Assert.Contains("\r\nST001||2026-01-05 09:30:00|07001|101||1||100.00|0.00||A|1100100000011|นายสมชาย ใจดี|10669|80|100.00||0.00\r\n", text);
            // With the sixth column as a per-unit amount: 4 × (2.00 + 1.00) = 12.00 total, 4 ×
            // 1.00 = 4.00, and the claim is 12.00 − 4.00 = 8.00.
            Assert.Contains("\r\nST001||2026-01-06 13:00:00|07001|102||2||12.00|4.00||A|1100100000022|Ms.Jane Doe|10669|80|8.00||0.00\r\n", text);
            Assert.Contains("\r\n101|2026-01-05|3|D1||Paracetamol 500 mg|10|2.00|20.00|2.00|20.00|101|OP1\r\n", text);
            // cdrug category '11' gives 5 and '07' gives 7, and the item key is the visit number
            // alone.
            Assert.Contains("\r\n101|2026-01-05|5|D2||ยาแก้ไอ น้ำเชื่อม|1|30.00|30.00|30.00|30.00|101|OP1\r\n", text);
            Assert.Contains("\r\n101|2026-01-05|7|D3||Dressing|1|50.00|50.00|50.00|50.00|101|OP1\r\n", text);
            Assert.Contains("\r\n102|2026-01-06|3|D1||Paracetamol 500 mg|4|2.00|8.00|2.00|8.00|102|OP1\r\n", text);
            // Nothing may follow the closing tags, not even a blank line.
            Assert.EndsWith("\r\n</BillItems>\r\n</ClaimRec>\r\n", text);
        }

        [Fact]
        public void BillDisp()
        {
            String text = Files.Value["BILLDISP"];
            Assert.Contains("<RECCOUNT>2</RECCOUNT>", text);
            // D3 (category '07') is not a dispensed item, so visit 101 counts two items totalling
            // 20.00 + 30.00 = 50.00.
            Assert.Contains("\r\n07001|101|101|1|1100100000011|2026-01-05 09:30:00|2026-01-05 10:00:00|ว12345|2|50.00|50.00|0.00|0.00|HP|SS|1|101|\r\n", text);
            Assert.Contains("\r\n07001|102|102|2|1100100000022|2026-01-06 13:00:00|2026-01-06 13:20:00|ว12345|1|12.00|8.00|4.00|0.00|HP|SS|1|102|\r\n", text);
            // D1-1 joins the drug code and the sysdrugdose number whose text matches the dose.
            Assert.Contains("\r\n101|1|D1|||Paracetamol 500 mg|tab|D1-1|1 tab เช้า|10|2.00|20.00|2.00|20.00||OD|OP1||\r\n", text);
            // An empty dose leaves the dose code blank and puts '-' in the unit and usage fields.
            Assert.Contains("\r\n101|6|D2|||ยาแก้ไอ น้ำเชื่อม|-||-|1|30.00|30.00|30.00|30.00||OD|OP1||\r\n", text);
            Assert.Contains("\r\n102|1|D1|||Paracetamol 500 mg|tab|D1-1|1 tab เช้า|4|2.00|8.00|2.00|8.00||OD|OP1||\r\n", text);
            Assert.DoesNotContain("|D3|", text);
        }

        [Fact]
        public void OPServices()
        {
            String text = Files.Value["OPServices"];
            // The query hands appointdate to the reader as a date, which writes it in its own culture.
            String DTAppoint = new DateTime(2026, 1, 19).ToString();
            Assert.Contains("<RECCOUNT>2</RECCOUNT>", text);
            // Visit 101's diagnoses were entered by doc2, whose second code '9-99' appears as
            // ท999. Visit 102 has none and falls back to doc1.
            Assert.Contains("\r\n101|101|EC|07001|1|1100100000011|3|06|1|1|" + DTAppoint + "|ท999|01|2026-01-05 09:30:00|2026-01-05 10:00:00||||0.00|N||OP1\r\n", text);
            Assert.Contains("\r\n102|102|EC|07001|2|1100100000022|3|06|1|1||ว12345|01|2026-01-06 13:00:00|2026-01-06 13:20:00||||0.00|Y||OP1\r\n", text);
            // The dot in R05.0 is dropped, giving R050.
            Assert.Contains("<OPDx>\r\nEC|101|1|IT|J00|ไข้หวัด\r\nEC|101|2|IT|R050|Cough\r\n</OPDx>\r\n</ClaimRec>\r\n", text);
        }

        [Fact]
        public void VisitListThatMatchesNoVisitGivesNoRecord()
        {
            // Visits 101 and 102 are in the database; 999 is not.
            Dictionary<String, String> loaded = Files.Value;
            // Reading Files.Value first makes sure the database is loaded; a list matching no
            // visit must still give every file with a zero count.
            foreach (String text in Export.Run("2", "999").Values)
            {
                Assert.Contains("<RECCOUNT>0</RECCOUNT>", text);
            }
        }
    }
}
