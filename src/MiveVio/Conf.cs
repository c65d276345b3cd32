using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MiveVio
{
    /// <summary>Настройки связи (Data\agent.json): сервер, логин и ключ. Их пишет программа связи
    /// по окончании входа, поэтому файл читается заново при каждом вызове.</summary>
    internal static class Conf
    {
        const string DefaultServer = "https://mirodor.example";

        static Dictionary<string, object> Read()
        {
            try { return Json.Parse(File.ReadAllText(Paths.Conf, Encoding.UTF8)) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static bool HasKey() => Json.Str(Read(), "key") != "";
        public static string Login() => Json.Str(Read(), "login");

        public static string Server()
        {
            string s = Json.Str(Read(), "server");
            return s != "" ? s : DefaultServer;
        }

        public static string Charts() => Server() + "/charts";

        /// <summary>Убирает ключ из файла, остальное оставляет. true - ключа больше нет.</summary>
        public static bool ForgetKey()
        {
            var o = Read();
            if (o == null) return !File.Exists(Paths.Conf);
            if (!o.Remove("key")) return true;
            try
            {
                File.WriteAllText(Paths.Conf, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
