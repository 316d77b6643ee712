using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using LanreNor;

namespace OnlineHandlerBase
{
    // The client of the server's file-list call (XSPManager.GetUserListOfFiles): one POST with
    // Action "GetUserListFiles", the credentials in headers and the directory in the body; the
    // reply carries errorCode / errorMessage / TimeDifference / MachineStatus headers and the
    // <Files><File><FileName/><FileSize/></File>...</Files> list as body.
    public class GetListFiles
    {
        private string _url;

        public GetListFiles(string url)
        {
            _url = url;
        }

        // Slots of the result: [0] error code, [1] message, [2] file-list XML, [3] unused,
        // [4] time difference, [5] machine-status XML (or null).
        public object[] GetUserListFiles(string userName, string password, string machineName, string GUID, string timeStamp,
            string directory, bool listSubdirectories, int nVersion, string sReserved1, string sReserved2)
        {
            object[] result = new object[6];
            try
            {
                StringBuilder body = new StringBuilder("<?xml version='1.0' encoding='utf-8'?><Request>");
                body.Append("<Directory>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(directory ?? "")) + "</Directory>");
                body.Append("<ListSubdirectories>" + listSubdirectories + "</ListSubdirectories>");
                body.Append("<Version>" + nVersion + "</Version>");
                body.Append("</Request>");
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Accept = "*/*";
                request.Headers.Add("Action", "GetUserListFiles");
                request.Headers.Add("Email", userName);
                request.Headers.Add("Password", password);
                request.Headers.Add("machineName", Convert.ToBase64String(Encoding.UTF8.GetBytes(machineName ?? "")));
                request.Headers.Add("MachineGUID", GUID);
                request.Headers.Add("TimeStamp", timeStamp);
                request.ContentLength = data.Length;
                using (Stream rs = request.GetRequestStream())
                    rs.Write(data, 0, data.Length);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    WebHeaderCollection headers = response.Headers;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        result[2] = reader.ReadToEnd();
                    result[0] = headers["errorCode"] ?? ((int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER).ToString();
                    result[1] = headers["errorMessage"] ?? string.Empty;
                    result[4] = headers["TimeDifference"];
                    if (headers["MachineStatus"] != null)
                        result[5] = "<MachineStatus>" + SecurityElementEscape(headers["MachineStatus"]) + "</MachineStatus>";
                }
            }
            catch (WebException ex)
            {
                result[0] = ((int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER).ToString();
                result[1] = ex.Message;
            }
            return result;
        }

        private static string SecurityElementEscape(string value)
        {
            return System.Security.SecurityElement.Escape(value);
        }
    }
}
