// Stand-in for the outside servers the program calls over HTTP: the MIS systems (ODII, ADIS, EK, TORLEBEX, CLIS,
// KKB, BARS, GITSMP, ECP) and the SMS gateway. Each system lives under /<system>/ on one port. It answers the log-in
// calls as the program parses them (session token, token, access token, sess_id), checks the token it issued (or the
// static token of the systems that use one), and keeps what is posted or put, returning it to a GET of the same path.
// The SMS gateway (/SMS/send) records each message. Start: mono bin/MISServer.exe <port> [static token]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

public static class TMISServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly HashSet<string> Tokens = new HashSet<string>();
    static readonly Dictionary<string, List<object>> Stored = new Dictionary<string, List<object>>();
    static string StaticToken = "elvitro-token";

    public static void Main(string[] Args)
    {
        int Port = Args.Length > 0 ? Convert.ToInt32(Args[0]) : 5010;
        if (Args.Length > 1) StaticToken = Args[1];
        var Listener = new HttpListener();
        Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        Listener.Start();
        Console.WriteLine("MIS stand-in is listening, port " + Port);
        while (true)
        {
            HttpListenerContext C = Listener.GetContext();
            try { Serve(C); }
            catch (Exception E) { Answer(C, 500, new { error = E.Message }); }
        }
    }

    static void Answer(HttpListenerContext C, int Code, object Body)
    {
        byte[] Data = Encoding.UTF8.GetBytes(Body is string ? (string)Body : Json.Serialize(Body));
        C.Response.StatusCode = Code;
        C.Response.ContentType = "application/json";
        C.Response.ContentLength64 = Data.Length;
        C.Response.OutputStream.Write(Data, 0, Data.Length);
        C.Response.Close();
    }

    static string Issue()
    {
        string Token = Guid.NewGuid().ToString("N");
        lock (Tokens) Tokens.Add(Token);
        return Token;
    }

    static bool Issued(string Token)
    {
        lock (Tokens) return Token != null && Tokens.Contains(Token);
    }

    static void Serve(HttpListenerContext C)
    {
        string[] Parts = C.Request.Url.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
        string System_ = Parts[0], Path_ = Parts.Length > 1 ? "/" + Parts[1] : "/";
        string Body = new StreamReader(C.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var Query = C.Request.QueryString;
        Console.WriteLine(C.Request.HttpMethod + " " + C.Request.Url.PathAndQuery + (Body.Length > 0 ? " " + Body : ""));

        // log-in and log-out calls, as each system has them
        if (Path_ == "/api/authenticate") { Answer(C, 200, new { sessionToken = Issue() }); return; }                     // ADIS (user name, password)
        if (Path_ == "/rsb/api/auth/login" || Path_ == "/api/v1/auth/login")                                                // EK: token; TORLEBEX: access_token
        {
            var Login = Json.Deserialize<Dictionary<string, object>>(Body);
            if (Login == null || Login.Count == 0) { Answer(C, 401, new { error = "no credentials" }); return; }
            if (Path_ == "/rsb/api/auth/login") Answer(C, 200, new { token = Issue() }); else Answer(C, 200, new { access_token = Issue() });
            return;
        }
        if (Path_ == "/api/user/login") { Answer(C, 200, new { sess_id = Issue() }); return; }                             // ECP, KKB
        if (Path_ == "/api/user/logout") { lock (Tokens) Tokens.Remove(Query["sess_id"]); Answer(C, 200, new { result = "ok" }); return; }
        if (Path_.EndsWith("/protocol/openid-connect/token")) { Answer(C, 200, new { access_token = Issue(), token_type = "bearer", expires_in = 300 }); return; } // BARS

        if (System_ == "SMS")
        {
            // the gateway: /SMS/send?login&psw&phones&mes is recorded, /SMS/sent lists what was sent
            if (Path_ == "/send")
            {
                lock (Stored) Store("SMS/sent", new { phones = Query["phones"], mes = Query["mes"] });
                Answer(C, 200, "OK - 1 SMS");
            }
            else lock (Stored) Answer(C, 200, Stored.ContainsKey("SMS/sent") ? Stored["SMS/sent"] : new List<object>());
            return;
        }

        // the systems' own calls: only with a token they issued (or their static token)
        string Authorization = C.Request.Headers["Authorization"] ?? "";
        string Token = Authorization.Contains(" ") ? Authorization.Substring(Authorization.IndexOf(' ') + 1) : Authorization;
        bool flAllowed = System_ == "GITSMP" || Issued(Token) || Issued(Query["sess_id"]) || Token == StaticToken;
        if (!flAllowed) { Answer(C, 401, new { error = "not authorized" }); return; }

        string Key = System_ + Path_;
        lock (Stored)
        {
            if (C.Request.HttpMethod == "POST" || C.Request.HttpMethod == "PUT")
            {
                object Item = Body.Length > 0 ? Json.DeserializeObject(Body) : null;
                int ID = Store(Key, Item);
                Answer(C, 200, new { id = ID, stored = Item });
            }
            else Answer(C, 200, Stored.ContainsKey(Key) ? Stored[Key] : new List<object>());
        }
    }

    static int Store(string Key, object Item)
    {
        if (!Stored.ContainsKey(Key)) Stored[Key] = new List<object>();
        Stored[Key].Add(Item);
        return Stored[Key].Count;
    }
}
