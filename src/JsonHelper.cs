/*
 * Serializes any object to a JSON string with Newtonsoft.Json's default settings.
 */
using Newtonsoft.Json;

namespace WeiShopClient
{
    class JsonHelper
    {
        public static string GetJson<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
