using System;
using Xunit;

namespace WeiShopClient.Tests
{
    public class OrderTests
    {
        static int Counter(string module)
        {
            var dt = Shop.Query("select sheet_value from u_xt_mode_flow where module_code=@p0 and sheet_date=@p1", module, Shop.Today);
            return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
        }

        static string Order(string id, string card, string rows)
        {
            return "{\"vc_id\":\"" + id + "\",\"d_discount\":\"1\",\"vc_cardid\":\"" + card + "\",\"d_amount\":\"25\",\"d_disamount\":\"20\","
                + "\"dt_operdate\":\"2026-12-14 10:00:00\",\"vc_custname\":\"张三\",\"vc_address\":\"中山路1号\",\"vc_mobile\":\"13900000000\",\"vc_memo\":\"尽快\",\"rows\":[" + rows + "]}";
        }

        const string Rows = "{\"vc_item_no\":\"I1\",\"vc_barcode\":\"6901\",\"vc_unit\":\"瓶\",\"i_quantity\":\"2\",\"d_price_org\":\"10\",\"d_price\":\"8\"},"
            + "{\"vc_item_no\":\"I2\",\"vc_barcode\":\"6902\",\"vc_unit\":\"包\",\"i_quantity\":\"1\",\"d_price_org\":\"9\",\"d_price\":\"9\"}";

        // Job 4: a queued order becomes POS rows under SS00yyMMddNNNN, approved, confirmed and numbered back to the shop.
        [Fact]
        public void OnlineOrdersIntoThePos()
        {
            int flow = Counter("SS") + 1;
            Shop.Queue("orders.json", "[" + Order("WX-O1", "", Rows) + "]");
            long mark = Shop.Mark();
            Shop.Call(Shop.Form, "ThreadSynch");

            string sheet = "SS00" + Shop.Today + flow.ToString("0000");
            var main = Shop.Query("select total_amt, order_address, app_sign, memo from u_pf_order_main where sheet_no=@p0", sheet);
            Assert.Equal(25m, main.Rows[0]["total_amt"]);
            Assert.Equal("张三;中山路1号;13900000000", main.Rows[0]["order_address"]);
            Assert.Equal("1", main.Rows[0]["app_sign"]);
            var rows = Shop.Query("select item_no, real_price, sub_amt from u_pf_order_enum where sheet_no=@p0 order by sheet_sn", sheet);
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(16m, rows.Rows[0]["sub_amt"]);
            string calls = Shop.CallsSince(mark);
            Assert.Contains("SynchOrderOK(vc_id=WX-O1)", calls);
            Assert.Contains("UpdateOrderID(sheet_no=" + sheet + ", vc_id=WX-O1)", calls);
            Assert.Equal("[]", System.IO.File.ReadAllText(System.IO.Path.Combine(Shop.Data, "orders.json")));
        }

        [Fact]
        public void OrdersOfADayAreNumberedInTurnAndACardOrderTakesTheDiscountPrice()
        {
            int flow = Counter("SS");
            Shop.Queue("orders.json", "[" + Order("WX-O2", "", Rows) + "," + Order("WX-O3", "0000000001", Rows) + "]");
            Shop.Call(Shop.Form, "ThreadSynch");

            Assert.Equal(flow + 2, Counter("SS"));
            string card = "SS00" + Shop.Today + (flow + 2).ToString("0000");
            var main = Shop.Query("select total_amt, vip_no from u_pf_order_main where sheet_no=@p0", card);
            Assert.Equal(20m, main.Rows[0]["total_amt"]);
            Assert.Equal("0000000001", main.Rows[0]["vip_no"]);
            var rows = Shop.Query("select real_price, sub_amt from u_pf_order_enum where sheet_no=@p0 order by sheet_sn", card);
            Assert.Equal(10m, rows.Rows[0]["real_price"]);
            Assert.Equal(20m, rows.Rows[0]["sub_amt"]);
        }

        // Job 18: approved orders with a memo, not yet received, newer than the last sent, go to the shop once.
        [Fact]
        public void ShippedOrders()
        {
            Shop.Sql("insert into u_pf_order_main (sheet_no, app_sign, memo, app_date) values (@p0, '1', @p1, @p2), (@p3, '1', '', @p2)", "SS00SHIP1", "顺丰", "2099-01-01 10:00:00.000", "SS00SHIP2");
            long mark = Shop.Mark();
            Shop.Call(Shop.Form, "getOrderId");
            string calls = Shop.CallsSince(mark);
            Assert.Contains("SynchronizationOrder(", calls);
            Assert.Contains("SS00SHIP1", calls);
            Assert.DoesNotContain("SS00SHIP2", calls);

            mark = Shop.Mark();
            Shop.Call(Shop.Form, "getOrderId");
            Assert.DoesNotContain("SynchronizationOrder(", Shop.CallsSince(mark));
        }

        // Job 19: a receipt marks the POS order 确认收货 and is confirmed to the shop.
        [Fact]
        public void ReceivedOrders()
        {
            Shop.Sql("insert into u_pf_order_main (sheet_no, app_sign, memo) values (@p0, '1', @p1)", "SS00RECV1", "顺丰");
            Shop.Queue("receipts.json", "[{\"vc_id\":\"SS00RECV1\"}]");
            long mark = Shop.Mark();
            Shop.Call(Shop.Form, "SynchOrderStatus");
            Assert.Equal("顺丰;确认收货", Shop.Query("select memo from u_pf_order_main where sheet_no=@p0", "SS00RECV1").Rows[0][0]);
            Assert.Contains("SynchOrderOK(vc_id=SS00RECV1)", Shop.CallsSince(mark));
        }

        // Job 20: the keep-alive reaches the shop; the trial answer stops the thread and turns 同步商品/系统配置 off.
        [Fact]
        public void KeepAliveAndTrialCheck()
        {
            var form = Shop.Form;
            form.ISRUNING = true;
            long mark = Shop.Mark();
            Shop.Call(form, "ThreadTrime");
            Shop.Call(form, "IsTestLogin");
            string calls = Shop.CallsSince(mark);
            Assert.Contains("InsetLoginTrim(sCompanyNo=C001, sPsd=123456, hostName=", calls);
            Assert.Contains("IsLoginTest(sCompanyNo=C001, sPsd=123456)", calls);
            Assert.False(form.ISRUNING);
            Assert.False(Shop.Field<System.Windows.Forms.Button>(form, "button2").Enabled);
            Assert.False(Shop.Field<System.Windows.Forms.Button>(form, "button3").Enabled);
        }
    }
}
