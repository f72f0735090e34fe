// Stand-in for the promo server, on 127.0.0.1 only: it answers getpromosetjson.php with the promo set
// in its data folder (promo_set.json, where "{host}" stands for its own address), refuses a request
// whose hash is wrong, and serves the other files there, such as the icons.
// Usage: PromoServer <port> [data folder, by default the sample beside it]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class PromoServer
{
    // The key that the plug-in makes the request's hash with (PromoModule.promo_key).
    private const string promo_key = "PrOmOhAsH";

    public static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        Start(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "sample"));
        Console.WriteLine("Promo server stand-in on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string data_dir)
    {
        string host = "http://127.0.0.1:" + port + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(host);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                Answer(listener.GetContext(), host, data_dir);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string host, string data_dir)
    {
        var query = context.Request.QueryString;
        string path = Path.Combine(data_dir, Path.GetFileName(context.Request.Url.AbsolutePath));
        byte[] body = null;
        if (path.EndsWith("getpromosetjson.php"))
        {
            string hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(query["bundle"] + query["platform"] + query["locale"] + promo_key)));
            string set = Path.Combine(data_dir, "promo_set.json");
            if (query["hash"] != hash) context.Response.StatusCode = 403;
            else if (File.Exists(set)) body = Encoding.UTF8.GetBytes(File.ReadAllText(set).Replace("{host}", host));
            else context.Response.StatusCode = 404;
        }
        else if (File.Exists(path)) body = File.ReadAllBytes(path);
        else context.Response.StatusCode = 404;

        if (body != null) context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
