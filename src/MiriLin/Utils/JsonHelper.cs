using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace MiriLin.Utils
{
    public class JsonHelper
    {

        ///<summary>  
        ///序列化对象  
        ///</summary>  
        public static string SerializeObject(object o)
        {
            string json = JsonConvert.SerializeObject(o);
            return json;
        }



        ///<summary>  
        ///反序列化:Json-》 对象  
        ///</summary>  
        public static T DeserializeJsonToObject<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(T));
            T t = o as T;
            return t;
        }


        ///<summary>  
        ///反序列化:Json-》 List集合  
        ///</summary>  
        public static List<T> DeserializeJsonToList<T>(string json) where T : class
        {

            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);

            //构建Json.net的读取流  
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>));
            List<T> list = o as List<T>;
            return list;
        }

        ///<summary>  
        ///根据匿名类型反序列化  
        ///</summary>  
        public static T DeserializeAnonymousType<T>(string json, T anonymousTypeObject)
        {
            T t = JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
            return t;
        }


    }
}
