/*
 * Builds a pipe-delimited claim text file from a MySQL database for a list of visits.
 * GetFileExport chooses one of three file types, and Program_id chooses one of two table layouts.
 * For each type it runs a summary query and then an item query, both bound to the same visit
 * parameters. The summary rows go to a new file with the caller's header text and a record count.
 * The file is then read back, the item section and a closing ClaimRec tag are added, the whole
 * text is written again, and a helper is called with the directory and file name.
 * AddVisitParameters supplies the placeholder values that the visit-list parsing names.
 */
using System;
using MySql.Data.MySqlClient;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;

namespace Opbill_Export
{
    /// <summary>
    /// The class holds only static members and keeps no state between calls; each call builds its
    /// own connection, commands and output text.
    /// </summary>
    public class ExportData
    {
        /// <summary>
        /// Writes one export file named from FileType and NowFile into the cache_ssop folder beside
        /// the executable. Visit numbers from visitList are bound as parameters and are not spliced
        /// into the SQL, and Header is written exactly as given before the record count. Program_id
        /// "0" or "1" selects the ovst/opitemrece queries and "2" the visit/visitdrug queries. For
        /// any FileType other than the three cases, nothing is queried or written and only the
        /// final Close runs.
        /// </summary>
        public static void GetFileExport(string FileType, string visitList, string Header,string NowFile, string Program_id)
        {
            // Util supplies the connection string and the helpers applied to descriptions, license
            // numbers and the finished file; conf supplies the station and hospcode settings.
            UtilFunction Util = new UtilFunction();
            sysConf conf = new sysConf();
            String Where = "";
            String Where2 = "";
            // The same Program_id picks both the connection string and the query set used in each
            // case, so the two must agree.
            String mysqlconnection = Util.ConnectionString(Program_id);

            String PATH = Path.GetDirectoryName(Application.ExecutablePath);
            // This only builds the path and does not create the folder, so File.CreateText further
            // down throws DirectoryNotFoundException if cache_ssop is missing.
            String dirPath = PATH + "\\cache_ssop";


            // A single connection serves both passes of the chosen case and is closed and reopened
            // between them.
            MySqlConnection myConn = null;
            myConn = new MySqlConnection(mysqlconnection);

            // hcode comes from the station setting and is written only as the first field of each
            // BILLTRAN summary row; the @hospcode parameter reads the separate hospcode setting.
            String hcode = conf.GetSetting("station");
            String myquery = "";
            String myquery1 = "";
            String myquery2 = "";
            String pathExportfile = "";
            MySqlCommand createGenDataCommand;
            MySqlDataReader MyDataReader;

            // visitList is split on commas, and each item is trimmed of spaces and then of
            // surrounding quotes. For example, '1001', 1002 ,"1003" yields 1001, 1002 and 1003,
            // placeholders @visit0 to @visit2, and the IN list @visit0,@visit1,@visit2. An empty
            // visitList still splits into one item, giving a single @visit0 bound to an empty
            // string.
            String[] visitItems = visitList.Split(',');
            String[] visitParams = new String[visitItems.Length];
            for (int k = 0; k < visitItems.Length; k++)
            {
                // Spaces are trimmed first so that quotes inside outer spaces are still removed; a
                // quote on only one side is removed too.
                visitItems[k] = visitItems[k].Trim().Trim('\'', '"');
                visitParams[k] = "@visit" + k;
            }
            String visitInList = String.Join(",", visitParams);

            // Where begins with "and" because the 0/1 queries add it after an existing condition,
            // while Where2 follows a bare "where" in the Program 2 queries. Both reuse the same
            // placeholder names, so every command that embeds either one needs AddVisitParameters.
            Where = " and v.vn in (" + visitInList + ") ";
            Where2 = " v.visitno in (" + visitInList + ") ";

            switch (FileType)
            {
                case "BILLTRAN":
                    // The text is written to this _utf8_-prefixed path, while the helper call at
                    // the end of the case receives the name without that prefix.
                    pathExportfile = dirPath + "\\_utf8_BILLTRAN" + NowFile + ".TXT";

                    // Only "0", "1" and "2" fill the queries; for any other Program_id both query
                    // strings stay empty.
                    if (Program_id == "0" || Program_id == "1")
                    {
                        // Returns one row per visit, summing all item lines with positive quantity
                        // and price. Paid sums lines whose paidst is 00, 01 or 03 and ClaimAmt
                        // sums the rest, so amount equals Paid plus ClaimAmt. For example, 2 x 50
                        // with paidst 01 and 1 x 30 with paidst 02 give amount 130.00, Paid 100.00
                        // and ClaimAmt 30.00. REPLACE(FORMAT(x,2)) removes MySQL's thousands
                        // separator, so 1234.5 becomes 1234.50 rather than 1,234.50.
                        myquery = " SELECT '' as Authcode,date_format(concat_ws(' ',v.vstdate,v.vsttime),'%Y-%m-%d %H:%i:%s') as DTtran," +
                                 "@hospcode as  Hcode,  v.vn as Invno,'' as Billno,v.hn as HN,'' as memberno," +
                                 "  REPLACE(FORMAT(sum(op.qty * op.unitprice), 2), ',', '') as amount," +
                                 "  REPLACE(FORMAT(sum(if(op.paidst not in ('00','01','03'),0,op.qty) * if(op.paidst not in ('00','01','03'),0,op.unitprice)), 2), ',', '') as Paid," +
                                 "'' as VerCode, 'A' as Tflag,"+
                                 "p.cid as pid," +
                                 "  CONCAT(p.pname,p.fname,' ',p.lname) AS Name,v.hospmain as HMain," +
                                 "'80' as PayPlan," +
                                 "  REPLACE(FORMAT(sum(if(op.paidst not in ('00','01','03'),op.qty,0) * if(op.paidst not in ('00','01','03'),op.unitprice,0)), 2), ',', '') as ClaimAmt," +
                                 "'' as OtherPayPlan,0.00 as OtherPay " +
                                 "  FROM  ovst v " +
                                 "INNER JOIN opitemrece op on v.vn = op.vn " +
                                 "INNER JOIN s_drugitems sd on op.icode = sd.icode " +
                                 "INNER JOIN patient p ON v.hn = p.hn " +
                                 "INNER JOIN pttype pt ON v.pttype = pt.pttype " +
                                 "where op.qty > 0 and op.sum_price > 0 " + Where + " group by v.vn "+
                                 " order by v.vn ";

                        // Groups item lines by visit, item code and unit price, so the same item
                        // at two prices gives two lines. BillMuad maps income group2 to a
                        // one-character code: 3, 4 and 17 all give 3, and an unmatched or missing
                        // group gives an empty string. ClaimUP and ClaimAmount are zero for paidst
                        // 00, 01 or 03. SvRefID is the visit number alone, or the visit number
                        // plus the item code when group2 is 11, so V1 with X1 gives V1X1.
                        myquery1 = " SELECT v.vn as InvNo,date_format(v.vstdate,'%Y-%m-%d') as SvDate," +
                                " CASE ic.group2 " +
                                " WHEN 1 THEN '1' " +
                                " WHEN 2 THEN '2' " +
                                " WHEN 3 THEN '3' " +
                                " WHEN 4 THEN '3' " +
                                " WHEN 17 THEN '3' " +
                                        " WHEN 5 THEN '5' " +
                                        " WHEN 6 THEN '6' " +
                                        " WHEN 7 THEN '7' " +
                                        " WHEN 8 THEN '8' " +
                                        " WHEN 9 THEN '9' " +
                                        " WHEN 10 THEN 'A' " +
                                        " WHEN 11 THEN 'B' " +
                                        " WHEN 12 THEN 'C' " +
                                        " WHEN 13 THEN 'D' " +
                                        " WHEN 14 THEN 'E' " +
                                        " WHEN 15 THEN 'F' " +
                                        " WHEN 16 THEN 'G' "+
                                "  ELSE ''" +
                                " END as BillMuad,op.icode as LCCode,'' as STDCode, sd.name as Descr,sum(op.qty) as QTY," +
                                "  REPLACE(FORMAT(op.unitprice,2),',','') as UP,REPLACE(FORMAT(sum(op.qty)  * op.unitprice,2),',','') as ChargeAmt, " +
                                "   REPLACE(FORMAT(if(op.paidst in ('00','01','03'),0.00,op.unitprice),2),',','') as ClaimUP," +
                                "  REPLACE(FORMAT(sum(if(op.paidst in ('00','01','03'),0.00,op.qty) * if(op.paidst in ('00','01','03'),0.00,op.unitprice)),2),',','') as ClaimAmount," +
                                "  concat_ws('',v.vn,if(ic.group2 <> 11,'',op.icode)) as SvRefID,'OP1' as ClaimCat " +
                                "  FROM " +
                                "   ovst v " +
                                "  INNER JOIN opitemrece op on v.vn = op.vn " +
                                "  INNER JOIN s_drugitems sd on op.icode = sd.icode " +
                                "  INNER JOIN patient p ON v.hn = p.hn " +
                                "  INNER JOIN pttype pt ON v.pttype = pt.pttype " +
                                "  left join income ic on op.income = ic.income " +
                                "  where op.qty > 0 and op.sum_price > 0 " + Where + " group by v.vn,op.icode,op.unitprice " +
                                "  order by v.vn ";
                    }
                    else if(Program_id == "2")
                    {
                        // For Program 2, amount adds realprice and noclaimprice per unit, Paid
                        // counts only noclaimprice (a null counts as 0), and ClaimAmt counts only
                        // realprice. For example, 3 units at realprice 10 and noclaimprice 2 give
                        // amount 36.00, Paid 6.00 and ClaimAmt 30.00. Hcode comes from the visit
                        // row, so the bound @hospcode goes unused here.
                        myquery = "SELECT '' as Authcode,date_format(concat_ws(' ',v.visitdate,v.timestart),\"%Y-%m-%d %H:%i:%s\") as DTtran,v.pcucode as  Hcode, v.visitno as Invno," +
                                 "'' as Billno,p.pid as HN,'' as memberno, REPLACE(FORMAT(sum((vd.unit * vd.realprice) + (vd.unit * if(vd.noclaimprice is null,0,vd.noclaimprice))),2),',','') as amount," +
                                 " REPLACE(FORMAT(sum(vd.unit * if(vd.noclaimprice is null,0,vd.noclaimprice)),2),',','') as Paid,'' as VerCode, 'A' as Tflag," +
                                 "p.idcard as pid, CONCAT(ctitle.titlename,p.fname,' ',p.lname) AS Name,p.hosmain as HMain, '80' as PayPlan, " +
                                 "REPLACE(FORMAT(sum((vd.unit * vd.realprice)),2),',','') as ClaimAmt,'' as OtherPayPlan,0.00 as OtherPay" +
                                 " FROM  visit v INNER JOIN visitdrug vd ON vd.pcucode = v.pcucode AND vd.visitno = v.visitno " +
                                 "INNER JOIN cdrug ON vd.drugcode = cdrug.drugcode INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson" +
                                 " AND v.pid = p.pid INNER JOIN cright ON p.rightcode = cright.rightcode left Join ctitle ON p.prename = ctitle.titlecode where " + Where2 + 
                                 "group by v.visitno order by v.visitno ";

                        // Program 2 item rows are not grouped, so each visitdrug row becomes one
                        // line. BillMuad comes from drug type and subtype, and a type not listed
                        // is passed through as its own value. A null realprice becomes 0.00, and
                        // ClaimUP and ClaimAmount equal UP and ChargeAmt.
                        myquery1 = "SELECT v.visitno as Invno,date_format(v.visitdate,\"%Y-%m-%d\") as SvDate, " +
                                   "  CASE " +
                                   "	WHEN (cd.drugtype in ('01','05','10')) THEN '3' " +
                                   "		WHEN (cd.drugtype in ('04') and cd.drugtypesub in ('1','2','3')) THEN '3' " +
                                   "		WHEN (cd.drugtype in ('04') and cd.drugtypesub in ('0','4','5')) THEN '5' " +
                                   "		WHEN (cd.drugtype in ('11')) THEN '5' " +
                                   "		WHEN (cd.drugtype in ('07')) THEN '7' " +
                                   "		WHEN (cd.drugtype in ('03')) THEN 'A' " +
                                   "		WHEN (cd.drugtype in ('02')) THEN 'C' " +
                                   "		WHEN (cd.drugtype in ('04') and cd.drugtypesub in ('6','7')) THEN 'C' " +
                                   "		WHEN (cd.drugtype in ('06')) THEN 'C' " +
                                   "		WHEN (cd.drugtype in ('91')) THEN 'G' " +
                                   "       ELSE  cd.drugtype END as BillMuad," +
                                   "   cd.drugcode as LCCode,'' as STDCode,   " +
                                   "   cd.drugname as Descr,vd.unit as QTY,REPLACE(FORMAT(if(vd.realprice is null,0.00,vd.realprice),2),',','') as UP, " +
                                   "  REPLACE(FORMAT(vd.unit  * if(vd.realprice is null,0.00,vd.realprice),2),',','') as ChargeAmt," +
                                   "   REPLACE(FORMAT(if(vd.realprice is null,0.00,vd.realprice),2),',','') as ClaimUP, "+
                                   "   REPLACE(FORMAT(vd.unit  * if(vd.realprice is null,0.00,vd.realprice),2),',','') as ClaimAmount, " +
                                   "    v.visitno as SvRefID,'OP1' as ClaimCat" +
                                   "    FROM " +
                                   "   visit v " +
                                   "   INNER JOIN visitdrug vd ON vd.pcucode = v.pcucode AND vd.visitno = v.visitno " +
                                   "   INNER JOIN cdrug cd ON vd.drugcode = cd.drugcode " +
                                   "   INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson AND v.pid = p.pid " +
                                   "   INNER JOIN cright ON p.rightcode = cright.rightcode " +
                                   "   left Join ctitle ON p.prename = ctitle.titlecode " +
                                   "   where " + Where2 + "   order by v.visitno";
                    }
                     
                    // Summary pass: @hospcode is bound together with the visit placeholders.
                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery, myConn);
                    createGenDataCommand.Parameters.AddWithValue("@hospcode", conf.GetSetting("hospcode"));
                    AddVisitParameters(createGenDataCommand, visitItems);

                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";
                    int RowCount = 0;

                    // Each record starts with a line break, so the first record sits on the line
                    // after the opening section tag and no break follows the last one. Fields are
                    // joined by pipes, with none after the final field.
                    while (MyDataReader.Read())
                    {
                        myquery2 += "\r\n";

                        // Each row opens with the station value read at the top, ahead of the
                        // query's own Hcode column.
                        myquery2 += hcode + "|";
                        myquery2 += MyDataReader["Authcode"].ToString() + "|";
                        myquery2 += MyDataReader["DTtran"].ToString() + "|";
                        myquery2 += MyDataReader["Hcode"].ToString() + "|";
                        myquery2 += MyDataReader["Invno"].ToString() + "|";
                        myquery2 += MyDataReader["Billno"].ToString() + "|";
                        myquery2 += MyDataReader["HN"].ToString() + "|";
                        myquery2 += MyDataReader["memberno"].ToString() + "|";
                        myquery2 += MyDataReader["amount"].ToString() + "|";
                        myquery2 += MyDataReader["Paid"].ToString() + "|";
                        myquery2 += MyDataReader["Vercode"].ToString() + "|";
                        myquery2 += MyDataReader["Tflag"].ToString() + "|";
                        myquery2 += MyDataReader["pid"].ToString() + "|";
                        myquery2 += MyDataReader["Name"].ToString() + "|";
                        myquery2 += MyDataReader["HMain"].ToString() + "|";
                        myquery2 += MyDataReader["PayPlan"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimAmt"].ToString() + "|";
                        myquery2 += MyDataReader["OtherPayPlan"].ToString() + "|";
                        myquery2 += MyDataReader["OtherPay"].ToString();

                        // RowCount counts summary rows only and becomes the RECCOUNT value; item
                        // rows never add to it.
                        RowCount++;
                    }

                    // File.CreateText replaces any existing file of that name and writes UTF-8.
                    // This first write holds the header, the count, the closing Header tag and the
                    // summary section.
                    StreamWriter SWO = File.CreateText(pathExportfile);
                    SWO.Write(Header);
                    // The count tag follows the caller's Header text directly with no separator;
                    // for example, 3 summary rows write <RECCOUNT>3</RECCOUNT>.
                    SWO.Write("<RECCOUNT>" + RowCount.ToString() + "</RECCOUNT>\r\n");
                    SWO.Write("</Header>\r\n");
                    SWO.Write("<BILLTRAN>");
                    SWO.Write(myquery2);
                    SWO.Write("\r\n</BILLTRAN>\r\n");
                    SWO.Close();

                    // The summary reader is still open here. A MySQL connection allows only one
                    // open reader at a time, so closing the connection ends that reader and lets
                    // the item command run.
                    myConn.Close();
                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery1, myConn);
                    // Only the visit placeholders are bound, because none of the item queries
                    // refers to @hospcode.
                    AddVisitParameters(createGenDataCommand, visitItems);
                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";

                    // Item rows use the same break-first, pipe-separated layout as the summary
                    // rows and are not counted.
                    while (MyDataReader.Read())
                    {
                        // Only the description passes through ClearReservedLetter; the other
                        // columns are written as returned.
                        string Desc = Util.ClearReservedLetter(MyDataReader["Descr"].ToString());

                        myquery2 += "\r\n";
                        myquery2 += MyDataReader["Invno"].ToString() + "|";
                        myquery2 += MyDataReader["SvDate"].ToString() + "|";
                        myquery2 += MyDataReader["BillMuad"].ToString() + "|";
                        myquery2 += MyDataReader["LCCode"].ToString() + "|";
                        myquery2 += MyDataReader["STDCode"].ToString() + "|";
                        myquery2 += Desc + "|";
                        myquery2 += MyDataReader["QTY"].ToString() + "|";
                        myquery2 += MyDataReader["UP"].ToString() + "|";
                        myquery2 += MyDataReader["ChargeAmt"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimUP"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimAmount"].ToString() + "|";
                        myquery2 += MyDataReader["SvRefID"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimCat"].ToString();
                    }

                    string FileText = "";

                    // The file is read back whole and written again rather than appended to,
                    // ending with the items section and a closing ClaimRec tag. The stream is
                    // closed before File.WriteAllText because it was opened with FileShare.None,
                    // which would make a second open of the same path fail.
                    FileStream objFileStream = new FileStream(pathExportfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    StreamReader objStreamReader = new StreamReader(objFileStream);
                    StreamWriter objStreamWriter = new StreamWriter(objFileStream);
                    FileText = objStreamReader.ReadToEnd();

                    FileText += "<BillItems>";
                    FileText += myquery2;
                    FileText += "\r\n</BillItems>\r\n";
                    FileText += "</ClaimRec>\r\n";

                    objFileStream.Close();
                    // WriteAllText replaces the file with the summary text followed by the items
                    // section, again as UTF-8.
                    File.WriteAllText(pathExportfile, FileText);

                    // The helper receives the directory and the file name without the _utf8_
                    // prefix, not the path that was just written.
                    Util.CreateTIS620(dirPath, "BILLTRAN"+NowFile+".TXT");

                    break;

                // Follows the same two-pass layout as BILLTRAN but keeps only medication lines:
                // income group2 3, 4, 5 or 17 for Program 0/1, and the listed drug types for
                // Program 2.
                case "BILLDISP":
                    pathExportfile = dirPath + "\\_utf8_BILLDISP" + NowFile + ".TXT";

                    if (Program_id == "0" || Program_id == "1")
                    {
                        // Prescdt is the visit date with the first non-null of service6, rxtime
                        // and visit time. Dispdt tries service19, service7, the time part of
                        // last_send_time, rxtime and visit time, in that order. ItemCnt is a
                        // correlated count of distinct item codes in the medication groups for the
                        // visit, so an item sold at two prices counts once. ClaimAmt takes lines
                        // outside paidst 00, 01 and 03, and Paid takes lines inside them.
                        myquery = "  SELECT @hospcode as ProviderID,v.vn as Dispid,v.vn as InvNo,  " +
                                " v.hn as HN,p.cid as pid,date_format(concat_ws(' ',v.vstdate,if(service6 is null,if (op.rxtime is null,v.vsttime,op.rxtime),service6)),'%Y-%m-%d %H:%i:%s') as Prescdt,  " +
                                " date_format(concat_ws(' ',v.vstdate,if(service19 is null,if (service7 is null,if (TIME(last_send_time) is null," +
                                "  if (op.rxtime is null,v.vsttime,op.rxtime),TIME(last_send_time)),service7),service19)),'%Y-%m-%d %H:%i:%s') as Dispdt,  " +
                                " replace(dt.licenseno,'-','') as license,dt.cid as PrescbID,dt.position_id as PrescbType,  " +
                                "(select count(distinct op.icode) from  " +
                                "   opitemrece op   " +
                                "   left join income ic on op.income = ic.income  " +
                                "   where op.vn = v.vn and ic.group2 in ('3','4','5','17') and op.qty > 0 and op.sum_price > 0)" +
                                " as ItemCnt,  " +
                                "  REPLACE(FORMAT(sum(op.qty  * op.unitprice),2),',','') as ChargeAmount," +
                                "  REPLACE(FORMAT(sum(if(op.paidst in ('00','01','03'),0.00,op.qty) * if(op.paidst in ('00','01','03'),0.00,op.unitprice)),2),',','') as ClaimAmt,  " +
                                "  REPLACE(FORMAT(sum(if(op.paidst not in ('00','01','03'),0.00,op.qty) * if(op.paidst not in ('00','01','03'),0.00,op.unitprice)),2),',','') as Paid,0.00 as OtherPay," +
                                "  'HP' as reimbuser," +
                                "'SS' as benefitplan,'1' as DispeStat,v.vn as SvID, '' as DayCover" +
                                " FROM " +
                                " ovst v " +
                                " left join vn_stat vn on v.vn = vn.vn " +
                                " INNER JOIN opitemrece op on v.vn = op.vn " +
                                " INNER JOIN s_drugitems sd on op.icode = sd.icode " +
                                " left join drugitems di on op.icode = di.icode " +
                                " left outer join service_time ser on ser.vn=v.vn " +
                                " INNER JOIN patient p ON v.hn = p.hn " +
                                " INNER JOIN pttype pt ON v.pttype = pt.pttype " +
                                " left outer join doctor dt on dt.code= vn.dx_doctor " +
                                " join income ic on op.income = ic.income " +
                                " where ic.group2 in ('3','4','5','17') " +
                                " and op.qty > 0 and op.sum_price > 0 " + Where + " group by v.vn " +
                                " order by v.vn ";

                        // PrdCat uses the drugitems category unless it is null or empty, and then
                        // the nondrugitems one. sigcode is drugusage when it is non-empty, else
                        // sp_use, else a dash; a null drugusage also falls through to sp_use.
                        // sigtext follows the same choice, treating null name parts as empty, and
                        // uses a fixed default text when no sp_use is set. reimbprice and reimbAmt
                        // are zero for paidst 00, 01 or 03.
                        myquery1 = " SELECT v.vn as DispID,if(di.sks_product_category_id is null or di.sks_product_category_id = '',ni.sks_product_category_id,di.sks_product_category_id)" +
                                " as PrdCat,op.icode as Hospdrgid," +
                                " di.tpu_code_list as DrgID,  " +
                                "'' dfsCode,concat_ws(' ',sd.name,sd.dosageform,sd.strength) as dfsText,if(sd.units = '' or sd.units is null,'-',sd.units) as PackSIze,  " +
                                "if(op.drugusage <> '',op.drugusage,if(op.sp_use = '' or op.sp_use is null,'-',op.sp_use)) as sigcode   " +
                                ",if(op.drugusage <> '',concat(du.name1,' ',if(du.name2 is null,'',du.name2),' ',if(du.name3 is null,'',du.name3))  " +
                                ",if(op.sp_use = '' or op.sp_use is null,'ใช้ตามแพทย์สั่ง',concat(sp.name1,' ',if(sp.name2 is null,'',sp.name2),' ',if(sp.name3 is null,'',sp.name3)))) as sigtext,  " +
                                "sum(op.qty) as Quantity,REPLACE(FORMAT(op.unitprice,2),',','') as UnitPrice,  " +
                                "REPLACE(FORMAT(sum(op.qty)  * op.unitprice,2),',','') as ChargeAmt,  " +
                                "REPLACE(FORMAT(if(op.paidst not in ('00','01','03'),op.unitprice,0),2),',','') as reimbprice,  " +
                                "REPLACE(FORMAT((sum(if(op.paidst not in ('00','01','03'),op.qty,0)) *  if(op.paidst not in ('00','01','03') , " +
                                "  op.unitprice,0)),2),',','') as reimbAmt,  " +
                                "'' as PrdSeCodecode, 'OD' as claim_control, " +
                                "  'OP1' as ClaimCat,'' as MultiDisp,'' as SupplyFor" +
                                "  FROM " +
                                "  ovst v " +
                                "  left join vn_stat vn on v.vn = vn.vn " +
                                "  INNER JOIN opitemrece op on v.vn = op.vn " +
                                "  INNER JOIN s_drugitems sd on op.icode = sd.icode " +
                                "  left join drugitems di on op.icode = di.icode " +
                                "  left join nondrugitems ni on op.icode = ni.icode " +
                                "  INNER JOIN patient p ON v.hn = p.hn " +
                                "  INNER JOIN pttype pt ON v.pttype = pt.pttype " +
                                "  left join doctor dt on dt.code= vn.dx_doctor " +
                                "  left join income ic on op.income = ic.income " +
                                "  left outer join drugusage du on du.drugusage=op.drugusage " +
                                "  left join sp_use sp on sp.sp_use=op.sp_use " +
                                "  where ic.group2 in ('3','4','5','17') " +
                                "  and op.qty > 0 and op.sum_price > 0 " + Where + " group by v.vn,op.icode,op.unitprice " +
                                "  order by v.vn,op.icode ";
                    }
                    else if(Program_id == "2")
                    {
                        // The inner join to user on doctor1 means visit lines without a matching
                        // user drop out. license uses noofoccupation when present and licenseno
                        // otherwise, with dashes removed, so 12-345 becomes 12345. ItemCnt here
                        // counts every matching visitdrug row, not distinct codes.
                        myquery = "SELECT v.pcucode as ProviderID,v.visitno as Dispid,v.visitno as InvNo, p.pid as HN,p.idcard as pid" +
                                 ",date_format(concat_ws(' ',v.visitdate,v.timestart),'%Y-%m-%d %H:%i:%s') as Prescdt,  " +
                                " date_format(concat_ws(' ',v.visitdate,v.timeend),'%Y-%m-%d %H:%i:%s') as Dispdt,  " +
                                "replace(if(u.noofoccupation is null,u.licenseno,u.noofoccupation),'-','')" +
                                " as license,u.idcard as PrescbID,u.officertype as PrescbType,  " +
                                "(select count(*) from " +
                                "   visitdrug vd join cdrug cd on vd.drugcode = cd.drugcode " +
                                "  where vd.visitno = v.visitno and (cd.drugtype in ('01','05','10','11')  or (cd.drugtype = '04' and cd.drugtypesub in ('1','2','3','0','4','5'))))" +
                                " as ItemCnt,  " +
                                "  REPLACE(FORMAT(sum((vd.unit * vd.realprice) + (vd.unit * if(vd.noclaimprice is null,0,vd.noclaimprice))),2),',','') as ChargeAmount," +
                                "  REPLACE(FORMAT(sum((vd.unit * vd.realprice)),2),',','') as ClaimAmt," +
                                "REPLACE(FORMAT(vd.unit * if(vd.noclaimprice is null,0,vd.noclaimprice),2),',','') as Paid,0.00 as OtherPay," +
                                "  'HP' as reimbuser," +
                                "'SS' as benefitplan,'1' as DispeStat,v.visitno as SvID, '' as DayCover" +
                                " FROM " +
                                "  visit v " +
                                "  INNER JOIN visitdrug vd ON vd.pcucode = v.pcucode AND vd.visitno = v.visitno " +
                                "  INNER JOIN cdrug cd ON vd.drugcode = cd.drugcode " +
                                "  INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson AND v.pid = p.pid " +
                                "  INNER JOIN cright ON p.rightcode = cright.rightcode " +
                                "  INNER JOIN user u ON u.username = vd.doctor1 " +
                                "   where " + Where2 + " and (cd.drugtype in ('01','05','10','11') " +
                                " or (cd.drugtype = '04' and cd.drugtypesub in ('1','2','3','0','4','5'))) " +
                                " group by v.visitno " +
                                " order by v.visitno";

                        // PrdCat is 3 for drug type 10, 6 for type 11, and 1 for any other type.
                        // sigCode is the drug code, a dash, and the dose number of the first
                        // sysdrugdose entry whose description equals the line's dose. When nothing
                        // matches, it is null and is written as an empty field, since DBNull
                        // converts to an empty string.
                        myquery1 = "SELECT v.visitno as DispID,if(cd.drugtype = '10','3',if(cd.drugtype = '11','6','1')) as PrdCat,cd.drugcode as Hospdrgid," +
                                    "'' as DrgID,  " +
                                    "'' as dfsCode,cd.drugname as dfsText,if(cd.pack = '' or cd.pack is null,'-',cd.pack) as PackSIze,  " +
                                    "(select concat(cd.drugcode,'-',convert(doseno,char)) from sysdrugdose sd where sd.dosedescription = vd.dose and sd.drugcode = cd.drugcode limit 1) as sigCode, " +
                                    "if(vd.dose is null or vd.dose = '','-',vd.dose) as sigText," +
                                    "vd.unit as Quantity,REPLACE(FORMAT(if(vd.realprice is null,0.00,vd.realprice),2),',','') as UnitPrice," +
                                    "REPLACE(FORMAT(vd.unit * if(vd.realprice is null,0.00,vd.realprice),2),',','') as ChargeAmt," +
                                    "REPLACE(FORMAT(if(vd.realprice is null,0.00,vd.realprice),2),',','') as ReimbPrice, " +
                                    "REPLACE(FORMAT(vd.unit * if(vd.realprice is null,0.00,vd.realprice),2),',','') as ReimbAmt," +
                                    "'' as PrdSeCodecode, 'OD' as claim_control," +
                                    "  'OP1' as ClaimCat,'' as MultiDisp,'' as SupplyFor" +
                                    "  FROM " +
                                    "  visit v " +
                                    "  INNER JOIN visitdrug vd ON vd.pcucode = v.pcucode AND vd.visitno = v.visitno " +
                                    "  INNER JOIN cdrug cd ON vd.drugcode = cd.drugcode " +
                                    "  INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson AND v.pid = p.pid " +
                                    "  INNER JOIN cright ON p.rightcode = cright.rightcode " +
                                    "  INNER JOIN user u ON u.username = vd.doctor1 " +
                                    "   where " + Where2 + " and (cd.drugtype in ('01','05','10','11') " +
                                    " or (cd.drugtype = '04' and cd.drugtypesub in ('1','2','3','0','4','5'))) " +
                                    " order by v.visitno";
                    }

                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery, myConn);
                    createGenDataCommand.Parameters.AddWithValue("@hospcode", conf.GetSetting("hospcode"));
                    AddVisitParameters(createGenDataCommand, visitItems);

                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";

                    // The counter restarts at 0 so that RECCOUNT reflects only this file's
                    // dispensing rows.
                    RowCount = 0;
                    while (MyDataReader.Read())
                    {
                        // The prescriber type, license and ID go to getLicenseNo_Hos, and its
                        // result is written in place of the license column; PrescbType and
                        // PrescbID are not written on their own.
                        String Licenseno = Util.getLicenseNo_Hos(MyDataReader["PrescbType"].ToString(), MyDataReader["license"].ToString(), MyDataReader["PrescbID"].ToString());

                        myquery2 += "\r\n";

                        myquery2 += MyDataReader["ProviderID"].ToString() + "|";
                        myquery2 += MyDataReader["Dispid"].ToString() + "|";
                        myquery2 += MyDataReader["InvNo"].ToString() + "|";
                        myquery2 += MyDataReader["HN"].ToString() + "|";
                        myquery2 += MyDataReader["pid"].ToString() + "|";
                        myquery2 += MyDataReader["Prescdt"].ToString() + "|";
                        myquery2 += MyDataReader["Dispdt"].ToString() + "|";
                        myquery2 += Licenseno + "|";
                        myquery2 += MyDataReader["ItemCnt"].ToString() + "|";
                        myquery2 += MyDataReader["ChargeAmount"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimAmt"].ToString() + "|";
                        myquery2 += MyDataReader["Paid"].ToString() + "|";
                        myquery2 += MyDataReader["OtherPay"].ToString() + "|";
                        myquery2 += MyDataReader["reimbuser"].ToString() + "|";
                        myquery2 += MyDataReader["benefitplan"].ToString() + "|";
                        myquery2 += MyDataReader["DispeStat"].ToString() + "|";
                        myquery2 += MyDataReader["SvID"].ToString() + "|";
                        myquery2 += MyDataReader["DayCover"].ToString();

                        RowCount++;
                    }

                    // This overwrites the file as in BILLTRAN, but without the leading station
                    // field and with Dispensing as the section tag.
                    SWO = File.CreateText(pathExportfile);
                    SWO.Write(Header);
                    SWO.Write("<RECCOUNT>" + RowCount + "</RECCOUNT>\r\n");
                    SWO.Write("</Header>");
                    SWO.Write("\r\n<Dispensing>");
                    SWO.Write(myquery2);
                    SWO.Write("\r\n</Dispensing>\r\n");
                    
                    SWO.Close();

                    myConn.Close();
                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery1, myConn);
                    AddVisitParameters(createGenDataCommand, visitItems);
                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";

                    while (MyDataReader.Read())
                    {
                        // Both texts pass through ClearReservedLetter. If sigtext is empty or only
                        // spaces after that, for example three spaces, it is written as a dash;
                        // only spaces are removed for this check, not other whitespace.
                        string Desc = Util.ClearReservedLetter(MyDataReader["dfsText"].ToString());
                        string sigtext = Util.ClearReservedLetter(MyDataReader["sigText"].ToString());
                        string Checktext = sigtext.Replace(" ", string.Empty);

                        if (Checktext == "")
                        {
                            sigtext = "-";
                        }

                        myquery2 += "\r\n";
                        myquery2 += MyDataReader["DispID"].ToString() + "|";
                        myquery2 += MyDataReader["PrdCat"].ToString() + "|";
                        myquery2 += MyDataReader["Hospdrgid"].ToString() + "|";
                        myquery2 += MyDataReader["DrgID"].ToString() + "|";
                        myquery2 += MyDataReader["dfsCode"].ToString() + "|";
                        myquery2 += Desc + "|";
                        myquery2 += MyDataReader["PackSIze"].ToString() + "|";
                        myquery2 += MyDataReader["sigCode"].ToString() + "|";
                        myquery2 += sigtext + "|";
                        myquery2 += MyDataReader["Quantity"].ToString() + "|";
                        myquery2 += MyDataReader["UnitPrice"].ToString() + "|";
                        myquery2 += MyDataReader["ChargeAmt"].ToString() + "|";
                        myquery2 += MyDataReader["ReimbPrice"].ToString() + "|";
                        myquery2 += MyDataReader["ReimbAmt"].ToString() + "|";
                        myquery2 += MyDataReader["PrdSeCodecode"].ToString() + "|";
                        myquery2 += MyDataReader["claim_control"].ToString() + "|";
                        myquery2 += MyDataReader["ClaimCat"].ToString() + "|";
                        myquery2 += MyDataReader["MultiDisp"].ToString() + "|";
                        myquery2 += MyDataReader["SupplyFor"].ToString();
                    }

                    FileText = "";

                    // Uses the same read-back and rewrite as BILLTRAN, closing the stream before
                    // WriteAllText for the same reason.
                    objFileStream = new FileStream(pathExportfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    objStreamReader = new StreamReader(objFileStream);
                    objStreamWriter = new StreamWriter(objFileStream);
                    FileText = objStreamReader.ReadToEnd();

                    FileText += "<DispensedItems>";
                    FileText += myquery2;
                    FileText += "\r\n</DispensedItems>\r\n";
                    FileText += "</ClaimRec>\r\n";

                    objFileStream.Close();
                    File.WriteAllText(pathExportfile, FileText);

                    Util.CreateTIS620(dirPath, "BILLDISP"+NowFile+".TXT");

                    break;

                // Writes service rows in an OPServices section and then diagnosis rows in an OPDx
                // section.
                case "OPServices":
                    pathExportfile = dirPath + "\\_utf8_OPServices" + NowFile + ".TXT";

                    // For these Program_id values, visit is the patient's count of visits up to
                    // this date, so 1 means a first visit and gives TypeServ 01. TypeIn is 2 when
                    // an appointment falls on the visit date, and TypeOut is 3 when a referout row
                    // exists. nextdate is the earliest later appointment made at this visit, and
                    // Completion is N when one exists. EndDT is BegDT plus 30 minutes, so 09:50:00
                    // gives 10:20:00.
                    if (Program_id == "0" || Program_id == "1")
                    {
                        // Inner query q1 gives one row per item line, with Class OP for income
                        // group2 11 and EC otherwise. SvID is the visit number for EC and the
                        // visit number plus item code for OP, so grouping by SvID merges a visit's
                        // EC lines into one row and keeps each OP item separate. Operation columns
                        // are filled only for OP rows. The code comes from the first matching
                        // operation row, taken from doctor_operation, then the area code, then ER
                        // and nondrugitems icd9cm. CodeSet is TT when the code exists in
                        // icd10tm_operation, IN for any other non-empty code, and empty otherwise.
                        myquery = " select vn as InvNo,SvID as SvID,Class as Class,@hospcode" +
                                   "  as Hcode,Hn,Pid,CareAccount, " +
                                "   if(visit = 1,'01',  " +
                                "  if(appoint = 'Y' and chronic = 'N','03',  " +
                                "  if(appoint = 'Y' and chronic = 'N','02','06'))) as TypeServ,  " +
                                "    if(appoint = 'Y','2','1') as TypeIn,  " +
                                "    if(refer_out = 'Y','3','1') as TypeOut,   " +
                                "  date_format(nextdate,'%Y-%m-%d') as DTAppoint,license,PrescbID,PrescbType,'01' as Clinic,  " +
                                "    date_format(concat_ws(' ',vstdate,vsttime),'%Y-%m-%d %H:%i:%s') as BegDT,date_format(Date_Add(concat_ws(' ',vstdate,vsttime), Interval 30 minute),'%Y-%m-%d %H:%i:%s') as EndDT," +
                                "   if(Class = 'OP',if(icode is null ,'',CONVERT(icode,char)),'') as LcCode, " +
                                "  if(Class = 'OP',if(ic.icd10tm_operation_code is not null,'TT',if(icd9 = '' or icd9 is null,'','IN')),'') as CodeSet, " +
                                "  if(Class = 'OP',if(q1.icd9 is null,'',q1.icd9),'') as STDCode,   " +
                                "    if(Class = 'OP',REPLACE(FORMAT(sum(price), 2),',','') ,'') as SvCharge,if(nextdate is not null,'N','Y') as Completion," +
                                "if(Class = 'OP',if(q1.SvTxCode is null,'',q1.SvTxCode),'') as SvTxCode,ClaimCat" +
                                "  from " +
                                " (SELECT case when ic.group2 = 11 then 'OP' else 'EC' end as Class,op.icode,op.sum_price as price, " +
                                "    (select if(dop.icd9 is null or dop.icd9 = '',if(ea.icd10tm_operation_code is null,if(c.icd9cm is null,ni.icd9cm,c.icd9cm),ea.icd10tm_operation_code),dop.icd9) as icd9 " +
                                "    from ovst o " +
                                "    left join er_regist_oper e on o.vn = e.vn " +
                                "    left join er_oper_code c on e.er_oper_code = c.er_oper_code " +
                                "    left join doctor_operation dop on o.vn = dop.vn " +
                                "    left join er_oper_code c2 on dop.er_oper_code = c2.er_oper_code " +
                                "    left join er_oper_code_area ea on dop.er_oper_code_area_id = ea.er_oper_code_area_id " +
                                "     where o.vn = v.vn and (c.icode = op.icode or c2.icode = op.icode) limit 1" +
                                " ) as icd9, " +
                                "     (select if(c2.name is null,c.name,c2.name) as SvTxCode " +
                                "    from ovst o " +
                                "    left join er_regist_oper e on o.vn = e.vn " +
                                "    left join er_oper_code c on e.er_oper_code = c.er_oper_code " +
                                "    left join doctor_operation dop on o.vn = dop.vn " +
                                "    left join er_oper_code c2 on dop.er_oper_code = c2.er_oper_code " +
                                "    left join er_oper_code_area ea on dop.er_oper_code_area_id = ea.er_oper_code_area_id " +
                                "     where o.vn = v.vn and (c.icode = op.icode or c2.icode = op.icode) limit 1) as SvTxCode, " +
                                "    v.vn,concat_ws('',v.vn,if(ic.group2 <> 11,'',op.icode)) as SvID,p.hn,p.cid as pid,v.vstdate,v.vsttime,  " +
                                "  '1' as CareAccount,(select count(*) from ovst where hn = v.hn and vstdate <= v.vstdate) as visit, " +
                                "  (select min(oa2.nextdate) from oapp oa2 where oa2.vn = v.vn and oa2.nextdate > oa2.vstdate) as nextdate,  " +
                                "  'OP1' as ClaimCat," +
                                "    replace(dt.licenseno,'-','') as license,dt.cid as PrescbID,dt.position_id as PrescbType," +
                                "if(oa.hn is null,'N','Y') as appoint, " +
                                "  if(cn.chronic = 'Y','Y','N') as chronic," +
                                "if(ro.vn is null,'N','Y') as refer_out " +
                                "  FROM  " +
                                "   ovst v " +
                                " left join vn_stat vn on v.vn = vn.vn " +
                                "  INNER JOIN opitemrece op on v.vn = op.vn " +
                                " INNER JOIN patient p ON v.hn = p.hn " +
                                "  INNER JOIN pttype pt ON v.pttype = pt.pttype " +
                                " left join income ic on op.income = ic.income " +
                                " left join nondrugitems ni on op.icode = ni.icode " +
                                " left join doctor dt on dt.code= vn.dx_doctor " +
                                "  left join oapp oa on oa.hn = v.hn and oa.nextdate = v.vstdate " +
                                "  left join clinic cn on oa.clinic = cn.clinic " +
                                "  left join referout ro on v.vn = ro.vn " +
                                " left join service_time sv on v.vn = sv.vn " +
                                " where op.qty > 0 and op.sum_price > 0 " + Where +
                                "   order by v.vn " +
                                "   ) as q1  " +
                                "  left join icd10tm_operation ic on q1.icd9 = ic.icd10tm_operation_code" +
                                "  group by SvID";

                        // Returns only each visit's principal diagnosis, pdx, skipping empty ones.
                        // Where is added to the icd101 join condition instead of the where clause,
                        // and because that join is inner, only the listed visits remain.
                        myquery1 = "  select 'EC' as Class,vn as SvID,q1.*	       from  " +
                                "      (SELECT v.vn,'IT' as CodeSet,'1' as dxtype,vn.pdx as Code,ic.name as Descr " +
                                "     FROM  " +
                                "      ovst v  " +
                                "      left join vn_stat vn on v.vn = vn.vn  " +
                                "      INNER JOIN patient p ON v.hn = p.hn  " +
                                "      INNER JOIN pttype pt ON v.pttype = pt.pttype  " +
                                "      join icd101 ic on vn.pdx = ic.code " + Where +
                                "     where vn.pdx <> '' " +
                                "      order by v.vn  " +
                                "      ) as q1 ";
                    }
                    else if(Program_id == "2")
                    {
                        // Program 2 service rows give one row per visit with Class EC and fixed
                        // TypeServ, TypeIn and TypeOut. The prescriber is the diagnosing user when
                        // doctordiag is set and the drug line's doctor1 otherwise. DTAppoint is
                        // appointdate as stored, without date_format.
                        myquery = "SELECT v.visitno as InvNo,v.visitno as SvID,'EC' as Class,v.pcucode as Hcode,p.pid as HN," +
                                    "p.idcard as Pid,'3' as CareAccount,'06' as TypeServ, " +
                                    "  '1' as TypeIn, '1' as TypeOut,d.appointdate as DTAppoint,  " +
                                    "               replace(if (u.noofoccupation is null,u.licenseno,u.noofoccupation),'-','') as license,u.idcard as PrescbID,u.officertype as PrescbType," +
                                    "'01' as Clinic,date_format(concat_ws(' ',v.visitdate,v.timestart),'%Y-%m-%d %H:%i:%s') as BegDT, " +
                                    "  date_format(concat_ws(' ',v.visitdate,v.timeend),'%Y-%m-%d %H:%i:%s') as EndDT,'' as LcCode,'' as CodeSet,'' as STDCode,0.00 as SvCharge," +
                                    "  if(d.appointdate is not null,'N','Y') as Completion,'' as SvTxCode,'OP1' as ClaimCat  " +
                                    " FROM " +
                                    " visit v " +
                                    "  INNER JOIN visitdrug vd ON vd.pcucode = v.pcucode AND vd.visitno = v.visitno " +
                                    "  INNER JOIN cdrug ON vd.drugcode = cdrug.drugcode " +
                                    "  INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson AND v.pid = p.pid " +
                                    "  INNER JOIN cright ON p.rightcode = cright.rightcode " +
                                    "  left Join ctitle ON p.prename = ctitle.titlecode " +
                                    "  left join visitdiag d on d.visitno = v.visitno  " +
                                    "    left join user u on if(d.doctordiag is null,vd.doctor1,d.doctordiag) = u.username " +
                                    " where " + Where2 + " " +
                                    " group by v.visitno  " +
                                    " order by v.visitno ";


                        // Returns every visitdiag row of a listed visit with dots removed from the
                        // code, so A12.3 becomes A123. Rows are ordered by visit and dxtype, so
                        // the numbering below follows diagnosis type.
                        myquery1 = "SELECT 'EC' as Class,v.visitno as SvID,d.dxtype,'IT' as Codeset,replace(d.diagcode,'.','') as Code," +
                                    " cd.diseasename as Descr" +
                                    " FROM " +
                                    " visit v " +
                                    " INNER JOIN person p ON v.pcucodeperson = p.pcucodeperson AND v.pid = p.pid " +
                                    " INNER JOIN cright ON p.rightcode = cright.rightcode " +
                                    " left Join ctitle ON p.prename = ctitle.titlecode " +
                                    " join visitdiag d on d.visitno = v.visitno " +
                                    " left join cdisease cd on cd.mapdisease = d.diagcode " +
                                    "   where " + Where2 +
                                    " order by v.visitno,d.dxtype ";
                    }

                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery, myConn);
                    createGenDataCommand.Parameters.AddWithValue("@hospcode", conf.GetSetting("hospcode"));
                    AddVisitParameters(createGenDataCommand, visitItems);

                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";

                    RowCount = 0;
                    while (MyDataReader.Read())
                    {
                        // SvTxCode is passed through ClearReservedLetter, and as in BILLDISP the
                        // getLicenseNo_Hos result replaces the license column.
                        String OPLicenseNo = Util.getLicenseNo_Hos(MyDataReader["PrescbType"].ToString(), MyDataReader["license"].ToString(), MyDataReader["PrescbID"].ToString());
                        string SvText = Util.ClearReservedLetter(MyDataReader["SvTxCode"].ToString());

                        myquery2 += "\r\n";
                        myquery2 += MyDataReader["InvNo"].ToString() + "|";
                        myquery2 += MyDataReader["SvID"].ToString()+ "|";
                        myquery2 += MyDataReader["Class"].ToString() + "|";
                        myquery2 += MyDataReader["Hcode"].ToString() + "|";
                        myquery2 += MyDataReader["HN"].ToString() + "|";
                        myquery2 += MyDataReader["Pid"].ToString()+ "|";
                        myquery2 += MyDataReader["CareAccount"].ToString() + "|";
                        myquery2 += MyDataReader["TypeServ"].ToString() + "|";
                        myquery2 += MyDataReader["TypeIn"].ToString() + "|";
                        myquery2 += MyDataReader["TypeOut"].ToString() + "|";
                        myquery2 += MyDataReader["DTAppoint"].ToString() + "|";
                        myquery2 += OPLicenseNo + "|";
                        myquery2 += MyDataReader["Clinic"].ToString()+ "|";
                        myquery2 += MyDataReader["BegDT"].ToString() + "|";
                        myquery2 += MyDataReader["EndDT"].ToString() + "|";
                        myquery2 += MyDataReader["LcCode"].ToString() + "|";
                        myquery2 += MyDataReader["CodeSet"].ToString()+ "|";
                        myquery2 += MyDataReader["STDCode"].ToString() + "|";
                        myquery2 += MyDataReader["SvCharge"].ToString() + "|";
                        myquery2 += MyDataReader["Completion"].ToString() + "|";
                        myquery2 += SvText + "|";
                        myquery2 += MyDataReader["ClaimCat"].ToString();

                        RowCount++;
                    }
                    SWO = File.CreateText(pathExportfile);
                    SWO.Write(Header);
                    SWO.Write("<RECCOUNT>" + RowCount + "</RECCOUNT>\r\n");
                    SWO.Write("</Header>");
                    SWO.Write("\r\n<OPServices>");
                    SWO.Write(myquery2);

                    SWO.Write("\r\n</OPServices>\r\n");

                    SWO.Close();
                    myConn.Close();
                    // Closing the connection ends the still-open service reader, as in the other
                    // cases, before the diagnosis command runs.
                    myConn.Open();
                    createGenDataCommand = new MySqlCommand(myquery1, myConn);
                    AddVisitParameters(createGenDataCommand, visitItems);

                    MyDataReader = createGenDataCommand.ExecuteReader();

                    myquery2 = "";
                    // i numbers the diagnoses within one SvID: it restarts at 1 whenever SvID
                    // changes and counts up while SvID repeats, so SvIDs A, A, B are numbered 1,
                    // 2, 1. This relies on each SvID's rows arriving together, which the ORDER BY
                    // on visit number provides. The third field carries this counter, not dxtype.
                    int i = 1;
                    string PrevSvID = "";
                    while (MyDataReader.Read())
                    {
                        string Desc = Util.ClearReservedLetter(MyDataReader["Descr"].ToString());

                        if (PrevSvID == MyDataReader["SvID"].ToString())
                        {
                            i++;
                        }
                        else
                        {
                            i = 1;
                        }

                        myquery2 += "\r\n";
                        myquery2 += MyDataReader["Class"].ToString() + "|";
                        myquery2 += MyDataReader["SvID"].ToString() + "|";
                        myquery2 += i + "|";
                        myquery2 += MyDataReader["Codeset"].ToString() + "|";
                        myquery2 += MyDataReader["Code"].ToString() + "|";
                        myquery2 += Desc;

                        PrevSvID = MyDataReader["SvID"].ToString();
                    }

                    FileText = "";

                    // Uses the same read-back and rewrite as the other cases, adding the OPDx
                    // section and the closing ClaimRec tag.
                    objFileStream = new FileStream(pathExportfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    objStreamReader = new StreamReader(objFileStream);
                    objStreamWriter = new StreamWriter(objFileStream);
                    FileText = objStreamReader.ReadToEnd();

                    FileText += "<OPDx>";
                    FileText += myquery2;
                    FileText += "\r\n</OPDx>\r\n";
                    FileText += "</ClaimRec>\r\n";

                    objFileStream.Close();
                    File.WriteAllText(pathExportfile, FileText);

                    Util.CreateTIS620(dirPath, "OPServices"+NowFile+".TXT");

                    break;
            }
            // Closing the connection also ends the last reader and gives the connection back to
            // the pool.
            myConn.Close();
        }

        private static void AddVisitParameters(MySqlCommand command, String[] visitItems)
        {
            for (int k = 0; k < visitItems.Length; k++)
            {
                command.Parameters.AddWithValue("@visit" + k, visitItems[k]);
            }
        }
    }
}
