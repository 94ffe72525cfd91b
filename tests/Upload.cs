/*
 * Tests the shop form's upload button through the Shop helper, checking the recorded outgoing
 * calls, copied files and the program log. Upload clicks button3, waits for the button to come
 * back on, and returns only the calls made since a mark taken before the click. GoodsUpload seeds
 * pictures, shown and hidden goods, and classes; the paging test seeds 600 goods.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WeiShopClient.Tests
{
    public class UploadTests
    {
        static string Upload()
        {
            var form = Shop.Form;
            var button3 = Shop.Field<Button>(form, "button3");
            // The mark is taken before the click so that the returned text holds only this
            // upload's calls.
            long mark = Shop.Mark();
            Shop.Call(form, "button3_Click", button3, EventArgs.Empty);
            // The button must be off right after the click; the wait below then gives it up to 120
            // to turn back on.
            Assert.False(button3.Enabled);
            Shop.WaitFor(() => button3.Enabled, 120);
            return Shop.CallsSince(mark);
        }

        // Pictures, goods with their pictures' paths, and top classes go up; the buttons come back on.
        [Fact]
        public void GoodsUpload()
        {
            string image = Path.Combine(Application.StartupPath, "image");
            Directory.CreateDirectory(image);
            // Both pictures carry barcode 6931, so they belong to UP1; only the _1 file is checked
            // as an UpLoadImg call, and the _2 file as a copy under Shop.Data/C001.
            File.WriteAllBytes(Path.Combine(image, "6931_1.jpg"), new byte[] { 0xFF, 0xD8, 1 });
            File.WriteAllBytes(Path.Combine(image, "6931_2.jpg"), new byte[] { 0xFF, 0xD8, 2 });
            // UP1 has display_flag 1 and is expected in the calls; UP2 has flag 0 and must not
            // appear.
            Shop.Sql("insert into u_goods_msg (item_no, item_name, item_barcode, display_flag, item_pzwh) values (@p0, @p1, @p2, 1, @p3), (@p4, @p5, @p6, 0, '')",
                "UP1", "饼干", "6931", "国食健字", "UP2", "下架品", "6932");
            // Class 21 is expected in the calls and 2101 is not.
            Shop.Sql("insert into u_goods_class (item_class, class_name) values (@p0, @p1), (@p2, @p3)", "21", "零食", "2101", "饼干类");

            string calls = Upload();
            Assert.Contains("UpLoadImg(bytes=/9gB, fileName=C001\\6931_1.jpg)", calls);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 2 }, File.ReadAllBytes(Path.Combine(Shop.Data, "C001", "6931_2.jpg")));
            Assert.Contains("isFirst=1)", calls);
            Assert.Contains("<vc_showImgs>/upload/C001/6931_1.jpg</vc_showImgs>", calls);
            Assert.Contains("{\"path\":\"/upload/C001/6931_2.jpg\"},{\"item_qa_cert\":\"\"}", calls);
            Assert.Contains("{\"item_pzwh\":\"国食健字\"}", calls);
            Assert.DoesNotContain("下架品", calls);
            Assert.Contains("<class_name>零食</class_name>", calls);
            Assert.DoesNotContain("饼干类", calls);
            Assert.Contains(" 分类返回信息：收到分类", Program.MyLogP.LogString);
        }

        [Fact]
        public void MoreThanFiveHundredGoodsGoUpInPages()
        {
            // Goods PG1 to PG600 make two pages: 1 to 500 sent with isFirst=1, and 501 on with
            // isFirst empty.
            Shop.Sql("insert into u_goods_msg (item_no, item_name, item_barcode, display_flag) select @p0 || g, @p1, @p0 || g, 1 from generate_series(1, 600) g", "PG", "分页商品");
            try
            {
                string calls = Upload();
                Assert.Contains("上传1到500商品数据", Program.MyLogP.LogString);
                Assert.Contains("上传501到", Program.MyLogP.LogString);
                Assert.Equal(1, Shop.Count(calls, "isFirst=1)"));
                Assert.Equal(1, Shop.Count(calls, "isFirst=)"));
                Assert.Contains("商品返回信息：开始上传，收到商品500条", Program.MyLogP.LogString);
                Assert.Contains("<item_no>PG1</item_no>", calls);
                Assert.Contains("<item_no>PG600</item_no>", calls);
            }
            finally
            {
                Shop.Sql("delete from u_goods_msg where item_name=@p0", "分页商品");
            }
        }
    }
}
