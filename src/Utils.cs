/*
 * Helpers shared by the accessors: parsing JSON into RevitConfiguration with camel-case property
 * names, and extracting the innermost exception message for logs.
 */
using System;
using Autodesk.Revit.Config.Client.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Revit.Config.Client
{
    static class Utils
    {
        public static RevitConfiguration ParseJsonDataAsConfigSettings(string jsonData)
        {
            var serializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // Camel-case contract names match JSON keys such as rcm and pubNub. Malformed JSON and
            // JsonRequired violations throw from here.
            return JsonConvert.DeserializeObject<RevitConfiguration>(jsonData, serializerSettings);
        }

        public static string GetExceptionMessage(Exception ex)
        {
            // Walks to the deepest InnerException, so a chain of outer wrappers reports only the
            // innermost message. A null input gives an empty string.
            while (ex != null && ex.InnerException != null)
            {
                ex = ex.InnerException;                 
            }

            if (ex == null)
                return "";

            return ex.Message;
        }
    }
}
