using System;

namespace MiriLin.Utils
{
    public class PbUtil
    {
        /// <summary>
        /// One JavaScriptSerializer is shared by every call. Field handling can differ from the
        /// Json.NET used in JsonHelper.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer(); 

        /// <summary> 
        /// Convert a string to an object 
        /// </summary>         
        public static T Deserialize<T>(string json)
        {
            return serializer.Deserialize<T>(json);
        }

        /// <summary> 
        /// Serializes an object 
        /// </summary>         
        public static string Serialize(object obj)
        {
            return serializer.Serialize(obj);
        }  

    
    }
}
