// Stand-in for the shop's web service (WebService/WebService.asmx), not the real one: serves SOAP 1.1,
// document/literal, namespace http://tempuri.org/, on 127.0.0.1:PORT. What it hands out comes from JSON
// files in its data folder, written by a person or a test: merchant.json {"company","password"}, and the
// queues orders.json (each order with its "rows"), commands.json, audits.json and receipts.json. An entry
// leaves its queue when the client confirms or answers it. Every call is appended to calls.log there.
// IsLoginTest answers false, always, as for a trial account.
// Usage: WeiShopServer PORT DATA_FOLDER
using System.Data;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

// Each request is read as a SOAP envelope. The first child of its Body names the method, and that
// element's children are the arguments in order, with missing ones read as empty. The call is
// logged before anything else. Under one lock, the merchant file is reread on every call and the
// method is chosen. A plain result becomes the single Result element, and every DataSet is written
// as its schema followed by a diffgram. Any exception ends the request with status 500. The
// session holder lives only in memory, so the first host to pass WBSChackLogin keeps it until the
// process restarts.
string data = Path.GetFullPath(args[1]);
Directory.CreateDirectory(data);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("shop web service stand-in on 127.0.0.1:" + args[0] + ", data in " + data);
var queues = new Queues(data);
string holder = null;
XNamespace tns = "http://tempuri.org/";

while (true)
{
    var context = listener.GetContext();
    try
    {
        var body = XDocument.Load(context.Request.InputStream);
        var call = body.Descendants(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/")).Elements().First();
        var a = call.Elements().ToList();
        string Arg(int i) => i < a.Count ? a[i].Value : "";
        string method = call.Name.LocalName;
        queues.Log(method + "(" + string.Join(", ", a.Select(e => e.Name.LocalName + "=" + (e.HasElements ? string.Concat(e.Nodes()) : e.Value))) + ")");

        object result = null;
        var sets = new List<(string name, DataSet set)>();
        lock (queues)
        {
            var merchant = queues.Read("merchant.json").FirstOrDefault() ?? new JsonObject();
            bool valid = Arg(0) == (string)merchant["company"] && Arg(1) == (string)merchant["password"];
            switch (method)
            {
                case "WBSLogin": result = valid; break;
                case "WBSChackLogin":
                    result = valid && (holder == null || holder == Arg(2));
                    if ((bool)result) holder = Arg(2);
                    break;
                case "IsLoginTest": result = false; break;
                case "SynchOrder":
                    var orders = queues.Read("orders.json");
                    sets.Add(("ds", Queues.Set(orders, "vc_id,d_discount,vc_cardid,d_amount,d_disamount,dt_operdate,vc_custname,vc_address,vc_mobile,vc_memo")));
                    var rows = new DataSet();
                    foreach (var order in orders)
                        rows.Tables.Add(Queues.Table((string)order["vc_id"], order["rows"].AsArray().Select(r => r.AsObject()), "vc_item_no,vc_barcode,vc_unit,i_quantity,d_price_org,d_price"));
                    sets.Add(("ds_rows", rows));
                    break;
                case "SynchOrderOK":
                    result = queues.Remove("orders.json", "vc_id", Arg(0)) | queues.Remove("receipts.json", "vc_id", Arg(0));
                    break;
                case "SynchOrderStatus": sets.Add(("ds", Queues.Set(queues.Read("receipts.json"), "vc_id"))); break;
                case "SynchVIP": sets.Add(("ds", Queues.Set(queues.Read("commands.json"), "vc_GUID,vc_cmd,vc_send,vc_accept"))); break;
                case "SynchVIPAccept": queues.Remove("commands.json", "vc_GUID", Arg(1)); break;
                case "SynchWaitAuditStock": sets.Add(("ds", Queues.Set(queues.Read("audits.json"), "vc_GUID,vc_accept"))); break;
                case "SynchAuditStockOK": queues.Remove("audits.json", "vc_GUID", Arg(1)); break;
                case "SynchronizationOrder": result = "已收到发货订单" + a[0].Descendants().Count(e => e.Name.LocalName == "sheet_no") + "条"; break;
                case "UpData": result = (Arg(1) == "1" ? "开始上传，" : "续传，") + "收到商品" + Queues.Rows(a[0]) + "条"; break;
                case "UpTypeData": result = "收到分类" + Queues.Rows(a[0]) + "条"; break;
                case "UpLoadImg":
                    string file = Path.Combine(data, Arg(1).Replace('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, Convert.FromBase64String(Arg(0)));
                    result = "图片已保存：" + Arg(1);
                    break;
                case "OutInformation": result = "微商城服务替身"; break;
            }
        }

        var response = new MemoryStream();
        using (var w = XmlWriter.Create(response, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
            w.WriteStartElement(method + "Response", tns.NamespaceName);
            if (result != null) w.WriteElementString(method + "Result", tns.NamespaceName, result is bool b ? (b ? "true" : "false") : result.ToString());
            foreach (var (name, set) in sets)
            {
                w.WriteStartElement(name, tns.NamespaceName);
                set.WriteXmlSchema(w);
                set.WriteXml(w, XmlWriteMode.DiffGram);
                w.WriteEndElement();
            }
            w.WriteEndDocument();
        }
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(response.ToArray());
    }
    catch (Exception e)
    {
        Console.WriteLine(e);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

class Queues(string folder)
{
    public List<JsonObject> Read(string name)
    {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) return new List<JsonObject>();
        var node = JsonNode.Parse(File.ReadAllText(path));
        return node is JsonArray list ? list.Select(n => n.AsObject()).ToList() : new List<JsonObject> { node.AsObject() };
    }

    public bool Remove(string name, string key, string value)
    {
        var list = Read(name);
        int removed = list.RemoveAll(o => (string)o[key] == value);
        if (removed > 0) File.WriteAllText(Path.Combine(folder, name), new JsonArray(list.Select(o => (JsonNode)o.DeepClone()).ToArray()).ToJsonString());
        return removed > 0;
    }

    public void Log(string line)
    {
        lock (this) File.AppendAllText(Path.Combine(folder, "calls.log"), DateTime.Now.ToString("HH:mm:ss.fff ") + line + "\n");
    }

    public static DataSet Set(IEnumerable<JsonObject> items, string columns)
    {
        var set = new DataSet();
        set.Tables.Add(Table("Table", items, columns));
        return set;
    }

    public static DataTable Table(string name, IEnumerable<JsonObject> items, string columns)
    {
        var table = new DataTable(name);
        foreach (var c in columns.Split(',')) table.Columns.Add(c, typeof(string));
        foreach (var item in items)
            table.Rows.Add(columns.Split(',').Select(c => item[c] == null ? (object)DBNull.Value : item[c] is JsonValue v && v.TryGetValue(out string s) ? s : item[c].ToJsonString()).ToArray());
        table.AcceptChanges();
        return table;
    }

    // Rows of a DataSet sent as schema and diffgram.
    public static int Rows(XElement set)
    {
        var diffgram = set.Elements().FirstOrDefault(e => e.Name.LocalName == "diffgram");
        return diffgram?.Elements().FirstOrDefault()?.Elements().Count() ?? 0;
    }
}
