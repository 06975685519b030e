/*
 * Plugs Newtonsoft.Json into the Qiniu SDK's JSON hooks. Serializing writes camel-case property
 * names and leaves out null members. Deserializing reports a parse failure through its bool result
 * instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Qiniu.JSON;

namespace CA.Common
{
    public class AnotherJsonSerializer : IJsonSerializer
    {
        public string Serialize<T>(T obj) where T : new()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            settings.NullValueHandling = NullValueHandling.Ignore;
            return JsonConvert.SerializeObject(obj, settings);
        }
    }

    public class AnotherJsonDeserializer : IJsonDeserializer
    {
        public bool Deserialize<T>(string str, out T obj) where T : new()
        {
            // obj starts as default(T), so a failed parse returns false with obj left null or
            // zero.
            obj = default(T);
            bool isOk = true;

            try
            {
                obj = JsonConvert.DeserializeObject<T>(str);
            }
            catch (System.Exception)
            {
                isOk = false;
            }

            return isOk;
        }
    }
}
