// Stands in for the backup ("XSP") server that Timeline.Online.XSPManager and the online handlers talk to.
// An HTTP server on a loopback prefix: every request names its operation in the Action header (the
// account/machine actions of GeneralSOAPFunction and the file transfers), and the answer goes back in
// the errorCode/errorMessage headers plus an XML or binary body. The files' download URLs are plain GETs
// of blob/<account>/<blob>.
//
//   mono XspServer.exe [prefix] [data folder]      (defaults: https://127.0.0.1:8085/  ./XspData)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace XspServer
{
    class Request
    {
        public HttpListenerContext Context;
        public string Action;
        public byte[] Body;

        public string Header(string name)
        {
            return Context.Request.Headers[name];
        }

        public string BodyText { get { return Encoding.UTF8.GetString(Body); } }
    }

    class Reply
    {
        public int Code;
        public string Message;
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public Reply(int code, string message = null)
        {
            Code = code;
            Message = message;
        }

        public Reply Text(string body)
        {
            Body = Encoding.UTF8.GetBytes(body ?? "");
            return this;
        }

        public Reply With(string header, object value)
        {
            Headers[header] = value.ToString();
            return this;
        }

        // The used-space headers the client reads (XSPManager.GeneralSoap.cs ParseMachineInfo).
        public Reply Space(Account account, System.Xml.XmlElement machine)
        {
            if (machine != null)
            {
                With("MachineUsedSpace", account.UsedSpace(machine, false));
                With("MachineColdUsedSpace", account.UsedSpace(machine, true));
            }
            With("UserUsedSpace", account.UsedSpace(null, false));
            With("UserColdUsedSpace", account.UsedSpace(null, true));
            With("AccountUsedSpace", account.UsedSpace(null, false));
            With("AccountColdUsedSpace", account.UsedSpace(null, true));
            return this;
        }
    }

    class Program
    {
        public static Store Store;
        public static string Prefix;

        static int Main(string[] args)
        {
            Prefix = args.Length > 0 ? args[0] : "https://127.0.0.1:8085/";
            if (!Prefix.EndsWith("/"))
                Prefix += "/";
            Store = new Store(args.Length > 1 ? args[1] : "XspData");

            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Console.WriteLine("XspServer listening on " + Prefix + ", data in " + Store.Root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            try
            {
                var request = new Request { Context = context, Action = context.Request.Headers["Action"] };
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    request.Body = body.ToArray();
                }
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + request.Action);

                if (string.IsNullOrEmpty(request.Action))
                {
                    Transfers.Get(context);
                    return;
                }

                Reply reply;
                lock (Store.Lock)
                {
                    reply = Transfers.Handles(request.Action) ? Transfers.Handle(request) : Meta.Handle(request);
                }
                Send(context, reply);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try
                {
                    Send(context, new Reply(Codes.InternalException, e.Message));
                }
                catch (Exception)
                {
                }
            }
        }

        static void Send(HttpListenerContext context, Reply reply)
        {
            HttpListenerResponse response = context.Response;
            response.Headers.Add("errorCode", reply.Code.ToString());
            // GeneralSOAPFunction calls ToString() on ErrorMessage: it must never be missing.
            response.Headers.Add("errorMessage", string.IsNullOrEmpty(reply.Message) ? (reply.Code == 0 ? "Success" : "Error " + reply.Code) : reply.Message.Replace("\r", " ").Replace("\n", " "));
            foreach (var header in reply.Headers)
                response.Headers.Add(header.Key, header.Value);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = reply.Body.Length;
            // In pieces: Mono's HttpListener stalls on one large write over TLS.
            for (int sent = 0; sent < reply.Body.Length; sent += 65536)
                response.OutputStream.Write(reply.Body, sent, Math.Min(65536, reply.Body.Length - sent));
            response.Close();
        }

        // XSPManager.GeneralSoap.cs SH1: Base64(HMACSHA1(key: Base64(SHA256(UTF8(password[..32]))), UTF8(user + "\n" + timeStamp))).
        public static string SH1(string user, string password, string timeStamp)
        {
            string key = password.Length > 32 ? password.Substring(0, 32) : password;
            string k = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key)));
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(k)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(user + "\n" + timeStamp)));
        }

        // Checks the Email/userName, Password/passWord and TimeStamp/timeStamp headers against
        // accounts.txt. A hash keyed with the user name instead of the password (deployment) does not match.
        public static Account Authenticate(Request request, Family family, out Reply refusal)
        {
            string email = request.Header("Email") ?? request.Header("userName");
            string password = Store.Password(email);
            refusal = null;
            if (password == null)
            {
                refusal = new Reply(family.NoUser, "Unknown user");
                return null;
            }
            if (SH1(email, password, request.Header("TimeStamp") ?? "") != request.Header("Password"))
            {
                refusal = new Reply(family.BadPassword, "Wrong password");
                return null;
            }
            return Store.Load(email);
        }
    }
}
