/*
 * Tests purchase orders passed between the POS tables u_cg_order_main/u_cg_order_enum and the
 * shop. Deletion and creation arrive as member-thread commands through Shop.Command, while audits
 * are queued in audits.json and handled by one ThreadSynchStock pass. The checks read the calls
 * the client made, as logged in calls.log, and the first log line, which is the newest.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace WeiShopClient.Tests
{
    public class PurchaseTests
    {
        /// <summary>
        /// Writes a purchase order with the given app_sign and rows numbered from 1 for items P1,
        /// P2 and so on, with the given quantities. For example, Po(sheet, "0", 5, 3) holds 5 of P1
        /// and 3 of P2.
        /// </summary>
        static void Po(string sheet, string app_sign, params decimal[] quantities)
        {
            Shop.Sql("insert into u_cg_order_main (sheet_no, app_sign) values (@p0, @p1)", sheet, app_sign);
            for (int i = 0; i < quantities.Length; i++)
            {
                Shop.Sql("insert into u_cg_order_enum (sheet_no, sheet_sn, item_no, sub_qty) values (@p0, @p1, @p2, @p3)", sheet, i + 1, "P" + (i + 1), quantities[i]);
            }
        }

        // The shop's copy of a purchase order: two rows, 5 of P1 at 2.00 and 4 of P2 at 1.00.
        static string Audit(string sheet)
        {
            // The queue is replaced by this single audit. The shop's total of 14 is 5 × 2 + 4 × 1.
            Shop.Queue("audits.json", "[{\"vc_GUID\":\"" + sheet + "\",\"vc_accept\":{\"rows\":[{\"item_no\":\"P1\",\"send_qty\":\"5\",\"item_in_price\":\"2\"},"
                + "{\"item_no\":\"P2\",\"send_qty\":\"4\",\"item_in_price\":\"1\"}],\"footer\":[{\"send_amout\":\"14\"}]}}]");
            // Marking calls.log first keeps only the calls made during this pass.
            long mark = Shop.Mark();
            Shop.Call(Shop.Form, "ThreadSynchStock");
            return Shop.CallsSince(mark);
        }

        // The purchase order and its rows deleted, "" answered.
        [Fact]
        public void DeleteADeliveryOrder()
        {
            Po("PO00DEL1", "0", 1, 2);
            // An empty answer means the delete succeeded; the query then checks both tables.
            Assert.Equal("", Shop.Command("del-1", "DELETE_DELIVERY", "{\"sheet_no\":\"PO00DEL1\"}"));
            Assert.Equal(0, Shop.Query("select 1 from u_cg_order_main where sheet_no=@p0 union all select 1 from u_cg_order_enum where sheet_no=@p0", "PO00DEL1").Rows.Count);
        }

        [Fact]
        public void ADatabaseErrorIsTheAnswer()
        {
            Po("PO00DEL2", "0", 1);
            // A table referring to the order makes the delete fail. The database's message, which
            // names po_ref, becomes the answer, and the order stays.
            Shop.Sql("create table po_ref (sheet_no varchar(16) references u_cg_order_main); insert into po_ref values (@p0)", "PO00DEL2");
            try
            {
                Assert.Contains("po_ref", Shop.Command("del-2", "DELETE_DELIVERY", "{\"sheet_no\":\"PO00DEL2\"}"));
                Assert.Equal(1, Shop.Query("select 1 from u_cg_order_main where sheet_no=@p0", "PO00DEL2").Rows.Count);
            }
            finally
            {
                Shop.Sql("drop table po_ref");
            }
        }

        // A purchase order from the shop written under PO00yyMMddNNNN, answered and numbered back.
        [Fact]
        public void NewPurchaseOrder()
        {
            string accept = "{\"rows\":[{\"item_no\":\"P1\",\"item_barcode\":\"6921\",\"item_unit_no\":\"箱\",\"item_in_price\":\"2.5\",\"item_subno\":\"P1\",\"item_name\":\"矿泉水\",\"stock_qty\":\"3\",\"item_size\":\"500ml\",\"send_qty\":\"6\",\"send_amout\":\"15\"}],"
                + "\"footer\":[{\"send_amout\":\"15\"}]}";
            long mark = Shop.Mark();
            // The answer is the vc_accept that was sent in. The new sheet number is read from the
            // SynchUpdateID call that ties it to the command's GUID: PO00, then today's yyMMdd,
            // then four digits.
            Assert.Equal(accept, Shop.Command("po-guid-1", "INSERT_STOCK", "{\"sup_no\":\"S16\",\"branch_no\":\"0001\"}", accept));
            string sheet = Regex.Match(Shop.CallsSince(mark), @"SynchUpdateID\(vc_GUID=po-guid-1, sheet_no=(PO00" + Shop.Today + @"\d{4})\)").Groups[1].Value;
            var main = Shop.Query("select sup_no, branch_no, total_amt from u_cg_order_main where sheet_no=@p0", sheet).Rows[0];
            Assert.Equal("S16", main["sup_no"]);
            // total_amt comes from the footer's 15, and org_price from item_in_price 2.5.
            Assert.Equal(15m, main["total_amt"]);
            var row = Shop.Query("select item_no, barcode, org_price, sub_amt from u_cg_order_enum where sheet_no=@p0", sheet).Rows[0];
            Assert.Equal("6921", row["barcode"]);
            Assert.Equal(2.5m, row["org_price"]);
        }

        // A quantity changed in the POS is sent back; an approved order is closed.
        [Fact]
        public void PurchaseOrderAudit()
        {
            // The POS has 3 of P2 where the shop has 4. So row 1 is sent back with 3.00, the total
            // becomes 5 × 2 + 3 × 1 = 13.00, and status 6 is set. No OK is sent because app_sign
            // is 0.
            Po("PO00AUD1", "0", 5, 3);
            string calls = Audit("PO00AUD1");
            Assert.Contains("\"send_qty\": \"3.00\"", calls);
            Assert.Contains("\"updateRow\": \"1\"", calls);
            Assert.Contains("\"send_amout\": \"13.00\"", calls);
            Assert.Contains("vc_GUID=PO00AUD1, status=6)", calls);
            Assert.DoesNotContain("SynchAuditStockOK", calls);

            Shop.Sql("update u_cg_order_enum set sub_qty = 4 where sheet_no=@p0 and item_no=@p1", "PO00AUD1", "P2");
            // With the quantities matching and the order approved, only SynchAuditStockOK is sent,
            // carrying the rows.
            Shop.Sql("update u_cg_order_main set app_sign = '1' where sheet_no=@p0", "PO00AUD1");
            calls = Audit("PO00AUD1");
            Assert.DoesNotContain("SynchAuditStockUpdate", calls);
            Assert.Contains("SynchAuditStockOK(vc_accept={\"rows\":[", calls);
            Assert.Contains("vc_GUID=PO00AUD1)", calls);

            // A changed quantity on an approved order is sent once, as an update with 7.00, and
            // status 6 comes before the OK.
            Shop.Sql("update u_cg_order_enum set sub_qty = 7 where sheet_no=@p0 and item_no=@p1", "PO00AUD1", "P1");
            calls = Audit("PO00AUD1");
            Assert.Equal(1, Shop.Count(calls, "SynchAuditStockUpdate"));
            Assert.Contains("\"send_qty\": \"7.00\"", calls);
            Assert.True(calls.IndexOf("status=6)") < calls.IndexOf("SynchAuditStockOK"));
        }

        [Fact]
        public void RowsRemovedInThePosAreSentBackWithOrWithoutChangedQuantities()
        {
            // Only P1 is in the POS, so P2 counts as removed and the newest log line reports it.
            // haveRows 0 and an empty updateRow are sent, since P1 still has 5.
            Po("PO00AUD2", "0", 5);
            string calls = Audit("PO00AUD2");
            Assert.Contains("采购数量删除了部分", Program.MyLogP.LogString.Split('\n')[0]);
            Assert.Contains("\"haveRows\": \"0\"", calls);
            Assert.Contains("\"updateRow\": \"\"", calls);
            Assert.Contains("vc_GUID=PO00AUD2, status=6)", calls);

            // P1 has 2 instead of 5, so both the removal and the change are logged. Row 0 is
            // updated, and the total is 2 × 2 = 4.00.
            Po("PO00AUD3", "0", 2);
            calls = Audit("PO00AUD3");
            Assert.Contains("采购数量删除了部分 采购数量修改", Program.MyLogP.LogString.Split('\n')[0]);
            Assert.Contains("\"updateRow\": \"0\"", calls);
            Assert.Contains("\"send_amout\": \"4.00\"", calls);
        }
    }
}
