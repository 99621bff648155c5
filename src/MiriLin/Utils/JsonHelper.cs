/*
 * Thin wrappers around Json.NET that serialize an object to JSON and read JSON back into one
 * object, a list, or the type of an anonymous template.
 */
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
            return JsonConvert.SerializeObject(o);
        }



        ///<summary>  
        ///反序列化:Json-》 对象  
        ///</summary>  
        public static T DeserializeJsonToObject<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            // as T gives null if the parsed result is not a T, and an empty input also yields
            // null.
            return serializer.Deserialize(new JsonTextReader(sr), typeof(T)) as T;
        }


        ///<summary>  
        ///反序列化:Json-》 List集合  
        ///</summary>  
        public static List<T> DeserializeJsonToList<T>(string json) where T : class
        {

            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);

            //构建Json.net的读取流  
            return serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>)) as List<T>;
        }

        ///<summary>  
        ///根据匿名类型反序列化  
        ///</summary>  
        public static T DeserializeAnonymousType<T>(string json, T anonymousTypeObject)
        {
            // The template value only supplies the type; its contents do not appear in the result.
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }


    }
}
