/*
 * Drives the member thread through the command queue. Each test writes POS rows with Shop.Sql and
 * queues one command through Shop.Command, which runs ThreadSynchVIP once and returns the text
 * sent back in SynchVIPAccept. The test then checks that answer and the rows the client wrote. All
 * tests share one database, so each uses its own member, supplier and WeChat numbers, and table
 * changes are undone in finally blocks.
 */
using System;
using Xunit;

namespace WeiShopClient.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Inserts a member of branch 0001 whose display number is also its card number; that
        /// number is what LOGIN_MEMBER is given as user. The web password is always pw, and the
        /// WeChat id goes into vip_bytxt1, the column the later queries search by.
        /// </summary>
        static void Member(string vip_no, string dispno, string weixin)
        {
            Shop.Sql("insert into u_mem_msg (vip_no, vip_dispno, card_no, vip_name, vip_web_pwd, vip_bytxt1, branch_no) values (@p0, @p1, @p1, @p2, @p3, @p4, @p5)",
                vip_no, dispno, "李四", "pw", weixin, "0001");
        }

        // A supplier signs in with its number and password, then is found by its WeChat id.
        [Fact]
        public void SupplierLoginAndQuery()
        {
            Shop.Sql("insert into u_supply_msg (sup_no, sup_name, sup_pwd) values (@p0, @p1, @p2)", "S01", "一号供应商", "spw");
            // A correct login answers the supplier's number and name as JSON. As the next line
            // checks, it also stores the WeChat id in sup_user, which is how QUERY_SUPPLIER then
            // finds the supplier.
            Assert.Equal("{\"vip_no\":\"S01\",\"vip_name\":\"一号供应商\"}", Shop.Command("sup-1", "LOGIN_SUPPLIER", "{\"weixin\":\"wx-s1\",\"user\":\"S01\",\"password\":\"spw\"}"));
            Assert.Equal("wx-s1", Shop.Query("select sup_user from u_supply_msg where sup_no=@p0", "S01").Rows[0][0]);
            Assert.Equal("{\"vip_no\":\"S01\",\"vip_name\":\"一号供应商\"}", Shop.Command("sup-2", "QUERY_SUPPLIER", "wx-s1"));
        }

        // A member found by its WeChat id, with its balances.
        [Fact]
        public void MemberQuery()
        {
            Member("0000000201", "13800000201", "wx-m201");
            // Two balance rows: type '4' with 50 stored and 20 used, and type '5' with 8 stored
            // and none used.
            Shop.Sql("insert into u_mem_money (vip_no, money_type, vip_sort, value_amt, use_amt, update_flow) values (@p0, '4', 1, 50, 20, 0), (@p0, '5', 2, 8, 0, 0)", "0000000201");
            string answer = Shop.Command("vip-1", "QUERY_VIP", "wx-m201");
            Assert.StartsWith("{\"vip_no\":\"0000000201\",\"vip_name\":\"李四\",", answer);
            Assert.Contains("\"weixin_id\":\"wx-m201\"", answer);
            // The expected d_ye of 30.0000 is the type '4' row's 50 minus 20, and d_hyjf of 8.0000
            // is the type '5' row's 8 minus 0. The other balances have no rows and come back as
            // empty strings.
            Assert.EndsWith("\"d_ye\":\"30.0000\",\"d_zsye\":\"\",\"d_flye\":\"\",\"d_lqye\":\"\",\"d_hyjf\":\"8.0000\"}", answer);
        }

        // A member binds its WeChat id with its card number and web password.
        [Fact]
        public void MemberBindsWeChat()
        {
            Member("0000000202", "13800000202", null);
            // The user is the display number 13800000202 and the password is the pw set by Member.
            // OK means the WeChat id was written, which the next line checks.
            Assert.Equal("OK", Shop.Command("bind-1", "LOGIN_MEMBER", "{\"weixin\":\"wx-m202\",\"user\":\"13800000202\",\"password\":\"pw\"}"));
            Assert.Equal("wx-m202", Shop.Query("select vip_bytxt1 from u_mem_msg where vip_no=@p0", "0000000202").Rows[0][0]);
        }

        [Fact]
        public void WrongPasswordsAndUnknownWeChatIdsAnswerNoData()
        {
            Member("0000000203", "13800000203", null);
            Shop.Sql("insert into u_supply_msg (sup_no, sup_name, sup_pwd) values (@p0, @p1, @p2)", "S03", "三号供应商", "spw");
            // None of these four calls may write wx-x anywhere, which the last query checks across
            // both tables.
            Assert.Equal("NO_DATA", Shop.Command("bad-1", "LOGIN_MEMBER", "{\"weixin\":\"wx-x\",\"user\":\"13800000203\",\"password\":\"wrong\"}"));
            Assert.Equal("NO_DATA", Shop.Command("bad-2", "LOGIN_SUPPLIER", "{\"weixin\":\"wx-x\",\"user\":\"S03\",\"password\":\"wrong\"}"));
            Assert.Equal("NO_DATA", Shop.Command("bad-3", "QUERY_SUPPLIER", "wx-x"));
            Assert.Equal("NO_DATA", Shop.Command("bad-4", "QUERY_VIP", "wx-x"));
            Assert.Equal(0, Shop.Query("select 1 from u_mem_msg where vip_bytxt1=@p0 union select 1 from u_supply_msg where sup_user=@p0", "wx-x").Rows.Count);
        }

        // A new member with the next number, its pinyin code and the shop's member type; a known WeChat id is refused.
        [Fact]
        public void MemberRegistration()
        {
            // Adds member type 07 and the wei_shop_memtype parameter naming it, so a new member is
            // expected to get type 07.
            Shop.Sql("insert into u_mem_type_msg values (@p0, @p1); insert into u_xt_param values (@p2, @p1)", "07", "微商城会员", "wei_shop_memtype");
            // An existing member numbered 0000000300, so the new member's number must sort after
            // it.
            Member("0000000300", "13800000300", "wx-m300");
            string send = "{\"weixin_id\":\"wx-reg\",\"name\":\"张三\",\"sex\":\"男\",\"password\":\"123\",\"phone\":\"13900000300\",\"address\":\"中山路2号\"}";
            Assert.Equal("REGIST_SUCCESS", Shop.Command("reg-1", "REGIST_VIP", send));
            var row = Shop.Query("select vip_no, vip_pycode, viptype_no, vip_address from u_mem_msg where vip_bytxt1=@p0", "wx-reg").Rows[0];
            // ZS are the pinyin initials of the name 张三 that was sent.
            Assert.Equal("ZS", row["vip_pycode"]);
            Assert.Equal("07", row["viptype_no"]);
            Assert.Equal("中山路2号", row["vip_address"]);
            Assert.True(string.CompareOrdinal((string)row["vip_no"], "0000000300") > 0);

            // The same WeChat id sent again is refused, and no second row is written.
            Assert.Equal("ALREADY_REGIST", Shop.Command("reg-2", "REGIST_VIP", send));
            Assert.Equal(1, Shop.Query("select 1 from u_mem_msg where vip_bytxt1=@p0", "wx-reg").Rows.Count);
        }

        // A recharge, then an online payment that answers the new balances.
        [Fact]
        public void MemberRechargeAndPayment()
        {
            Member("0000000401", "13800000401", "wx-m401");
            // A recharge of 100 writes a flow row with save_amt 100 and leaves a balance of 100 in
            // u_mem_money.
            Assert.Equal("RECHARGE_SUCCESS", Shop.Command("pay-1", "RECHARGE_VIP", "{\"vip_no\":\"0000000401\",\"amount\":\"100\"}"));
            Assert.Equal(100m, Shop.Query("select save_amt from u_mem_flow where vip_no=@p0", "0000000401").Rows[0][0]);
            Assert.Equal(100m, Shop.Query("select sum(value_amt - use_amt) from u_mem_money where vip_no=@p0", "0000000401").Rows[0][0]);

            string answer = Shop.Command("pay-2", "MemberPay", "{\"vip_no\":\"0000000401\",\"amount\":\"30\"}");
            // The answer is the balance after paying: 100 − 30 = 70.0000, with zfjk true. The flow
            // row of type '31' holds the 30.
            Assert.Equal("{\"d_ye\":\"70.0000\",\"d_zsye\":\"\",\"d_flye\":\"\",\"d_lqye\":\"\",\"d_hyjf\":\"\",\"zfjk\":\"true\"}", answer);
            Assert.Equal(30m, Shop.Query("select sales_amt from u_mem_flow where vip_no=@p0 and vip_oper_type='31'", "0000000401").Rows[0][0]);
        }

        [Fact]
        public void APaymentThatIsNotWrittenAnswersFalse()
        {
            Member("0000000402", "13800000402", "wx-m402");
            Shop.Command("pay-3", "RECHARGE_VIP", "{\"vip_no\":\"0000000402\",\"amount\":\"100\"}");
            // This check makes the u_mem_flow insert for a 20000 payment fail, so the balance
            // stays 100.0000 and zfjk is false. The finally drops the constraint because the
            // database is shared with later tests.
            Shop.Sql("alter table u_mem_flow add constraint pay_limit check (payment_amt < 10000)");
            try
            {
                string answer = Shop.Command("pay-4", "MemberPay", "{\"vip_no\":\"0000000402\",\"amount\":\"20000\"}");
                Assert.Equal("{\"d_ye\":\"100.0000\",\"d_zsye\":\"\",\"d_flye\":\"\",\"d_lqye\":\"\",\"d_hyjf\":\"\",\"zfjk\":\"false\"}", answer);
            }
            finally
            {
                Shop.Sql("alter table u_mem_flow drop constraint pay_limit");
            }
        }

        // Phone and address updated.
        [Fact]
        public void MemberUpdate()
        {
            Member("0000000501", "13800000501", "wx-m501");
            // The phone goes to vip_mobil1 and the text field to vip_address.
            Assert.Equal("UPDATAUSER_SUCCESS", Shop.Command("upd-1", "UPDATAUSER_VIP", "{\"vip_no\":\"0000000501\",\"phone\":\"13700000501\",\"text\":\"人民路5号\"}"));
            var row = Shop.Query("select vip_mobil1, vip_address from u_mem_msg where vip_no=@p0", "0000000501").Rows[0];
            Assert.Equal("13700000501", row[0]);
            Assert.Equal("人民路5号", row[1]);
        }

        // The branch's stock of the supplier's goods, and the branches with 4-character numbers.
        [Fact]
        public void BranchStockAndBranchList()
        {
            // Branch 000101 has six characters, so QUERY_DEPOT must leave it out.
            Shop.Sql("insert into u_branch_msg values (@p0, @p1), (@p2, @p3)", "0001", "总店", "000101", "仓库");
            Shop.Sql("insert into u_goods_msg (item_no, item_subno, item_name, item_barcode, item_sup_no) values (@p0, @p0, @p1, @p2, @p3), (@p4, @p4, @p5, @p6, @p7)",
                "ST1", "可乐", "6911", "S13", "ST2", "雪碧", "6912", "S99");
            // ST2 has stock too but belongs to supplier S99, so S13's answer holds only ST1 with
            // its 12.
            Shop.Sql("insert into u_branch_stock values (@p0, @p1, 12, 'A'), (@p0, @p2, 5, 'A')", "0001", "ST1", "ST2");
            string stock = Shop.Command("stk-1", "QUERY_STOCK", "{\"sup_no\":\"S13\",\"branch_no\":\"0001\"}");
            Assert.StartsWith("[{\"branch_no\":\"0001\",\"stock_qty\":12.0000,", stock);
            // The barcode and name come inside an HTML anchor that calls ockb. The closing }]
            // shows ST1 is the only element.
            Assert.Contains("\"barcode_name\":\"<a onclick=ockb(this)>6911<br>可乐</a>\"}]", stock);

            Assert.Contains("{\"branch_no\":\"0001\",\"branch_name\":\"总店\"}", Shop.Command("dep-1", "QUERY_DEPOT", ""));
            Assert.DoesNotContain("000101", Shop.Command("dep-2", "QUERY_DEPOT", ""));
        }
    }
}
