/*
 * Builds query URLs for a configured server, opens them as streams, and turns a JSON response into
 * a DataTable. GetUriCertify produces the address, GetStream opens it, and MakeDataTable reads the
 * body, wraps it under a root property, converts it to XML with Json.NET, writes that XML to
 * Files\DataTable.xml under the startup folder, and reads it back through a DataSet. Each
 * MakeDataTable call overwrites that same file.
 */
using System.Net;
using System.IO;
using System.Data;
using Newtonsoft.Json;
using System.Xml;

namespace Zalvinor.China.iCUBE.Upgrade
{
    public class Common
    {
        /// <summary>
        /// Host and port come from the CERTIFY_SERVER_INFO environment variable, with the built-in
        /// address used only when it is unset.
        /// </summary>
        public static string CertifyServerInfo { get { return System.Environment.GetEnvironmentVariable("CERTIFY_SERVER_INFO") ?? "203.0.113.10:8800"; } }

        public static string GetUriCertify(string ControllerName, string[] Models, string[] Values)
        {
            string value = "";

            value = "http://" + CertifyServerInfo + "/api/" + ControllerName + "/";

            for (int i = 0; i < Models.Length; i++)
            {
                if (i == 0) value += "?" + Models[i] + "=" + Values[i];
                else value += "&" + Models[i] + "=" + Values[i];
            }

            return value;
        }

        /// <summary>
        /// Builds exactly the same URL string as GetUriCertify and sends no request.
        /// </summary>
        public static string GetAsyncString(string ControllerName, string[] Models, string[] Values)
        {
            string value = "";

            value = "http://" + CertifyServerInfo + "/api/" + ControllerName + "/";

            for (int i = 0; i < Models.Length; i++)
            {
                if (i == 0) value += "?" + Models[i] + "=" + Values[i];
                else value += "&" + Models[i] + "=" + Values[i];
            }

            return value;
        }



        /// <summary>
        /// Uri로부터 데이터를 읽어 stream 데이터를 리턴
        /// </summary>
        /// <returns>stream</returns>
        public static Stream GetStream(string uri)
        {
            WebClient wc = new WebClient();  

            Stream stream = null;
            // Any failure to open the URI returns null instead of throwing, so callers get null
            // rather than an exception.
            try
            {
                stream = wc.OpenRead(uri);
            }
            catch
            {
                return null;
            }

            return stream;
        }

        /// <summary>
        /// xml을 datatable로 변환한 후 datatalbe을 리턴함
        /// </summary>
        public static DataTable MakeDataTable(Stream stream)
        {
            string path = System.Windows.Forms.Application.StartupPath + @"\Files";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            path += @"\DataTable.xml";
            FileInfo fi = new FileInfo(path);
            // Clears the read-only flag so the StreamWriter below can overwrite the existing file.
            if (fi.Exists) fi.IsReadOnly = false;

            StreamReader sr = new StreamReader(stream);
            string contents = sr.ReadToEnd();
            sr.Close();

            // The response body becomes the value of a root property, and the ?xml property
            // becomes the XML declaration, so the body must be JSON that Json.NET can turn into a
            // single XML root.
            string strJson
                = @"{
              ""?xml"": {
              ""@version"": ""1.0"",
              ""@standalone"": ""no""
              },
              ""root"":" + contents + "}";

            XmlDocument xmlDocument = JsonConvert.DeserializeXmlNode(strJson);
            string outerXml = xmlDocument.OuterXml;  

            StreamWriter sw = new StreamWriter(path);
            sw.Write(outerXml);
            sw.Flush();
            sw.Close();

            DataSet ds = new DataSet();
            // InferTypedSchema infers column types from the data. Only the first table is
            // returned, and the method returns null when no table was inferred.
            ds.ReadXml(path, XmlReadMode.InferTypedSchema);
            if (ds.Tables.Count == 0) return null;
            return ds.Tables[0];
        }
    }
}
