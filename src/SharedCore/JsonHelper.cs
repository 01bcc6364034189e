/*
 * Reads and writes whole objects as UTF-8 JSON files with JavaScriptSerializer.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ExamClock.SharedCore
{
    /// <summary>
    /// 读写程序目录下的 JSON 设置与状态文件。
    /// </summary>
    public static class JsonHelper
    {
        public static T ReadFromFile<T>(string path) where T : class
        {
            // A blank path, a missing or empty file, bad JSON or any read error all give null, so
            // callers see every failure as no data.
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                string text = File.ReadAllText(path, Encoding.UTF8);
                return string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().Deserialize<T>(text);
            }
            catch
            {
                return null;
            }
        }

        public static void WriteToFile<T>(string path, T value)
        {
            // Overwrites the file with no byte-order mark; unlike the read, errors here are not
            // caught.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
        }
    }
}
