/*
 * Checks the hospital-schema export end to end. A lazily built fixture loads sample rows into the
 * opbill_hos database once, runs Export.Run for program "0" over visits 201 and 202, and keeps the
 * returned map from file name to text. Each test reads one file from that shared map and asserts
 * exact CRLF-ended, pipe-separated lines, so any change in field order, number format or line
 * ending fails them. Visit 200 is loaded but not listed, so it must never be counted.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Opbill_Export.Tests
{
    /// <summary>
    /// Program_id "0" (and "1"): the ovst/opitemrece schema, visits 201 and 202.
    /// </summary>
    public class Schema01Tests
    {
        /// <summary>
        /// Lazy runs Load and Run once, on the first Value access, and every test in the class then
        /// reads the same result.
        /// </summary>
        static readonly Lazy<Dictionary<String, String>> Files = new Lazy<Dictionary<String, String>>(() =>
        {
            // Item 3000001 is only in nondrugitems, the drug name 'ยาแก้ไอ|น้ำ' holds a pipe, and
            // the oapp row for visit 200 has a next date equal to visit 202's date; the tests
            // below rely on each of these.
            Export.Load("opbill_hos", new String[] { "ovst", "opitemrece", "s_drugitems", "drugitems", "nondrugitems", "patient", "pttype", "income", "vn_stat",
                "doctor", "service_time", "drugusage", "sp_use", "er_regist_oper", "er_oper_code", "oapp", "clinic", "referout", "icd101" },
                "INSERT INTO ovst VALUES ('200','000002','2025-12-01','08:00:00','10669','10'),('201','000001','2026-01-05','09:30:00','10669','10')," +
                "('202','000002','2026-01-06','13:00:00','10669','10');" +
                "INSERT INTO patient VALUES ('000001','1100100000011','นาย','สมชาย','ใจดี'),('000002','1100100000022','Ms.','Jane','Doe');" +
                "INSERT INTO pttype VALUES ('10');" +
                "INSERT INTO income VALUES ('03',3),('11',11);" +
                "INSERT INTO s_drugitems VALUES ('1000001','Paracetamol','tab','500 mg','เม็ด'),('1000002','ยาแก้ไอ|น้ำ','syrup','60 ml','')," +
                "('3000001','Wound dressing','','','');" +
                "INSERT INTO drugitems VALUES ('1000001','1','TPU1'),('1000002','','');" +
                "INSERT INTO nondrugitems VALUES ('3000001','','');" +
                "INSERT INTO opitemrece VALUES ('201','1000001',10,2.00,20.00,'02','03','09:45:00','U1',NULL),('201','1000002',1,30.00,30.00,'01','03','09:45:00','','')," +
                "('201','3000001',1,50.00,50.00,'02','11',NULL,'',''),('202','1000001',4,2.00,8.00,'02','03',NULL,'','S1');" +
                "INSERT INTO drugusage VALUES ('U1','รับประทาน','1 เม็ด',NULL);" +
                "INSERT INTO sp_use VALUES ('S1','ทาบาง ๆ',NULL,NULL);" +
                "INSERT INTO vn_stat VALUES ('201','D01','J00'),('202','D02','');" +
                "INSERT INTO doctor VALUES ('D01','12-345','3100100000099',1),('D02','','3100100000088',4);" +
                "INSERT INTO service_time VALUES ('201','09:40:00',NULL,'10:05:00',NULL);" +
                "INSERT INTO er_regist_oper VALUES ('201',5);" +
                "INSERT INTO er_oper_code VALUES (5,'ทำแผล','3000001','9657');" +
                "INSERT INTO oapp VALUES ('200','000002','2025-12-01','2026-01-06','001'),('201','000001','2026-01-05','2026-02-05','001');" +
                "INSERT INTO clinic VALUES ('001','N');" +
                "INSERT INTO referout VALUES ('201');" +
                "INSERT INTO icd101 VALUES ('J00','โรคหวัด');");
            // Visit ids go in as quoted SQL literals for this schema.
            return Export.Run("0", "'201','202'");
        });

        [Fact]
        public void BillTran()
        {
            String text = Files.Value["BILLTRAN"];
            Assert.Contains("<RECCOUNT>2</RECCOUNT>", text);
            // Visit 201 totals 20.00 + 30.00 + 50.00 = 100.00; 30.00 is the one item flagged '01'
            // (1000002), and 70.00 is 100.00 − 30.00. Title and first name are joined without a
            // space.
            Assert.Contains("\r\nST001||2026-01-05 09:30:00|12345|201||000001||100.00|30.00||A|1100100000011|นายสมชาย ใจดี|10669|80|70.00||0.00\r\n", text);
            Assert.Contains("\r\nST001||2026-01-06 13:00:00|12345|202||000002||8.00|0.00||A|1100100000022|Ms.Jane Doe|10669|80|8.00||0.00\r\n", text);
            Assert.Contains("\r\n201|2026-01-05|3|1000001||Paracetamol|10|2.00|20.00|2.00|20.00|201|OP1\r\n", text);
            // The pipe in the drug name becomes a space so the field count stays fixed, and the
            // '01' item gets 0.00 in both claim columns.
            Assert.Contains("\r\n201|2026-01-05|3|1000002||ยาแก้ไอ น้ำ|1|30.00|30.00|0.00|0.00|201|OP1\r\n", text);
            // Income '11' gives category B where '03' gives 3, and the key joins vn and icode as
            // 2013000001, the same key the procedure row in OPServices carries.
            Assert.Contains("\r\n201|2026-01-05|B|3000001||Wound dressing|1|50.00|50.00|50.00|50.00|2013000001|OP1\r\n", text);
            Assert.Contains("\r\n202|2026-01-06|3|1000001||Paracetamol|4|2.00|8.00|2.00|8.00|202|OP1\r\n", text);
        }

        [Fact]
        public void BillDisp()
        {
            String text = Files.Value["BILLDISP"];
            Assert.Contains("<RECCOUNT>2</RECCOUNT>", text);
            // Start and end come from service_time. Only the two drug items count, because the
            // nondrug item is left out: 50.00 = 20.00 + 30.00, with 30.00 for the '01' item.
            // Doctor D01's license '12-345' appears as ว12345.
            Assert.Contains("\r\n12345|201|201|000001|1100100000011|2026-01-05 09:40:00|2026-01-05 10:05:00|ว12345|2|50.00|20.00|30.00|0.00|HP|SS|1|201|\r\n", text);
            // Visit 202 has no service_time row, so both times fall back to the visit time. Doctor
            // D02's license is empty, so its CID is written instead.
            Assert.Contains("\r\n12345|202|202|000002|1100100000022|2026-01-06 13:00:00|2026-01-06 13:00:00|3100100000088|1|8.00|8.00|0.00|0.00|HP|SS|1|202|\r\n", text);
            // Usage text joins the three parts with spaces, so NULL parts leave trailing spaces.
            // An item with no usage code gets the default text and '-' for unit and code.
            Assert.Contains("<DispensedItems>\r\n" +
                "201|1|1000001|TPU1||Paracetamol tab 500 mg|เม็ด|U1|รับประทาน 1 เม็ด |10|2.00|20.00|2.00|20.00||OD|OP1||\r\n" +
                "201||1000002|||ยาแก้ไอ น้ำ syrup 60 ml|-|-|ใช้ตามแพทย์สั่ง|1|30.00|30.00|0.00|0.00||OD|OP1||\r\n" +
                "202|1|1000001|TPU1||Paracetamol tab 500 mg|เม็ด|S1|ทาบาง ๆ  |4|2.00|8.00|2.00|8.00||OD|OP1||\r\n</DispensedItems>", text);
        }

        [Fact]
        public void OPServices()
        {
            String text = Files.Value["OPServices"];
            Assert.Contains("<RECCOUNT>3</RECCOUNT>", text);
            // Both visits' end times are the visit time plus 30 minutes. The appointment comes
            // from the oapp row whose vn is 201.
            Assert.Contains("\r\n201|201|EC|12345|000001|1100100000011|1|01|1|3|2026-02-05|ว12345|01|2026-01-05 09:30:00|2026-01-05 10:00:00|||||N||OP1\r\n", text);
            // The extra record is the ER procedure reached through er_regist_oper and er_oper_code
            // 5, which is why the count is 3.
            Assert.Contains("\r\n201|2013000001|OP|12345|000001|1100100000011|1|01|1|3|2026-02-05|ว12345|01|2026-01-05 09:30:00|2026-01-05 10:00:00|3000001|IN|9657|50.00|N|ทำแผล|OP1\r\n", text);
            // The oapp row for vn 200 is not used, so the appointment stays empty. Visit 201 is in
            // referout and gets N, while 202 is not and gets Y.
            Assert.Contains("\r\n202|202|EC|12345|000002|1100100000022|1|03|2|1||3100100000088|01|2026-01-06 13:00:00|2026-01-06 13:30:00|||||Y||OP1\r\n", text);
            // Visit 202 has an empty diagnosis and gets no OPDx row, so the block closes right
            // after visit 201's line.
            Assert.Contains("<OPDx>\r\nEC|201|1|IT|J00|โรคหวัด\r\n</OPDx>\r\n</ClaimRec>\r\n", text);
        }
    }
}
