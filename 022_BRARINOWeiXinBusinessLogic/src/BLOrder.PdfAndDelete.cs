/*
 * Two API entry points on the order business class: one renders a sale order as an A4 PDF and
 * returns where it can be fetched, the other reverses a settled order inside one database
 * transaction. The PDF method reads the order header and its style rows through DAOrder, then
 * draws everything at absolute coordinates on the writer's direct content. It moves a single y
 * cursor down from 800 points and starts a new page whenever a block would pass a bottom limit.
 * For each style it fills a per-style temporary table and reads size groups and color rows back
 * from it to build a size grid. The delete method checks the order against linked records, hands
 * the lines of each linked order and then of the order itself to RefOrder, and commits only at the
 * end.
 */
namespace BRARINO.WeiXin.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.BusinessLogic;
    using Cloud.Public.Entity;
    using BRARINO.WeiXin.DataAccess;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Data;

    using iTextSharp.text.pdf;
    using iTextSharp.text;
    using iTextSharp.text.pdf.draw;
    using System.Drawing;
    using Font = iTextSharp.text.Font;
    using Image = iTextSharp.text.Image;
    using Rectangle = iTextSharp.text.Rectangle;

    public partial class BLOrder : BaseBusiness
    {
        #region 导购:销售开单输出pdf 批发开单输出pdf
        /// <summary>
        /// Exposed as an API call. It reads the request values id and by_indent, writes the PDF
        /// file under the pdf_files folder, and returns its public URL in Data and the bare file
        /// name in MessageInfo.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.order.pdf.get", "销售开单明细PDF")]
        public CloudDataEntity GetPDFUrl()
        {
            CloudDataEntity ret = new CloudDataEntity();


            // The connection stays open for the whole render because each style row triggers
            // further DAOrder queries inside the drawing loop.
            using (DbBase db = base.self.GetDbBase())
            {
                //获取暂估单号
                string tempid = base.self.Get("id").Value;
                // id is validated here, with the label 单据编号 and code 301, before any query or file
                // work.
                base.self.CheckStringParams("单据编号", tempid, true, 301);

                string bByIndent = base.self.Get("by_indent").Value;//0 销售 1 批发/代销

                DAOrder od = new DAOrder();
                // oMain holds the header fields read by name below: customer, batch, date, clerk,
                // totals, balances and shop contacts.
                DbObject oMain = od.GetPDFOrderMain(db, tempid);
                // sizesubs gives one row per style, each read below for style_id, picture name,
                // code, name, quantity, price and amount.
                DbArray sizesubs = od.GetPDFOrderStyle(db, tempid);
                // The same folder serves both as the font location and as the output directory.
                string fontPath = ConfigHelper.GetValue("pdf_files");

                // The file name joins the customer name, a 17-digit timestamp down to milliseconds
                // and the batch number. Two renders of the same order a millisecond apart
                // therefore get different files.
                string filePath = oMain.GetString("客户名称") + DateTime.Now.ToString("yyyyMMddHHmmssfff") +
                                         oMain.GetString("批次号") + ".pdf";

                string localFilePath = Path.Combine(fontPath, filePath);

                // Face 0 of the simsun.ttc collection is loaded with Identity-H encoding and
                // embedded, so the Chinese text does not depend on fonts installed where the PDF
                // is opened.
                BaseFont bfChinese = BaseFont.CreateFont(Path.Combine(fontPath, "simsun.ttc") + ",0", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                // Style 1 is bold in iTextSharp's Font constants; the heading is 20 points and all
                // other text is 12.
                Font headFont = new Font(bfChinese, 20, 1, new BaseColor(Color.Black));
                Font FontChinese = new Font(bfChinese, 12, Font.NORMAL, new BaseColor(Color.Black));

                Rectangle rectPageSize = PageSize.A4;
                // A4 is 595 by 842 points with the origin at the bottom left, so y values fall as
                // the cursor moves down the page. Text, images and tables below are all placed at
                // absolute positions rather than flowed inside these margins.
                Document document = new Document(rectPageSize, 10, 10, 120, 80);
                // Any earlier file with the same name is removed before FileMode.Create opens a
                // new one.
                if (System.IO.File.Exists(Path.GetFullPath(localFilePath)))
                {
                    System.IO.File.Delete(Path.GetFullPath(localFilePath));
                }

                ///生成PDF文档
                FileStream FS = new FileStream(localFilePath, FileMode.Create);
                // The writer must be bound to the document before Open, and DirectContent can only
                // be drawn on after Open.
                PdfWriter writer = PdfWriter.GetInstance(document, FS);

                document.Open();

                // With an empty header the whole body is skipped, and the document is closed with
                // nothing drawn on it.
                if (!oMain.IsEmpty())
                {
                    #region 文档正式打印
                    // pdfY is the running vertical cursor. Every block subtracts its height from
                    // it, and each page break resets it to 800, near the top of the 842-point
                    // page.
                    float pdfY = 800f;
                    // Tables are locked to 460 points and start at pdfX + 80 = 102, so they end at
                    // x 562, inside the 595-point page width.
                    float pdfTableWidth = 460f;
                    float pdfX = 22f;
                    float pdfHeight = 35f;
                    // page and page_total are both incremented at every break.
                    int page = 1;
                    int page_total = 1;

                    // The heading text is system parameter P1001326 with 销售单 appended; a blank
                    // value is reported through ShowRaiseMessage.
                    string formatTag = base.self.SystemParams.GetString("P1001326");
                    if (string.IsNullOrWhiteSpace(formatTag))
                    {
                        base.self.ShowRaiseMessage("请配置格式抬头");
                    }

                    PdfContentByte content = writer.DirectContent;
                    Phrase phrase_formatTag = new Phrase(formatTag + "销售单", headFont);
                    // The heading sits at the fixed point (180, 800); the batch/date/clerk line
                    // sits 30 points lower, at y 770.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_MIDDLE, phrase_formatTag, 180, 800, 0);
                    Phrase phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                    // The page number goes at the bottom, centered on x 22 at y 10. The same call
                    // is repeated after every page break so each page gets its own number.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);

                    // Batch, date and clerk share one line at x 22, 120 and 430. Slashes in the
                    // date are turned into dashes.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("批次:  {0}", oMain.GetString("批次号")), FontChinese), pdfX, pdfY - 30, 0);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("日期:  {0}", oMain.GetString("日期").Replace("/", "-")), FontChinese), 120, pdfY - 30, 0);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("店员:  {0}", oMain.GetString("营业员名称")), FontChinese), 430, pdfY - 30, 0);

                    // Trace of the header: 800 - 35 - 20 = 745 for the customer line, 725 for the
                    // address, and 715 as the starting cursor for the first style.
                    pdfY = pdfY - pdfHeight;
                    pdfY = pdfY - 20;
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("客户:  {0}", oMain.GetString("客户名称")), FontChinese), pdfX, pdfY, 0);
                    pdfY = pdfY - 20;
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("客户地址:  {0}", oMain.GetString("客户地址")), FontChinese), pdfX, pdfY, 0);
                    pdfY = pdfY - 10;

                    // Each style block is a 20-point gap, a 70 by 90 picture on the left, and two
                    // text lines to its right. A size grid follows, with one header row plus one
                    // row per color.
                    foreach (DbObject sizesub in sizesubs)
                    {
                        // Each style gets a fresh temp table name. The same name goes to
                        // InsertPDFOrderSize here and to GetPDFOrderSize and GetPDFOrderSub below,
                        // tying the size grid to this style.
                        string tempbarid = base.self.GetTempTable; 
                        od.InsertPDFOrderSize(db,tempid, sizesub.GetString("style_id"), tempbarid);
                        pdfY = pdfY - 20;
                        //开始新页
                        if (pdfY - 80 < 30f)
                        {
                            // This guard runs before the picture. The picture reaches 80 points
                            // below the cursor, so a break happens when that bottom would fall
                            // under y 30. For the first style, 715 - 20 = 695 and 695 - 80 = 615,
                            // so no break occurs.
                            document.ResetPageCount();
                            document.NewPage();
                            page++;
                            page_total++;
                            pdfY = 800f;

                            //每页显示页码
                            phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                            ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                        }
                        // The picture is chosen in three steps. The style's own file under
                        // UploadFiles/styleimage is used when 图片 is set and JudgeFileExist finds
                        // it. Otherwise noimage.png from the same folder is used if
                        // RemoteFileExists finds it, and failing that a generated placeholder.
                        Image image;
                        if (!string.IsNullOrEmpty(sizesub.GetString("图片")))
                        {
                           if (JudgeFileExist(ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sizesub.GetString("图片")))
                            {
                                image = Image.GetInstance(ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sizesub.GetString("图片"));
                                image.ScaleAbsolute(70, 90);
                                image.BorderColor = new BaseColor(Color.Black);
                                // The bottom-left corner goes at (22, pdfY - 80). After scaling to
                                // 70 by 90, the picture spans from pdfY - 80 up to pdfY + 10.
                                image.SetAbsolutePosition(pdfX, pdfY - 80);
                                document.Add(image);
                            }
                            else
                            {
                                string updateUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/noimage.png";
                                if (!RemoteFileExists(updateUrl))
                                {
                                    // The placeholder is a 1 by 1 light gray bitmap encoded as PNG
                                    // in memory; ScaleAbsolute then stretches it into a 70 by 90
                                    // gray box.
                                    System.Drawing.Bitmap map = new System.Drawing.Bitmap(1, 1);
                                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map);
                                    g.Clear(System.Drawing.Color.LightGray);
                                    System.Drawing.Image image1 = map;
                                    System.IO.MemoryStream ms1 = new System.IO.MemoryStream(); image1.Save(ms1, System.Drawing.Imaging.ImageFormat.Png); image = Image.GetInstance(ms1.ToArray());
                                }
                                else
                                {
                                    image = Image.GetInstance(updateUrl);
                                }
                                image.ScaleAbsolute(70, 90);
                                image.BorderColor = new BaseColor(Color.Black);
                                image.SetAbsolutePosition(pdfX, pdfY - 80);
                                document.Add(image);
                            }
                        }
                        else
                        {
                            // The same fallback chain applies when the style has no picture name
                            // at all.
                            string updateUrl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/noimage.png";
                            if (!RemoteFileExists(updateUrl))
                            {
                                System.Drawing.Bitmap map = new System.Drawing.Bitmap(1, 1);
                                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map);
                                g.Clear(System.Drawing.Color.LightGray);
                                System.Drawing.Image image1 = map;
                                System.IO.MemoryStream ms1 = new System.IO.MemoryStream(); image1.Save(ms1, System.Drawing.Imaging.ImageFormat.Png); image = Image.GetInstance(ms1.ToArray());
                            }
                            else
                            {
                                image = Image.GetInstance(updateUrl);
                            }
                            image.ScaleAbsolute(70, 90);
                            image.BorderColor = new BaseColor(Color.Black);
                            image.SetAbsolutePosition(pdfX, pdfY - 80);
                            document.Add(image);
                        }

                        //开始新页
                        if (pdfY < 30f)
                        {
                            // A second break check, this time on the cursor itself, runs before
                            // the text to the right of the picture is drawn.
                            document.ResetPageCount();
                            document.NewPage();
                            page++;
                            page_total++;
                            pdfY = 800f;

                            //每页显示页码
                            phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                            ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                        }

                        // Text starts at x 102, right of the 70-point picture at x 22. The first
                        // line shows code and name; the next, 20 points lower, shows quantity ×
                        // price = amount in yuan.
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("{0},{1}", sizesub.GetString("款式编号"), sizesub.GetString("款式名称")), FontChinese), pdfX + 80, pdfY, 0);
                        pdfY = pdfY - 20;
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("{0} × {1} = {2} 元", sizesub.GetString("数量"), sizesub.GetString("结算价"), sizesub.GetString("结算金额")), FontChinese), pdfX + 80, pdfY, 0);
                        // The cursor ends 30 points below where the text began, e.g. 695 → 665,
                        // and the grid's top edge is written there.
                        pdfY = pdfY - 10;
                        /*显示每组号*/
                        DbArray sizegrps = od.GetPDFOrderSize(db, tempbarid);
                        // sizegrps supplies the columns. Its sizeid values label the header, and
                        // its sizegroup values name the fields read from each color row in
                        // colorsizes.
                        DbArray colorsizes = od.GetPDFOrderSub(db, tempid, sizesub.GetString("style_id"), tempbarid, sizegrps);
                        foreach (DbObject entity in colorsizes)
                        {

                            // Widths are relative: 80 for the color column and 60 per size group.
                            // With four groups the sum is 320; because the table is locked to 460,
                            // the color column becomes 80 × 460 / 320 = 115 points and each size
                            // column 86.25.
                            List<float> sizeIdsWithSizeGrpsWith = new List<float>();
                            List<string> sizeIdsWithSizeGrps = new List<string>();
                            sizeIdsWithSizeGrpsWith.Add(80f);
                            sizeIdsWithSizeGrps.Add(entity.GetString("color"));
                            foreach (DbObject sizegrp in sizegrps)
                            {
                                sizeIdsWithSizeGrpsWith.Add(60f);
                                sizeIdsWithSizeGrps.Add(entity.GetString(sizegrp.GetString("sizegroup")));
                            }
                            string[] sizeIdsWithSizeGrp = sizeIdsWithSizeGrps.ToArray();
                            float[] sizeIdsWithSizeGrpWith = sizeIdsWithSizeGrpsWith.ToArray();

                            //组头
                            if (colorsizes.IndexOf(entity) == 0)
                            {
                                // The header row is built only for the first color row. Each
                                // style's grid therefore gets one header, holding 颜色 and the size
                                // labels, drawn at the current cursor.
                                PdfPTable tableGrp = new PdfPTable(sizeIdsWithSizeGrpWith);
                                tableGrp.TotalWidth = pdfTableWidth;
                                tableGrp.LockedWidth = true;

                                List<string> sizeIds = new List<string>();
                                sizeIds.Add("颜色");
                                foreach (DbObject sizegrp1 in sizegrps)
                                {
                                    sizeIds.Add(sizegrp1.GetString("sizeid"));
                                }
                                string[] sizeIdsSet = sizeIds.ToArray();

                                for (int col = 0; col < sizeIdsSet.Length; col++)
                                {
                                    PdfPCell cell = new PdfPCell(new Paragraph(sizeIdsSet[col], FontChinese));
                                    cell.UseAscender = true;
                                    cell.UseDescender = true;
                                    // Fixed 30-point cells make each row exactly 30 high, so
                                    // TotalHeight is 30 and the cursor drops by that much.
                                    cell.FixedHeight = 30;
                                    cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                                    cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                    cell.BorderColor = new BaseColor(Color.Black);
                                    tableGrp.AddCell(cell);
                                }

                                // WriteSelectedRows(0, -1, ...) writes all rows with the table's
                                // top-left corner at (102, pdfY).
                                tableGrp.WriteSelectedRows(0, -1, pdfX + 80, pdfY, content);
                                pdfY = pdfY - tableGrp.TotalHeight;

                                //开始新页
                                if (pdfY < 50f)
                                {
                                    // Grid rows break at 50 rather than 30. A 30-point row written
                                    // at a cursor of 50 or more ends at y 20 or higher, above the
                                    // page number at y 10.
                                    document.ResetPageCount();
                                    document.NewPage();
                                    page++;
                                    page_total++;
                                    pdfY = 800f;

                                    //每页显示页码
                                    phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                                    ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                                }
                            }

                            //组数据
                            PdfPTable table = new PdfPTable(sizeIdsWithSizeGrpWith);
                            // Each color gets one data row: the color name, then the value of each
                            // size-group field in sizegrps order, styled like the header cells.
                            table.TotalWidth = pdfTableWidth;
                            table.LockedWidth = true;

                            for (int col = 0; col < sizeIdsWithSizeGrp.Length; col++)
                            {
                                PdfPCell cell = new PdfPCell(new Paragraph(sizeIdsWithSizeGrp[col], FontChinese));
                                cell.UseAscender = true;
                                cell.UseDescender = true;
                                cell.FixedHeight = 30;
                                cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                cell.BorderColor = new BaseColor(Color.Black);
                                table.AddCell(cell);
                            }

                            table.WriteSelectedRows(0, -1, pdfX + 80, pdfY, content);
                            pdfY = pdfY - table.TotalHeight;

                            //开始新页
                            if (pdfY < 50f)
                            {
                                document.ResetPageCount();
                                document.NewPage();
                                page++;
                                page_total++;
                                pdfY = 800f;

                                //每页显示页码
                                phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                                ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                            }
                        }

                    }
                    // The totals block is a 20-point gap and a break check at 30, then a rule, the
                    // 合计 line, and another rule 15 points lower.
                    pdfY = pdfY - 20;
                    if (pdfY < 30f)
                    {
                        document.ResetPageCount();
                        document.NewPage();
                        page++;
                        page_total++;
                        pdfY = 800f;

                        //每页显示页码
                        phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                    }
                    // The rule is drawn through a LineSeparator chunk: line width 0, 100 percent
                    // length, black, left aligned, offset 1, starting at x 22.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Paragraph(new Chunk(new LineSeparator(0.0F, 100.0F, BaseColor.Black, Element.ALIGN_LEFT, 1.0F))), pdfX, pdfY, 0);
                    pdfY = pdfY - 20;
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("合计"), FontChinese), pdfX, pdfY, 0);
                    // The totals come from the header's 总数量 and 总金额, placed 30 points right of 合计.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("销售:  {0}   {1}   总额:{1}", oMain.GetString("总数量"), oMain.GetString("总金额")), FontChinese), pdfX + 30, pdfY, 0);


                    pdfY = pdfY - 15;
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Paragraph(new Chunk(new LineSeparator(0.0F, 100.0F, BaseColor.Black, Element.ALIGN_LEFT, 1.0F))), pdfX, pdfY, 0);
                    pdfY = pdfY - 20;

                    // The balance line places the before, change and after amounts at x 22, 142
                    // and 262.
                    if (pdfY < 30f)
                    {
                        document.ResetPageCount();
                        document.NewPage();
                        page++;
                        page_total++;
                        pdfY = 800f;

                        //每页显示页码
                        phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                    }
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("本单前余额:  {0}", oMain.GetString("本单前余额")), FontChinese), pdfX, pdfY, 0);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("本单发生额:  {0}", oMain.GetString("本单发生额")), FontChinese), pdfX + 120, pdfY, 0);
                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM u_order AS t1 WHERE t1.id = @id", new { id = tempid }))
                    {
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("本单后余额:  {0}", oMain.GetString("本单后余额")), FontChinese), pdfX + 240, pdfY, 0);
                    }
                    else
                    {
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Phrase(string.Format("本单后余额:  {0}", oMain.GetString("本单后余额")), FontChinese), pdfX + 240, pdfY, 0);
                    }
                    pdfY = pdfY - 15;
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, new Paragraph(new Chunk(new LineSeparator(0.0F, 100.0F, BaseColor.Black, Element.ALIGN_LEFT, 1.0F))), pdfX, pdfY, 0);
                    pdfY = pdfY - 30;

                    // The footer needs room below the cursor. Address, landline and mobile take
                    // offsets 0, 15 and 30, and each account line and the reminder take 15 more. A
                    // break is forced when fewer than 120 points would remain above y 30.
                    if (pdfY - 120 < 30f)
                    {
                        document.ResetPageCount();
                        document.NewPage();
                        page++;
                        page_total++;
                        pdfY = 800f;

                        //每页显示页码
                        phrase_page = new Phrase(string.Format("{0}", page, page_total), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_CENTER, phrase_page, pdfX, 10, 0);
                    }

                    Phrase p = new Phrase(string.Format("地址:  {0}", oMain.GetString("店铺地址")), FontChinese);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, p, pdfX, pdfY, 0);
                    Phrase p1 = new Phrase(string.Format("电话:  {0}", oMain.GetString("店铺固定电话")), FontChinese);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, p1, pdfX, pdfY - 15, 0);
                    Phrase p2 = new Phrase(string.Format("手机:  {0}", oMain.GetString("店铺移动电话")), FontChinese);
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, p2, pdfX, pdfY - 30, 0);

                    // i counts the footer lines already used, starting at 3 for the three contact
                    // lines; each line sits at pdfY - 15 × i.
                    int i = 3;
                    var bank = "";
                    // System parameters P1001327 to P1001336 are tried in order, and each
                    // non-blank one gets the next line, so blank parameters leave no gaps. With
                    // only P1001327 and P1001330 set, they land 45 and 60 points below pdfY and
                    // the reminder at 75.
                    bank = base.self.SystemParams.GetString("P1001327");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank1 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank1, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001328");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank2 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank2, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001329");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank3 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank3, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001330");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank4 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank4, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001331");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank5 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank5, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001332");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank6 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank6, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001333");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank7 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank7, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001334");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank8 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank8, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001335");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank9 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank9, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }
                    bank = base.self.SystemParams.GetString("P1001336");
                    if (!string.IsNullOrWhiteSpace(bank))
                    {
                        Phrase bank10 = new Phrase(string.Format("户名账号:  {0}", bank), FontChinese);
                        ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, bank10, pdfX, pdfY - 15 * i, 0);
                        i++;
                    }

                    //消息提醒
                    Phrase p3 = new Phrase(string.Format("提醒:  {0}", "钱款、件数请当面点清，离店概不负责"), FontChinese);
                    // The reminder follows the last account line, or the contact lines when no
                    // account parameter is set.
                    ColumnText.ShowTextAligned(content, Element.ALIGN_LEFT, p3, pdfX, pdfY - 15 * i, 0);
                    #endregion

                }
                // The document is closed before the writer. The returned URL joins FileServerUrl,
                // /pdf/ and the same file name written into pdf_files.
                document.Close();
                writer.Close();
                ret.Data = ConfigHelper.GetValue("FileServerUrl") + "/pdf/" + filePath;
                ret.MessageInfo = filePath;
            }
            return ret;
        }
        #endregion

        #region 删除/作废单据

        /// <summary>
        /// Exposed as an API call that reverses a settled order given by id. by_indent chooses
        /// between the sales path and the wholesale/consignment path, and the returned entity
        /// carries no data.
        /// </summary>
        [ApiAttr("business.weixin.retail.del", "删除/作废已结算单据")]
        public CloudDataEntity DeleteRetail()
        {
            CloudDataEntity ret = new CloudDataEntity();
            DAOrder daorder = new DAOrder();

            string by_indent = base.self.Get("by_indent").Value;//0 销售 1 批发/代销
            string id = base.self.Get("id").Value;
            base.self.CheckStringParams("单据编号", id, true, 301);

            // The connection's transaction is opened before the checks, so the checks, every
            // reversal and the commit all run inside it.
            using (DbBase db = base.self.GetDbBase())
            {
                db.BeginTransaction();

                // Only the exact string 1 takes the wholesale path; any other value, including
                // empty, takes the other branch.
                if (by_indent == "1")
                {
                    //终结单据不能删除
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_order AS b ON a.id = b.cz_id
WHERE a.id = @id
AND a.d_type = 17 AND b.d_type = 17", new { id = id }))
                    {
                        // This is reported when the order is d_type 17 and another d_type 17 order
                        // points at it through cz_id.
                        base.self.ShowRaiseMessage("单据已终结，不允许删除/作废！");
                    }

                    //反冲终结单据不能删除
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_order AS b ON a.id = b.cz_id
WHERE b.id = @id
AND a.d_type = 17 AND b.d_type = 17", new { id = id }))
                    {
                        // This is the mirror case: the order itself is d_type 17 and points
                        // through cz_id at a d_type 17 order.
                        base.self.ShowRaiseMessage("终结退货单，不允许删除/作废！");
                    }

                    //生成缺货调货单据的销售单据不能删除
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_indent AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = id }))
                    {
                        // This is reported when a u_indent row has cz_id equal to this order's id.
                        base.self.ShowRaiseMessage("已生成缺货调货单据，不允许删除/作废！");
                    }

                    //生成缺货调货单据的销售单据不能删除
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_moveplan AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = id }))
                    {
                        // The same test is made against u_moveplan.
                        base.self.ShowRaiseMessage("已生成缺货调货单据，不允许删除/作废！");
                    }

                    //先反冲终结的退货单（暂估）
                    DbArray finals = db.Query(@"SELECT a.id FROM dbo.u_order AS a WHERE a.cz_id = @id", new { id = id });
                    // Every u_order row whose cz_id is this id is reversed first, whatever its
                    // d_type, each with its own lines and the flag true. The main order follows
                    // with false.
                    foreach (DbObject final in finals)
                    {
                        // The line query uses inner joins on clothing, style, color and size. A
                        // line whose clothing, style, color or size record is missing is left out
                        // of what RefOrder receives. Each row also carries the fixed label 删除/作废单据
                        // in d_type.
                        DbArray serials = db.Query(@"
SELECT '删除/作废单据' AS d_type,a.customer_id,a.vipuser_id,a.set_date,a.sure_date,a.sure,
       c.clothingid,d.styleid,e.colorid,f.sizeid,b.nums,b.j_cost,b.j_price,
	   b.x_price,b.discount,b.s_price,b.fcalcprice,b.fcalcsums,b.vipcentum,
	   b.vipdiscount,b.vips_price
FROM u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code 
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
WHERE a.id = @id", new { id = final.GetString("id") });

                        RefOrder(db, final.GetString("id"), serials, true);
                    }

                    //反冲销售单
                    DbArray serialsDel = db.Query(@"
SELECT '删除/作废单据' AS d_type,a.customer_id,a.vipuser_id,a.set_date,a.sure_date,a.sure,
       c.clothingid,d.styleid,e.colorid,f.sizeid,b.nums,b.j_cost,b.j_price,
	   b.x_price,b.discount,b.s_price,b.fcalcprice,b.fcalcsums,b.vipcentum,
	   b.vipdiscount,b.vips_price
FROM u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code 
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
WHERE a.id = @id", new { id = id });

                    // The main order is reversed only after every linked order in finals.
                    RefOrder(db, id, serialsDel, false);
                }
                else
                {
                    // The non-wholesale path checks only for a linked u_indent row; u_moveplan and
                    // the d_type 17 links are not checked here.
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_indent AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = id }))
                    {
                        base.self.ShowRaiseMessage("已生成缺货补货，不允许删除/作废！");
                    }

                    // This is the same line query as above, for this order only; an order with no
                    // lines gives an empty array.
                    DbArray serials = db.Query(@"
SELECT '删除/作废单据' AS d_type,a.customer_id,a.vipuser_id,a.set_date,a.sure_date,a.sure,
       c.clothingid,d.styleid,e.colorid,f.sizeid,b.nums,b.j_cost,b.j_price,
	   b.x_price,b.discount,b.s_price,b.fcalcprice,b.fcalcsums,b.vipcentum,
	   b.vipdiscount,b.vips_price
FROM u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code 
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
WHERE a.id = @id", new { id = id });

                    RefOrder(db, id, serials, false);
                }



                // Commit runs once, after every reversal in the chosen branch has returned.
                db.Commit();

            }

            return ret;
        }
        #endregion
    }
}
